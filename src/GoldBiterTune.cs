/*
 * Holds every fitting value for the slot cabinets as BepInEx config entries and exposes them as
 * static properties that fall back to built-in defaults until Bind has run. A tuner sends JSON
 * bodies to ApplyJson, which writes the entries. Reel poses for cabinets other than Moxxi are
 * stored together as one JSON string and cached in a dictionary after a single parse. After each
 * change the live machines are laid out again and the marker spheres are moved. Refresh rebuilds
 * the JSON snapshot returned by Json, and Save writes the cfg file to disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace GoldBiter
{
    /// <summary>
    /// In-game tuning for the reels, so fit never needs a rebuild.
    ///
    /// Everything exists in two places. This script holds the live values and
    /// BepInEx holds them on disk in the config file, which is what makes a fixed
    /// fit survive a restart.
    /// </summary>
    internal static class GoldBiterTune
    {
        /// <summary>
        /// Every entry stays null until Bind runs. Readers go through V or Vi, so each property's
        /// fallback must match the default passed to Bind, or values would jump once Bind runs.
        /// </summary>
        private static ConfigEntry<float> s_machine;
        private static ConfigEntry<float> s_width;
        private static ConfigEntry<float> s_scale;
        private static ConfigEntry<float> s_thick;
        private static ConfigEntry<float> s_gap;
        private static ConfigEntry<float> s_x;
        private static ConfigEntry<float> s_y;
        private static ConfigEntry<float> s_z;
        private static ConfigEntry<float> s_pitch;
        private static ConfigEntry<float> s_yaw;
        private static ConfigEntry<float> s_roll;
        private static ConfigEntry<float> s_signX;
        private static ConfigEntry<float> s_signY;
        private static ConfigEntry<float> s_signZ;
        private static ConfigEntry<float> s_signPitch;
        private static ConfigEntry<float> s_signYaw;
        private static ConfigEntry<float> s_signRoll;
        private static ConfigEntry<float> s_signScale;
        private static ConfigEntry<float> s_textSize;
        private static ConfigEntry<float> s_textX;
        private static ConfigEntry<float> s_textY;
        private static ConfigEntry<float> s_textZ;
        private static ConfigEntry<float> s_leverX;
        private static ConfigEntry<float> s_leverY;
        private static ConfigEntry<float> s_leverZ;
        private static ConfigEntry<float> s_leverPitch;
        private static ConfigEntry<float> s_leverYaw;
        private static ConfigEntry<float> s_leverRoll;
        private static ConfigEntry<float> s_leverScale;
        private static ConfigEntry<float> s_pull;
        /// <summary>
        /// Tuner-only toggle, never stored in config: Act("lever") flips it and Refresh reports it
        /// as 1 or 0.
        /// </summary>
        private static bool s_leverHeld;
        private static ConfigEntry<float> s_chestX;
        private static ConfigEntry<float> s_chestY;
        private static ConfigEntry<float> s_chestOut;
        private static ConfigEntry<float> s_chestYaw;
        private static ConfigEntry<float> s_lootScale;
        /// <summary>
        /// Tuner-only toggle for the chest mark, flipped by Act("chest") and reported by Refresh.
        /// </summary>
        private static bool s_chestShown;
        private static ConfigEntry<float> s_grenadeX;
        private static ConfigEntry<float> s_grenadeY;
        private static ConfigEntry<float> s_grenadeOut;
        private static ConfigEntry<float> s_odinChance;
        private static ConfigEntry<float> s_glow;
        private static ConfigEntry<float> s_fishX;
        private static ConfigEntry<float> s_fishY;
        private static ConfigEntry<float> s_fishOut;
        private static ConfigEntry<int> s_fishAfter;
        private static ConfigEntry<int> s_fishSure;
        private static ConfigEntry<float> s_fishChance;
        /// <summary>
        /// Tuner-only toggle for the fish marker sphere. FollowFish shows the sphere only while
        /// this is set.
        /// </summary>
        private static bool s_fishShown;
        /// <summary>
        /// Created by the first FollowFish call that has something to show, then reused and only
        /// hidden, never destroyed.
        /// </summary>
        private static GameObject s_fishMark;
        private static bool s_grenadeShown;
        /// <summary>
        /// The grenade's marker sphere, kept and reused the same way as the fish marker.
        /// </summary>
        private static GameObject s_grenadeMark;

        // ----- Reel framing -----------------------------------------------
        public static float Machine { get { return V(s_machine, 1.25f); } }
        public static float Width { get { return V(s_width, 1f); } }
        /// <summary>
        /// Scale through OffsetZ all read Moxxi's pose, which is the shared sliders. They never
        /// show another cabinet's saved pose; use For for that.
        /// </summary>
        public static float Scale { get { return For("moxxi").Scale; } }
        /// <summary>How much the drum is squeezed along its long axis, so three fit.</summary>
        public static float Thickness { get { return For("moxxi").Thickness; } }
        public static float Gap { get { return For("moxxi").Gap; } }
        public static float OffsetX { get { return For("moxxi").X; } }
        public static float OffsetY { get { return For("moxxi").Y; } }
        public static float OffsetZ { get { return For("moxxi").Z; } }

        /// <summary>The drum's turn from Pitch, Yaw and Roll.</summary>
        public static Quaternion Alignment { get { return For("moxxi").Alignment; } }

        /// <summary>
        /// The drum pose for one cabinet. Moxxi always takes the shared sliders. Every other
        /// cabinet reads its own line and falls back to Moxxi's while none is saved.
        /// </summary>
        public static Drum For(string type)
        {
            // Shared is rebuilt from the entries on every call, so it always reflects the current
            // slider values.
            Drum shared = Shared();
            if (string.IsNullOrEmpty(type) || type == "moxxi") return shared;
            // The cache is filled only once. If a non-Moxxi cabinet is asked for before Bind, the
            // cache stays empty and saved poses are never loaded. Bind must therefore come before
            // any such call.
            EnsurePoses();
            Drum found;
            // Example: For("elder") with no saved line returns the shared pose. Moving Moxxi's
            // sliders then moves elder too, until Store gives elder a line of its own.
            return s_poses != null && s_poses.TryGetValue(type, out found) ? found : shared;
        }

        public static float SignX { get { return V(s_signX, -0.03f); } }
        public static float SignY { get { return V(s_signY, -0.27f); } }
        public static float SignZ { get { return V(s_signZ, 0.71f); } }
        public static float SignScale { get { return V(s_signScale, 0.7f); } }
        /// <summary>
        /// Euler angles in degrees, rebuilt on each read so tuner edits apply without a reload.
        /// </summary>
        public static Quaternion SignAlignment
        { get { return Quaternion.Euler(V(s_signPitch, 6f), V(s_signYaw, 1f), V(s_signRoll, 0f)); } }

        public static float TextSize { get { return V(s_textSize, 0.9f); } }
        public static float TextX { get { return V(s_textX, -0.05f); } }
        public static float TextY { get { return V(s_textY, 0.05f); } }
        public static float TextZ { get { return V(s_textZ, -0.12f); } }

        public static float LeverX { get { return V(s_leverX, -0.14f); } }
        public static float LeverY { get { return V(s_leverY, 0.13f); } }
        public static float LeverZ { get { return V(s_leverZ, -0.13f); } }
        public static float LeverScale { get { return V(s_leverScale, 0.6f); } }
        /// <summary>
        /// Degrees the handle drops on a pull. Act("flip") swaps its sign.
        /// </summary>
        public static float Pull { get { return V(s_pull, 55f); } }
        /// <summary>
        /// Comes from tuner state, not from the config file.
        /// </summary>
        public static bool LeverHeld { get { return s_leverHeld; } }

        public static float ChestX { get { return V(s_chestX, 0.01f); } }
        public static float ChestY { get { return V(s_chestY, 0.16f); } }
        public static float ChestOut { get { return V(s_chestOut, -0.5f); } }
        public static float ChestYaw { get { return V(s_chestYaw, 5f); } }
        public static float LootScale { get { return V(s_lootScale, 0.5f); } }
        public static bool ChestShown { get { return s_chestShown; } }

        public static float GrenadeX { get { return V(s_grenadeX, 0f); } }
        public static float GrenadeY { get { return V(s_grenadeY, 0f); } }
        public static float GrenadeOut { get { return V(s_grenadeOut, -1.5f); } }
        public static bool GrenadeShown { get { return s_grenadeShown; } }

        /// <summary>
        /// A fraction, returned as stored. Nothing in this class clamps it.
        /// </summary>
        public static float OdinChance { get { return V(s_odinChance, 0.35f); } }

        public static float Glow { get { return V(s_glow, 0.05f); } }

        public static float FishX { get { return V(s_fishX, -0.95f); } }
        public static float FishY { get { return V(s_fishY, 2.1f); } }
        public static float FishOut { get { return V(s_fishOut, -0.68f); } }
        /// <summary>
        /// Returned as stored. No ordering between FishAfter and FishSure is applied here.
        /// </summary>
        public static int FishAfter { get { return Vi(s_fishAfter, 9); } }
        public static int FishSure { get { return Vi(s_fishSure, 14); } }
        public static float FishChance { get { return V(s_fishChance, 0.35f); } }

        public static Quaternion LeverAlignment
        { get { return Quaternion.Euler(V(s_leverPitch, -2f), V(s_leverYaw, 5f), V(s_leverRoll, 0f)); } }

        /// <summary>
        /// Kept from Bind so Save can write the file. While it is null, Save only refreshes the
        /// snapshot.
        /// </summary>
        private static ConfigFile s_file;

        /// <summary>
        /// The snapshot built by the last Refresh. Before that, it reports only loaded 0.
        /// </summary>
        public static string Json { get { return s_json; } }

        /// <summary>
        /// Binds the live values to the cfg file. Anything already tuned there comes
        /// back, which is the whole point: set it once and it stays.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // Each config.Bind returns the value already saved in the cfg if there is one, and the
            // given default otherwise. That is why tuned values come back after a restart.
            s_file = config;
            s_machine = config.Bind("Reels", "Machine", 1.25f,
                "Whole machine size. 1 is the fitted cabinet, about 1.85 m tall.");
            s_width = config.Bind("Reels", "Width", 1f,
                "Extra width on the cabinet only. "
                + "1 matches the model. The drums stay the same size.");
            s_scale = config.Bind("Reels", "Scale", 0.45f,
                "Drum diameter. 0.45 makes the reel sit in Moxxi's window.");
            s_thick = config.Bind("Reels", "Thickness", 0.56f,
                "Extra squeeze on the drum's long axis, so three fit across the cabinet.");
            s_gap = config.Bind("Reels", "Gap", 0.24f, "Metres between reel centres.");
            s_x = config.Bind("Reels", "X", -0.01f, "Metres left or right of the cabinet centre.");
            s_y = config.Bind("Reels", "Y", -0.01f, "Metres up or down from the window.");
            s_z = config.Bind("Reels", "Z", 0.31f,
                "Metres from the court face. Negative comes toward the player.");
            s_pitch = config.Bind("Reels", "Pitch", 0f, "Turn the drum, degrees.");
            s_yaw = config.Bind("Reels", "Yaw", 0f, "Turn the drum, degrees.");
            s_roll = config.Bind("Reels", "Roll", 0f, "Turn the drum, degrees.");

            s_signX = config.Bind("Reels", "SignX", -0.03f,
                "Metres left or right of the sign's spot above the cabinet.");
            s_signY = config.Bind("Reels", "SignY", -0.27f, "Metres up or down from the cabinet top.");
            s_signZ = config.Bind("Reels", "SignZ", 0.71f,
                "Metres toward or away from the court. Negative comes toward the player.");
            s_signPitch = config.Bind("Reels", "SignPitch", 6f, "Tip the sign, degrees.");
            s_signYaw = config.Bind("Reels", "SignYaw", 1f, "Turn the sign. 180 faces the court.");
            s_signRoll = config.Bind("Reels", "SignRoll", 0f, "Lean the sign, degrees.");
            s_signScale = config.Bind("Reels", "SignScale", 0.7f,
                "Size of the jackpot board. 1 is the fit across the cabinet.");

            s_textSize = config.Bind("Reels", "TextSize", 0.9f,
                "Jackpot letter size. 1 fills the board.");
            s_textX = config.Bind("Reels", "TextX", -0.05f, "Metres left or right for the jackpot letters.");
            s_textY = config.Bind("Reels", "TextY", 0.05f, "Metres up or down for the jackpot letters.");
            s_textZ = config.Bind("Reels", "TextZ", -0.12f,
                "Metres off the board. Positive comes toward the player.");

            s_leverX = config.Bind("Reels", "LeverX", -0.14f,
                "Metres left or right of the cabinet's right face.");
            s_leverY = config.Bind("Reels", "LeverY", 0.13f, "Metres up or down from the side plate's spot.");
            s_leverZ = config.Bind("Reels", "LeverZ", -0.13f, "Metres toward or away from the court.");
            s_leverPitch = config.Bind("Reels", "LeverPitch", -2f, "Tip the side plate, degrees.");
            s_leverYaw = config.Bind("Reels", "LeverYaw", 5f, "Turn the side plate, degrees.");
            s_leverRoll = config.Bind("Reels", "LeverRoll", 0f, "Lean the side plate, degrees.");
            s_leverScale = config.Bind("Reels", "LeverScale", 0.6f,
                "Side plate size. 1 matches the cabinet height.");
            s_pull = config.Bind("Reels", "Pull", 55f,
                "How far a pull drops the handle, degrees. Negative drops it toward the court.");

            s_chestX = config.Bind("Reels", "ChestX", 0.01f,
                "Metres left or right of where the prize chest lands.");
            s_chestY = config.Bind("Reels", "ChestY", 0.16f,
                "Metres up or down from the deck for the prize chest.");
            s_chestOut = config.Bind("Reels", "ChestOut", -0.5f,
                "How far the crate shoots from the reel window toward the player. 0 drops it under the window.");
            s_chestYaw = config.Bind("Reels", "ChestYaw", 5f,
                "Turn the prize chest, degrees.");
            s_lootScale = config.Bind("Reels", "LootScale", 0.5f,
                "Size of the loot box. 1 is about half a metre tall.");
            s_grenadeX = config.Bind("Reels", "GrenadeX", 0f,
                "Metres to the machine's right of the grenade. 0 is in front of the reel window.");
            s_grenadeY = config.Bind("Reels", "GrenadeY", 0f,
                "Metres up from the deck for the grenade.");
            s_grenadeOut = config.Bind("Reels", "GrenadeOut", -1.5f,
                "Metres further toward the player from the machine's front. 0 sits just in front of the window.");
            s_odinChance = config.Bind("Reels", "OdinChance", 0.35f,
                "Chance a triple skulls is Odin's grenade from the sky instead of Thor's bolt. 0 is always Thor. 1 is always Odin.");
            s_glow = config.Bind("Reels", "Glow", 0.05f,
                "How hard a matching reel lights up. 0 is off. 1 is the full gold lamp.");
            s_fishX = config.Bind("Reels", "FishX", -0.95f,
                "Metres to the machine's right of where the fish hangs. 0 is in front of the reel window.");
            s_fishY = config.Bind("Reels", "FishY", 2.1f, "Metres up from the deck for the fish. 0 sits on the deck.");
            s_fishOut = config.Bind("Reels", "FishOut", -0.68f,
                "Metres further toward the player from the machine's front. 0 hangs just in front of the window.");
            s_fishAfter = config.Bind("Reels", "FishAfter", 9,
                "Misses in a row before a fish might heckle. A win clears the streak.");
            s_fishSure = config.Bind("Reels", "FishSure", 14,
                "Misses in a row that always kick a fish. Cannot be sooner than FishAfter.");
            s_fishChance = config.Bind("Reels", "FishChance", 0.35f,
                "Chance of a fish on each miss once FishAfter is reached, until FishSure.");

            // Holds a JSON object keyed by cabinet name, each value carrying nine pose numbers.
            // Empty means every cabinet uses the shared sliders.
            s_drumJson = config.Bind("Reels", "DrumPoses", "",
                "Drum pose for each cabinet other than Moxxi. Empty means they share the reel sliders above.");
            // Builds the first real snapshot. Its For calls also load the saved poses now that
            // s_drumJson is bound.
            Refresh();
        }
        /// <summary>
        /// Read only through EnsurePoses and written only through Store, so the cache and this
        /// string stay in step.
        /// </summary>
        private static ConfigEntry<string> s_drumJson;

        /// <summary>Applies a JSON body from the tuner and re-lays out the live machines.</summary>
        public static void ApplyJson(string body)
        {
            // JObject.Parse throws on malformed text. It runs before any entry is touched, so a
            // bad body changes nothing.
            if (string.IsNullOrEmpty(body)) return;
            JObject o = JObject.Parse(body);
            // Set ignores missing and null keys, so a partial body changes only the values it
            // carries.
            Set(s_machine, o["machine"]);
            Set(s_width, o["width"]);
            // Which cabinet's reels are being tuned. Moxxi alone reads the shared sliders, so
            // edits there still drive every cabinet that has no pose of its own saved.
            string which = DrumType(o["drumtype"]);
            // Example: "drumtype":"elder" sends the nine reel keys to Store and leaves the shared
            // entries alone. A missing or unknown type, such as "Elder", falls to Moxxi and edits
            // the shared sliders.
            if (which == "moxxi")
            {
                Set(s_scale, o["scale"]);
                Set(s_thick, o["thickness"]);
                Set(s_gap, o["gap"]);
                Set(s_x, o["x"]);
                Set(s_y, o["y"]);
                Set(s_z, o["z"]);
                Set(s_pitch, o["pitch"]);
                Set(s_yaw, o["yaw"]);
                Set(s_roll, o["roll"]);
            }
            else
            {
                // Only the reel pose is stored per cabinet. Everything below applies to all
                // cabinets alike.
                Store(which, o);
            }
            Set(s_signX, o["signx"]);
            Set(s_signY, o["signy"]);
            Set(s_signZ, o["signz"]);
            Set(s_signPitch, o["signpitch"]);
            Set(s_signYaw, o["signyaw"]);
            Set(s_signRoll, o["signroll"]);
            Set(s_signScale, o["signscale"]);
            Set(s_textSize, o["textsize"]);
            Set(s_textX, o["textx"]);
            Set(s_textY, o["texty"]);
            Set(s_textZ, o["textz"]);
            Set(s_leverX, o["leverx"]);
            Set(s_leverY, o["levery"]);
            Set(s_leverZ, o["leverz"]);
            Set(s_leverPitch, o["leverpitch"]);
            Set(s_leverYaw, o["leveryaw"]);
            Set(s_leverRoll, o["leverroll"]);
            Set(s_leverScale, o["leverscale"]);
            Set(s_pull, o["pull"]);
            Set(s_chestX, o["chestx"]);
            Set(s_chestY, o["chesty"]);
            Set(s_chestOut, o["chestout"]);
            Set(s_chestYaw, o["chestyaw"]);
            Set(s_lootScale, o["lootscale"]);
            Set(s_grenadeX, o["grenadex"]);
            Set(s_grenadeY, o["grenadey"]);
            Set(s_grenadeOut, o["grenadeout"]);
            Set(s_odinChance, o["odinchance"]);
            Set(s_glow, o["glow"]);
            Set(s_fishX, o["fishx"]);
            Set(s_fishY, o["fishy"]);
            Set(s_fishOut, o["fishout"]);
            // Integer entries go through the int Set overload, which rounds the parsed number.
            Set(s_fishAfter, o["fishafter"]);
            Set(s_fishSure, o["fishsure"]);
            Set(s_fishChance, o["fishchance"]);
            // Machines are laid out again only after every entry is written, so each one reads a
            // single consistent set. Relayout also rebuilds the Json snapshot.
            Relayout();
            FollowGrenade();
            FollowFish();
            GoldBiterCrate.ResizeLoose();
            GoldBiterMachine.RestyleGlow();
        }

        /// <summary>
        /// Entries changed by ApplyJson or Act reach disk here. Refresh then republishes the
        /// snapshot.
        /// </summary>
        public static void Save()
        {
            if (s_file != null) s_file.Save();
            Refresh();
        }

        /// <summary>Puts the current values onto every machine in the scene.</summary>
        public static void Relayout()
        {
            // Runs only on machines that are active and in a valid scene, as filtered by Each.
            Each(delegate (GoldBiterMachine m) { m.Relayout(); });
            Refresh();
        }

        /// <summary>Acts on a machine from the tuner, so a fit can be checked without playing.</summary>
        public static void Act(string what)
        {
            // Commands are matched exactly. An unknown string changes nothing and only refreshes
            // the snapshot.
            if (what == "lever")
            {
                s_leverHeld = !s_leverHeld;
                Each(delegate (GoldBiterMachine m) { m.PoseLever(s_leverHeld ? 1f : 0f); });
            }
            else if (what == "flip")
            {
                // Example: Pull 55 becomes -55. Before Bind there is no entry, so nothing flips.
                if (s_pull != null) s_pull.Value = -Pull;
                // A handle that is already held is posed again at once, so the new direction shows
                // without a second toggle.
                if (s_leverHeld) Each(delegate (GoldBiterMachine m) { m.PoseLever(1f); });
            }
            else if (what == "chest")
            {
                // Toggles the chest mark on every live machine together.
                s_chestShown = !s_chestShown;
                Each(delegate (GoldBiterMachine m) { m.PlaceChestMark(s_chestShown); });
            }
            else if (what == "grenade")
            {
                s_grenadeShown = !s_grenadeShown;
                FollowGrenade();
            }
            else if (what == "drop")
            {
                // This command and the ones after it hand straight to GoldBiterMachine's static
                // triggers, except fishmark, and change no tuner state.
                GoldBiterMachine.ForceGrenade();
            }
            else if (what == "thor")
            {
                GoldBiterMachine.ForceThor();
            }
            else if (what == "odin")
            {
                GoldBiterMachine.ForceOdin();
            }
            else if (what == "fish")
            {
                GoldBiterMachine.ForceFish();
            }
            else if (what == "fishmark")
            {
                s_fishShown = !s_fishShown;
                FollowFish();
            }
            else if (what == "loot")
            {
                GoldBiterMachine.ForceLoot();
            }
            else if (what == "fireworks")
            {
                GoldBiterMachine.ForceFireworks();
            }
            // Republishes the snapshot so the tuner sees the new toggle flags.
            Refresh();
        }

        /// <summary>The cabinet nearest a point, for placing the mark the player sees.</summary>
        public static GoldBiterMachine Nearest(Vector3 pos)
        {
            // Returns null when no active machine is in the scene.
            GoldBiterMachine best = null;
            float bestD = float.MaxValue;
            Each(delegate (GoldBiterMachine m)
            {
                // Squared distance keeps the same order without a square root. On a tie, the
                // machine found first wins.
                float d = (m.transform.position - pos).sqrMagnitude;
                if (d < bestD) { bestD = d; best = m; }
            });
            return best;
        }

        /// <summary>Where the grenade lands, in front of the machine's window.</summary>
        public static Vector3 GrenadeSpot(GoldBiterMachine machine)
        {
            // A null machine gives the world origin, so callers must check before placing anything
            // there.
            if (machine == null) return Vector3.zero;
            Vector3 p = machine.Mouth();
            // The height ignores the mouth: it is the machine's base y, minus 0.17, plus GrenadeY.
            // With the default GrenadeY of 0, it sits 0.17 below the base.
            p.y = machine.transform.position.y - 0.17f + GrenadeY;
            // Example: GrenadeOut -1.5 gives a factor of 0.45 - 1.5 = -1.05. The spot moves 1.05
            // times Court() against Court(), and GrenadeX along the machine's right.
            p += machine.Court() * (0.45f + GrenadeOut) + machine.transform.right * GrenadeX;
            return p;
        }

        /// <summary>Where a handed fish hangs, beside the window.</summary>
        public static Vector3 FishSpot(GoldBiterMachine machine)
        {
            // Same null rule and formula as GrenadeSpot, using the fish values.
            if (machine == null) return Vector3.zero;
            Vector3 p = machine.Mouth();
            // Example: the default FishY of 2.1 puts the fish 2.1 - 0.17 = 1.93 above the
            // machine's base.
            p.y = machine.transform.position.y - 0.17f + FishY;
            // Example: the default FishOut of -0.68 gives a factor of -0.23 along Court(), and
            // FishX -0.95 moves it left along the machine's right.
            p += machine.Court() * (0.45f + FishOut) + machine.transform.right * FishX;
            return p;
        }

        /// <summary>A bright ball on the fish's spot, so the tuner shows where it goes.</summary>
        public static void FollowFish()
        {
            // The marker follows the cabinet nearest the local player. With no player there is no
            // cabinet to mark.
            GoldBiterMachine near = Player.m_localPlayer != null
                ? Nearest(Player.m_localPlayer.transform.position) : null;
            // The marker is hidden, not destroyed, so the next showing reuses it.
            if (!s_fishShown || near == null)
            {
                if (s_fishMark != null) s_fishMark.SetActive(false);
                return;
            }

            // Built once. The collider is removed so the marker is only visual and blocks nothing.
            if (s_fishMark == null)
            {
                s_fishMark = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                s_fishMark.name = "fish_mark";
                Collider col = s_fishMark.GetComponent<Collider>();
                if (col != null) UnityEngine.Object.Destroy(col);
                Renderer r = s_fishMark.GetComponent<Renderer>();
                // Reading material gives this renderer its own copy, so the tint touches no shared
                // material.
                if (r != null) r.material.color = new Color(0.55f, 0.75f, 0.95f, 0.9f);
            }
            s_fishMark.SetActive(true);
            // A Unity sphere primitive is one unit across, so this marker is 0.28 m wide. Scale
            // and position are set on every call, following edits and the player.
            s_fishMark.transform.localScale = Vector3.one * 0.28f;
            s_fishMark.transform.position = FishSpot(near);
        }

        /// <summary>A bright ball on the grenade's landing spot, so the tuner shows where it goes.</summary>
        public static void FollowGrenade()
        {
            // Same flow as FollowFish, but for the grenade spot. The marker is a larger sphere,
            // 0.45 m, tinted green.
            GoldBiterMachine near = Player.m_localPlayer != null
                ? Nearest(Player.m_localPlayer.transform.position) : null;
            if (!s_grenadeShown || near == null)
            {
                if (s_grenadeMark != null) s_grenadeMark.SetActive(false);
                return;
            }

            if (s_grenadeMark == null)
            {
                s_grenadeMark = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                s_grenadeMark.name = "grenade_mark";
                Collider col = s_grenadeMark.GetComponent<Collider>();
                if (col != null) UnityEngine.Object.Destroy(col);
                Renderer r = s_grenadeMark.GetComponent<Renderer>();
                if (r != null) r.material.color = new Color(0.25f, 0.9f, 0.2f, 0.9f);
            }
            s_grenadeMark.SetActive(true);
            s_grenadeMark.transform.localScale = Vector3.one * 0.45f;
            s_grenadeMark.transform.position = GrenadeSpot(near);
        }

        /// <summary>
        /// Searches the scene on every call, including inactive objects, then keeps only live
        /// machines. The cost grows with the number of machines.
        /// </summary>
        private static void Each(Action<GoldBiterMachine> act)
        {
            GoldBiterMachine[] all = UnityEngine.Object.FindObjectsByType<GoldBiterMachine>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                // Skips entries whose object has already been destroyed.
                if (all[i] == null) continue;
                GameObject go = all[i].gameObject;
                // Keeps only machines in a valid scene that are active in the hierarchy. Refresh
                // applies the same filter when it counts loaded machines.
                if (!go.scene.IsValid() || !go.activeInHierarchy) continue;
                act(all[i]);
            }
        }

        /// <summary>
        /// Stands until the first Refresh. Refresh then replaces it whole, so readers see either
        /// the old snapshot or the new one.
        /// </summary>
        private static string s_json = "{\"loaded\":0}";

        /// <summary>One cabinet's drum pose: size, spacing, offset and turn.</summary>
        internal struct Drum
        {
            /// <summary>
            /// A value type, so ReadDrum and For hand out copies. Changing a returned Drum never
            /// alters the cache.
            /// </summary>
            public float Scale, Thickness, Gap;
            public float X, Y, Z;
            public float Pitch, Yaw, Roll;
            /// <summary>
            /// Euler angles in degrees, computed on every read.
            /// </summary>
            public Quaternion Alignment { get { return Quaternion.Euler(Pitch, Yaw, Roll); } }
        }

        /// <summary>
        /// Defaults here match those given to Bind, so Moxxi's pose is the same before and after
        /// binding.
        /// </summary>
        private static Drum Shared()
        {
            return new Drum
            {
                Scale = V(s_scale, 0.45f), Thickness = V(s_thick, 0.56f), Gap = V(s_gap, 0.24f),
                X = V(s_x, -0.01f), Y = V(s_y, -0.01f), Z = V(s_z, 0.31f),
                Pitch = V(s_pitch, 0f), Yaw = V(s_yaw, 0f), Roll = V(s_roll, 0f),
            };
        }

        /// <summary>
        /// Set before parsing so that a failed parse is logged once and not retried on every For
        /// call.
        /// </summary>
        private static bool s_posesReady;
        /// <summary>
        /// The cache keyed by cabinet name. It never holds "moxxi", because both EnsurePoses and
        /// Store skip that name.
        /// </summary>
        private static Dictionary<string, Drum> s_poses;
        /// <summary>
        /// The only cabinet names accepted. Their order is also the order of the "drums" object in
        /// Refresh.
        /// </summary>
        private static readonly string[] DrumNames
            = new string[] { "moxxi", "eikthyr", "elder", "bonemass", "moder", "yagluth", "queen", "fader" };

        private static void EnsurePoses()
        {
            if (s_posesReady) return;
            s_posesReady = true;
            s_poses = new Dictionary<string, Drum>();
            string json = s_drumJson != null ? s_drumJson.Value : "";
            // An empty saved string leaves the cache empty, so every cabinet uses the shared pose.
            if (string.IsNullOrEmpty(json)) return;
            try
            {
                foreach (JProperty p in JObject.Parse(json).Properties())
                {
                    // Unknown names are skipped, as is Moxxi, whose pose lives in the shared
                    // sliders. Values that are not objects are skipped too.
                    if (!IsDrum(p.Name) || p.Name == "moxxi") continue;
                    JObject o = p.Value as JObject;
                    // A key missing from a saved line takes the shared value as it stands at load
                    // time. Lines written by WriteDrum always carry all nine keys.
                    if (o != null) s_poses[p.Name] = ReadDrum(o, Shared());
                }
            }
            catch (Exception e)
            {
                // Lines read before the fault stay in the cache. Cabinets not yet reached fall
                // back to the shared pose.
                GoldBiterPlugin.Log.LogWarning("Gold-Biter: drum poses did not parse. " + e.Message);
            }
        }

        /// <summary>Writes one cabinet's pose back into the saved string, keeping the rest.</summary>
        private static void Store(string type, JObject o)
        {
            // Non-cabinet names, Moxxi and an unbound entry are ignored, so nothing is written for
            // them.
            if (!IsDrum(type) || type == "moxxi" || s_drumJson == null) return;
            EnsurePoses();
            // The fallback is the cabinet's current pose, so a partial body changes only its own
            // keys. Example: an unsaved elder given only "gap":0.3 takes every other value from
            // the shared sliders and stops following them from then on.
            s_poses[type] = ReadDrum(o, For(type));
            // The whole string is rebuilt from the cache, which keeps every other cabinet's saved
            // line.
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            bool first = true;
            foreach (KeyValuePair<string, Drum> kv in s_poses)
            {
                if (kv.Key == "moxxi") continue;
                if (!first) sb.Append(',');
                first = false;
                // Keys are written without escaping. IsDrum only admits names from DrumNames,
                // which need none.
                sb.Append('"').Append(kv.Key).Append("\":");
                WriteDrum(sb, kv.Value);
            }
            sb.Append('}');
            // This changes the entry in memory. Save writes it to the cfg file.
            s_drumJson.Value = sb.ToString();
        }

        /// <summary>Reads the keys the drum card sends, keeping the fallback for any it omits.</summary>
        private static Drum ReadDrum(JObject o, Drum fallback)
        {
            // Starts from a copy of the fallback, so the struct passed in is never changed.
            Drum d = fallback;
            d.Scale = Num(o["scale"], fallback.Scale);
            d.Thickness = Num(o["thickness"], fallback.Thickness);
            d.Gap = Num(o["gap"], fallback.Gap);
            d.X = Num(o["x"], fallback.X);
            d.Y = Num(o["y"], fallback.Y);
            d.Z = Num(o["z"], fallback.Z);
            d.Pitch = Num(o["pitch"], fallback.Pitch);
            d.Yaw = Num(o["yaw"], fallback.Yaw);
            d.Roll = Num(o["roll"], fallback.Roll);
            return d;
        }

        private static void WriteDrum(StringBuilder sb, Drum drum)
        {
            // "0.###" keeps at most three decimals, with a dot whatever the locale. Example:
            // 0.24567 is written as "0.246", and 2 as "2".
            sb.Append("{\"scale\":").Append(drum.Scale.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(",\"thickness\":").Append(drum.Thickness.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(",\"gap\":").Append(drum.Gap.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(",\"x\":").Append(drum.X.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(",\"y\":").Append(drum.Y.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(",\"z\":").Append(drum.Z.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(",\"pitch\":").Append(drum.Pitch.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(",\"yaw\":").Append(drum.Yaw.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(",\"roll\":").Append(drum.Roll.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append('}');
        }

        private static string DrumType(JToken token)
        {
            // A missing or null type means the shared Moxxi sliders.
            if (token == null || token.Type == JTokenType.Null) return "moxxi";
            string type = token.ToString();
            // Matching is exact and case-sensitive, so any text outside DrumNames becomes Moxxi.
            return IsDrum(type) ? type : "moxxi";
        }

        private static bool IsDrum(string type)
        {
            // A plain linear scan with ordinal, case-sensitive string equality.
            for (int i = 0; i < DrumNames.Length; i++) if (DrumNames[i] == type) return true;
            return false;
        }

        private static float Num(JToken token, float fallback)
        {
            // A missing key or a JSON null keeps the fallback.
            if (token == null || token.Type == JTokenType.Null) return fallback;
            float v;
            // A number or numeric string parses. An object or array gives no JValue, becomes an
            // empty string and keeps the fallback. So does text such as "True".
            return float.TryParse(Convert.ToString((token as JValue)?.Value, CultureInfo.InvariantCulture),
                NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        public static void Refresh()
        {
            // Counts live machines with the same filter as Each, for the "loaded" field.
            int loaded = 0;
            GoldBiterMachine[] all = UnityEngine.Object.FindObjectsByType<GoldBiterMachine>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null) continue;
                GameObject go = all[i].gameObject;
                if (!go.scene.IsValid() || !go.activeInHierarchy) continue;
                loaded++;
            }

            StringBuilder sb = new StringBuilder(256);
            // "loaded" always comes first, which lets Write put a leading comma before every later
            // field.
            sb.Append("{\"loaded\":").Append(loaded.ToString(CultureInfo.InvariantCulture));
            Write(sb, "machine", Machine);
            Write(sb, "width", Width);
            Write(sb, "scale", Scale);
            Write(sb, "thickness", Thickness);
            Write(sb, "gap", Gap);
            Write(sb, "x", OffsetX);
            Write(sb, "y", OffsetY);
            Write(sb, "z", OffsetZ);
            // Pitch, yaw and roll read the raw entries because they have no float properties.
            // These are Moxxi's shared values.
            Write(sb, "pitch", V(s_pitch, 0f));
            Write(sb, "yaw", V(s_yaw, 0f));
            Write(sb, "roll", V(s_roll, 0f));
            Write(sb, "signx", SignX);
            Write(sb, "signy", SignY);
            Write(sb, "signz", SignZ);
            Write(sb, "signpitch", V(s_signPitch, 6f));
            Write(sb, "signyaw", V(s_signYaw, 1f));
            Write(sb, "signroll", V(s_signRoll, 0f));
            Write(sb, "signscale", SignScale);
            Write(sb, "textsize", TextSize);
            Write(sb, "textx", TextX);
            Write(sb, "texty", TextY);
            Write(sb, "textz", TextZ);
            Write(sb, "leverx", LeverX);
            Write(sb, "levery", LeverY);
            Write(sb, "leverz", LeverZ);
            Write(sb, "leverpitch", V(s_leverPitch, -2f));
            Write(sb, "leveryaw", V(s_leverYaw, 5f));
            Write(sb, "leverroll", V(s_leverRoll, 0f));
            Write(sb, "leverscale", LeverScale);
            Write(sb, "pull", Pull);
            Write(sb, "chestx", ChestX);
            Write(sb, "chesty", ChestY);
            Write(sb, "chestout", ChestOut);
            Write(sb, "chestyaw", ChestYaw);
            Write(sb, "lootscale", LootScale);
            // Tuner toggles are written as 1 or 0 rather than true or false.
            sb.Append(",\"leverheld\":").Append(s_leverHeld ? "1" : "0");
            sb.Append(",\"chestshown\":").Append(s_chestShown ? "1" : "0");
            Write(sb, "grenadex", GrenadeX);
            Write(sb, "grenadey", GrenadeY);
            Write(sb, "grenadeout", GrenadeOut);
            Write(sb, "odinchance", OdinChance);
            sb.Append(",\"grenadeshown\":").Append(s_grenadeShown ? "1" : "0");
            Write(sb, "glow", Glow);
            Write(sb, "fishx", FishX);
            Write(sb, "fishy", FishY);
            Write(sb, "fishout", FishOut);
            sb.Append(",\"fishshown\":").Append(s_fishShown ? "1" : "0");
            Write(sb, "fishafter", FishAfter);
            Write(sb, "fishsure", FishSure);
            Write(sb, "fishchance", FishChance);
            // Every cabinet's pose, so the drum card can show the one being tuned.
            sb.Append(",\"drums\":{");
            for (int i = 0; i < DrumNames.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append('"').Append(DrumNames[i]).Append("\":");
                WriteDrum(sb, For(DrumNames[i]));
            }
            sb.Append('}');
            sb.Append('}');
            // Replaced in one assignment at the end, so a half-built string is never visible
            // through Json.
            s_json = sb.ToString();
        }

        private static void Write(StringBuilder sb, string key, float value)
        {
            // Rounded to three decimals with invariant formatting, matching WriteDrum.
            sb.Append(",\"").Append(key).Append("\":")
              .Append(value.ToString("0.###", CultureInfo.InvariantCulture));
        }

        private static void Set(ConfigEntry<float> entry, JToken token)
        {
            // A missing key, a JSON null or an unbound entry leaves the entry untouched.
            if (entry == null || token == null || token.Type == JTokenType.Null) return;
            float value;
            // An unparseable value is ignored silently and the old value stays.
            if (float.TryParse(Convert.ToString((token as JValue)?.Value, CultureInfo.InvariantCulture),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                entry.Value = value;
        }

        /// <summary>
        /// Same parsing as the float Set, so "9.6" and 9.6 are both accepted for an integer entry.
        /// </summary>
        private static void Set(ConfigEntry<int> entry, JToken token)
        {
            if (entry == null || token == null || token.Type == JTokenType.Null) return;
            float value;
            if (float.TryParse(Convert.ToString((token as JValue)?.Value, CultureInfo.InvariantCulture),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                entry.Value = Mathf.RoundToInt(value);
        }

        /// <summary>
        /// Integers are written without decimals, in invariant culture.
        /// </summary>
        private static void Write(StringBuilder sb, string key, int value)
        {
            sb.Append(",\"").Append(key).Append("\":")
              .Append(value.ToString(CultureInfo.InvariantCulture));
        }

        private static int Vi(ConfigEntry<int> entry, int fallback)
        {
            // Before Bind the entry is null, so the caller's default is used.
            return entry == null ? fallback : entry.Value;
        }

        private static float V(ConfigEntry<float> entry, float fallback)
        {
            // Before Bind the entry is null, so the caller's default is used. After Bind the live
            // value is read on every call, which keeps tuner edits immediate.
            return entry == null ? fallback : entry.Value;
        }
    }
}
