/*
 * Starts the plugin and runs its per-frame upkeep. Awake binds the config, applies every Harmony
 * patch in the assembly (including the placement block below) and starts the web page. Update then
 * retries machine registration, services the web page and runs the tune helpers each frame, while
 * the tune refresh runs at most once a second. LoadSprite reads pictures from the plugin folder
 * and caches them.
 */
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace GoldBiter
{
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class GoldBiterPlacePatch
    {
        /// <summary>
        /// Returning false makes Harmony skip the game's own PlacePiece, so a blocked spot places
        /// nothing.
        /// </summary>
        private static bool Prefix(Player __instance, Piece piece, Vector3 pos)
        {
            return !GoldBiterMachine.BlocksPlacement(piece, pos, __instance);
        }
    }

    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class GoldBiterPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.elvotia.goldbiter";
        public const string PluginName = "Moxxi's Gold-Biter";
        public const string PluginVersion = "1.0.35";

        internal static ManualLogSource Log;
        private static readonly Dictionary<string, Sprite> s_sprites =
            new Dictionary<string, Sprite>();
        public static ConfigEntry<bool> EnableWebGui;
        public static ConfigEntry<int> WebPort;
        private float m_nextCount;

        private void Awake()
        {
            Log = Logger;
            EnableWebGui = Config.Bind("Reels", "EnableWebGui", true,
                "Serve the reel layout page on localhost.");
            WebPort = Config.Bind("Reels", "WebPort", 8802,
                "Reel page at http://127.0.0.1:8802/.");
            GoldBiterTune.Bind(Config);
            new Harmony(PluginGUID).PatchAll(Assembly.GetExecutingAssembly());
            GoldBiterWeb.Start();
            Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }

        private void Update()
        {
            GoldBiterMachine.TryRegister();
            GoldBiterWeb.Pump();
            GoldBiterTune.FollowGrenade();
            GoldBiterTune.FollowFish();
            if (Time.time < m_nextCount)
            {
                return;
            }
            // Limits Refresh to once a second; m_nextCount starts at zero, so the first frame
            // refreshes.
            m_nextCount = Time.time + 1f;
            GoldBiterTune.Refresh();
        }

        public static string PluginDir
        {
            get
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }

        /// <summary>A picture next to the dll, cached. Null when it is missing.</summary>
        internal static Sprite LoadSprite(string file)
        {
            // Misses are cached as null too, so a missing or unreadable file is only tried once.
            if (s_sprites.ContainsKey(file))
            {
                return s_sprites[file];
            }
            Sprite sp = null;
            string dir = PluginDir;
            string path = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, file);
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                byte[] bytes = File.ReadAllBytes(path);
                // The 2-by-2 size is only a placeholder; LoadImage resizes the texture to the
                // decoded image.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (tex.LoadImage(bytes))
                {
                    tex.name = file;
                    // Pivot at the centre, 100 pixels per world unit.
                    sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                        new Vector2(0.5f, 0.5f), 100f);
                }
            }
            s_sprites[file] = sp;
            return sp;
        }
    }
}
