/*
 * Swaps footstep and landing sounds to the snow surface and spawns small snow puffs when players
 * or masked enemies step outdoors on ground that SnowCover reports as well covered. Install clones
 * the flake material and applies the Harmony patches in Patches, Configure feeds in the step
 * settings, and Uninstall removes the patches and destroys the shared particle objects. Each
 * patched step runs a prefix, then a postfix on the material lookup, then a finalizer. The prefix
 * arms a static flag, the postfix keeps the game's own index, overrides it and emits a puff, and
 * the finalizer puts the game's index back when it was overridden and disarms the flag. All state
 * is static and shared by every player and enemy.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace SnowDay;

public static class SnowSteps
{
    /// <summary>
    /// Shader property IDs are looked up once, and the tint is written to whichever of the two the
    /// flake shader exposes.
    /// </summary>
    private static readonly int UnlitColorId = Shader.PropertyToID("_UnlitColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    /// <summary>
    /// This is a squared distance, so puffs more than 32 units from the viewing camera are skipped
    /// without taking a square root.
    /// </summary>
    private const float MaxPuffDistanceSq = 1024f;

    /// <summary>
    /// Only the Harmony instance created by Install(AssetBundle) is kept, so Uninstall can unpatch
    /// only that one; patched stops Patches from being applied twice.
    /// </summary>
    private static Harmony? ownedHarmony;
    private static bool patched;
    private static Material? puffMaterial;
    private static GameObject? puffRoot;
    private static ParticleSystem? puffSystem;

    /// <summary>
    /// These are the step settings from Configure: quality is held in 0..2 and fade in 0..1.
    /// </summary>
    private static bool enabled = true;
    private static int quality = 1;
    private static float fade = 1f;
    /// <summary>
    /// Holds the footstep surface array last scanned and the snow index found in it, or -1 when
    /// none was found.
    /// </summary>
    private static FootstepSurface[]? cachedSurfaces;
    private static int cachedSnowIndex = -1;
    /// <summary>
    /// A footstep prefix sets these and the matching material-lookup postfix consumes them, so only
    /// lookups made during a footstep are overridden; the finalizers clear them even when the step
    /// throws.
    /// </summary>
    private static bool inPlayerStep;
    private static bool inMaskedStep;
    /// <summary>
    /// The index the game's own lookup chose in this step, kept by the postfix that overrides it so
    /// the finalizer can put it back; -1 when this step was not overridden.
    /// </summary>
    private static int playerGameIndex = -1;
    private static int maskedGameIndex = -1;

    public static void Install(AssetBundle bundle)
    {
        // Creates one Harmony instance and reuses it across repeated calls.
        ownedHarmony ??= new Harmony("zenlebex.lethalcompany.snowday.fx");
        Install(ownedHarmony, bundle != null ? bundle.LoadAsset<Material>("Flakes") : null);
    }

    public static void Install(Harmony harmony, Material? flakeMaterial = null)
    {
        // The material is cloned only once, so later calls with another material keep the first
        // clone; the clone gets a base tint before any puff recolors it.
        if (flakeMaterial != null && puffMaterial == null)
        {
            puffMaterial = new Material(flakeMaterial)
            {
                name = "SnowDay StepPuff (Instance)"
            };
            Color color = new Color(0.76f, 0.81f, 0.88f, 0.44f);
            if (puffMaterial.HasProperty(UnlitColorId))
                puffMaterial.SetColor(UnlitColorId, color);
            if (puffMaterial.HasProperty(ColorId))
                puffMaterial.SetColor(ColorId, color);
        }

        // Patching happens at most once, whichever Harmony instance is passed in, until Uninstall
        // resets the flag.
        if (patched || harmony == null)
            return;
        harmony.CreateClassProcessor(typeof(Patches)).Patch();
        patched = true;
    }

    public static void Configure(bool stepsEnabled, int qualityLevel = 1, float fadeWeight = 1f)
    {
        enabled = stepsEnabled;
        // Values are clamped: quality 5 becomes 2, and fade -0.3 becomes 0.
        quality = Mathf.Clamp(qualityLevel, 0, 2);
        fade = Mathf.Clamp01(fadeWeight);
        // Puffs already in flight are wiped when steps are turned off or faded out; at a fade
        // between 0.01 and 0.25 they are left to finish, though ActiveForSteps already blocks new
        // ones.
        if ((!enabled || fade <= 0.01f) && puffSystem != null && puffSystem.particleCount > 0)
            puffSystem.Clear();
    }

    public static void Clear()
    {
        if (puffSystem != null && puffSystem.particleCount > 0)
            puffSystem.Clear();
    }

    public static void Uninstall()
    {
        // Unpatches only the owned Harmony instance, then destroys the particle object and the
        // material clone, so a later Install and the first puff rebuild them.
        if (ownedHarmony != null)
        {
            ownedHarmony.UnpatchSelf();
            ownedHarmony = null;
            patched = false;
        }

        if (puffRoot != null)
            UnityEngine.Object.Destroy(puffRoot);
        puffRoot = null;
        puffSystem = null;
        if (puffMaterial != null)
            UnityEngine.Object.Destroy(puffMaterial);
        puffMaterial = null;
    }

    /// <summary>
    /// Steps need the feature on, a fade of at least 0.25 and snow cover active; a fade of 0.2
    /// therefore gives normal footsteps.
    /// </summary>
    private static bool ActiveForSteps => enabled && fade >= .25f && SnowCover.Active;

    private static int FindSnowSurfaceIndex(StartOfRound? round)
    {
        if (round == null || round.footstepSurfaces == null)
            return -1;

        // Rescans when the round hands over a different array or the last scan found no snow
        // surface, so a moon without one is rescanned on every step.
        if (!ReferenceEquals(cachedSurfaces, round.footstepSurfaces) || cachedSnowIndex < 0)
        {
            cachedSurfaces = round.footstepSurfaces;
            cachedSnowIndex = -1;
            for (int i = 0; i < cachedSurfaces.Length; i++)
            {
                // The first surface tagged Snow, ignoring case, wins, and null entries are
                // skipped.
                if (cachedSurfaces[i] != null && string.Equals(cachedSurfaces[i].surfaceTag, "Snow", StringComparison.OrdinalIgnoreCase))
                {
                    cachedSnowIndex = i;
                    break;
                }
            }
        }
        return cachedSnowIndex;
    }

    private static bool TrySampleStepCover(Vector3 bodyOrigin, StartOfRound round, out RaycastHit hit, out float cover)
    {
        cover = 0f;
        // The ray starts 0.6 above the body origin and runs 1.8 down, so it finds walkable ground
        // up to 1.2 below the origin and ignores triggers.
        if (!Physics.Raycast(bodyOrigin + Vector3.up * .6f, Vector3.down, out hit, 1.8f,
                round.walkableSurfacesMask, QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        // Ground counts as snowy only when SnowCover gives a cover of at least 0.45 for the hit; a
        // cover of 0.4 keeps the game's own surface.
        return SnowCover.TryGetCover(hit.point, hit.normal, hit.collider, out cover) && cover >= .45f;
    }

    private static void EmitPuff(Vector3 point, Vector3 normal, float cover, bool sprinting, bool landing,
        bool hardLanding)
    {
        if (puffMaterial == null)
            return;
        StartOfRound? round = StartOfRound.Instance;
        // Prefers the round's active camera and falls back to the local player's gameplay camera;
        // with neither, no puff is drawn.
        Camera? camera = round != null
            ? (round.activeCamera != null ? round.activeCamera : round.localPlayerController?.gameplayCamera)
            : null;
        if (camera == null || (camera.transform.position - point).sqrMagnitude > MaxPuffDistanceSq)
            return;

        EnsurePuffSystem();
        // The base count is 12 for a hard landing, 8 for a soft landing, 6 for a sprint step and 4
        // for a walk step. Quality 0 halves it with a floor of 2 (walk 4 gives 2, hard landing 12
        // gives 6), and quality 2 adds 2.
        int count = landing ? (hardLanding ? 12 : 8) : (sprinting ? 6 : 4);
        if (quality == 0)
            count = Mathf.Max(2, count / 2);
        else if (quality == 2)
            count += 2;

        // Particles rise along the surface normal, or straight up when the normal is near zero
        // length.
        Vector3 upward = normal.sqrMagnitude > .01f ? normal.normalized : Vector3.up;
        // Opacity scales with cover times fade: cover 0.8 at fade 1 gives a daytime alpha of 0.46
        // × 0.8 ≈ 0.37.
        float visibility = Mathf.Clamp01(cover * fade);
        float night = SnowfallFx.NightBlend();
        // Blends from a pale daytime tint to a darker blue-grey as the night factor goes from 0 to
        // 1. The color is set on the shared material, so it also recolors puffs still alive from
        // earlier steps.
        Color color = Color.Lerp(
            new Color(.76f, .81f, .88f, .46f * visibility),
            new Color(.39f, .45f, .55f, .42f * visibility),
            night);
        if (puffMaterial.HasProperty(UnlitColorId))
            puffMaterial.SetColor(UnlitColorId, color);
        if (puffMaterial.HasProperty(ColorId))
            puffMaterial.SetColor(ColorId, color);

        for (int i = 0; i < count; i++)
        {
            float angle = UnityEngine.Random.Range(0, Mathf.PI * 2f);
            float speed = landing
                ? UnityEngine.Random.Range(.45f, 1.35f)
                : (sprinting ? UnityEngine.Random.Range(.28f, .85f) : UnityEngine.Random.Range(.16f, .52f));
            // A random horizontal direction is projected onto the surface plane, so on a slope
            // particles spread along the ground; on flat ground the direction is unchanged.
            Vector3 tangent = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            tangent = (tangent - Vector3.Dot(tangent, upward) * upward).normalized;
            // Each particle starts just above the hit point and slightly to the side, moving
            // outward and upward; landings get faster, larger and longer-lived particles than
            // steps.
            var emit = new ParticleSystem.EmitParams
            {
                position = point + upward * .04f + tangent * UnityEngine.Random.Range(.03f, .14f),
                velocity = tangent * speed + upward * (landing ? UnityEngine.Random.Range(.35f, .95f)
                    : UnityEngine.Random.Range(.18f, .55f)),
                startSize = UnityEngine.Random.Range(.048f, landing ? .115f : .088f),
                startLifetime = UnityEngine.Random.Range(.28f, landing ? .58f : .44f),
                rotation = UnityEngine.Random.Range(0f, 360f),
                angularVelocity = UnityEngine.Random.Range(-90f, 90f)
            };
            // EnsurePuffSystem above guarantees that the system exists here.
            puffSystem!.Emit(emit, 1);
        }
    }

    private static void EnsurePuffSystem()
    {
        if (puffSystem != null)
            return;

        // One hidden object, kept across scene loads, holds every puff; Uninstall destroys it.
        puffRoot = new GameObject("Snow Day step puffs")
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        UnityEngine.Object.DontDestroyOnLoad(puffRoot);
        puffSystem = puffRoot.AddComponent<ParticleSystem>();
        // Emission, shape and looping are off, so particles appear only through the Emit calls in
        // EmitPuff.
        puffSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = puffSystem.main;
        main.loop = false;
        main.playOnAwake = false;
        // World simulation keeps puffs where they were emitted, and AlwaysSimulate lets them
        // finish fading while off screen.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.gravityModifier = .28f;
        main.maxParticles = 256;
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

        ParticleSystem.EmissionModule emission = puffSystem.emission;
        emission.enabled = false;
        ParticleSystem.ShapeModule shape = puffSystem.shape;
        shape.enabled = false;

        ParticleSystem.SizeOverLifetimeModule sizeLifetime = puffSystem.sizeOverLifetime;
        sizeLifetime.enabled = true;
        // The size multiplier starts at 0.55, swells to 1.15 at 35% of lifetime, then shrinks to
        // 0.
        AnimationCurve sizeCurve = new AnimationCurve(new Keyframe(0f, .55f), new Keyframe(.35f, 1.15f),
            new Keyframe(1f, 0f));
        sizeLifetime.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);

        ParticleSystem.LimitVelocityOverLifetimeModule limit = puffSystem.limitVelocityOverLifetime;
        limit.enabled = true;
        // Speeds above 0.35 are damped, so the initial burst slows quickly.
        limit.dampen = .22f;
        limit.limit = .35f;

        // Adding the ParticleSystem also added this renderer, which draws with the shared puff
        // material that EmitPuff recolors.
        ParticleSystemRenderer? renderer = puffRoot.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sharedMaterial = puffMaterial;
        renderer.maxParticleSize = .04f;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

    [HarmonyPatch]
    private static class Patches
    {
        [HarmonyPatch(typeof(PlayerControllerB), "PlayFootstepSound")]
        [HarmonyPrefix]
        private static void PlayerStepPrefix(PlayerControllerB __instance)
        {
            // Arms the override only outdoors, meaning neither inside the factory nor in the ship
            // room.
            inPlayerStep = ActiveForSteps && !__instance.isInsideFactory && !__instance.isInHangarShipRoom;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "GetCurrentMaterialStandingOn")]
        [HarmonyPostfix]
        private static void PlayerMaterialPostfix(PlayerControllerB __instance)
        {
            if (!inPlayerStep)
                return;
            // The flag is disarmed on first use, so a second material lookup in the same step is
            // left alone.
            inPlayerStep = false;
            StartOfRound? round = StartOfRound.Instance;
            int snowIndex = FindSnowSurfaceIndex(round);
            if (snowIndex < 0)
                return;
            Vector3 bodyOrigin = __instance.thisPlayerBody != null ? __instance.thisPlayerBody.position :
                __instance.transform.position;
            if (!TrySampleStepCover(bodyOrigin, round!, out RaycastHit hit, out float cover))
                return;

            // Overriding the index makes the rest of this step use the snow surface, and the
            // finalizer puts the game's own index back afterwards.
            playerGameIndex = __instance.currentFootstepSurfaceIndex;
            __instance.currentFootstepSurfaceIndex = snowIndex;
            // The owner knows its own sprint state; for other players it is read from the body
            // animator's current state tag.
            bool sprinting = __instance.IsOwner ? __instance.isSprinting :
                __instance.playerBodyAnimator != null && __instance.playerBodyAnimator.GetCurrentAnimatorStateInfo(0).IsTag("Sprinting");
            EmitPuff(hit.point, hit.normal, cover, sprinting, false, false);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "PlayFootstepSound")]
        [HarmonyFinalizer]
        private static Exception? PlayerStepFinalizer(Exception? __exception, PlayerControllerB __instance)
        {
            // Runs even when the step throws. Putting the game's own index back keeps the snow
            // override from leaking into later lookups; a step that was not overridden keeps what
            // the game set, and the exception is passed on unchanged.
            inPlayerStep = false;
            if (playerGameIndex >= 0)
                __instance.currentFootstepSurfaceIndex = playerGameIndex;
            playerGameIndex = -1;
            return __exception;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "PlayHitGroundAudio")]
        [HarmonyPrefix]
        private static void PlayerLandPrefix(PlayerControllerB __instance, bool hitHard, float ___slimeSlipAudioVolumeSync, out int __state)
        {
            // The index is saved before any early return, so the finalizer always restores the
            // original value.
            __state = __instance.currentFootstepSurfaceIndex;
            if (!ActiveForSteps || __instance.isInsideFactory || __instance.isInHangarShipRoom)
            {
                return;
            }
            // Slippery landings keep the game's own sound: the owner checks its slippery floor
            // value, and other players check the synced slime audio volume.
            if ((__instance.IsOwner && __instance.slipperyFloor > .5f) ||
                (!__instance.IsOwner && ___slimeSlipAudioVolumeSync > 0f))
            {
                return;
            }

            StartOfRound? round = StartOfRound.Instance;
            int snowIndex = FindSnowSurfaceIndex(round);
            if (snowIndex < 0)
                return;
            Vector3 bodyOrigin = __instance.thisPlayerBody != null ? __instance.thisPlayerBody.position :
                __instance.transform.position;
            if (!TrySampleStepCover(bodyOrigin, round!, out RaycastHit hit, out float cover))
                return;

            __instance.currentFootstepSurfaceIndex = snowIndex;
            // hitHard picks the larger count and bigger particles for the landing puff.
            EmitPuff(hit.point, hit.normal, cover, false, true, hitHard);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "PlayHitGroundAudio")]
        [HarmonyFinalizer]
        private static Exception? PlayerLandFinalizer(Exception? __exception, PlayerControllerB __instance, int __state)
        {
            // Runs even on exceptions, so the snow index never outlives the landing sound.
            __instance.currentFootstepSurfaceIndex = __state;
            return __exception;
        }

        [HarmonyPatch(typeof(MaskedPlayerEnemy), "PlayFootstepSound")]
        [HarmonyPrefix]
        private static void MaskedStepPrefix(MaskedPlayerEnemy __instance)
        {
            // Masked enemies are overridden only while outside.
            inMaskedStep = ActiveForSteps && __instance.isOutside;
        }

        [HarmonyPatch(typeof(MaskedPlayerEnemy), "GetMaterialStandingOn")]
        [HarmonyPostfix]
        private static void MaskedMaterialPostfix(MaskedPlayerEnemy __instance, ref int ___currentFootstepSurfaceIndex,
            bool ___sprinting)
        {
            if (!inMaskedStep)
                return;
            inMaskedStep = false;
            StartOfRound? round = StartOfRound.Instance;
            int snowIndex = FindSnowSurfaceIndex(round);
            if (snowIndex < 0)
                return;
            if (!TrySampleStepCover(__instance.transform.position, round!, out RaycastHit hit, out float cover))
                return;

            // Written through the injected field reference; the finalizer puts the game's own index
            // back after the step.
            maskedGameIndex = ___currentFootstepSurfaceIndex;
            ___currentFootstepSurfaceIndex = snowIndex;
            EmitPuff(hit.point, hit.normal, cover, ___sprinting, false, false);
        }

        [HarmonyPatch(typeof(MaskedPlayerEnemy), "PlayFootstepSound")]
        [HarmonyFinalizer]
        private static Exception? MaskedStepFinalizer(Exception? __exception, ref int ___currentFootstepSurfaceIndex)
        {
            // Clears the flag and puts the game's own surface index back after every overridden
            // masked step, including one that throws.
            inMaskedStep = false;
            if (maskedGameIndex >= 0)
                ___currentFootstepSurfaceIndex = maskedGameIndex;
            maskedGameIndex = -1;
            return __exception;
        }
    }
}
