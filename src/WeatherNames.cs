/*
 * Decorates snowy moon landings for Christmas and reads the current weather name.
 * WeatherNames.Current caches one name per level and weather for half a second. It takes the name
 * from a reflected weather add-on method when that exists, and from the game's weather enum
 * otherwise; Contains matches that name against a comma list. ChristmasDecor.Tick is called
 * repeatedly with the loaded moon. It rescans entrances, keeps one Face per entrance, builds at
 * most one face per call, then hides far frames and animates near ones; EndLanding or Dispose
 * tears it all down. Each DoorWrap owns one frame's mesh, renderer and spill light, shares
 * reference-counted materials with the others, and gets its geometry from DoorWrapMesh.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Random = System.Random;

namespace SnowDay;

// Weather Registry replaces LevelWeatherType with a mod-defined name. The
// result is cached for half a second per level and weather.
internal static class WeatherNames
{
    /// <summary>
    /// Set after the first lookup, so the add-on type is searched for only once, whether or not it
    /// is found.
    /// </summary>
    static bool looked;
    /// <summary>
    /// Null when the add-on is absent or after a call to it has thrown; from then on only the enum
    /// name is used.
    /// </summary>
    static System.Reflection.MethodInfo getWeather;
    static string lastName = "";
    static SelectableLevel lastLevel;
    static LevelWeatherType lastWeather;
    static float nextLookup;

    internal static string Current()
    {
        SelectableLevel level = StartOfRound.Instance?.currentLevel;
        if (!level) return "";
        // A cached name is reused only while the level object, its weather enum and the
        // half-second window all still hold.
        if (level == lastLevel && lastWeather == level.currentWeather &&
            Time.unscaledTime < nextLookup) return lastName;

        lastLevel = level;
        lastWeather = level.currentWeather;
        nextLookup = Time.unscaledTime + 0.5f;
        if (!looked)
        {
            looked = true;
            // A missing type or method leaves getWeather null; the method found must take no
            // parameters and is invoked with no target.
            getWeather = AccessTools.TypeByName("WeatherRegistry.WeatherManager")
                ?.GetMethod("GetCurrentLevelWeather", Type.EmptyTypes);
        }

        if (getWeather != null)
        {
            try
            {
                // Any exception from this call disables the add-on path for the rest of the
                // session.
                object weather = getWeather.Invoke(null, null);
                // The Name property is read reflectively; a null result, a missing property or an
                // empty name falls through to the enum.
                string name = weather?.GetType().GetProperty("Name")?.GetValue(weather) as string;
                if (!string.IsNullOrEmpty(name)) return lastName = name;
            }
            catch (Exception) { getWeather = null; }
        }

        return lastName = level.currentWeather.ToString();
    }

    // Comma-separated, whitespace-tolerant, case-insensitive.
    internal static bool Contains(string list, string name)
    {
        // Blank names never match, so an empty weather name cannot hit the empty entry in a list
        // such as "Rainy,,Foggy".
        if (string.IsNullOrWhiteSpace(name)) return false;
        ReadOnlySpan<char> rest = list.AsSpan();
        while (!rest.IsEmpty)
        {
            int comma = rest.IndexOf(',');
            // With list "Snowy, Blizzard" and name "blizzard", the slice "Snowy" fails, then "
            // Blizzard" is trimmed and matches ignoring case.
            if ((comma < 0 ? rest : rest[..comma]).Trim().Equals(name.AsSpan(),
                StringComparison.OrdinalIgnoreCase)) return true;
            // No comma means this was the last entry; a trailing comma leaves an empty rest, which
            // ends the loop.
            if (comma < 0) break;
            rest = rest[(comma + 1)..];
        }

        return false;
    }
}

// Christmas: lit garlands around entrances, optional extra props and an
// evergreen near the ship. Brightness changes only retint what is loaded.
internal sealed class ChristmasDecor : IDisposable
{
    readonly ManualLogSource log;
    HolidayProps props;
    GameObject tree;
    /// <summary>
    /// Settings in force for the current build; a mismatch with live settings triggers a rebuild,
    /// or for dim only a retint.
    /// </summary>
    bool lights, extras, dim;
    /// <summary>
    /// failed stays set until EndLanding, so a landing that threw is not retried every tick.
    /// </summary>
    bool generated, treeAttempted, failed;
    /// <summary>
    /// Scene handle of the decorated moon; -1 means nothing is built.
    /// </summary>
    int handle = -1;
    float nextScan;
    /// <summary>
    /// One Face per known entrance; pending holds faces whose visuals are not built yet, in
    /// discovery order.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<EntranceTeleport, Face> faces = new();
    readonly System.Collections.Generic.Queue<Face> pending = new();
    /// <summary>
    /// Scratch list that lets Discover remove dictionary entries without modifying the dictionary
    /// while iterating it.
    /// </summary>
    readonly System.Collections.Generic.List<EntranceTeleport> removed = new();

    internal ChristmasDecor(ManualLogSource log) { this.log = log; }

    internal void Tick(Scene moon, StartOfRound round, Transform ship, bool allowed)
    {
        bool wantLights = Settings.EntranceLights.Value,
             wantExtras = Settings.ExtraDecor.Value;
        // A disallowed landing, or both features switched off, clears everything built so far.
        if (!allowed || (!wantLights && !wantExtras)) { EndLanding(); return; }

        // The dungeon finishing counts as a change below, so the landing is rebuilt once
        // generation completes.
        bool done = RoundManager.Instance && RoundManager.Instance.dungeonCompletedGenerating;

        try
        {
            if (handle != moon.handle || lights != wantLights ||
                extras != wantExtras || done != generated)
            {
                // On the first call for a moon handle is -1 and this clears nothing; later changes
                // wipe faces, tree and props, and reset failed so a retry happens.
                EndLanding();
                handle = moon.handle;
                lights = wantLights;
                extras = wantExtras;
                generated = done;
                dim = Settings.LightBrightness.Value == HolidayBrightness.Dim;
                if (extras)
                {
                    // Props load only when extras are wanted, so props stays null on a lights-only
                    // landing.
                    props = HolidayProps.Load();
                    props.Brightness(dim);
                }
            }

            if (failed)
                return;

            bool wantDim = Settings.LightBrightness.Value == HolidayBrightness.Dim;
            // Only loaded props are retinted here; door wraps receive the dim flag through Animate
            // on every tick.
            if (wantDim != dim)
            {
                dim = wantDim;
                props?.Brightness(dim);
            }

            // Entrances can turn up mid-landing, so discovery repeats every
            // few seconds rather than once per visit.
            if (Time.unscaledTime >= nextScan)
            {
                Discover(moon, ship);
                // Rescan every 3 s while the dungeon is still generating, and every 6 s after.
                nextScan = Time.unscaledTime + (generated ? 6f : 3f);
            }

            // At most one face is built per tick, which spreads mesh and material work over
            // several frames.
            if (pending.Count != 0)
                BuildFace(pending.Dequeue(), moon.name, round.randomMapSeed);

            Camera camera = round.activeCamera ? round.activeCamera : round.localPlayerController.gameplayCamera;
            if (camera) Animate(camera.transform.position);
        }
        catch (Exception e)
        {
            // Any exception removes all visuals and marks the landing failed.
            ClearVisuals();
            failed = true;
            log.LogWarning($"Holiday decorations unavailable on {moon.name}: {e}");
        }
    }

    void Discover(Scene moon, Transform ship)
    {
        // Finds entrances in every loaded scene; inactive ones and those in scenes that are not
        // loaded are skipped.
        EntranceTeleport[] all = UnityEngine.Object.FindObjectsByType<EntranceTeleport>(FindObjectsSortMode.None);
        EntranceTeleport native = null;
        foreach (EntranceTeleport entrance in all)
        {
            if (!entrance.isActiveAndEnabled || !entrance.gameObject.scene.isLoaded)
                continue;

            // native ends up as the building-side entrance with id 0 that is closest to the ship,
            // or null; it is passed to tree placement.
            if (entrance.isEntranceToBuilding && entrance.entranceId == 0 &&
                (!native || (entrance.transform.position - ship.position).sqrMagnitude <
                    (native.transform.position - ship.position).sqrMagnitude))
                native = entrance;
            // A known entrance whose id, side, arrival point or pose changed loses its visuals and
            // gets a fresh Face.
            if (faces.TryGetValue(entrance, out Face face))
            {
                if (face.StillMatches(entrance)) continue;
                face.Remove();
            }

            Face created = new(entrance);
            // Replacing the entry can leave a stale Face in pending; BuildFace detects it and
            // skips it.
            faces[entrance] = created;
            pending.Enqueue(created);
        }

        // Faces of destroyed, disabled or unloaded entrances are collected, then removed.
        removed.Clear();
        foreach (var pair in faces)
            if (!pair.Key || !pair.Key.isActiveAndEnabled || !pair.Key.gameObject.scene.isLoaded)
                removed.Add(pair.Key);
        foreach (EntranceTeleport entrance in removed)
        {
            faces[entrance].Remove();
            faces.Remove(entrance);
        }

        bool discovered = pending.Count != 0;
        // New faces mean the scene changed, so the placement index is rebuilt before they are
        // built or a tree is placed.
        if (discovered)
            Placement.RefreshIndex();

        if (!extras) return;
        // A tree already in the scene wins: ours is removed and the attempt flag reset so one can
        // be placed if that tree goes away.
        if (Placement.NativeTreePresent(moon)) { RemoveRoot(tree); tree = null; treeAttempted = false; return; }
        // Tree placement is tried once; after a failed attempt it is retried only when new
        // entrances appear.
        if (tree || (treeAttempted && !discovered)) return;
        // Without new faces the index may be stale, so it is refreshed before the scene tree is
        // checked again.
        if (!discovered) { Placement.RefreshIndex(); if (Placement.NativeTreePresent(moon)) return; }
        treeAttempted = true;
        // The seed depends only on the moon name, so a moon gets the same tree placement and shape
        // on every visit.
        int seed = TreeSeed(moon.name);
        if (!Placement.TryTree(moon, ship, native, seed, out Vector3 at)) return;
        tree = NewRoot(moon, "SnowDay_Xmas Evergreen");
        props.Tree(tree.transform, at, seed);
    }

    static int TreeSeed(string moon)
    {
        // Base-31 string hash starting at 181; the name "A" gives 181 * 31 + 65 = 5676.
        int hash = 181;
        foreach (char c in moon) hash = hash * 31 + c;
        return hash;
    }

    void BuildFace(Face face, string moon, int mapSeed)
    {
        EntranceTeleport entrance = face.Entrance;
        // Skips entrances gone since discovery and faces already replaced by a newer Face for the
        // same entrance.
        if (!entrance || !entrance.isActiveAndEnabled ||
            !faces.TryGetValue(entrance, out Face live) || live != face) return;
        try
        {
            // The face stays registered without visuals, so later scans leave it alone unless the
            // entrance moves.
            if (!Placement.TryDoor(entrance, moon, mapSeed, out DoorSite site))
            {
                log.LogDebug($"No bounded holiday frame at {moon} entrance {entrance.entranceId} ({entrance.name}).");
                return;
            }

            // The root lives in the entrance's scene and unloads with it; the wrap and props are
            // parented under it.
            face.Root = NewRoot(entrance.gameObject.scene, "SnowDay_Xmas Entrance " + entrance.entranceId);
            if (lights)
                face.Wrap = DoorWrap.Create(face.Root.transform, site.Floor, site.Front, site.Width, site.Height, site.Seed);
            if (extras)
                Placement.DressDoor(props, face.Root.transform, entrance, site);
        }
        catch (Exception e)
        {
            // A failed build removes only this face; other entrances and the landing carry on.
            face.Remove();
            log.LogWarning($"Holiday frame skipped at {entrance.name} ({moon}): {e}");
        }
    }

    void Animate(Vector3 eye)
    {
        // Tracks the two closest wraps within 18 m (squared 324); only those two get their spill
        // light.
        DoorWrap nearest = null, second = null;
        float best = 18f * 18f, next = best;
        // Spill-light candidates are collected only when the quality setting is HighEnd.
        bool highEnd = Settings.Quality.Value == Quality.HighEnd;
        foreach (Face face in faces.Values)
        {
            if (!face.Root || !face.Entrance) continue;
            DoorWrap wrap = face.Wrap;
            // Frames 110 m or more away (squared 12100) are deactivated, measured from the wrap
            // center or from the entrance when there is no wrap.
            if (((wrap?.Center ?? face.Entrance.transform.position) - eye).sqrMagnitude >= 110 * 110) { if (face.Root.activeSelf) face.Root.SetActive(false); continue; }
            if (!face.Root.activeSelf) face.Root.SetActive(true);
            if (!highEnd || wrap == null) continue;
            float sqrDistance = ((wrap?.Center ?? face.Entrance.transform.position) - eye).sqrMagnitude;
            if (sqrDistance >= next) continue;
            // A wrap at 5 m (25) becomes nearest; one at 3 m (9) then demotes it to second with
            // next 25; a third at 4 m (16) replaces only second.
            if (sqrDistance < best) { (second, next) = (nearest, best); (nearest, best) = (wrap, sqrDistance); }
            else { (second, next) = (wrap, sqrDistance); }
        }

        // Netcode time is shared across clients; Unity's game clock is not.
        // The fallback keeps effects alive between NetworkManager sessions.
        NetworkManager net = NetworkManager.Singleton;
        // Taking server time modulo 4096 s keeps the float small enough to hold fractional
        // precision while clients stay in step.
        float time = net != null && net.IsListening
            ? (float)(net.ServerTime.Time % 4096.0)
            : Time.unscaledTime;
        // Hidden frames are not ticked, so their lights and properties stay as they were.
        foreach (Face face in faces.Values)
            if (face.Wrap != null && face.Root && face.Root.activeSelf)
                face.Wrap.Tick(time, dim, ReferenceEquals(face.Wrap, nearest) || ReferenceEquals(face.Wrap, second));
    }

    static GameObject NewRoot(Scene scene, string name)
    {
        GameObject root = new(name);
        // New objects start in the active scene, so each root is moved into the scene it
        // decorates.
        SceneManager.MoveGameObjectToScene(root, scene);
        return root;
    }

    static void RemoveRoot(GameObject root)
    {
        if (!root) return;
        // Deactivated first because Destroy takes effect only at the end of the frame.
        root.SetActive(false);
        UnityEngine.Object.Destroy(root);
    }

    void ClearVisuals()
    {
        // Frees everything built for this landing, including props and the shared placement index,
        // but keeps handle and settings for Tick to compare against.
        foreach (Face face in faces.Values) face.Remove();
        faces.Clear();
        pending.Clear();
        removed.Clear();
        RemoveRoot(tree);
        tree = null;
        treeAttempted = false;
        props?.Dispose();
        props = null;
        Placement.ClearIndex();
    }

    internal void EndLanding()
    {
        // With no landing tracked there is nothing to clear, so repeated calls and Dispose return
        // at once.
        if (handle == -1) return;
        ClearVisuals();
        handle = -1;
        // Zero forces an immediate scan on the next landing.
        nextScan = 0f;
        failed = false;
    }

    public void Dispose() => EndLanding();

    /// <summary>
    /// Snapshot of an entrance at discovery, used to detect later changes, plus the visuals built
    /// for it.
    /// </summary>
    sealed class Face
    {
        internal readonly EntranceTeleport Entrance;
        readonly int id;
        readonly bool outside;
        readonly Vector3 position;
        readonly Quaternion rotation;
        readonly Transform arrival;
        internal GameObject Root;
        internal DoorWrap Wrap;

        internal Face(EntranceTeleport e)
        {
            Entrance = e;
            id = e.entranceId;
            outside = e.isEntranceToBuilding;
            position = e.transform.position;
            rotation = e.transform.rotation;
            arrival = e.entrancePoint;
        }

        /// <summary>
        /// Matches while id, side and arrival transform are unchanged, movement is under 5 cm
        /// (squared 0.0025) and rotation under 2 degrees.
        /// </summary>
        internal bool StillMatches(EntranceTeleport e) =>
            id == e.entranceId && outside == e.isEntranceToBuilding &&
            arrival == e.entrancePoint &&
            (position - e.transform.position).sqrMagnitude < 0.0025f &&
            Quaternion.Angle(rotation, e.transform.rotation) < 2f;

        /// <summary>
        /// May run more than once for one face; each step checks for null before releasing.
        /// </summary>
        internal void Remove()
        {
            Wrap?.Dispose();
            Wrap = null;
            RemoveRoot(Root);
            Root = null;
        }
    }
}

// LED strings framing a door, with a pooled point light in front of it.
// A palette texture scrolled through UVs gives the traveling glints.
internal sealed class DoorWrap : IDisposable
{
    /// <summary>
    /// One palette column per bulb color; DoorWrapMesh samples columns by index.
    /// </summary>
    internal const int PaletteSize = 8;
    /// <summary>
    /// Converted from sRGB to linear when the palette is built, where the fifth color is also
    /// darkened.
    /// </summary>
    static readonly Color[] Colors =
    {
        new(0.19f, 0.38f, 1.00f), new(0.62f, 0.20f, 1.00f), new(1.00f, 0.27f, 0.57f),
        new(0.10f, 0.92f, 0.42f), new(1.00f, 0.82f, 0.52f), new(1.00f, 0.12f, 0.13f),
        new(0.16f, 0.64f, 1.00f), new(0.96f, 0.36f, 0.90f)
    };
    static readonly int Emission = Shader.PropertyToID("_EmissiveColor");
    static readonly int EmissionUv = Shader.PropertyToID("_EmissiveColorMap_ST");
    static readonly int AlbedoUv = Shader.PropertyToID("_BaseColorMap_ST");
    /// <summary>
    /// Shared by every wrap and released when owners returns to zero.
    /// </summary>
    static Material wireMaterial, ledMaterial;
    static Texture2D palette;
    static int owners;
    readonly MaterialPropertyBlock properties = new();
    GameObject root;
    Mesh mesh;
    MeshRenderer renderer;
    Light spillLight;
    HDAdditionalLightData spillData;
    /// <summary>
    /// int.MinValue marks a wrap that has never ticked, so the first Tick always sets the light
    /// intensity.
    /// </summary>
    int lastStep = int.MinValue;
    float phase;
    float height;
    bool dimmed;
    /// <summary>
    /// Set once this wrap has counted itself in owners, so Dispose decrements the count at most
    /// once.
    /// </summary>
    bool ownsMaterials;

    // Middle of the door frame in world space.
    public Vector3 Center => root
        ? root.transform.TransformPoint(Vector3.up * (height * 0.5f))
        : Vector3.zero;

    public static DoorWrap Create(Transform parent, Vector3 floor, Vector3 front,
        float width, float height, int seed)
    {
        if (!parent || width <= 0 || height <= 0)
            throw new ArgumentException("Door wrap requires a parent and positive dimensions.");
        // Facing is flattened to horizontal; a vertical or zero vector fails the length check
        // after normalizing.
        front = Vector3.ProjectOnPlane(front, Vector3.up).normalized;
        if (front.sqrMagnitude < 0.5f)
            throw new ArgumentException("Door wrap requires a horizontal facing.");
        DoorWrap wrap = new();
        try
        {
            wrap.Build(parent, floor, front, width, height, seed);
            return wrap;
        }
        catch
        {
            // A partial build is torn down, including any material ownership already taken, before
            // the exception continues.
            wrap.Dispose();
            throw;
        }
    }

    void Build(Transform parent, Vector3 floor, Vector3 front, float width, float height, int seed)
    {
        this.height = height;
        // Uses the low 16 bits of the seed: seed 32768 gives 0.5, which offsets the glint scroll
        // and picks the spill color between its two ends.
        phase = (seed & 65535) / 65536f;
        root = new GameObject("Christmas door wrap");
        // Inactive while it is assembled, so the renderer and light never show half set up.
        root.SetActive(false);
        // Local +Z points along front and local Y is up; mesh and light positions are laid out in
        // that frame.
        root.transform.SetPositionAndRotation(floor, Quaternion.LookRotation(front, Vector3.up));
        // Keeps the world floor position and facing when the parent is transformed.
        root.transform.SetParent(parent, true);

        AcquireMaterials();
        mesh = DoorWrapMesh.Make(width, height, seed);
        root.AddComponent<MeshFilter>().sharedMesh = mesh;
        renderer = root.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { wireMaterial, ledMaterial };
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = LightProbeUsage.Off;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;

        GameObject lightObject = new("Pooled light from the door LEDs");
        lightObject.transform.SetParent(root.transform, false);
        // Right of center, about three quarters of the way up, 0.66 m in front of the frame.
        lightObject.transform.localPosition = new Vector3(width * 0.12f, height * 0.72f, 0.66f);
        spillLight = lightObject.AddComponent<Light>();
        spillLight.type = LightType.Point;
        spillLight.shadows = LightShadows.None;
        spillLight.enabled = false;
        spillData = lightObject.AddComponent<HDAdditionalLightData>();
        spillData.EnableShadows(false);
        spillData.affectsVolumetric = false;
        spillData.color = Color.Lerp(new Color(.55f, .59f, 1f), new Color(.94f, .62f, .9f), phase);
        // Width 1.5 gives 1.7, clamped to 2; any width above 3.625 reaches the 3.4 cap.
        spillData.range = Mathf.Clamp(width * 0.8f + 0.5f, 2f, 3.4f);
        // Sets the initial properties and light intensity before the object becomes visible.
        Tick(0f, false, false);
        root.SetActive(true);
    }

    void AcquireMaterials()
    {
        // Counted before the shader check, so if it throws, the Dispose in Create still balances
        // the count.
        owners++;
        ownsMaterials = true;
        if (ledMaterial) return;
        Shader shader = Shader.Find("HDRP/Lit");
        if (!shader || !shader.isSupported)
            throw new InvalidOperationException("The HDRP/Lit shader for entrance LEDs is unavailable.");

        wireMaterial = new Material(shader) { name = "Christmas insulated cord" };
        wireMaterial.SetColor("_BaseColor", new Color(.027f, .058f, .046f));
        wireMaterial.SetFloat("_Smoothness", .36f);

        // One palette serves base color and emission; animation comes from
        // UVs, not texture writes.
        palette = MakePalette();

        ledMaterial = new Material(shader) { name = "Christmas multicolor door LEDs" };
        ledMaterial.SetColor("_BaseColor", Color.white);
        ledMaterial.SetTexture("_BaseColorMap", palette);
        ledMaterial.SetFloat("_Smoothness", .57f);
        ledMaterial.SetTexture("_EmissiveColorMap", palette);
        // Base emission on the material; Tick overrides it per renderer through the property
        // block.
        ledMaterial.SetColor(Emission, Color.white * 1480f);
        ledMaterial.EnableKeyword("_EMISSIVE_COLOR_MAP");
    }

    static Texture2D MakePalette()
    {
        // 8 columns of bulb colors by 64 rows of glint steps; the last argument makes the texture
        // linear.
        Texture2D texture = new(PaletteSize, PaletteSize * 8,
            TextureFormat.RGBA32, false, true)
        { name = "Christmas bulb colors and traveling glints" };
        // Clamp across stops bulb columns blending over the edges; repeat along V lets the scroll
        // loop.
        texture.wrapModeU = TextureWrapMode.Clamp;
        texture.wrapModeV = TextureWrapMode.Repeat;
        texture.filterMode = FilterMode.Bilinear;
        Color[] pixels = new Color[PaletteSize * PaletteSize * 8];
        for (int glint = 0; glint < PaletteSize * 8; glint++)
        {
            // One cosine cycle over the 64 rows: row 0 gives level 1 and row 32 gives 0.64, so
            // each bulb pulses between 64% and full.
            float wave = glint * (Mathf.PI * 2 / (PaletteSize * 8));
            float level = .64f + .36f * Mathf.SmoothStep(0, 1,
                Mathf.Cos(wave) * .5f + .5f);
            for (int bulb = 0; bulb < PaletteSize; bulb++)
            {
                Color color = Colors[bulb].linear *
                    (level * (bulb == 4 ? .65f : 1f));
                color.a = 1;
                pixels[glint * PaletteSize + bulb] = color;
            }
        }
        texture.SetPixels(pixels);
        // Uploads once and drops the CPU copy; the texture is never written again.
        texture.Apply(false, true);
        return texture;
    }

    // Property updates are stepped twelve times a second.
    public void Tick(float time, bool dim, bool spill)
    {
        if (!root) return;
        // Spill is updated before the step check, so the light follows nearest-wrap changes at
        // once.
        if (spillLight.enabled != spill) spillLight.enabled = spill;
        int step = Mathf.FloorToInt(time * 12f);
        // Returns unless a new 1/12 s step began or dim changed; times 1.00 and 1.05 both give
        // step 12.
        if (step == lastStep && dimmed == dim) return;
        if (lastStep == int.MinValue || dimmed != dim)
            spillData.SetIntensity(dim ? 290f : 850f, LightUnit.Lumen);
        lastStep = step;
        dimmed = dim;
        // The glint offset cycles once every 1 / 0.18, about 5.6 s, shifted for each wrap by
        // phase.
        float glint = Mathf.Repeat(time * 0.18f + phase, 1f);
        Vector4 scroll = new(1, 1, 0, glint);
        properties.SetVector(EmissionUv, scroll);
        // The base color scrolls along with the emission.
        properties.SetVector(AlbedoUv, scroll);
        float level = dim ? 610f : 1480f;
        properties.SetVector(Emission, new Vector4(level, level, level, 1f));
        // Applied to material index 1 only, the LED submesh; the cord keeps its plain material.
        renderer.SetPropertyBlock(properties, 1);
    }

    public void Dispose()
    {
        if (root) root.SetActive(false);
        Release(root);
        Release(mesh);
        root = null;
        mesh = null;
        if (!ownsMaterials) return;
        ownsMaterials = false;
        // Shared assets are destroyed only by the last owner.
        if (--owners != 0) return;
        Release(ledMaterial);
        Release(wireMaterial);
        Release(palette);
        ledMaterial = null;
        wireMaterial = null;
        palette = null;
    }

    static void Release(UnityEngine.Object asset)
    {
        if (!asset) return;
        // Destroy is used in play mode; otherwise DestroyImmediate.
        if (Application.isPlaying) UnityEngine.Object.Destroy(asset);
        else UnityEngine.Object.DestroyImmediate(asset);
    }
}

// Builds the cord and bulb geometry of a door wrap: three strands around the
// frame, each a tube with small lens-shaped bulbs along it.
internal sealed class DoorWrapMesh
{
    /// <summary>
    /// Sides of the cord tube's cross-section and segments around each bulb.
    /// </summary>
    const int WireSides = 5,
        LensSides = 6;

    // Radius of the cord tube.
    const float WireRadius = 0.008f;

    /// <summary>
    /// Seeded per wrap, so the same seed always yields the same geometry.
    /// </summary>
    readonly System.Random random;
    readonly System.Collections.Generic.List<Vector3> vertices = new();
    readonly System.Collections.Generic.List<Vector2> uv = new();
    /// <summary>
    /// Index lists for submesh 0, the cord, and submesh 1, the bulbs, matching the wrap's two
    /// materials.
    /// </summary>
    readonly System.Collections.Generic.List<int> wire = new(),
        leds = new();

    DoorWrapMesh(int seed) { random = new System.Random(seed); }

    internal static Mesh Make(float width, float height, int seed)
    {
        DoorWrapMesh builder = new(seed);
        // Three strands, each a little wider, taller and further out.
        for (int which = -1; which <= 1; which++)
            builder.String(width, height, which);

        Mesh mesh = new() { name = "Snow Day Christmas door geometry" };
        // 16-bit indices reach at most 65535 vertices; larger meshes switch to 32-bit.
        if (builder.vertices.Count > 65535)
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.SetVertices(builder.vertices);
        mesh.SetUVs(0, builder.uv);
        mesh.subMeshCount = 2;
        mesh.SetTriangles(builder.wire, 0);
        mesh.SetTriangles(builder.leds, 1);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        // Passing true frees the CPU-side copy, so the mesh cannot be read or edited afterwards.
        mesh.UploadMeshData(true);
        return mesh;
    }

    /// <summary>
    /// Uniform float between min and max from the seeded generator.
    /// </summary>
    float Between(float min, float max) => Mathf.Lerp(min, max, (float)random.NextDouble());

    // A closed loop around the frame: up the left jamb, across the head with
    // a sag, down the right jamb and back along the floor.
    void String(float width, float height, int which)
    {
        // For which -1, 0 and 1 and a 1 m door: half-widths 0.598, 0.65 and 0.702; tops at height
        // + 0.174, + 0.212 and + 0.25; bottoms at 0.021, 0.033 and 0.045.
        float halfWidth = width * 0.5f + 0.15f + which * 0.052f,
            top = height + 0.212f + which * 0.038f,
            bottom = 0.021f + (which + 1) * 0.012f;
        // Bottom left, top left, top right, bottom right; edge n runs from corner n to the next,
        // wrapping round.
        Vector2[] corners = {
            new(-halfWidth, bottom),
            new(-halfWidth, top),
            new(halfWidth, top),
            new(halfWidth, bottom)
        };

        System.Collections.Generic.List<Vector3> cord = new();
        // Color of the previous bulb, kept across edges so neighbours at corners also differ.
        int lastColor = -1;
        // along totals finished edge lengths; phase offsets this strand's wobble and its glint
        // sampling.
        float along = 0f, phase = Between(0f, Mathf.PI * 2f);
        for (int edge = 0; edge < 4; edge++)
        {
            Vector2 a = corners[edge],
                b = corners[(edge + 1) % 4];
            float length = Vector2.Distance(a, b);
            float turns = Between(2.1f, 3.3f);
            // The sag keeps the strand at least 4 mm above the door top: for which = -1 the cap is
            // 0.174 - 0.004 = 0.17, below any random draw.
            float sag = Mathf.Min(Between(0.19f, 0.27f), top - height - 0.004f);

            Vector3 Pose(float f)
            {
                Vector2 p = Vector2.Lerp(a, b, f);
                // depth is zero at both ends of an edge, so sag and wobble vanish at the corners
                // and adjacent edges meet.
                float depth = Mathf.Sin(Mathf.PI * f),
                    wobble = Mathf.Sin(Mathf.PI * 2 * f * turns + phase);
                if (edge == 1) p.y -= depth * (sag - 0.007f * (1f + wobble));
                // The jambs wobble sideways.
                if (edge == 0 || edge == 2) p.x += depth * 0.032f * wobble;
                // Each strand sits a little further from the wall.
                return new Vector3(p.x, p.y, .122f + .014f * which + .027f * depth * wobble);
            }

            // About twelve cord points per meter of edge.
            int points = Mathf.Max(1, Mathf.CeilToInt(length * 12f));
            // Points stop just short of the edge end, which is the next edge's first point, so no
            // corner repeats; a 0.6 m edge gets ceil(7.2) = 8 points.
            for (int n = 0; n < points; n++) cord.Add(Pose((float)n / points));

            float stepAlong = Between(0.02f, 0.08f), leftAlong = along;
            // Bulbs stop 22 mm before the edge end; spacing is 83 to 122 mm, and 42% wider along
            // the floor.
            while (stepAlong < length - 0.022f)
            {
                // Adjacent bulbs, also across corners, never share a color.
                int color = random.Next(DoorWrap.PaletteSize);
                // Adding 1 to 7, modulo 8, always lands on a different color.
                if (color == lastColor) color = (color + 1 + random.Next(7)) % DoorWrap.PaletteSize;
                lastColor = color;
                float size = Between(0.027f, 0.040f) * (edge == 3 ? 0.66f : 1f);
                // Tilt always has positive up and outward parts, so bulbs lean upward and away
                // from the wall.
                Vector3 axis = new Vector3(Between(-0.65f, 0.65f), Between(.28f, 1f), 0.55f).normalized;
                // u centers the sample in the chosen column; v follows distance along the loop, so
                // the scrolling glint travels along the strand.
                Vector2 sample = new((color + 0.5f) / DoorWrap.PaletteSize,
                    (leftAlong + stepAlong) * 0.39f + phase + Between(-0.14f, 0.14f));
                // The bulb sits 12 mm out from the cord along its own axis.
                Lens(Pose(stepAlong / length) + axis * 0.012f, axis, size, sample);
                stepAlong += Between(0.083f, 0.122f) * (edge == 3 ? 1.42f : 1f);
            }

            along += length;
        }

        Cord(cord);
    }

    void Cord(System.Collections.Generic.List<Vector3> points)
    {
        // Indices are offset past vertices already added by earlier strands and bulbs.
        int offset = vertices.Count;
        for (int point = 0; point < points.Count; point++)
        {
            // Central difference with wraparound, since the cord is a closed loop.
            Vector3 tangent = (points[(point + 1) % points.Count] -
                points[(point + points.Count - 1) % points.Count]).normalized;
            // Each ring lies perpendicular to the tangent, built using the wall normal (+Z) as
            // reference.
            Vector3 across = Vector3.Cross(tangent, Vector3.forward).normalized,
                up = Vector3.Cross(tangent, across);
            for (int side = 0; side < WireSides; side++)
            {
                float angle = side * Mathf.PI * 2f / WireSides;
                vertices.Add(points[point] + WireRadius *
                    (across * Mathf.Cos(angle) + up * Mathf.Sin(angle)));
                uv.Add(Vector2.zero);

                int next = (side + 1) % WireSides;
                int here = offset + point * WireSides,
                    ahead = offset + (point + 1) % points.Count * WireSides;
                // Two triangles form the quad between this side and the next on consecutive rings;
                // the last ring joins back to the first.
                Triangle(wire, here + side, here + next, ahead + side);
                Triangle(wire, here + next, ahead + next, ahead + side);
            }
        }
    }

    // Bulb profile along its axis, in units of the bulb size.
    static readonly float[] LensHeights = { -0.50f, -0.30f, 0.12f, 0.39f, 0.50f };
    /// <summary>
    /// Paired with the heights: the profile widens to 0.5 near the middle and narrows toward both
    /// tips.
    /// </summary>
    static readonly float[] LensRadii = { 0.16f, 0.40f, 0.50f, 0.35f, 0.04f };

    void Lens(Vector3 center, Vector3 axis, float size, Vector2 sample)
    {
        Quaternion orientation = Quaternion.FromToRotation(Vector3.up, axis);
        int offset = vertices.Count;
        for (int row = 0; row < LensHeights.Length; row++)
            for (int segment = 0; segment < LensSides; segment++)
            {
                float angle = segment * Mathf.PI * 2f / LensSides;
                Vector3 profile = new(LensRadii[row] * Mathf.Cos(angle),
                    LensHeights[row] * 1.62f, LensRadii[row] * Mathf.Sin(angle));
                vertices.Add(center + orientation * (profile * size));
                // All 30 vertices of a bulb share one UV, so each bulb shows a single palette
                // color that shifts as the texture scrolls.
                uv.Add(sample);
                // The first ring only adds vertices; each later ring is joined to the one below.
                if (row == 0) continue;

                int below = offset + (row - 1) * LensSides,
                    above = below + LensSides,
                    next = (segment + 1) % LensSides;
                Triangle(leds, below + segment, above + segment, above + next);
                Triangle(leds, below + segment, above + next, below + next);
            }
    }

    static void Triangle(System.Collections.Generic.List<int> indices, int a, int b, int c)
    {
        indices.Add(a);
        indices.Add(b);
        indices.Add(c);
    }
}
