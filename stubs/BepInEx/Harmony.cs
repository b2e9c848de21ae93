// Stand-in for the one HarmonyX member the plug-in calls that Lib.Harmony lacks: PatchAll(Type). A class
// whose [HarmonyPatch] sits on the class goes to Lib.Harmony's own class processor; one whose
// [HarmonyPatch] attributes sit only on its methods has each such method patched onto its target.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            if (type.IsDefined(typeof(HarmonyPatch), false))
            {
                harmony.CreateClassProcessor(type).Patch();
                return;
            }
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
            {
                List<HarmonyMethod> info = HarmonyMethodExtensions.GetFromMethod(method);
                if (!method.IsDefined(typeof(HarmonyPatch), false)) continue;
                HarmonyMethod target = HarmonyMethod.Merge(info);
                MethodBase original = target.methodType == MethodType.Getter ? AccessTools.PropertyGetter(target.declaringType, target.methodName)
                    : target.methodType == MethodType.Setter ? AccessTools.PropertySetter(target.declaringType, target.methodName)
                    : AccessTools.Method(target.declaringType, target.methodName, target.argumentTypes);
                HarmonyMethod patch = new HarmonyMethod(method) { priority = target.priority, before = target.before, after = target.after };
                if (Is<HarmonyTranspiler>(method, "Transpiler")) harmony.Patch(original, transpiler: patch);
                else if (Is<HarmonyFinalizer>(method, "Finalizer")) harmony.Patch(original, finalizer: patch);
                else if (Is<HarmonyPrefix>(method, "Prefix")) harmony.Patch(original, prefix: patch);
                else harmony.Patch(original, postfix: patch);
            }
        }

        private static bool Is<T>(MethodInfo method, string name) where T : Attribute
            => method.IsDefined(typeof(T), false) || method.Name == name;
    }
}
