using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SnowDay.Example
{
    /// <summary>
    /// The host's part: a small stand-in world (a server with its local player in Deep North terrain
    /// around the origin, the camera behind the player, grass, game time running), the plug-in started as BepInEx starts it, Jotunn's events
    /// raised in the game's order, frames run and console lines typed. Tests start it the same way.
    /// </summary>
    public sealed class Host : ILogListener
    {
        public const float FrameTime = 0.02f;
        public SnowDayPlugin Plugin { get; private set; }
        public Player Player { get; private set; }
        public string ConfigDir { get; private set; }
        public string ConfigFile => Path.Combine(ConfigDir, SnowDayPlugin.Guid + ".cfg");
        public List<string> Log { get; } = new List<string>();
        public Action<string> Echo;

        /// <summary>Starts the world and the plug-in, and plays the first second.</summary>
        public static Host Start(string configDir, Action<string> echo = null)
        {
            Host host = new Host { ConfigDir = configDir, Echo = echo };
            BepInEx.Logging.Logger.Listeners.Add(host);
            Paths.ConfigPath = configDir;
            ZNet.s_isServer = true;

            // The loader starts the plug-in before the game's world exists.
            host.Plugin = (SnowDayPlugin)Chainloader.Load(typeof(SnowDayPlugin));

            // The game's databases, then Jotunn's events in the order the game gives them.
            GameObject main = new GameObject("_GameMain");
            main.SetActive(false);
            ZNetScene scene = main.AddComponent<ZNetScene>();
            ObjectDB db = main.AddComponent<ObjectDB>();
            Vanilla.Make(scene, db);
            main.AddComponent<ZNet>();
            main.AddComponent<ZoneSystem>();
            main.AddComponent<Game>();
            Vanilla.Weather(main.AddComponent<EnvMan>());
            main.AddComponent<Console>();
            WorldGenerator.instance = new WorldGenerator();
            main.SetActive(true);
            PrefabManager.VanillaPrefabsAvailable();
            ItemManager.RegisterItems();
            PieceManager.RegisterPieces();

            // The terrain around the origin and the local player standing on its snow.
            for (int zx = -1; zx <= 1; zx++)
                for (int zz = -1; zz <= 1; zz++)
                {
                    GameObject zone = new GameObject("Heightmap");
                    zone.transform.position = new Vector3(zx * 64f, 0f, zz * 64f);
                    zone.AddComponent<Heightmap>();
                }
            ZNetScene.instance.CreateObjects();
            host.Player = Object.Instantiate(scene.GetPrefab("Player"), new Vector3(0f, WorldGenerator.GroundHeight, 0f), Quaternion.identity).GetComponent<Player>();
            Player.m_localPlayer = host.Player;

            // The scene's camera behind the player, and its grass.
            GameObject camera = new GameObject("Main Camera");
            camera.AddComponent<Camera>();
            camera.AddComponent<GameCamera>();
            new GameObject("_Clutter").AddComponent<ClutterSystem>();

            // The game's HUD: the crosshair's hover name, and the key hints (a row of hints, each a text and its key).
            GameObject hud = new GameObject("_GameHud", typeof(RectTransform));
            hud.AddComponent<Hud>().m_hoverName = Ui("HoverName", hud).AddComponent<TMPro.TMP_Text>();
            GameObject hints = Ui("CombatHints", hud);
            GameObject attack = Ui("PrimaryAttack", Ui("Keyboard", hints));
            Ui("Text", attack).AddComponent<TMPro.TMP_Text>();
            Ui("Key", attack).AddComponent<TMPro.TMP_Text>();
            hud.AddComponent<KeyHints>().m_combatHints = hints;

            host.Frames(50);
            return host;
        }

        private static GameObject Ui(string name, GameObject parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>Plays frames: the game's clock and every object's update, the plug-in's among them.</summary>
        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) UnityEngine.Frames.Run(FrameTime);
        }

        /// <summary>Types a line into the game's console and gives back what it printed.</summary>
        public List<string> Run(string line)
        {
            Console console = Console.instance;
            int before = console.m_chatBuffer.Count;
            console.TryRunCommand(line);
            List<string> printed = console.m_chatBuffer.GetRange(before, console.m_chatBuffer.Count - before);
            foreach (string p in printed) Echo?.Invoke(p);
            return printed;
        }

        /// <summary>Ends the world and the plug-in.</summary>
        public void Stop()
        {
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (go && go.transform.parent == null) Object.DestroyImmediate(go);
            BepInEx.Logging.Logger.Listeners.Remove(this);
        }

        public void LogEvent(object sender, LogEventArgs e)
        {
            string line = e.ToString();
            Log.Add(line);
            Echo?.Invoke(line);
        }
    }
}
