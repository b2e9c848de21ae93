/*
 * Drives one world-space particle system that spawns flakes from a wide box above the active
 * camera and moves it with the camera each frame. Tick is the only entry point: it checks the
 * player, snow cover, weather and the map's own snowfall, then lets EnsureSystem build the system
 * lazily and ApplyProfile push density, size, drift and tint. The last* fields cache what was last
 * written, so the particle system and material are only updated when inputs change. Dispose
 * destroys the particle object and the cloned material.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SnowDay;

public sealed class SnowfallFx : IDisposable
{
    private const string BuiltInWetWeathers = "Rainy,Stormy,Flooded";
    private static readonly int UnlitColorId = Shader.PropertyToID("_UnlitColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    /// <summary>
    /// A per-instance copy, so tinting never touches the bundled asset; it stays null without a
    /// source material, which turns Tick into a no-op.
    /// </summary>
    private readonly Material material;
    private readonly Color baseColor;
    private GameObject root;
    private ParticleSystem system;
    private int lastCollisionMask;
    private bool sceneSnowUp;
    /// <summary>
    /// The -1 sentinels make the first ApplyProfile write everything, and the -10 scan time makes
    /// the first map-snowfall check run at once.
    /// </summary>
    private int lastFalling = -1, lastQuality = -1;
    private float lastFade = -1f, lastNightBlend = -1f, nextSceneScan = -10f;

    public SnowfallFx(Material flakeMaterial)
    {
        if (!flakeMaterial) return;
        material = new Material(flakeMaterial) { name = "SnowDay Flakes (Instance)" };
        // The tint is read from whichever color property the shader has, with a fixed pale
        // blue-grey fallback; night darkening is always computed from this base.
        baseColor = material.HasProperty(UnlitColorId) ? material.GetColor(UnlitColorId)
            : material.HasProperty(ColorId) ? material.GetColor(ColorId)
            : new Color(0.69f, 0.74f, 0.80f, 0.73f);
    }

    public static SnowfallFx FromBundle(AssetBundle bundle)
    {
        return new SnowfallFx(bundle ? bundle.LoadAsset<Material>("Flakes") : null);
    }

    /// <summary>
    /// Meant to run every frame; a falling value of zero or less, or a fade below about 0.004,
    /// counts as off.
    /// </summary>
    public void Tick(int falling, int quality, float fade = 1f, string mutedWeathers = "Snowfall,Blizzard")
    {
        if (!material) return;
        fade = Mathf.Clamp01(fade);

        var sor = StartOfRound.Instance;
        var player = sor ? sor.localPlayerController : null;
        // These cases clear live flakes at once instead of letting them finish falling.
        if (falling <= 0 || fade <= 0.004f || !sor || !player || player.isInsideFactory)
        {
            Clear();
            return;
        }

        var cam = sor.activeCamera ? sor.activeCamera : player.gameplayCamera;
        if (!cam) return;

        // With cover off, emission stops but live flakes keep following the camera and fall out
        // naturally, still faded and tinted.
        if (!SnowCover.Active)
        {
            if (system && system.particleCount > 0)
            {
                root.transform.position = cam.transform.position;
                StopEmitting(false);
                ApplyProfile(falling, quality, fade);
            }
            return;
        }

        // Muted weather or the map's own snowfall clears the flakes outright, so the two snowfalls
        // never overlap.
        if (WeatherSuppressed(mutedWeathers) || MoonXmasSnowfallUp(sor.currentLevel ? sor.currentLevel.sceneName : null))
        {
            StopEmitting(true);
            return;
        }

        EnsureSystem(sor.walkableSurfacesMask);

        var pos = cam.transform.position;
        root.transform.position = pos;
        ApplyProfile(falling, quality, fade);

        // Shelter only toggles emission, so flakes already in the air finish falling; the equality
        // check avoids rewriting emission every frame.
        bool shelter = player.isInHangarShipRoom || SnowCover.Sheltered(pos);
        var emission = system.emission;
        if (emission.enabled == shelter) emission.enabled = !shelter;
        if (!system.isPlaying) system.Play();
    }

    public void Clear() => StopEmitting(true);

    private void StopEmitting(bool clearParticles)
    {
        if (!system) return;
        var emission = system.emission;
        if (emission.enabled) emission.enabled = false;
        if (clearParticles && system.particleCount > 0) system.Clear();
    }

    private void EnsureSystem(int walkableMask)
    {
        // A zero walkable mask falls back to layers 0, 8 and 11.
        int mask = walkableMask != 0 ? walkableMask : (1 << 0) | (1 << 8) | (1 << 11);
        if (system)
        {
            // An existing system only has its collision mask rewritten, and only when the mask
            // changes.
            if (mask != lastCollisionMask)
            {
                var collision = system.collision;
                collision.collidesWith = mask;
                lastCollisionMask = mask;
            }
            return;
        }

        // Hidden and kept across scene loads, so only Dispose ever destroys it.
        root = new GameObject("Snow Day snowfall") { hideFlags = HideFlags.HideAndDontSave };
        UnityEngine.Object.DontDestroyOnLoad(root);
        system = root.AddComponent<ParticleSystem>();
        // Starts idle and empty; Tick calls Play once emission has been decided.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = system.main;
        main.loop = true;
        main.playOnAwake = false;
        main.prewarm = false;
        main.duration = 10f;
        // The spawn box sits 12.5 above the camera, and at fall speeds of 0.86 to 1.42 per second
        // a flake drops between about 7.3 (8.5 × 0.86) and 17.8 (12.5 × 1.42) over its life.
        main.startLifetime = new ParticleSystem.MinMaxCurve(8.5f, 12.5f);
        // Zero start speed and gravity leave velocityOverLifetime and noise as the only motion.
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.042f, 0.102f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, 360f * Mathf.Deg2Rad);
        main.gravityModifier = 0f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 1600;
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

        var emission = system.emission;
        emission.enabled = false;
        emission.rateOverTime = 140f;

        var shape = system.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(48f, 1.5f, 48f);
        shape.position = new Vector3(0f, 12.5f, 0f);

        var velocity = system.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;
        velocity.x = new ParticleSystem.MinMaxCurve(-0.32f, 0.42f);
        velocity.y = new ParticleSystem.MinMaxCurve(-1.42f, -0.86f);
        velocity.z = new ParticleSystem.MinMaxCurve(-0.28f, 0.34f);

        var rotation = system.rotationOverLifetime;
        rotation.enabled = true;
        rotation.z = new ParticleSystem.MinMaxCurve(-0.75f, 0.75f);

        var noise = system.noise;
        noise.enabled = true;
        noise.separateAxes = true;
        noise.strengthX = 0.36f;
        noise.strengthY = 0.14f;
        noise.strengthZ = 0.36f;
        noise.frequency = 0.23f;
        noise.scrollSpeed = 0.21f;
        noise.quality = ParticleSystemNoiseQuality.Low;

        var collision = system.collision;
        collision.enabled = true;
        collision.type = ParticleSystemCollisionType.World;
        collision.mode = ParticleSystemCollisionMode.Collision3D;
        collision.quality = ParticleSystemCollisionQuality.Low;
        // Full lifetime loss kills a flake on its first hit, so flakes never bounce or pile up.
        collision.lifetimeLoss = 1f;
        collision.radiusScale = 0.5f;
        collision.collidesWith = mask;
        lastCollisionMask = mask;

        var renderer = root.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sharedMaterial = material;
        // Unity measures this as a fraction of the viewport, so flakes close to the camera are
        // capped at a small on-screen size.
        renderer.maxParticleSize = 0.016f;
        renderer.minParticleSize = 0f;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

    private void ApplyProfile(int falling, int quality, float fade)
    {
        // Falling values of 2 and above count as heavy, and quality is clamped; for example,
        // falling 3 with quality 5 gives heavy with q 2, so 4600 particles and 440 per second.
        bool heavy = falling >= 2;
        int q = Mathf.Clamp(quality, 0, 2);

        // Size, count and drift only change with falling or q; resetting lastFade forces the rate
        // and tint below to be recomputed for the new profile.
        if (falling != lastFalling || q != lastQuality)
        {
            lastFalling = falling;
            lastQuality = q;
            var main = system.main;
            main.maxParticles = heavy
                ? (q == 2 ? 4600 : q == 0 ? 1500 : 3400)
                : (q == 2 ? 2200 : q == 0 ? 750 : 1600);
            main.startSize = heavy
                ? new ParticleSystem.MinMaxCurve(0.048f, 0.118f)
                : new ParticleSystem.MinMaxCurve(0.042f, 0.102f);

            var velocity = system.velocityOverLifetime;
            if (heavy)
            {
                velocity.x = new ParticleSystem.MinMaxCurve(-0.55f, 0.95f);
                velocity.y = new ParticleSystem.MinMaxCurve(-2.05f, -1.25f);
                velocity.z = new ParticleSystem.MinMaxCurve(-0.45f, 0.65f);
            }
            else
            {
                velocity.x = new ParticleSystem.MinMaxCurve(-0.32f, 0.42f);
                velocity.y = new ParticleSystem.MinMaxCurve(-1.42f, -0.86f);
                velocity.z = new ParticleSystem.MinMaxCurve(-0.28f, 0.34f);
            }
            lastFade = -1f;
        }

        float night = NightBlend();
        // The thresholds stop tiny fade or clock changes from rewriting emission and material
        // every frame.
        if (Mathf.Abs(fade - lastFade) > 0.005f || Mathf.Abs(night - lastNightBlend) > 0.01f)
        {
            lastFade = fade;
            lastNightBlend = night;
            // For example, light snow at q 1 with fade 0.5 emits 70 flakes per second.
            float rate = heavy ? (q == 2 ? 440f : q == 0 ? 150f : 320f) : (q == 2 ? 185f : q == 0 ? 65f : 140f);
            var emission = system.emission;
            emission.rateOverTime = rate * fade;

            // At night red is scaled most and blue least, so flakes turn darker and bluer.
            var nightColor = new Color(baseColor.r * 0.52f, baseColor.g * 0.56f, baseColor.b * 0.65f, baseColor.a * 0.92f);
            var color = Color.Lerp(baseColor, nightColor, night);
            // Alpha is scaled by fade as well as the rate, so flakes thin out and grow fainter
            // together.
            color.a *= fade;
            if (material.HasProperty(UnlitColorId)) material.SetColor(UnlitColorId, color);
            if (material.HasProperty(ColorId)) material.SetColor(ColorId, color);
        }
    }

    internal static float NightBlend()
    {
        var time = TimeOfDay.Instance;
        // Zero up to normalized time 0.55 and one from 0.8, eased in between; at 0.675 InverseLerp
        // gives 0.5 and SmoothStep keeps 0.5. Without a TimeOfDay it returns 0, the day tint.
        return time ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 0.8f, time.normalizedTimeOfDay)) : 0f;
    }

    private static bool WeatherSuppressed(string mutedWeathers)
    {
        string weather = WeatherNames.Current();
        // A missing weather or "None" never suppresses snow.
        if (string.IsNullOrEmpty(weather) || string.Equals(weather, "None", StringComparison.OrdinalIgnoreCase)) return false;
        // The built-in wet weathers always suppress, whatever mutedWeathers holds.
        if (WeatherNames.Contains(BuiltInWetWeathers, weather)) return true;
        return !string.IsNullOrWhiteSpace(mutedWeathers) && WeatherNames.Contains(mutedWeathers, weather);
    }

    private bool MoonXmasSnowfallUp(string sceneName)
    {
        float now = Time.unscaledTime;
        // The scene is scanned at most every 0.5 seconds of unscaled time; calls in between get
        // the cached answer.
        if (now < nextSceneScan) return sceneSnowUp;
        nextSceneScan = now + 0.5f;
        sceneSnowUp = false;
        if (string.IsNullOrEmpty(sceneName)) return false;
        var scene = SceneManager.GetSceneByName(sceneName);
        if (!scene.IsValid() || !scene.isLoaded) return false;
        foreach (var root in scene.GetRootGameObjects())
        {
            if (!root || !root.activeInHierarchy) continue;
            // A named root object counts only if its own particle system is emitting; a
            // non-emitting one leaves the scan going.
            if (root.name == "GordionXmas_Snowfall") { sceneSnowUp = HasActiveFlakes(root); if (sceneSnowUp) return true; continue; }
            if (root.name != "XmasTidewater") continue;
            var child = root.transform.Find("Xmas_Snowfall");
            if (child && child.gameObject.activeInHierarchy && HasActiveFlakes(child.gameObject)) { sceneSnowUp = true; return true; }
        }
        return false;
    }

    private static bool HasActiveFlakes(GameObject go)
    {
        var ps = go.GetComponent<ParticleSystem>();
        // An object without a ParticleSystem counts as not snowing.
        return ps && ps.emission.enabled;
    }

    public void Dispose()
    {
        // Destroying the root takes the particle system with it; the material was cloned in the
        // constructor, so it is destroyed here too.
        if (root) UnityEngine.Object.Destroy(root);
        root = null;
        system = null;
        if (material) UnityEngine.Object.Destroy(material);
    }
}
