/*
 * Adds extra tooltip text to items that Snowshoes.IsShoes accepts, using a Harmony postfix on
 * ItemData.GetTooltip.
 */
using HarmonyLib;
using ItemData = ItemDrop.ItemData;

namespace SnowDay
{
    internal static class ShoeTooltip
    {
        // Marker string used to avoid appending the snowshoe lines twice.
        private const string Marker = "On deep snow";

        /// <summary>
        /// The type array selects the six-parameter GetTooltip overload, and __result holds the
        /// tooltip string that overload returns.
        /// </summary>
        [HarmonyPatch(typeof(ItemData), nameof(ItemData.GetTooltip),
            new System.Type[] { typeof(ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        private static void AfterTooltip(ItemData item, ref string __result)
        {
            if (!Snowshoes.IsShoes(item) || __result == null)
                return;

            // If either phrase is already in the tooltip, nothing is appended, so repeated calls
            // don't stack duplicate lines.
            if (__result.Contains(Marker) || __result.Contains("Walking on top of the snow is off"))
                return;

            __result += Snowshoes.TooltipLines();
        }
    }
}
