/*
 * Loads decoration art from one gzip-compressed embedded resource and builds the meshes and a
 * single lit, emissive HDRP material from it. Load reads the parts in a fixed order: a header
 * check, three atlas textures, then the wreath, garland and tree meshes. Every created texture,
 * material and mesh is registered through Own so Dispose can destroy them all, including after a
 * partial load. Wreath, Garland and Tree each spawn one child object that uses the shared
 * material, picking a mesh and small variations from a seeded random generator, so the same seed
 * gives the same result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace SnowDay
{
    internal sealed class HolidayProps : IDisposable
    {
        const string Art = "SnowDay.Decor.Art.holiday-props.bin";
        /// <summary>
        /// Every Unity object this instance creates, kept in creation order so Dispose can destroy
        /// them newest first.
        /// </summary>
        readonly List<UnityEngine.Object> assets = new List<UnityEngine.Object>();
        /// <summary>
        /// The array lengths set how many meshes of each kind are read from the stream (2, 3, 2),
        /// so they must match the resource layout.
        /// </summary>
        readonly Mesh[] wreaths = new Mesh[2];
        readonly Mesh[] garlands = new Mesh[3];
        readonly Mesh[] trees = new Mesh[2];
        Material atlas;
        bool disposed;

        internal static HolidayProps Load()
        {
            HolidayProps result = new HolidayProps();
            try
            {
                // Built original props live in one gzip-compressed binary resource.
                using (Stream source = typeof(HolidayProps).Assembly.GetManifestResourceStream(Art)
                    ?? throw new FileNotFoundException("Missing Snow Day holiday prop art", Art))
                using (GZipStream decompressor = new GZipStream(source, CompressionMode.Decompress))
                using (BufferedStream buffered = new BufferedStream(decompressor, 64 * 1024))
                using (BinaryReader reader = new BinaryReader(buffered))
                {
                    // The header must match exactly before any payload is read.
                    if (reader.ReadUInt32() != 0x31504853u)
                        throw new InvalidDataException("Unknown holiday prop art version");
                    // The read order must follow the resource layout: atlas textures first, then
                    // wreaths, garlands and trees.
                    result.LoadAtlas(reader);
                    result.LoadMeshes(reader, result.wreaths, "Wreath");
                    result.LoadMeshes(reader, result.garlands, "Garland");
                    result.LoadMeshes(reader, result.trees, "Evergreen");
                }
                return result;
            }
            catch
            {
                // Destroys whatever was created before the failure, then rethrows the original
                // exception.
                result.Dispose();
                throw;
            }
        }

        T Own<T>(T asset) where T : UnityEngine.Object
        {
            // DontSave keeps the object out of scene saving and unloading, so its lifetime is
            // governed only by Dispose.
            asset.hideFlags = HideFlags.DontSave;
            assets.Add(asset);
            return asset;
        }

        void LoadAtlas(BinaryReader reader)
        {
            Shader shader = Shader.Find("HDRP/Lit");
            if (!shader) throw new InvalidOperationException("HDRP/Lit is unavailable for Snow Day decorations");

            // The mask is created with linear set to true, so its channels are sampled without
            // sRGB conversion; albedo and emission are treated as sRGB colour.
            Texture2D albedo = LoadTexture(reader, "Albedo", TextureFormat.DXT1, false);
            Texture2D mask = LoadTexture(reader, "Mask", TextureFormat.DXT5, true);
            Texture2D emission = LoadTexture(reader, "LEDs", TextureFormat.DXT1, false);

            atlas = Own(new Material(shader) { name = "Snow Day Christmas atlas", enableInstancing = true });
            atlas.SetTexture("_BaseColorMap", albedo);
            atlas.SetColor("_BaseColor", Color.white);
            atlas.SetTexture("_MaskMap", mask);
            atlas.SetFloat("_Metallic", 1f);
            atlas.SetFloat("_Smoothness", 1f);
            atlas.SetFloat("_MetallicRemapMin", 0f);
            atlas.SetFloat("_MetallicRemapMax", 1f);
            atlas.SetFloat("_SmoothnessRemapMin", 0f);
            atlas.SetFloat("_SmoothnessRemapMax", 1f);
            atlas.SetTexture("_EmissiveColorMap", emission);
            atlas.SetFloat("_UseEmissiveIntensity", 1f);
            atlas.SetFloat("_EmissiveIntensityUnit", 0f);
            atlas.SetColor("_EmissiveColorLDR", Color.white);
            // Sets the initial, undimmed emissive intensity before validation, so HDRP derives its
            // keywords from the final values.
            Brightness(false);
            HDMaterial.ValidateMaterial(atlas);
        }

        Texture2D LoadTexture(BinaryReader reader, string label, TextureFormat format, bool linear)
        {
            // Unity's exact DXT1/DXT5 byte counts for 512x512 with a full mip chain.
            int expected = format == TextureFormat.DXT5 ? 349552 : 174776;
            // Each texture is prefixed by its byte count, which must equal the size expected for
            // its format.
            if (reader.ReadInt32() != expected) throw new InvalidDataException("Invalid holiday atlas " + label);
            byte[] bytes = reader.ReadBytes(expected);
            // ReadBytes returns fewer bytes at end of stream instead of throwing, so a short read
            // is caught here.
            if (bytes.Length != expected) throw new EndOfStreamException("Incomplete holiday atlas " + label);
            Texture2D texture = new Texture2D(512, 512, format, true, linear)
            {
                name = "Snow Day " + label,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 2,
            };
            texture = Own(texture);
            texture.LoadRawTextureData(bytes);
            // Keeps the supplied mip chain instead of regenerating it, and makes the texture
            // non-readable so the CPU-side copy can be released.
            texture.Apply(false, true);
            return texture;
        }

        void LoadMeshes(BinaryReader reader, Mesh[] target, string label)
        {
            for (int i = 0; i < target.Length; i++)
            {
                int vertices = reader.ReadInt32();
                int indices = reader.ReadInt32();
                // Capping vertices at 65535 keeps every index within a ushort and Unity's default
                // 16-bit index format; the index count must form whole triangles.
                if (vertices <= 0 || vertices > ushort.MaxValue || indices <= 0 ||
                    indices > 100000 || indices % 3 != 0)
                    throw new InvalidDataException("Invalid holiday mesh " + label);

                Vector3[] p = new Vector3[vertices];
                Vector3[] n = new Vector3[vertices];
                Vector2[] uv = new Vector2[vertices];
                // Each vertex is stored as eight floats: position xyz, normal xyz, uv xy.
                for (int v = 0; v < vertices; v++)
                {
                    p[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    n[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    uv[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                }
                int[] tri = new int[indices];
                for (int t = 0; t < tri.Length; t++)
                {
                    int index = reader.ReadUInt16();
                    // Rejects any index that points past the vertex data just read.
                    if (index >= vertices) throw new InvalidDataException("Invalid holiday mesh triangle");
                    tri[t] = index;
                }

                target[i] = Own(new Mesh
                {
                    name = "Snow Day " + label + " " + (char)('A' + i),
                    vertices = p,
                    normals = n,
                    uv = uv,
                    triangles = tri,
                });
                // Marks the mesh no longer readable, which frees its CPU-side copy after upload.
                target[i].UploadMeshData(true);
            }
        }

        /// <summary>
        /// Works only while the atlas exists, so it must be called after Load and before Dispose;
        /// all placed decorations change together because they share this one material.
        /// </summary>
        internal void Brightness(bool dim)
        {
            float intensity = dim ? 42f : 160f;
            atlas.SetFloat("_EmissiveIntensity", intensity);
            atlas.SetColor("_EmissiveColor", Color.white * intensity);
        }

        void Place(Transform parent, Mesh mesh, Vector3 point, Quaternion rotation, Vector3 scale)
        {
            GameObject instance = new GameObject(mesh.name);
            // Attaches without keeping the world pose, then sets the world position and rotation
            // explicitly; scale stays relative to the parent.
            instance.transform.SetParent(parent, false);
            instance.transform.SetPositionAndRotation(point, rotation);
            instance.transform.localScale = scale;
            instance.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = instance.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = atlas; // One draw batch for the whole procedural set.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        }

        internal void Wreath(Transform parent, Vector3 center, Vector3 front, int seed)
        {
            // LookRotation needs a non-zero direction, so a near-zero front places nothing.
            if (front.sqrMagnitude < 0.0001f) return;
            System.Random random = new System.Random(seed);
            Mesh mesh = wreaths[random.Next(wreaths.Length)];
            // Tilts the wreath by a random angle between -6 and +6 degrees about its facing axis.
            float roll = (float)random.NextDouble() * 12f - 6f;
            Quaternion rotation = Quaternion.LookRotation(front, Vector3.up) *
                Quaternion.AngleAxis(roll, Vector3.forward);
            // About 5% ornament-size wobble.
            float scale = 0.95f + (float)random.NextDouble() * 0.1f;
            Place(parent, mesh, center, rotation, Vector3.one * scale);
        }

        internal void Garland(Transform parent, Vector3 a, Vector3 b, int seed)
        {
            Vector3 delta = b - a;
            // A vertical or zero-length span gives a zero cross product, and then no garland is
            // placed.
            Vector3 across = Vector3.Cross(delta, Vector3.up);
            if (across.sqrMagnitude < 0.0001f) return;
            // With the up vector set to across × delta, the local x axis runs from a toward b, so
            // the x scale stretches the mesh along the span.
            Quaternion orientation = Quaternion.LookRotation(across,
                Vector3.Cross(across, delta));
            System.Random random = new System.Random(seed);
            Mesh mesh = garlands[random.Next(garlands.Length)];
            // Vertical scale lies between 0.91 and 1.07.
            float vertical = 0.91f + (float)random.NextDouble() * 0.16f;
            Place(parent, mesh, (a + b) * 0.5f, orientation,
                new Vector3(delta.magnitude / 2.25f, vertical, 1f));
        }

        internal void Tree(Transform parent, Vector3 ground, int seed)
        {
            System.Random random = new System.Random(seed);
            Mesh mesh = trees[random.Next(trees.Length)];
            // A random yaw of 0 to 360 degrees about world up, followed by a uniform scale between
            // 0.95 and 1.0.
            Quaternion orientation = Quaternion.AngleAxis((float)random.NextDouble() * 360f, Vector3.up);
            float scale = 0.95f + (float)random.NextDouble() * 0.05f;
            Place(parent, mesh, ground, orientation, Vector3.one * scale);
        }

        public void Dispose()
        {
            // Repeated calls do nothing after the first.
            if (disposed)
                return;
            disposed = true;
            for (int i = assets.Count - 1; i >= 0; i--)
                if (assets[i]) UnityEngine.Object.Destroy(assets[i]);
            assets.Clear();
            atlas = null;
        }
    }
}
