/*
 * Builds, registers and runs a three-reel slot machine cabinet. Dress fits glb art, or primitives
 * when the art is missing, and RegisterPiece puts the result on the Hammer through Jotunn. A pull
 * is accepted only by the ZDO owner in BeginSpin, which rolls a packed three-face outcome and
 * writes it with the payer and a spin flag under a bumped pull id. Each loaded copy's Update sees
 * the new id and plays SpinRoutine, and when it ends on the owner, Pay drops the prize, records it
 * in the ledger and counts dry streaks. Remote clients pay first and track pending pulls in m_owed
 * until the pull shows up or a refund arrives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace GoldBiter
{
    /// <summary>
    /// The three-reel slot machine.
    ///
    /// Networking: reels are driven by ZDO vars so every client shows the same
    /// settle, and only the owner rolls the outcome and pays.
    /// </summary>
    public class GoldBiterMachine : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Kept as a public constant because BlocksPlacement matches it as a substring of the
        /// placed object's name, so an instance named with a clone suffix still counts as this
        /// cabinet.
        /// </summary>
        public const string PrefabName = "Piece_SanctuarySlotMachine";
        public const string DisplayName = "Moxxi's Gold-Biter";
        public const string TypeId = "moxxi";
        /// <summary>
        /// One price for every cabinet: Interact checks the pocket against it and removes it, and
        /// RPC_Refund gives exactly this many coins back when the owner refuses a pull.
        /// </summary>
        public const int PullCost = 25;
        /// <summary>
        /// Length of the whole spin in seconds. It equals the last StopAt entry, so the third reel
        /// settles on the same frame the routine ends and the owner pays.
        /// </summary>
        public const float SpinSeconds = 3.5f;

        /// <summary>
        /// One record per cabinet kind. Stamp copies it onto the component; Boss is the global key
        /// Interact checks before a pull, Metal is the item prefab Pay drops on triple ingots, and
        /// Lock is the message shown while the key is missing.
        /// </summary>
        struct Cabinet
        {
            public string Type;
            public string Prefab;
            public string Title;
            public string File;
            public string Metal;
            public string Boss;
            public string Lock;
        }

        /// <summary>
        /// The base cabinet sets no Boss, Metal or Lock. Interact, Blurb and Pay all test these
        /// with IsNullOrEmpty, so it is never gated and its ingot prize comes from RandomBar.
        /// </summary>
        static readonly Cabinet MoxxiCab = new Cabinet
        {
            Type = TypeId, Prefab = PrefabName, Title = DisplayName,
            File = "moxxi.glb", Metal = "", Boss = "",
        };

        /// <summary>
        /// Each boss cabinet names its own prefab, glb file, metal prize and the global key that
        /// unlocks it. Blurb and BlocksPlacement read these same fields, so a new cabinet needs a
        /// matching case in Blurb and a term in BlocksPlacement.
        /// </summary>
        static readonly Cabinet EikthyrCab = new Cabinet
        {
            Type = "eikthyr", Prefab = "Piece_EikthyrMachine", Title = "Eikthyr's Gold-Biter",
            File = "EIKTHYR_machine.glb", Metal = "Copper", Boss = "defeated_eikthyr",
            Lock = "Eikthyr still stands. This machine stays dark.",
        };

        static readonly Cabinet ElderCab = new Cabinet
        {
            Type = "elder", Prefab = "Piece_ElderMachine", Title = "The Elder's Gold-Biter",
            File = "elder_machine.glb", Metal = "Iron", Boss = "defeated_gdking",
            Lock = "The Elder still stands. This machine stays dark.",
        };

        static readonly Cabinet BonemassCab = new Cabinet
        {
            Type = "bonemass", Prefab = "Piece_BonemassMachine", Title = "Bonemass's Gold-Biter",
            File = "bonemass_machine.glb", Metal = "Silver", Boss = "defeated_bonemass",
            Lock = "Bonemass still stands. This machine stays dark.",
        };

        static readonly Cabinet ModerCab = new Cabinet
        {
            Type = "moder", Prefab = "Piece_ModerMachine", Title = "Moder's Gold-Biter",
            File = "moder_machine.glb", Metal = "BlackMetal", Boss = "defeated_dragon",
            Lock = "Moder still stands. This machine stays dark.",
        };

        static readonly Cabinet YagluthCab = new Cabinet
        {
            Type = "yagluth", Prefab = "Piece_YagluthMachine", Title = "Yagluth's Gold-Biter",
            File = "yagluth_machine.glb", Metal = "Sap", Boss = "defeated_goblinking",
            Lock = "Yagluth still stands. This machine stays dark.",
        };

        static readonly Cabinet QueenCab = new Cabinet
        {
            Type = "queen", Prefab = "Piece_QueenMachine", Title = "The Queen's Gold-Biter",
            File = "queen_machine.glb", Metal = "Flametal", Boss = "defeated_queen",
            Lock = "The Queen still stands. This machine stays dark.",
        };

        static readonly Cabinet FaderCab = new Cabinet
        {
            Type = "fader", Prefab = "Piece_FaderMachine", Title = "Fader's Gold-Biter",
            File = "fader_machine.glb", Metal = "FlametalNew", Boss = "defeated_fader",
            Lock = "Fader still stands. This machine stays dark.",
        };

        // Boss cabinets are switched off; only Moxxi's machine is placed and registered.
        static readonly bool BossCabinets = false;

        /// <summary>
        /// Per-cabinet registration results. Each turns true once RegisterPiece succeeds and is
        /// never reset, so repeated TryRegister calls skip cabinets that are already on the Hammer.
        /// </summary>
        static bool s_moxxiReady;
        static bool s_eikthyrReady;
        static bool s_elderReady;
        static bool s_bonemassReady;
        static bool s_moderReady;
        static bool s_yagluthReady;
        static bool s_queenReady;
        static bool s_faderReady;
        /// <summary>
        /// Makes the generic registration warning appear at most once per session, however many
        /// retries follow.
        /// </summary>
        static bool s_registerWarned;
        /// <summary>
        /// Time.time before which BlocksPlacement stays quiet; each message pushes it two seconds
        /// ahead, so holding a refused placement does not spam the centre of the screen.
        /// </summary>
        static float s_havenTold;
        /// <summary>
        /// Predicate over a world position that says whether a cabinet may stand there. While it is
        /// null, BlocksPlacement lets a cabinet be placed anywhere.
        /// </summary>
        static Func<Vector3, bool> s_inside;

        /// The cabinet's type key, Moxxi's when none is set.
        public string MachineType
        {
            get { return string.IsNullOrEmpty(m_type) ? TypeId : m_type; }
        }

        /// <summary>
        /// Replaces the placement predicate for all cabinets at once, since the field is static.
        /// Passing null lifts the restriction.
        /// </summary>
        public static void Restrict(Func<Vector3, bool> inside)
        {
            s_inside = inside;
        }

        /// <summary>
        /// Cached reel transforms, refilled by CacheVisuals. An entry stays null when that reel is
        /// missing from the hierarchy, and Pose skips such a reel.
        /// </summary>
        Transform[] m_reels = new Transform[3];
        /// <summary>
        /// Which reels are at rest in the current pose. Pose writes it every frame and MarkMatches
        /// reads it, so only stopped reels can glow.
        /// </summary>
        readonly bool[] m_locked = new bool[3];
        /// <summary>
        /// Seconds after the pull at which reels 0, 1 and 2 stop. Pose clamps the index, so a
        /// fourth reel would share the last time.
        /// </summary>
        static readonly float[] StopAt = { 1.5f, 2.4f, 3.5f };
        /// <summary>
        /// Indexed by face constant (0 to 5). Only the primitive fallback reel is tinted with it,
        /// because that reel has no face art to show which face it landed on.
        /// </summary>
        static readonly Color[] FaceColor =
        {
            new Color(0.15f, 0.02f, 0.02f), // skulls
            new Color(0.55f, 0.25f, 0.85f), // eitr
            new Color(0.85f, 0.35f, 0.10f), // munitions
            new Color(0.75f, 0.78f, 0.82f), // ingots
            new Color(0.70f, 0.05f, 0.12f), // mead
            new Color(0.92f, 0.75f, 0.20f), // coins
        };

        ZNetView m_nview;
        Transform m_lever;
        Coroutine m_spin;
        /// <summary>
        /// Last pull id this copy has acted on. Update compares it with IdKey every frame, and -1
        /// ensures the first real id differs before the first ready frame sets it.
        /// </summary>
        int m_seen = -1;
        /// <summary>
        /// False until the ZDO first becomes reachable. The first ready frame settles or finishes
        /// the stored pull instead of replaying a spin animation.
        /// </summary>
        bool m_ready;
        /// <summary>
        /// Limits the missing-axle warning in Pose to one message per machine, since Pose runs
        /// every frame.
        /// </summary>
        bool m_hubWarned;
        // Pulls this client paid for remotely that the owner has not yet taken or refused.
        int m_owed;

        string m_type = TypeId;
        string m_title = DisplayName;
        string m_metal = "";
        string m_boss = "";
        string m_lock = "";

        /// <summary>
        /// ZDO keys shared by every client: SpinKey is 1 while a pull is in flight, IdKey counts
        /// pulls, OutcomeKey holds the packed faces, PayerKey the paying player id, and DryKey the
        /// current streak of misses.
        /// </summary>
        const string SpinKey = "Sanctuary_SlotSpin";
        const string IdKey = "Sanctuary_SlotId";
        const string OutcomeKey = "Sanctuary_SlotFace";
        const string PayerKey = "Sanctuary_SlotPayer";
        /// <summary>
        /// Name of the RPC a remote client sends to ask the owner to run its pull. Awake registers
        /// it against RPC_PlaySpinEffects.
        /// </summary>
        const string RpcSpin = "RPC_PlaySpinEffects";
        const string RpcRefund = "Sanctuary_SlotRefund";
        const string DryKey = "Sanctuary_SlotDry";

        /// <summary>
        /// Face indices double as reel positions: Pose turns a settled reel to face * 60 degrees,
        /// so six faces fill one full turn. Coins is also the default outcome when no ZDO value
        /// exists.
        /// </summary>
        const int Skulls = 0, Eitr = 1, Munitions = 2, Ingots = 3, Mead = 4, Coins = 5;
        // Face -1 is a miss. PackBase separates a packed three-reel outcome from
        // an old single-face value stored on the ZDO.
        const int Loss = -1;
        const int FaceCount = 6;
        /// <summary>
        /// Packed outcomes are PackBase plus a base-6 number of the three faces, so every packed
        /// value lies from 1000 to 1215 and never collides with a bare face (0 to 5) or with a miss
        /// (-1).
        /// </summary>
        const int PackBase = 1000;

        /// <summary>
        /// World placement of the base cabinet under a parent. It builds networked and without a
        /// Piece, so it cannot be deconstructed like a hammer-built copy.
        /// </summary>
        public static void Place(Transform parent, Vector3 localPos, Quaternion rot)
        {
            Build(parent, localPos, rot, MoxxiCab, networked: true, piece: false);
        }

        public static void PlaceEikthyr(Transform parent, Vector3 localPos, Quaternion rot)
        {
            // Each boss placement returns at once while BossCabinets is false, so callers can
            // invoke all of them without checks of their own.
            if (!BossCabinets) return;
            Build(parent, localPos, rot, EikthyrCab, networked: true, piece: false);
        }

        public static void PlaceElder(Transform parent, Vector3 localPos, Quaternion rot)
        {
            if (!BossCabinets) return;
            Build(parent, localPos, rot, ElderCab, networked: true, piece: false);
        }

        public static void PlaceBonemass(Transform parent, Vector3 localPos, Quaternion rot)
        {
            if (!BossCabinets) return;
            Build(parent, localPos, rot, BonemassCab, networked: true, piece: false);
        }

        public static void PlaceModer(Transform parent, Vector3 localPos, Quaternion rot)
        {
            if (!BossCabinets) return;
            Build(parent, localPos, rot, ModerCab, networked: true, piece: false);
        }

        public static void PlaceYagluth(Transform parent, Vector3 localPos, Quaternion rot)
        {
            if (!BossCabinets) return;
            Build(parent, localPos, rot, YagluthCab, networked: true, piece: false);
        }

        public static void PlaceQueen(Transform parent, Vector3 localPos, Quaternion rot)
        {
            if (!BossCabinets) return;
            Build(parent, localPos, rot, QueenCab, networked: true, piece: false);
        }

        public static void PlaceFader(Transform parent, Vector3 localPos, Quaternion rot)
        {
            if (!BossCabinets) return;
            Build(parent, localPos, rot, FaderCab, networked: true, piece: false);
        }

        /// <summary>
        /// Called repeatedly until registration succeeds. Each early return below leaves the flags
        /// untouched, so the next call tries again.
        /// </summary>
        public static void TryRegister()
        {
            // Loot box and firework register on their own, even when the
            // cabinet itself cannot yet.
            GoldBiterCrate.TryRegister();

            // Moxxi is the one we keep. Don't keep walking the boss list once
            // she is up, or the retry loop goes on forever.
            if (s_moxxiReady && !BossCabinets) return;
            // Returns once every cabinet is registered; with boss cabinets off, the check on the
            // line above already returned after the base cabinet succeeded.
            if (s_moxxiReady && s_eikthyrReady && s_elderReady && s_bonemassReady
                && s_moderReady && s_yagluthReady && s_queenReady && s_faderReady) return;
            // Jotunn managers and the game's scene and item database must all exist first:
            // RegisterPiece borrows materials from ZNetScene and looks up cost items and icons in
            // ObjectDB.
            if (PrefabManager.Instance == null || PieceManager.Instance == null) return;
            if (ZNetScene.instance == null || ObjectDB.instance == null) return;
            try
            {
                // The base cabinet registers first and on its own, so a failure in a boss cabinet
                // can never keep it off the Hammer.
                if (!s_moxxiReady) s_moxxiReady = RegisterPiece(MoxxiCab);
                if (!BossCabinets) return;
                if (!s_eikthyrReady) s_eikthyrReady = RegisterPiece(EikthyrCab);
                if (!s_elderReady) s_elderReady = RegisterPiece(ElderCab);
                if (!s_bonemassReady) s_bonemassReady = RegisterPiece(BonemassCab);
                if (!s_moderReady) s_moderReady = RegisterPiece(ModerCab);
                if (!s_yagluthReady) s_yagluthReady = RegisterPiece(YagluthCab);
                if (!s_queenReady) s_queenReady = RegisterPiece(QueenCab);
                if (!s_faderReady) s_faderReady = RegisterPiece(FaderCab);
            }
            catch (Exception e)
            {
                // The piece table may not exist yet. Keep retrying until it shows up.
                if (e.Message != null && e.Message.IndexOf("Could not find PieceTable", StringComparison.Ordinal) >= 0) return;
                // A missing piece table returns silently on the line above and keeps retrying; any
                // other failure is logged only the first time.
                if (s_registerWarned) return;
                s_registerWarned = true;
                GoldBiterPlugin.Log.LogWarning("Gold-Biter: registration failed: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true once the piece is on the Hammer, and false only when no prefab could be
        /// created. An exception thrown inside propagates to TryRegister, which leaves the flag
        /// false and retries later.
        /// </summary>
        static bool RegisterPiece(Cabinet cab)
        {
            string blurb = Blurb(cab);

            var prefab = PrefabManager.Instance.GetPrefab(cab.Prefab);
            // No prefab by this name yet, so a full one is built: dressed art, a persistent
            // ZNetView, wear, the machine component, and a Piece with costs and icon.
            if (prefab == null)
            {
                // No prefab yet: build one and add it as a new piece.
                prefab = PrefabManager.Instance.CreateEmptyPrefab(cab.Prefab, false);
                if (prefab == null) return false;
                // The template is made inactive before components are added. A component added to
                // an inactive object does not wake, so the machine's Awake does not run on the
                // template itself.
                prefab.SetActive(false);

                Dress(prefab.transform, cab);
                // The ZNetView must exist before Stamp adds the machine, because Awake looks it up
                // to register the RPCs.
                if (prefab.GetComponent<ZNetView>() == null) prefab.AddComponent<ZNetView>();
                var nview = prefab.GetComponent<ZNetView>();
                if (nview != null) nview.m_persistent = true;
                Wear(prefab);
                Stamp(prefab, cab);

                var piece = prefab.GetComponent<Piece>();
                if (piece == null) piece = prefab.AddComponent<Piece>();
                piece.m_name = cab.Title;
                piece.m_description = blurb;
                // Adds the category if it is missing and returns its value, so every cabinet
                // shares one Hammer tab.
                piece.m_category = PieceManager.Instance.AddPieceCategory("DFG");
                piece.m_craftingStation = null;
                // Marked as a ground piece that may still sit on built floors, and with clipGround
                // set to true.
                piece.m_groundPiece = true;
                piece.m_groundOnly = false;
                piece.m_cultivatedGroundOnly = false;
                piece.m_canBeRemoved = true;
                piece.m_clipGround = true;
                // Requirements resolves costs through ObjectDB, so an item that is not loaded yet
                // becomes a requirement with no item and a logged warning.
                piece.m_resources = Requirements();
                Sprite icon = Icon();
                piece.m_icon = icon;

                var config = new PieceConfig
                {
                    Name = cab.Title,
                    Description = blurb,
                    PieceTable = "Hammer",
                    Category = "DFG",
                    Enabled = true,
                    Icon = icon,
                };
                // The piece is added to Jotunn's list and also put straight into the Hammer table
                // under the same category.
                PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));
                PieceManager.Instance.RegisterPieceInPieceTable(prefab, "Hammer", "DFG");
            }
            else
            {
                // A prefab already exists, so it is not rebuilt. It is re-stamped with this
                // cabinet's data and its Piece fields refreshed, and existing costs are kept
                // unless there are none.
                Stamp(prefab, cab);
                var piece = prefab.GetComponent<Piece>();
                if (piece == null) piece = prefab.AddComponent<Piece>();
                piece.m_name = cab.Title;
                piece.m_description = blurb;
                piece.m_category = PieceManager.Instance.AddPieceCategory("DFG");
                piece.m_craftingStation = null;
                piece.m_canBeRemoved = true;
                if (piece.m_resources == null || piece.m_resources.Length == 0)
                    piece.m_resources = Requirements();
                piece.m_icon = Icon();

                PieceManager.Instance.RegisterPieceInPieceTable(prefab, "Hammer", "DFG");
            }
            GoldBiterPlugin.Log.LogInfo(cab.Title + " is on the Hammer.");
            // True only after the piece is in the table, which ends the retries for this cabinet.
            return true;
        }

        // Shared with the world placement so a placed machine looks like the built one.
        static GameObject Build(Transform parent, Vector3 localPos, Quaternion rot, Cabinet cab,
            bool networked, bool piece)
        {
            // The root is named after the cabinet's prefab, and the reels, lever and sign hang
            // beneath it.
            var root = new GameObject(cab.Prefab);
            root.transform.SetParent(parent, false);
            root.transform.localPosition = localPos;
            root.transform.localRotation = rot;

            Dress(root.transform, cab);
            // Order matters here: the art is dressed and the ZNetView added before Stamp adds the
            // machine. On an active root, Awake runs at once and needs both the reels and the
            // view.
            if (networked) root.AddComponent<ZNetView>().m_persistent = true;
            Wear(root);
            Stamp(root, cab);

            // Only a placement built as a piece can be removed by the player; world placements
            // pass false.
            if (piece)
            {
                var p = root.AddComponent<Piece>();
                p.m_name = cab.Title;
                p.m_canBeRemoved = true;
            }
            return root;
        }

        /// <summary>
        /// Adds the machine component if it is missing and copies the cabinet record into it. Blank
        /// type and title fall back to the base cabinet's, and null text fields become empty
        /// strings.
        /// </summary>
        static void Stamp(GameObject root, Cabinet cab)
        {
            var machine = root.GetComponent<GoldBiterMachine>();
            if (machine == null) machine = root.AddComponent<GoldBiterMachine>();
            machine.m_type = string.IsNullOrEmpty(cab.Type) ? TypeId : cab.Type;
            machine.m_title = string.IsNullOrEmpty(cab.Title) ? DisplayName : cab.Title;
            machine.m_metal = cab.Metal ?? "";
            machine.m_boss = cab.Boss ?? "";
            machine.m_lock = cab.Lock ?? "";
        }

        /// <summary>
        /// Text for the Hammer tooltip. A cabinet with Metal "Iron" and Boss "defeated_gdking"
        /// reads "Twenty-five coins a pull. iron, once the Elder has fallen."
        /// </summary>
        static string Blurb(Cabinet cab)
        {
            if (string.IsNullOrEmpty(cab.Boss))
                return "Twenty-five coins a pull.";
            string metal = string.IsNullOrEmpty(cab.Metal) ? "coins" : MetalName(cab.Metal);
            string boss = "the boss";
            // Maps each known boss key to a display name; an unknown key keeps "the boss".
            if (cab.Boss == "defeated_eikthyr") boss = "Eikthyr";
            else if (cab.Boss == "defeated_gdking") boss = "the Elder";
            else if (cab.Boss == "defeated_bonemass") boss = "Bonemass";
            else if (cab.Boss == "defeated_dragon") boss = "Moder";
            else if (cab.Boss == "defeated_goblinking") boss = "Yagluth";
            else if (cab.Boss == "defeated_queen") boss = "the Queen";
            else if (cab.Boss == "defeated_fader") boss = "Fader";
            return "Twenty-five coins a pull. " + metal + ", once " + boss + " has fallen.";
        }

        /// <summary>
        /// Puts the cabinet visuals under root. Glb or bundle art goes under a slot_visual holder
        /// with drum reels and a fitted lever; without art, a wooden placeholder box with cylinder
        /// reels is built at root level.
        /// </summary>
        static void Dress(Transform root, Cabinet cab)
        {
            // The first of these vanilla prefabs that exists lends its shared material. It may be
            // null before ZNetScene is up, and Primitive then keeps the default material.
            Material iron = Borrow("piece_sharpstakes", "piece_workbench");
            GameObject art = TryArt(cab);
            if (art != null)
            {
                // File scale and recenter only, on a holder.
                Transform holder = new GameObject("slot_visual").transform;
                // The holder carries the whole-cabinet scale from ApplySize, while the art beneath
                // it carries only its own fit, so the two can be tuned apart.
                holder.SetParent(root, false);

                art.name = "slot_art";
                art.transform.SetParent(holder, false);

                // The art's own colliders go; the root gets one box collider
                // sized from the fitted art instead.
                foreach (Collider c in art.GetComponentsInChildren<Collider>(true))
                    if (c != null) UnityEngine.Object.Destroy(c);

                // FitArt must run before anything else here, because the reels, root collider and
                // sign are all placed against the bounds it returns in holder space.
                Bounds fitted = FitArt(holder);
                PlaceReels(holder, fitted, iron, cab.Type);

                // The whole cabinet grows and shrinks as one. The root collider
                // and the meter sign have to follow it.
                ApplySize(root, holder, fitted);
                GoldBiterSign.Attach(root, fitted);

                // Logs the fitted size in metres before the Machine scale is applied, plus the
                // scale itself.
                GoldBiterPlugin.Log.LogInfo("Gold-Biter: cabinet " + fitted.size.x.ToString("0.00") + " x " + fitted.size.y.ToString("0.00") + " x " + fitted.size.z.ToString("0.00") + " m at size " + GoldBiterTune.Machine.ToString("0.00") + ".");
            }
            else
            {
                // The placeholder cabinet is a 1.35 by 1.5 by 0.7 m box centred 0.85 m up, built
                // in wood where the scene can lend it.
                Material wood = Borrow("piece_wood_floor", "piece_workbench");
                Primitive(root, "ph_cabinet", PrimitiveType.Cube,
                    new Vector3(0f, 0.85f, 0f), new Vector3(1.35f, 1.5f, 0.70f), wood);

                // Collider for the player's ray. Thin decorations must not have one.
                var col = new Bounds(new Vector3(0f, 0.85f, 0f), new Vector3(1.40f, 1.70f, 0.85f));
                // The padded box comes to 1.60 by 1.78 by 1.01 m. Only this root collider takes
                // the player's ray, so the reels and lever lose theirs.
                BoxCollider box = root.gameObject.AddComponent<BoxCollider>();
                box.center = col.center;
                box.size = col.size + new Vector3(0.2f, 0.08f, 0.16f);

                // Reels sit at x = -0.38, 0 and 0.38, slightly in front of the box, and are named
                // reel_0 to reel_2 so CacheVisuals and Mouth can find them.
                for (int i = 0; i < 3; i++)
                {
                    // Short cylinders turned on their side, axle along X.
                    Transform part = Primitive(root, "reel_" + i, PrimitiveType.Cylinder,
                        new Vector3(-0.38f + i * 0.38f, 1.05f, -0.28f),
                        new Vector3(0.28f, 0.08f, 0.28f), iron);
                    part.localRotation = Quaternion.Euler(0f, 0f, 90f);
                    Collider pc = part.GetComponent<Collider>();
                    if (pc != null) Destroy(pc);
                }

                // The placeholder lever and sign use the same collider bounds, so they hang off
                // its right side.
                EnsureLever(root, col, iron);
                GoldBiterSign.Attach(root, col);
            }
        }

        // Drums from drum_reel.glb; cylinders if the glb isn't there.
        static void PlaceReels(Transform root, Bounds fitted, Material iron, string type)
        {
            // The drum glb is loaded once per dressing and used as a template for three copies; it
            // is destroyed after the loop.
            GameObject drum = LoadDrum();
            for (int i = 0; i < 3; i++)
            {
                Transform part;
                if (drum == null)
                {
                    // Fallback reel diameter is 22 % of the cabinet width, clamped to 0.12 to 0.34
                    // m; a 1.4 m wide cabinet gives 0.308 m, and a 2 m one is held at 0.34 m.
                    float diameter = Mathf.Clamp(fitted.size.x * 0.22f, 0.12f, 0.34f);
                    part = Primitive(root, "reel_" + i, PrimitiveType.Cylinder, Vector3.zero,
                        new Vector3(diameter, 0.045f, diameter), iron);
                    part.localRotation = Quaternion.Euler(0f, 0f, 90f);
                }
                else
                {
                    // aim holds the file's alignment. spin is the axle the settle turns.
                    part = new GameObject("reel_" + i).transform;
                    part.SetParent(root, false);
                    Transform aim = new GameObject("aim").transform;
                    aim.SetParent(part, false);
                    Transform spin = new GameObject("spin").transform;
                    spin.SetParent(aim, false);
                    GameObject mesh = UnityEngine.Object.Instantiate(drum, spin, false);
                    mesh.name = "drum";
                }
                // Collider removal covers both branches, including any colliders inside the drum
                // copy.
                Collider[] cols = part.GetComponentsInChildren<Collider>(true);
                for (int c = 0; c < cols.Length; c++)
                    if (cols[c] != null) Destroy(cols[c]);
            }
            // The template is destroyed once all three drums are copied; Destroy waits until the
            // end of the frame, after the three copies already exist.
            if (drum != null) Destroy(drum);
            EnsureLever(root, fitted, iron);
            PoseReels(root, fitted, type);
        }

        /// <summary>
        /// Returns null when the plugin folder is unknown, the file is absent, or the loader fails.
        /// Only a failed load is logged as a warning.
        /// </summary>
        static GameObject LoadDrum()
        {
            string dir = GoldBiterPlugin.PluginDir;
            if (string.IsNullOrEmpty(dir)) return null;
            string path = Path.Combine(dir, "drum_reel.glb");
            if (!File.Exists(path)) return null;

            GameObject drum = GoldBiterGlb.Load(path);
            if (drum == null)
            {
                GoldBiterPlugin.Log.LogWarning("Gold-Biter: drum_reel.glb did not load. The reels stay cylinders.");
                return null;
            }
            GoldBiterPlugin.Log.LogInfo("Gold-Biter: three drums from drum_reel.glb.");
            return drum;
        }

        /// Re-lay the reel row out from Tune without rebuilding.
        public void Relayout()
        {
            // Fitted cabinets keep their art under slot_visual; the placeholder has none, so its
            // own transform is measured, and FitArt then returns its fixed default bounds.
            Transform holder = transform.Find("slot_visual");
            Transform art = holder != null ? holder : transform;
            if (holder != null)
            {
                // FitArt assumes an unscaled holder, so settle that before refitting.
                holder.localScale = Vector3.one;
                // The holder is reset before refitting, since FitArt measures into holder space
                // and ApplySize scales the holder again afterwards.
                holder.localPosition = Vector3.zero;
            }
            Bounds fitted = FitArt(art);
            PoseReels(art, fitted, MachineType);
            if (holder != null) ApplySize(transform, holder, fitted);
            GoldBiterSign.Move(transform, fitted);
            // Shows the lever held down or at rest as the tune asks, and the chest marker as well,
            // so a relayout can show every tuned spot.
            PoseLever(GoldBiterTune.LeverHeld ? 1f : 0f);
            PlaceChestMark(GoldBiterTune.ChestShown);
        }

        /// <summary>
        /// Lays the three reels in a row across the cabinet. The row sits 62 % of the way up the
        /// fitted height and just behind the front face, with the tuned drum offsets added; reel i
        /// sits at centerX + (i - 1) * gap, so reel 1 is centred.
        /// </summary>
        static void PoseReels(Transform root, Bounds fitted, string type)
        {
            GoldBiterTune.Drum d = GoldBiterTune.For(type);
            float gap = d.Gap;
            // The reel belongs in the glass.
            float y = fitted.min.y + fitted.size.y * 0.62f + d.Y;
            // Behind the aperture plane, so the glass face stays in front.
            float z = fitted.min.z - 0.03f + d.Z;
            // With fitted centre x 0 and a gap of 0.3, the reels sit at x = -0.3, 0 and 0.3 in the
            // holder's space.
            float centerX = fitted.center.x + d.X;
            // Thickness adjusts the drum's local X only.
            Vector3 size = new Vector3(
                Mathf.Max(0.01f, d.Scale * d.Thickness),
                Mathf.Max(0.01f, d.Scale),
                Mathf.Max(0.01f, d.Scale));
            // The tuned alignment goes on aim while the drum is reset to identity, so a settled
            // spin angle means the same thing for every drum file.
            Quaternion face = d.Alignment;
            for (int i = 0; i < 3; i++)
            {
                Transform part = root.Find("reel_" + i);
                if (part == null) continue;
                part.localPosition = new Vector3(centerX + (i - 1) * gap, y, z);
                Transform aim = part.Find("aim");
                // A glb reel nests its drum under aim/spin; a plain drum child is looked up too.
                // Primitive reels have neither and only take a position here.
                Transform mesh = aim != null ? aim.Find("spin/drum") : part.Find("drum");
                // Alignment lives on aim, above the spin, so the axle stays left-right.
                if (aim != null) aim.localRotation = face;
                if (mesh == null) continue;
                mesh.localPosition = Vector3.zero;
                mesh.localScale = size;
                mesh.localRotation = Quaternion.identity;
            }

            // A lever that already exists is refitted whenever the reels move, so both follow the
            // same fitted bounds.
            Transform lever = root.Find("ph_lever_slot");
            if (lever != null)
                FitLever(lever, fitted);
        }

        // The pull handle, from a lever glb when there is one. Without the art
        // it is a plain bar, so the machine still has something to grab.
        static void EnsureLever(Transform root, Bounds fitted, Material iron)
        {
            // Art already under the lever only needs refitting; reloading it would duplicate the
            // hinge split.
            Transform lever = root.Find("ph_lever_slot");
            if (lever != null && lever.Find("lever_art") != null)
            {
                FitLever(lever, fitted);
                return;
            }

            GameObject art = LoadLever();
            // With no lever file, an existing slot is kept or a plain iron bar is made, up to 0.55
            // m tall (28 % of the cabinet's height), and it is refitted either way.
            if (art == null)
            {
                if (lever == null)
                {
                    lever = Primitive(root, "ph_lever_slot", PrimitiveType.Cube, Vector3.zero,
                        new Vector3(0.08f, Mathf.Min(0.55f, fitted.size.y * 0.28f), 0.08f), iron);
                    Collider c = lever.GetComponent<Collider>();
                    if (c != null) Destroy(c);
                }
                FitLever(lever, fitted);
                return;
            }

            // A bar made earlier is replaced by a fresh slot so the art is not placed under an old
            // scale or rotation.
            if (lever != null) Destroy(lever.gameObject);
            lever = new GameObject("ph_lever_slot").transform;
            lever.SetParent(root, false);
            art.name = "lever_art";
            art.SetActive(true);
            art.transform.SetParent(lever, false);
            // The file's alignment is tunable without touching C#.
            art.transform.localRotation = GoldBiterTune.LeverAlignment;

            foreach (Collider c in art.GetComponentsInChildren<Collider>(true))
                if (c != null) Destroy(c);

            // Split the moving handle off under its own hinge.
            SeparateHandle(art.transform);
            // The handle is split before fitting, and FitLever resets the hinge before it
            // measures, so the measurement covers the whole lever at rest.
            FitLever(lever, fitted);
        }

        // Places and scales the lever beside the cabinet.
        static void FitLever(Transform lever, Bounds fitted)
        {
            // Places the lever to the right of the cabinet and scales it. A primitive bar is just
            // set 5 cm beyond the right side at 62 % of the cabinet's height; lever art is sized
            // to the cabinet and nudged by the tuned offsets.
            if (lever == null) return;
            Transform art = lever.Find("lever_art");
            float y = fitted.min.y + fitted.size.y * 0.62f + GoldBiterTune.OffsetY;

            // A primitive has no file alignment to carry.
            if (art == null)
            {
                lever.localPosition = new Vector3(fitted.max.x + 0.05f, y, fitted.center.z);
                return;
            }

            // The side of the cabinet it sits on: to its right.
            lever.localRotation = Quaternion.identity;
            // The slot is reset to a known spot on the cabinet's right side; the art's own local
            // position then carries the fit.
            lever.localPosition = new Vector3(fitted.max.x, fitted.center.y, fitted.center.z);
            art.localRotation = GoldBiterTune.LeverAlignment;
            // Fit pass, same shape as FitArt: settle, measure, scale, refit.
            // Height comes from the cabinet, not from the arm's own mesh.
            art.localScale = Vector3.one;
            art.localPosition = Vector3.zero;
            // Settle the hinge's own rotation too, so a pulled handle does not
            // skew the measure.
            Transform hinge = art.Find("lever_handle");
            if (hinge != null) hinge.localRotation = Quaternion.identity;
            Bounds box = MeshBoundsIn(art, lever.parent);
            // Scale so the lever art stands as tall as the cabinet times LeverScale: a 1.85 m
            // cabinet and a 0.5 m lever mesh give 3.7 at a LeverScale of 1. Both divisors are held
            // at 0.05 or more to avoid a blow-up on flat meshes.
            float full = fitted.size.y / Mathf.Max(0.05f, box.size.y) * Mathf.Max(0.05f, GoldBiterTune.LeverScale);
            art.localScale = Vector3.one * full;

            // Measured again after scaling, in the cabinet's space, so the offset below lines the
            // lever's left edge 1 cm beyond the cabinet and centres it in y and z.
            Bounds real = MeshBoundsIn(art, lever.parent);
            // Just outside the cabinet's side, centred on it plus the tuned offsets.
            art.localPosition += new Vector3(
                fitted.max.x + 0.01f + GoldBiterTune.LeverX - real.min.x,
                fitted.center.y + GoldBiterTune.LeverY - real.center.y,
                fitted.center.z + GoldBiterTune.LeverZ - real.center.z);
        }

        /// <summary>
        /// Tries lever.glb, then lever_split.glb, then leveler.glb, and returns null when none
        /// exists or the chosen file fails to load.
        /// </summary>
        static GameObject LoadLever()
        {
            string dir = GoldBiterPlugin.PluginDir;
            if (string.IsNullOrEmpty(dir)) return null;

            string path = Path.Combine(dir, "lever.glb");
            if (!File.Exists(path)) path = Path.Combine(dir, "lever_split.glb");
            if (!File.Exists(path)) path = Path.Combine(dir, "leveler.glb");
            if (!File.Exists(path)) return null;

            GameObject art = GoldBiterGlb.Load(path);
            if (art == null)
            {
                GoldBiterPlugin.Log.LogWarning("Gold-Biter: " + Path.GetFileName(path)
                    + " did not load. The side lever stays a bar.");
                return null;
            }
            GoldBiterPlugin.Log.LogInfo("Gold-Biter: side lever from " + Path.GetFileName(path) + ".");
            return art;
        }

        // The handle needs to be its own node so it can turn. Named parts win;
        // else every part standing above the widest one (the base) is taken.
        static void SeparateHandle(Transform art)
        {
            // Named parts of the split file: part 1 anchors the hinge, and
            // parts 2, 6 and 9 move with it.
            Transform anchor = FindDeep(art, "tripo_part_1");
            if (anchor != null)
            {
                // With the named split, the hinge sits at the foot of tripo_part_1 and the listed
                // parts are reparented under it. A part already under the hinge is skipped, so it
                // is not moved twice.
                Transform hinge = Hinge(art, anchor);
                var moved = new StringBuilder("tripo_part_1");
                string[] wanted = { "tripo_part_2", "tripo_part_6", "tripo_part_9" };
                for (int i = 0; i < wanted.Length; i++)
                {
                    Transform piece = FindDeep(art, wanted[i]);
                    if (piece == null || piece == hinge || piece.IsChildOf(hinge)) continue;
                    piece.SetParent(hinge, true);
                    moved.Append(", " + wanted[i]);
                }
                GoldBiterPlugin.Log.LogInfo("Gold-Biter: lever handle is " + moved + ".");
                return;
            }

            // Without named parts, a geometric guess is made; fewer than two meshes cannot be
            // split into base and arm, so the lever stays one piece.
            MeshRenderer[] parts = art.GetComponentsInChildren<MeshRenderer>(true);
            if (parts == null || parts.Length < 2) return;

            var bounds = new Bounds[parts.Length];
            int hub = 0;
            float most = -1f;
            // The base is the mesh with the widest footprint in x or z, measured in the art's own
            // space.
            for (int i = 0; i < parts.Length; i++)
            {
                bounds[i] = MeshBox(parts[i], art);
                float width = Mathf.Max(bounds[i].size.x, bounds[i].size.z);
                if (width > most)
                {
                    most = width;
                    hub = i;
                }
            }

            // A part counts as arm when its centre is above the base centre plus 35 % of the base
            // height; a base centred at 0.2 m that is 0.4 m tall puts the cut at 0.34 m.
            float top = bounds[hub].center.y + bounds[hub].size.y * 0.35f;
            var arms = new List<Transform>();
            var box = new Bounds();
            bool any = false;
            var names = new StringBuilder();
            for (int i = 0; i < parts.Length; i++)
            {
                if (i == hub || bounds[i].center.y <= top) continue;
                arms.Add(parts[i].transform);
                if (!any) box = bounds[i]; else box.Encapsulate(bounds[i]);
                any = true;
                if (names.Length > 0) names.Append(", ");
                names.Append(parts[i].name);
            }
            // No part stands above the cut, so no hinge is made and PoseLever falls back to
            // turning the whole slot.
            if (!any) return;

            // The pivot goes at the bottom centre of all arm bounds together, and the arms are
            // reparented keeping their world poses, so nothing moves visibly.
            Transform pivot = Hinge(art, null);
            // Pivot where the arms meet the base.
            pivot.localPosition = new Vector3(box.center.x, box.min.y, box.center.z);
            for (int i = 0; i < arms.Count; i++)
                arms[i].SetParent(pivot, true);
            GoldBiterPlugin.Log.LogInfo("Gold-Biter: lever handle is " + names + ".");
        }

        // The hinge sits at the handle's foot rather than its centre, so the
        // turn stays level with the panel for the whole throw.
        static Transform Hinge(Transform art, Transform arm)
        {
            Transform hinge = new GameObject("lever_handle").transform;
            hinge.SetParent(art, false);
            hinge.localRotation = Quaternion.identity;
            hinge.localScale = Vector3.one;

            if (arm != null)
            {
                Renderer rend = arm.GetComponent<Renderer>();
                if (rend == null) rend = arm.GetComponentInChildren<Renderer>(true);
                // An anchor with no renderer gives zero bounds, leaving the hinge at the art's
                // origin.
                Bounds box = rend != null ? MeshBox(rend, art) : new Bounds(Vector3.zero, Vector3.zero);
                hinge.localPosition = new Vector3(box.center.x, box.min.y, box.center.z);
                arm.SetParent(hinge, true);
            }
            return hinge;
        }

        /// <summary>
        /// Depth-first search by exact name over the whole subtree, the root included; the first
        /// match in child order wins.
        /// </summary>
        static Transform FindDeep(Transform root, string name)
        {
            if (root == null) return null;
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform hit = FindDeep(root.GetChild(i), name);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>
        /// Box of one renderer's mesh in another transform's space. Without a mesh filter or mesh,
        /// it returns a 1 cm box at the renderer's position, so callers always get a usable value.
        /// </summary>
        static Bounds MeshBox(Renderer renderer, Transform space)
        {
            MeshFilter f = renderer.GetComponent<MeshFilter>();
            Mesh mesh = f != null ? f.sharedMesh : null;
            if (mesh == null) return new Bounds(space.InverseTransformPoint(renderer.transform.position), Vector3.one * 0.01f);

            Bounds b = mesh.bounds;
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            // The loop index encodes a corner in three bits: bit 0 picks ±x, bit 1 ±y and bit 2
            // ±z. For example, i = 5 (binary 101) is (+x, -y, +z).
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = b.center + new Vector3(
                    (i & 1) == 0 ? -b.extents.x : b.extents.x,
                    (i & 2) == 0 ? -b.extents.y : b.extents.y,
                    (i & 4) == 0 ? -b.extents.z : b.extents.z);
                Vector3 p = space.InverseTransformPoint(renderer.transform.TransformPoint(corner));
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            var box = new Bounds();
            box.SetMinMax(min, max);
            return box;
        }

        /// Height, sit-on-ground and centre are measured; the horizontal scale is
        /// a tuned width factor rather than the model's own width.
        static Bounds FitArt(Transform space)
        {
            // Fits the art under space to a 1.85 m tall cabinet, centred on x and z with its base
            // 0.17 m below the holder origin, and returns the fitted bounds. Without art, it
            // returns the same default box the placeholder uses.
            Transform src = space.Find("slot_art");
            if (src == null) return new Bounds(new Vector3(0f, 0.85f, 0f), new Vector3(1.4f, 1.7f, 0.85f));

            // The art's transform is reset first, so a refit from Relayout measures the raw file
            // and does not compound the previous scale.
            src.localRotation = Quaternion.identity;
            src.localPosition = Vector3.zero;
            src.localScale = Vector3.one;
            Bounds native = MeshBoundsIn(src, space);

            // A 3.7 m tall file gets a scale of 0.5. The tuned width then stretches only x, and is
            // held at 0.25 or more so the cabinet never collapses sideways.
            float full = 1.85f / Mathf.Max(0.05f, native.size.y);
            float width = Mathf.Max(0.25f, GoldBiterTune.Width);
            src.localScale = new Vector3(full * width, full, full);

            Bounds fit = MeshBoundsIn(src, space);
            // Second measure after scaling: x and z are centred and the base dropped 0.17 m below
            // the origin; the third measure returns the final bounds.
            src.localPosition = new Vector3(-fit.center.x, -fit.min.y - 0.17f, -fit.center.z);
            return MeshBoundsIn(src, space);
        }

        /// Scale and collider kept against the cabinet's own hang-off height.
        static void ApplySize(Transform root, Transform visual, Bounds fitted)
        {
            // Scales the visual holder by the tuned Machine factor (held at 0.2 or more) and sizes
            // the root box collider to match. The lift of 0.17 * (size - 1) keeps the base at
            // -0.17: at size 2, the base goes to -0.34 and is lifted back to -0.17.
            float size = Mathf.Max(0.2f, GoldBiterTune.Machine);
            Vector3 lift = new Vector3(0f, 0.17f * (size - 1f), 0f);

            visual.localScale = new Vector3(size, size, size);
            visual.localPosition = lift;

            BoxCollider col = root.GetComponent<BoxCollider>();
            if (col == null) col = root.gameObject.AddComponent<BoxCollider>();
            // The collider follows the same scale and lift as the holder, with the usual padding
            // scaled too, so the ray target grows with the cabinet.
            col.center = fitted.center * size + lift;
            col.size = fitted.size * size + new Vector3(0.2f, 0.08f, 0.16f) * size;
        }

        // Walks the meshes for the art's bounds in the given space.
        static Bounds MeshBoundsIn(Transform art, Transform space)
        {
            // World-space corners of every mesh under art are converted into space and merged. The
            // first corner seeds the box, so empty zero-size bounds are never merged in.
            var bounds = new Bounds(Vector3.zero, Vector3.zero);
            bool first = false;
            MeshFilter[] filters = art.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                Mesh mesh = filters[i] != null ? filters[i].sharedMesh : null;
                if (mesh == null) continue;
                Bounds b = mesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 p = b.center + new Vector3(
                        (corner & 1) == 0 ? -b.extents.x : b.extents.x,
                        (corner & 2) == 0 ? -b.extents.y : b.extents.y,
                        (corner & 4) == 0 ? -b.extents.z : b.extents.z);
                    Vector3 w = filters[i].transform.TransformPoint(p);
                    Vector3 local = space.InverseTransformPoint(w);
                    if (!first)
                    {
                        bounds = new Bounds(local, Vector3.zero);
                        first = true;
                    }
                    else bounds.Encapsulate(local);
                }
            }
            // Art with no meshes falls back to a 0.7 by 1.8 by 0.8 m box centred 0.9 m up.
            if (!first) bounds = new Bounds(new Vector3(0f, 0.9f, 0f), new Vector3(0.7f, 1.8f, 0.8f));
            return bounds;
        }

        static GameObject TryArt(Cabinet cab)
        {
            // The base cabinet tries moxxi.glb, then SanctuarySlotMachine.glb; a boss cabinet
            // tries only its own file. A file that exists but fails to load moves on to the next
            // try.
            string dir = GoldBiterPlugin.PluginDir;
            if (string.IsNullOrEmpty(dir)) return null;

            // The base machine keeps its original paths.
            // Boss cabinets come in as their own glb only.
            string[] tries = cab.Type == TypeId
                ? new[] { "moxxi.glb", "SanctuarySlotMachine.glb" }
                : new[] { cab.File };
            for (int i = 0; i < tries.Length; i++)
            {
                string path = Path.Combine(dir, tries[i]);
                if (!File.Exists(path)) continue;
                GameObject obj = GoldBiterGlb.Load(path);
                if (obj == null) continue;
                GoldBiterPlugin.Log.LogInfo("Gold-Biter: cabinet from " + tries[i] + ".");
                return obj;
            }

            // Fallback: an asset bundle beside the plugin.
            string bundlePath = Path.Combine(dir, "slotmachine.bundle");
            if (!File.Exists(bundlePath)) return null;
            try
            {
                AssetBundle bundle = AssetUtils.LoadAssetBundle(bundlePath);
                if (bundle == null) return null;
                GameObject asset = bundle.LoadAsset<GameObject>("GoldBiterMachine");
                if (asset == null)
                {
                    string[] all = bundle.GetAllAssetNames();
                    for (int i = 0; i < all.Length && asset == null; i++)
                        asset = bundle.LoadAsset<GameObject>(all[i]);
                }
                // Unload(false) releases the bundle but keeps assets already loaded, so the asset
                // can still be copied on the next line.
                bundle.Unload(false);
                return asset != null ? UnityEngine.Object.Instantiate(asset) : null;
            }
            catch (Exception e)
            {
                GoldBiterPlugin.Log.LogWarning("Gold-Biter: slotmachine.bundle failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// A Unity primitive parented without keeping world pose, so the given position and scale
        /// are local. It keeps the collider CreatePrimitive adds, and callers remove it where it
        /// must not block.
        /// </summary>
        static Transform Primitive(Transform parent, string name, PrimitiveType kind,
            Vector3 localPos, Vector3 scale, Material mat)
        {
            GameObject part = GameObject.CreatePrimitive(kind);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPos;
            part.transform.localScale = scale;
            var rend = part.GetComponent<Renderer>();
            if (rend != null && mat != null) rend.sharedMaterial = mat;
            return part.transform;
        }

        /// <summary>
        /// Needs ZNetScene and returns null before it exists. The material is shared, so editing it
        /// would change the vanilla piece too.
        /// </summary>
        static Material Borrow(params string[] names)
        {
            // The first vanilla prefab found lends its shared material.
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return null;
            for (int n = 0; n < names.Length; n++)
            {
                GameObject probe = scene.GetPrefab(names[n]);
                if (probe == null) continue;
                var rend = probe.GetComponentInChildren<Renderer>(true);
                if (rend != null && rend.sharedMaterial != null)
                    return rend.sharedMaterial;
            }
            return null;
        }

        /// <summary>
        /// Adds or reuses WearNTear with 400 health. The cabinet still wears without support, and
        /// takes no roof wear.
        /// </summary>
        static void Wear(GameObject root)
        {
            var wear = root.GetComponent<WearNTear>();
            if (wear == null) wear = root.AddComponent<WearNTear>();
            wear.m_health = 400f;
            wear.m_noSupportWear = false;
            // The cabinet takes no roof wear and supports nothing above it.
            wear.m_noRoofWear = true;
            wear.m_supports = false;
        }

        /// <summary>
        /// Hammer cost of every cabinet. m_recover is set on each requirement in Req.
        /// </summary>
        static Piece.Requirement[] Requirements()
        {
            return new Piece.Requirement[]
            {
                Req("FineWood", 20),
                Req("Bronze", 5),
                Req("SurtlingCore", 2),
                Req("Coins", 50),
            };
        }

        /// <summary>
        /// Resolves the item from ObjectDB; while it is missing, the requirement is still returned
        /// with a null item and a warning is logged.
        /// </summary>
        static Piece.Requirement Req(string prefab, int amount)
        {
            ItemDrop item = null;
            if (ObjectDB.instance != null)
            {
                var go = ObjectDB.instance.GetItemPrefab(prefab);
                if (go != null) item = go.GetComponent<ItemDrop>();
            }
            if (item == null)
                GoldBiterPlugin.Log.LogWarning("Gold-Biter: cost " + prefab + " was not an item yet.");
            return new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true };
        }

        /// <summary>
        /// A bundled build_icon.png wins; otherwise the first icon of the Coins item is used, and
        /// null is returned when ObjectDB or any link in that chain is missing.
        /// </summary>
        static Sprite Icon()
        {
            Sprite bundled = GoldBiterPlugin.LoadSprite("build_icon.png");
            if (bundled != null) return bundled;

            // Without a bundled icon, borrow the coin's.
            if (ObjectDB.instance == null) return null;
            var go = ObjectDB.instance.GetItemPrefab("Coins");
            if (go == null) return null;
            var item = go.GetComponent<ItemDrop>();
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) return null;
            var icons = item.m_itemData.m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[0];
        }

        void Awake()
        {
            // The ZNetView is present only on networked builds; without it no RPCs are registered,
            // and Zdo and IsOwner stay null and false.
            m_nview = GetComponent<ZNetView>();
            if (m_nview != null)
            {
                // RPC names must match on every peer: the spin request and refund use the
                // constants, and the ledger and jackpot names are written out as strings and
                // reused by RPC_Ledger.
                m_nview.Register(RpcSpin, new Action<long>(RPC_PlaySpinEffects));
                m_nview.Register(RpcRefund, new Action<long>(RPC_Refund));
                m_nview.Register<string, string>("GoldBiter_Ledger", new Action<long, string, string>(RPC_Ledger));
                m_nview.Register<int>("GoldBiter_Jackpot", new Action<long, int>(RPC_Jackpot));
            }
            // A fresh array is made and then filled, followed by a relayout from the current tune,
            // so a copy spawned from a template gets its own reels and a current layout.
            m_reels = new Transform[3];
            CacheVisuals();
            // Three-up over whatever art this cabinet has, not one at spawn.
            Relayout();
        }

        // ---------- animation + state ----------

        void CacheVisuals()
        {
            // Holder on a fitted cabinet, root-level on the fallback one.
            for (int i = 0; i < 3; i++)
                m_reels[i] = transform.Find("slot_visual/reel_" + i) ?? transform.Find("reel_" + i);
            // The lever, like the reels, is looked up under the holder first and then at the root.
            // It may be null, and PoseLever retries the lookup.
            m_lever = transform.Find("slot_visual/ph_lever_slot") ?? transform.Find("ph_lever_slot");
        }

        // Lists a reel's children for the missing-axle warning.
        static string ChildNames(Transform reel)
        {
            // Gives a comma-separated list of direct children, or "(none)" for a null reel or one
            // with no children.
            if (reel == null) return "(none)";
            var names = new StringBuilder();
            for (int i = 0; i < reel.childCount; i++)
            {
                if (i > 0) names.Append(", ");
                names.Append(reel.GetChild(i).name);
            }
            return names.Length == 0 ? "(none)" : names.ToString();
        }

        /// <summary>
        /// Drives the reels from the ZDO alone: a new pull id that is spinning starts the
        /// animation, and a new id that is not spinning settles on the stored outcome.
        /// </summary>
        void Update()
        {
            if (!m_ready)
            {
                // The first frame with a ZDO adopts the current id without animating, so a machine
                // loading in does not replay an old spin.
                ZDO z0 = Zdo();
                if (z0 == null) return;
                m_ready = true;
                m_seen = z0.GetInt(IdKey, 0);
                int face0 = z0.GetInt(OutcomeKey, PackReels(Coins, Coins, Coins));
                // An owner that finds the spin flag still set, with no routine of its own to
                // finish it, clears the flag and pays the stored payer right away.
                if (IsOwner() && z0.GetInt(SpinKey, 0) == 1)
                {
                    long payer0 = z0.GetLong(PayerKey);
                    z0.Set(SpinKey, 0);
                    Pay(WinningFace(face0), payer0);
                }
                else
                    Settle(face0);
                return;
            }

            ZDO z = Zdo();
            if (z == null) return;
            int id = z.GetInt(IdKey, 0);
            // An unchanged id means nothing new happened; BeginSpin has already stored its own id,
            // so the owner does not start a second routine.
            if (id == m_seen) return;
            m_seen = id;

            bool spinning = z.GetInt(SpinKey, 0) == 1;
            if (!spinning)
            {
                // Not spinning: show the stored outcome.
                Settle(z.GetInt(OutcomeKey, Coins));
                return;
            }

            // Our own paid pull went through; it is no longer waiting on a refund.
            if (m_owed > 0 && Player.m_localPlayer != null
                && z.GetLong(PayerKey) == Player.m_localPlayer.GetPlayerID())
                m_owed--;

            // A newer pull cuts the running animation short; the older routine's owner check at
            // its end would refuse to pay anyway, since the id has moved on.
            if (m_spin != null) StopCoroutine(m_spin);
            m_spin = StartCoroutine(SpinRoutine(id));
        }

        /// <summary>
        /// Checks in order: hold, non-player, boss lock, network readiness, a spin in flight, then
        /// coins. Each refusal returns true, so the press counts as handled and shows a message.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            Player player = user as Player;
            if (player == null) return false;

            // A boss machine stays off until the global key lands.
            if (!string.IsNullOrEmpty(m_boss)
                && ZoneSystem.instance != null
                && !ZoneSystem.instance.GetGlobalKey(m_boss))
            {
                // The lock message is chosen per cabinet in Stamp, with a generic line when it is
                // blank.
                player.Message(MessageHud.MessageType.Center,
                    string.IsNullOrEmpty(m_lock) ? "This machine stays dark." : m_lock);
                return true;
            }

            if (m_nview == null || !m_nview.IsValid())
            {
                player.Message(MessageHud.MessageType.Center, "The Gold-Biter is still warming up.");
                return true;
            }

            // Only this early check stops a client whose view already shows a spin. A pull that
            // races past it is refused on the owner and refunded.
            ZDO z = m_nview.GetZDO();
            if (z != null && z.GetInt(SpinKey, 0) == 1)
            {
                player.Message(MessageHud.MessageType.Center, "The reels are still turning.");
                return true;
            }

            Inventory inv = player.GetInventory();
            string coinName = CoinName();
            // CountItems matches on the item's name token, which CoinName reads from ObjectDB.
            int have = inv != null ? inv.CountItems(coinName, -1, true) : 0;
            if (inv == null || have < PullCost)
            {
                GoldBiterPlugin.Log.LogInfo("Gold-Biter: " + have + " " + coinName + " in the pocket, a pull needs " + PullCost + ".");
                player.Message(MessageHud.MessageType.Center, "A pull is 25 coins.");
                return true;
            }

            // The server takes ownership so it can run the pull itself.
            if (ZNet.instance != null && ZNet.instance.IsServer() && !m_nview.IsOwner())
                m_nview.ClaimOwnership();

            // The owner spins directly and takes the coins only after BeginSpin accepts, so a
            // refused pull costs nothing.
            if (IsOwner())
            {
                if (!BeginSpin(player))
                {
                    player.Message(MessageHud.MessageType.Center, "The Gold-Biter did not take the pull.");
                    return true;
                }
                // The owner pays for its own pull.
                inv.RemoveItem(coinName, PullCost, -1, true);
                // A remote client cannot write the ZDO, so it takes the coins now and asks the
                // owner, counting the pull as owed.
                return true;
            }

            // A remote client pays up front; the owner refunds a pull it had to refuse.
            inv.RemoveItem(coinName, PullCost, -1, true);
            // The counter lets RPC_Refund ignore refunds this client never paid for; Update lowers
            // it when its pull appears on the ZDO.
            m_owed++;
            m_nview.InvokeRPC(RpcSpin);
            return true;
        }

        /// <summary>
        /// No item can be used on the cabinet.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        public string GetHoverName()
        {
            return string.IsNullOrEmpty(m_title) ? DisplayName : m_title;
        }

        public string GetHoverText()
        {
            // The jackpot comes from the ledger for this cabinet type, and the spin line appears
            // only while the ZDO flag is set.
            ZDO z = Zdo();
            string extra = z != null && z.GetInt(SpinKey, 0) == 1 ? "The reels are still turning.\n" : "";
            string name = string.IsNullOrEmpty(m_title) ? DisplayName : m_title;
            return name + "\nJackpot " + GoldBiterLedger.PotOf(MachineType) + "\n" + extra
                + "[<color=yellow><b>E</b></color>] Pull Lever (25 Coins)";
        }

        /// <summary>
        /// Height of the hover text in metres above the object.
        /// </summary>
        public float GetHoverOffset() { return 1.8f; }

        // ---------- network ----------

        void RPC_PlaySpinEffects(long sender)
        {
            // Only the owner can write the ZDO; non-owners drop the request.
            if (!IsOwner()) return;
            // The sender is a peer uid, not a player id, so the spinner is the player that peer made.
            Player spinner = null;
            // The sender is matched against each player's ZDOID user id, which is the creating
            // peer's uid.
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetZDOID().UserID == sender) { spinner = p; break; }
            // The local player is taken when the sender is this peer and the lookup missed it.
            if (spinner == null && Player.m_localPlayer != null && ZNet.GetUID() == sender)
                spinner = Player.m_localPlayer;
            // No matching player, a spin already in flight, or a player more than 20 m away all
            // lead to a refund sent only to the requesting peer.
            if (spinner == null || !BeginSpin(spinner))
            {
                GoldBiterPlugin.Log.LogWarning("Gold-Biter: pull from peer " + sender + " was refused.");
                // Client paid remotely; undo so a rejected RPC is not a silent loss.
                if (m_nview != null) m_nview.InvokeRPC(sender, RpcRefund);
            }
        }

        /// <summary>
        /// Accepts a pull only when the ZDO exists, no spin is in flight, and the player stands
        /// within 20 m. It then writes the outcome and starts the owner's own animation, and
        /// returns whether it did.
        /// </summary>
        bool BeginSpin(Player player)
        {
            ZDO z = Zdo();
            if (z == null || player == null) return false;
            if (z.GetInt(SpinKey, 0) == 1) return false;

            float d = Vector3.Distance(player.transform.position, transform.position);
            if (d > 20f)
            {
                GoldBiterPlugin.Log.LogWarning("Gold-Biter: pull was " + d.ToString("0.0") + " m away.");
                return false;
            }

            // The outcome is fixed here, before any reel moves, so every client animates toward
            // the same stored faces.
            int packed = RollPacked();
            int id = z.GetInt(IdKey, 0) + 1;
            // Outcome, payer and spin flag are written before the id, the key Update watches, so a
            // client seeing the new id finds the rest beside it.
            z.Set(OutcomeKey, packed);
            z.Set(PayerKey, player.GetPlayerID());
            z.Set(SpinKey, 1);
            z.Set(IdKey, id);
            // Marks the pull as seen so the owner's Update does not start a second routine for its
            // own id.
            m_ready = true;
            m_seen = id;
            if (m_spin != null) StopCoroutine(m_spin);
            m_spin = StartCoroutine(SpinRoutine(id));
            int face = WinningFace(packed);
            GoldBiterPlugin.Log.LogInfo("Gold-Biter: pull accepted, " + (face < 0 ? "miss" : "face " + face) + ".");
            return true;
        }

        /// Our pull was refused after we already paid. Give the coins back and say why.
        void RPC_Refund(long sender)
        {
            // Only a pull this client actually paid for and is still waiting on comes back.
            if (m_owed <= 0) return;
            // Each refund uses up one owed pull. It drops out, without coins, if the player,
            // inventory or ObjectDB is gone.
            m_owed--;
            Player local = Player.m_localPlayer;
            if (local == null || local.GetInventory() == null) return;
            if (ObjectDB.instance == null) return;
            GameObject coinsGo = ObjectDB.instance.GetItemPrefab("Coins");
            // AddItem with the Coins prefab hands back exactly the pull cost.
            if (coinsGo != null) local.GetInventory().AddItem(coinsGo, PullCost);
            local.Message(MessageHud.MessageType.Center, "The reels were already turning. Your coins come back.");
        }

        // ---------- spin ----------

        IEnumerator SpinRoutine(int id)
        {
            // The outcome is read once at the start, so an outcome written mid-spin cannot change
            // where this animation lands.
            float t = 0f;
            int packed = PackReels(Coins, Coins, Coins);
            ZDO z = Zdo();
            if (z != null) packed = z.GetInt(OutcomeKey, packed);
            var clunked = new bool[3];

            // Refreshes the reel cache in case the visuals were rebuilt since the last spin.
            CacheVisuals();
            GoldBiterPlugin.Log.LogInfo("Gold-Biter: reels turning.");

            while (t < SpinSeconds)
            {
                // Time accumulates by frame, and the loop ends once it reaches SpinSeconds. The
                // extra pose just after forces every reel exactly onto its face, even when the
                // last frame overshoots.
                t += Time.deltaTime;
                Pose(t, packed, clunked);
                yield return null;
            }
            Pose(SpinSeconds, packed, clunked);
            m_spin = null;

            // Only the owner ends the ZDO spin and pays.
            if (!IsOwner()) yield break;

            // The ZDO is read again: if another pull replaced this one or the flag was already
            // cleared, this routine does not pay, so one pull is never paid twice.
            z = Zdo();
            if (z == null || z.GetInt(IdKey, 0) != id || z.GetInt(SpinKey, 0) != 1)
                yield break;

            long payer = z.GetLong(PayerKey);
            z.Set(SpinKey, 0);
            Pay(WinningFace(packed), payer);
        }

        /// Each reel stops a beat after the last.
        void Pose(float t, int packed, bool[] clunked)
        {
            // Sets every reel for time t, glows matching stopped reels, and moves the lever. A
            // null clunked array, as Settle passes, means no stop sounds.
            int a, b, c;
            UnpackReels(packed, out a, out b, out c);
            int[] faces = { a, b, c };

            for (int i = 0; i < m_reels.Length; i++)
            {
                // A missing reel triggers one more lookup; if it is still missing it is marked
                // unlocked and skipped.
                if (m_reels[i] == null) CacheVisuals();
                Transform reel = m_reels[i];
                if (reel == null) { m_locked[i] = false; continue; }
                float stop = StopAt[Mathf.Min(i, StopAt.Length - 1)];

                bool done = t >= stop;
                int face = faces[Mathf.Min(i, faces.Length - 1)];
                // Spinning reels turn 900 degrees per second; a stopped reel sits at face * 60, so
                // mead (4) rests at 240 degrees.
                float angle = done ? face * 60f : t * 900f;
                // Glbs spin under an axle child: the rest pose comes in with
                // the file, and the settle turns only this. Local X is the axle.
                Transform hub = reel.Find("aim/spin");
                if (hub != null)
                    hub.localRotation = Quaternion.Euler(angle, 0f, 0f);
                else
                {
                    if (!m_hubWarned)
                    {
                        m_hubWarned = true;
                        GoldBiterPlugin.Log.LogWarning("Gold-Biter: reel " + i + " has no spin axle. Children: " + ChildNames(reel));
                    }
                    Transform drum = reel.Find("drum");
                    // A drum with no axle gets the tuned alignment times the spin, so the file's
                    // rest pose survives the turn.
                    if (drum != null)
                        drum.localRotation = GoldBiterTune.For(MachineType).Alignment * Quaternion.Euler(angle, 0f, 0f);
                    else
                    {
                        // The primitive fallback lies on its side.
                        reel.localRotation = Quaternion.Euler(angle, 0f, 90f);
                        // A primitive reel has no face art, so its tint shows the result: coins
                        // turn gold and skulls dark red.
                        if (done) Tint(reel, FaceColor[Mathf.Clamp(face, 0, FaceColor.Length - 1)]);
                    }
                }

                m_locked[i] = done;
                // Each reel clunks once per spin, the first frame it stops, using the first sound
                // prefab the scene has.
                if (done && clunked != null && i < clunked.Length && !clunked[i])
                {
                    clunked[i] = true;
                    Effect(reel.position, "sfx_build_hammer_metal", "sfx_chest_close");
                }
            }

            // Runs after every reel is posed, so the glow reflects this frame's stopped set.
            MarkMatches(faces, m_locked);

            if (m_lever == null) return;
            // Down over the first fifth of a second, back up by 0.45 s.
            float amount = 0f;
            // The lever pull follows time: at t = 0.1 s it is halfway down, at 0.3 s it is back at
            // 0.6, and from 0.45 s on it is at rest.
            if (t < 0.20f) amount = t / 0.20f;
            else if (t < 0.45f) amount = 1f - (t - 0.20f) / 0.25f;
            PoseLever(amount);
        }

        /// <summary>
        /// amount is clamped to 0..1 and scales the full throw: the tuned Pull angle for lever art,
        /// or -55 degrees for a plain bar.
        /// </summary>
        internal void PoseLever(float amount)
        {
            if (m_lever == null) CacheVisuals();
            if (m_lever == null) return;

            float angle = (m_lever.Find("lever_art") != null ? GoldBiterTune.Pull : -55f)
                * Mathf.Clamp01(amount);
            // A split handle turns on its hinge while the base stays put; without a hinge the
            // whole slot tilts about its local X.
            Transform hinge = m_lever.Find("lever_art/lever_handle");
            if (hinge != null)
            {
                // Turn the handle about the lever's right axis, expressed in the
                // hinge's own space.
                m_lever.localRotation = Quaternion.identity;
                // Slot and hinge are reset before the axis is read, so it comes from the rest pose
                // and repeated calls do not add up.
                hinge.localRotation = Quaternion.identity;
                Vector3 axis = hinge.InverseTransformDirection(m_lever.right);
                hinge.localRotation = Quaternion.AngleAxis(angle, axis);
            }
            else m_lever.localRotation = Quaternion.Euler(angle, 0f, 0f);
        }

        /// A marker where the payout lands, for tuning.
        internal void PlaceChestMark(bool on)
        {
            // A 20 by 22 by 16 cm gold cube, with no collider, at Landing and ChestFacing. Off
            // only hides it, so turning it back on reuses the same cube.
            Transform mark = transform.Find("chest_mark");
            if (!on)
            {
                if (mark != null) mark.gameObject.SetActive(false);
                return;
            }
            if (mark == null)
            {
                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.name = "chest_mark";
                Collider c = go.GetComponent<Collider>();
                if (c != null) Destroy(c);
                mark = go.transform;
                mark.SetParent(transform, false);
                Renderer r = go.GetComponent<Renderer>();
                if (r != null) r.material.color = new Color(1f, 0.84f, 0.35f, 0.85f);
            }
            mark.gameObject.SetActive(true);
            mark.position = Landing();
            mark.rotation = ChestFacing();
            mark.localScale = new Vector3(0.2f, 0.22f, 0.16f);
        }

        /// Rest pose for whatever the authoritative outcome was.
        void Settle(int packed)
        {
            // Poses at the end time, so every reel reads as stopped and matches glow, but nothing
            // clunks and no lever moves.
            Pose(SpinSeconds, packed, null);
        }

        // ---------- server: outcome + payout ----------

        static int PackReels(int a, int b, int c) { return PackBase + a + b * FaceCount + c * FaceCount * FaceCount; }

        /// <summary>
        /// Packing reads the faces in base 6: 2, 3, 5 pack to 1000 + 2 + 18 + 180 = 1200, and
        /// unpacking 200 gives 2, then 33 gives 3, then 5 gives 5.
        /// </summary>
        static void UnpackReels(int packed, out int a, out int b, out int c)
        {
            // A single face below PackBase is an old ZDO, and below zero is a miss.
            if (packed < PackBase) { a = b = c = packed >= 0 && packed < FaceCount ? packed : Coins; return; }
            int n = packed - PackBase;
            a = n % FaceCount; n /= FaceCount;
            b = n % FaceCount; n /= FaceCount;
            c = n % FaceCount;
        }

        /// <summary>
        /// Returns the face only when all three match, and Loss (-1) otherwise; Pay treats any
        /// negative as a miss.
        /// </summary>
        static int WinningFace(int packed)
        {
            int a, b, c;
            UnpackReels(packed, out a, out b, out c);
            return a == b && b == c ? a : Loss;
        }

        /// Glow or clear the three faces on the way down.
        void MarkMatches(int[] faces, bool[] locked)
        {
            // Counts how many stopped reels show each face. A stopped reel glows when its face
            // appears at least twice, so 3, 3, 5 with two reels stopped lights reels 0 and 1.
            int[] count = new int[FaceCount];
            for (int i = 0; i < faces.Length && i < locked.Length; i++)
                if (locked[i] && faces[i] >= 0 && faces[i] < FaceCount)
                    count[faces[i]]++;

            for (int i = 0; i < m_reels.Length; i++)
            {
                bool hit = i < faces.Length && i < locked.Length && locked[i]
                    && faces[i] >= 0 && faces[i] < FaceCount && count[faces[i]] >= 2;
                ShowMatch(m_reels[i], hit);
            }
        }

        /// Re-applies the tuned glow to reels that are already lit.
        internal static void RestyleGlow()
        {
            // Includes inactive machines, since the tune may change while a cabinet is hidden.
            foreach (GoldBiterMachine machine in UnityEngine.Object.FindObjectsByType<GoldBiterMachine>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (machine == null || machine.m_reels == null) continue;
                for (int i = 0; i < machine.m_reels.Length; i++)
                {
                    Transform reel = machine.m_reels[i];
                    if (reel == null) continue;
                    Transform light = reel.Find("match_glow");
                    // Reels with no glow light, or an unlit one, are skipped.
                    if (light == null || light.GetComponent<Light>() == null || !light.GetComponent<Light>().enabled) continue;
                    // Only the ones already lit: a cold machine stays cold.
                    ShowMatch(reel, true);
                }
            }
        }

        /// <summary>
        /// Wash alpha runs from 0.12 at no glow to 0.85 at full glow; a glow of 0.5 gives an alpha
        /// of about 0.49. Emission is scaled by three times the glow.
        /// </summary>
        static void PaintWash(Transform wash, float bright)
        {
            Renderer rend = wash.GetComponent<Renderer>();
            if (rend == null) return;
            Color gold = new Color(1f, 0.72f, 0.15f, Mathf.Lerp(0.12f, 0.85f, Mathf.Clamp01(bright)));
            Material mat = rend.material;
            mat.color = gold;
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", gold);
            if (mat.HasProperty("_EmissionColor"))
                mat.SetColor("_EmissionColor", new Color(1.6f, 0.95f, 0.30f) * (3f * bright));
        }

        /// The reel's glow light, created off on first use.
        static Light MatchGlow(Transform reel)
        {
            // Reuses an existing match_glow light, else makes one off with no shadows, 0.46 m in
            // front of the reel's centre.
            Transform kid = reel.Find("match_glow");
            if (kid != null)
            {
                Light l = kid.GetComponent<Light>();
                if (l != null) return l;
            }
            GameObject go = new GameObject("match_glow");
            go.transform.SetParent(reel, false);
            go.transform.localPosition = new Vector3(0f, 0.02f, -0.46f);
            Light spot = go.AddComponent<Light>();
            spot.type = LightType.Point;
            spot.color = new Color(1f, 0.78f, 0.25f);
            spot.range = 3.2f;
            spot.shadows = LightShadows.None;
            spot.enabled = false;
            return spot;
        }

        // A gold wash in front of the reel, created hidden.
        static Transform MatchWash(Transform reel)
        {
            // The sphere is flattened into a disc 0.38 m in front of the reel and starts hidden;
            // ShowMatch makes it only when a reel first lights.
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "match_wash";
            Collider col = go.GetComponent<Collider>();
            if (col != null) Destroy(col);
            go.transform.SetParent(reel, false);
            go.transform.localPosition = new Vector3(0f, 0.02f, -0.38f);
            go.transform.localScale = new Vector3(0.28f, 0.28f, 0.06f);
            Renderer rend = go.GetComponent<Renderer>();
            if (rend != null)
            {
                // The first shader found wins. With none, the renderer's own material instance is
                // used, and the gold colour still applies where it has _Color.
                Shader shader = Shader.Find("Sprites/Default")
                    ?? Shader.Find("Unlit/Color")
                    ?? Shader.Find("UI/Default")
                    ?? Shader.Find("Standard");
                Material mat = shader != null ? new Material(shader) : rend.material;
                Color gold = new Color(1f, 0.72f, 0.15f, 0.85f);
                mat.color = gold;
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", gold);
                if (mat.HasProperty("_EmissionColor"))
                {
                    mat.EnableKeyword("_EMISSION");
                    mat.SetColor("_EmissionColor", new Color(1.6f, 0.95f, 0.30f) * 3f);
                }
                rend.material = mat;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
            }
            go.SetActive(false);
            return go.transform;
        }

        /// A gold point light on the reel plus a wash in front of it, with the
        /// reel's own materials tinted and made emissive while lit.
        static void ShowMatch(Transform reel, bool on)
        {
            // The tuned glow is clamped to 0..1.5, and anything at 0.02 or below counts as off.
            if (reel == null) return;
            float bright = Mathf.Clamp(GoldBiterTune.Glow, 0f, 1.5f);
            bool lit = on && bright > 0.02f;

            Light spot = MatchGlow(reel);
            Transform wash = reel.Find("match_wash");

            float strength = lit ? 8f * bright : 0f;
            // Skips the material work when the light already matches, unless a lit reel still
            // lacks its wash.
            if (spot.enabled == lit && Mathf.Abs(spot.intensity - strength) < 0.05f)
            {
                if (wash != null || !lit) return;
            }

            // Lit reels are tinted toward warm gold and made emissive; unlit ones go back to white
            // with black emission.
            Color tint = lit
                ? Color.Lerp(Color.white, new Color(2.4f, 1.7f, 0.7f), Mathf.Clamp01(bright))
                : Color.white;
            Color emission = lit ? new Color(1.5f, 0.9f, 0.25f) * (4f * bright) : Color.black;
            foreach (Renderer rend in reel.GetComponentsInChildren<Renderer>(true))
            {
                if (rend == null) continue;
                string kid = rend.gameObject.name;
                if (kid == "match_glow" || kid == "match_wash") continue;
                // Clearing the property block lets the material colours show. Accessing
                // rend.material makes a per-renderer copy, so other reels are untouched.
                rend.SetPropertyBlock(null);
                Material mat = rend.material;
                if (mat == null) continue;
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", tint);
                if (mat.HasProperty("_EmissionColor"))
                {
                    mat.SetColor("_EmissionColor", emission);
                    if (lit) mat.EnableKeyword("_EMISSION");
                    else mat.DisableKeyword("_EMISSION");
                }
            }

            // The wash is created only on first lighting; afterwards it is shown or hidden with
            // the light.
            if (wash == null && lit) wash = MatchWash(reel);
            if (wash != null)
            {
                wash.gameObject.SetActive(lit);
                PaintWash(wash, bright);
            }

            spot.enabled = lit;
            spot.intensity = strength;
            // Light strength is 8 times the glow and range 1.1 m plus 2.1 times it, so a glow of 1
            // gives 8 and 3.2 m.
            spot.range = 1.1f + 2.1f * bright;
        }

        /// Colours a primitive reel through a property block.
        static void Tint(Transform reel, Color color)
        {
            // Uses the renderer's current property block and overrides only _Color, so the shared
            // material is not changed.
            Renderer rend = reel.GetComponent<Renderer>();
            if (rend == null) return;
            var block = new MaterialPropertyBlock();
            rend.GetPropertyBlock(block);
            block.SetColor("_Color", color);
            rend.SetPropertyBlock(block);
        }

        /// A winning face lines all three reels up; a miss is three faces that never all match.
        static int RollPacked()
        {
            // A win is three of the rolled face. A miss draws three random faces, and if they
            // happen to match, the third is bumped on: 4, 4, 4 becomes 4, 4, 5, and 5, 5, 5
            // becomes 5, 5, 0.
            int face = RollFace();
            if (face != Loss) return PackReels(face, face, face);
            int a = UnityEngine.Random.Range(0, FaceCount);
            int b = UnityEngine.Random.Range(0, FaceCount);
            int c = UnityEngine.Random.Range(0, FaceCount);
            if (a == b && b == c) c = (c + 1) % FaceCount;
            return PackReels(a, b, c);
        }

        /// Odds out of 10000: skulls 0.6%, eitr 1%, munitions 2.4%, ingots 4%,
        /// mead 5%, coins 7%, else a miss.
        static int RollFace()
        {
            // Range with integer bounds never returns the maximum, so roll is 0..9999. Each
            // threshold adds the next face's share, and 2000 of 10000 rolls win, so 80 % are
            // misses.
            int roll = UnityEngine.Random.Range(0, 10000);
            if (roll < 60) return Skulls;
            if (roll < 160) return Eitr;
            if (roll < 400) return Munitions;
            if (roll < 800) return Ingots;
            if (roll < 1300) return Mead;
            if (roll < 2000) return Coins;
            return Loss;
        }

        /// <summary>
        /// The payer's player is looked up by id, falling back to the local player when that is the
        /// payer. Prizes still drop, and the ledger still records, when the payer is gone.
        /// </summary>
        void Pay(int face, long payer)
        {
            Player player = Player.GetPlayer(payer);
            if (player == null && Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == payer)
                player = Player.m_localPlayer;
            string msg;
            string payout;

            if (face < 0)
            {
                msg = "The reels don't line up.";
                payout = "";
            }
            else
            {
                switch (face)
                {
                    case Skulls:
                        // Skulls pay nothing; the punishment lands on the payer, or on the cabinet
                        // when the payer is not found, and its text becomes the message.
                        msg = GoldBiterWrath.Punish(player != null ? player.transform.position : transform.position);
                        payout = "skulls";
                        break;
                    case Eitr:
                        Drop("Sanctuary_EitrCell", 1);
                        msg = "Triple eitr. A volatile cell hits the floor.";
                        payout = "eitr cell";
                        break;
                    case Munitions:
                    {
                        // An even split between five rockets and one random kit.
                        if (UnityEngine.Random.value < 0.5f)
                        {
                            Drop("Torgue_RocketBolt", 5);
                            payout = "5 rockets";
                        }
                        else
                        {
                            Drop(RandomKit(), 1);
                            payout = "a kit";
                        }
                        msg = "Triple munitions.";
                        break;
                    }
                    case Ingots:
                    {
                        // Boss cabinets drop their own boss's metal; everyone else draws the original roll.
                        if (!string.IsNullOrEmpty(m_metal))
                        {
                            int n = UnityEngine.Random.Range(8, 15);
                            Drop(m_metal, n);
                            string metalName = MetalName(m_metal);
                            payout = n + " " + metalName;
                            msg = "Triple " + metalName + ".";
                            break;
                        }
                        int bars = UnityEngine.Random.Range(5, 9);
                        string barPrefab = RandomBar();
                        Drop(barPrefab, bars);
                        payout = bars + " " + BarName(barPrefab);
                        msg = "Triple ingots.";
                        break;
                    }
                    case Mead:
                        Drop("Moxxi_RedMead", 2);
                        msg = "Triple mead.";
                        payout = "2 red mead";
                        break;
                    default:
                    {
                        // Range's upper bound is exclusive, so the default prize is 50 to 75
                        // coins. Any face the switch does not name also lands here.
                        int coins = UnityEngine.Random.Range(50, 76);
                        Drop("Coins", coins);
                        msg = "Triple coins.";
                        payout = coins + " coins";
                        break;
                    }
                }
            }

            // Every pull, misses included, is committed to the ledger with its payout text. A
            // positive return is a jackpot, dropped as extra coins, and its message replaces the
            // prize line.
            int jackpot = GoldBiterLedger.Commit(MachineType, payout, m_nview);
            if (jackpot > 0)
            {
                Drop("Coins", jackpot);
                msg = "Jackpot. " + jackpot + " coins.";
            }

            if (face < 0)
            {
                // After enough dry pulls a fish comes out of the cabinet to heckle.
                int dry = BumpDry();
                // Both limits are held at 1 or more, and the sure count is never below the first
                // one. With 5 and 10, pulls 5 to 9 roll FishChance, and pull 10 always sends a
                // fish.
                int after = Mathf.Max(1, GoldBiterTune.FishAfter);
                int sure = Mathf.Max(after, GoldBiterTune.FishSure);
                if (dry >= after && (dry >= sure || UnityEngine.Random.value < GoldBiterTune.FishChance)
                    && ShootFish(player))
                {
                    // The streak resets only when a fish actually appears; a failed fish keeps
                    // counting toward the sure count.
                    SetDry(0);
                    msg = "The reels don't line up. A fish has opinions.";
                }
            }
            else SetDry(0);

            // Only the payer sees the result, and only when found.
            if (player != null)
                player.Message(MessageHud.MessageType.Center, msg);
        }

        // ---------- easter egg: fish ----------

        int BumpDry()
        {
            // Without a ZDO the count is not stored, so it always comes back as 1.
            ZDO z = Zdo();
            int dry = (z != null ? z.GetInt(DryKey, 0) : 0) + 1;
            if (z != null) z.Set(DryKey, dry);
            return dry;
        }

        /// <summary>
        /// Resets or sets the stored dry streak; it does nothing without a ZDO.
        /// </summary>
        void SetDry(int n)
        {
            ZDO z = Zdo();
            if (z != null) z.Set(DryKey, n);
        }

        /// Console command: a heckling fish from the nearest machine.
        public static void ForceFish()
        {
            // Fish from the machine that GoldBiterTune.Nearest picks for the local player,
            // bypassing the dry streak.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                GoldBiterPlugin.Log.LogWarning("Gold-Biter: drop fish needs a player.");
                return;
            }
            GoldBiterMachine m = GoldBiterTune.Nearest(player.transform.position);
            if (m == null)
            {
                GoldBiterPlugin.Log.LogWarning("Gold-Biter: drop fish needs a machine.");
                player.Message(MessageHud.MessageType.Center, "No machine in range.");
                return;
            }
            if (m.ShootFish(player)) player.Message(MessageHud.MessageType.Center, "Fish.");
        }

        /// <summary>
        /// Spawns a one-coin crate from the nearest machine with fireworks above its middle reel.
        /// </summary>
        public static void ForceLoot()
        {
            Player player = Player.m_localPlayer;
            if (player == null) { GoldBiterPlugin.Log.LogWarning("Gold-Biter: drop loot needs a player."); return; }
            GoldBiterMachine m = GoldBiterTune.Nearest(player.transform.position);
            if (m == null) { GoldBiterPlugin.Log.LogWarning("Gold-Biter: drop loot needs a machine."); player.Message(MessageHud.MessageType.Center, "No machine in range."); return; }
            if (!GoldBiterCrate.Spawn(m, "Coins", 1)) { player.Message(MessageHud.MessageType.Center, "The loot did not come out."); return; }
            GoldBiterCrate.Fireworks(m.Mouth() + Vector3.up * 1.2f);
            player.Message(MessageHud.MessageType.Center, "Loot box.");
        }

        /// <summary>
        /// Launches the next rocket from GoldBiterCrate above the nearest machine's mouth, or above
        /// the player when no machine is found.
        /// </summary>
        public static void ForceFireworks()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            GoldBiterMachine m = GoldBiterTune.Nearest(player.transform.position);
            Vector3 at = m != null ? m.Mouth() + Vector3.up * 1.2f : player.transform.position + Vector3.up * 1.2f;
            string rocket = GoldBiterCrate.NextRocket();
            if (!GoldBiterCrate.LaunchRocket(at, rocket))
            {
                player.Message(MessageHud.MessageType.Center, "No firework.");
                return;
            }
            player.Message(MessageHud.MessageType.Center, rocket);
        }

        /// A random fish comes out of the reels and heckles the player.
        internal bool ShootFish(Player player)
        {
            // Returns false only when ObjectDB holds no fish item; the dry streak in Pay then
            // keeps growing.
            GameObject prefab = RandomFish();
            if (prefab == null)
            {
                GoldBiterPlugin.Log.LogWarning("Gold-Biter: no fish in the item list to heckle with.");
                return false;
            }

            Vector3 spit = Mouth();

            // Inactive parent, then the fish instantiated inside it: the copy
            // never wakes as an item. Everything but the mesh is stripped.
            var quiet = new GameObject("fish_quiet");
            // Copies made under an inactive parent stay asleep, so the item and network components
            // are destroyed before any of them can run.
            quiet.SetActive(false);
            GameObject body = UnityEngine.Object.Instantiate(prefab, quiet.transform);
            body.SetActive(false);
            foreach (Component part in body.GetComponentsInChildren<Component>(true))
                if (part != null && !(part is Transform) && !(part is MeshFilter) && !(part is Renderer))
                    UnityEngine.Object.DestroyImmediate(part);

            // The strip above removes any RandomSpeak, so a fresh one is added. A new one may lack
            // an effect list, and an empty one is given to it.
            RandomSpeak chat = body.GetComponentInChildren<RandomSpeak>(true);
            if (chat == null) chat = body.AddComponent<RandomSpeak>();
            if (chat.m_speakEffects == null || chat.m_speakEffects.m_effectPrefabs == null)
            {
                chat.m_speakEffects = new EffectList();
                chat.m_speakEffects.m_effectPrefabs = new EffectList.EffectData[0];
            }
            chat.m_texts = GoldBiterFishHeckle.Lines;
            chat.m_topic = FishTopic(prefab);
            chat.m_chance = 1f;
            chat.m_interval = 8f;
            chat.m_triggerDistance = 18f;
            chat.m_cullDistance = 30f;
            chat.m_ttl = 7f;
            chat.m_offset = new Vector3(0f, 0.45f, 0f);
            chat.m_useLargeDialog = false;
            chat.m_onlyOnce = false;
            chat.m_onlyOnItemStand = false;
            chat.m_minTOD = 0f;
            chat.m_maxTOD = 1f;
            chat.m_invertTod = false;
            chat.m_indexFromDay = false;

            // The fish is unparented before the holder is destroyed, then woken at the mouth
            // facing out of the cabinet.
            body.transform.SetParent(null, false);
            body.transform.position = spit;
            body.transform.rotation = Quaternion.LookRotation(Court(), Vector3.up);
            body.SetActive(true);
            UnityEngine.Object.Destroy(quiet);

            // GoldBiterFishHeckle takes over the flight and talking, and gets this machine for its
            // hover spot.
            var heckle = body.AddComponent<GoldBiterFishHeckle>();
            heckle.Launch(spit, FishHover(), Court(), chat, this);
            GoldBiterPlugin.Log.LogInfo("Gold-Biter: " + chat.m_topic + " heckles after a dry streak.");
            return true;
        }

        /// Where the fish hovers in front of the cabinet.
        internal Vector3 FishHover()
        {
            // The hover point comes from the tune, with this machine as the reference.
            return GoldBiterTune.FishSpot(this);
        }

        /// A spot 0.7 m from the player toward the machine, at waist height.
        /// Falls back to the cabinet when no player is given.
        Vector3 GrenadeTune(Player player)
        {
            if (player == null) return GoldBiterTune.GrenadeSpot(this);
            Vector3 hand = player.transform.position;
            // Step toward the cabinet, so the spot lands between them.
            Vector3 away = hand - Mouth();
            away.y = 0f;
            if (away.sqrMagnitude > 0.25f) hand -= away.normalized * 0.7f;
            hand.y = player.transform.position.y + 0.15f;
            return hand;
        }

        /// Any fish item in ObjectDB.
        static GameObject RandomFish()
        {
            // Collects every ObjectDB item whose shared type is Fish and picks one at random, or
            // returns null if there are none.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null) return null;
            var fish = new List<GameObject>();
            List<GameObject> items = ObjectDB.instance.m_items;
            for (int i = 0; i < items.Count; i++)
            {
                var prefab = items[i];
                if (prefab == null) continue;
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                if (drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Fish) continue;
                fish.Add(prefab);
            }
            if (fish.Count == 0) return null;
            return fish[UnityEngine.Random.Range(0, fish.Count)];
        }

        /// <summary>
        /// Uses the fish's localized item name when it can, else "A fish"; the name becomes the
        /// speech topic and the log line.
        /// </summary>
        static string FishTopic(GameObject prefab)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            string name = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                ? drop.m_itemData.m_shared.m_name
                : "A fish";
            if (Localization.instance != null && !string.IsNullOrEmpty(name))
                name = Localization.instance.Localize(name);
            return string.IsNullOrEmpty(name) ? "A fish" : name;
        }

        // Server keeps the pot and tells the sender about a jackpot.
        void RPC_Ledger(long sender, string type, string payout)
        {
            // Only the server holds the pot. A jackpot goes back only to the peer that sent the
            // ledger call.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            int jackpot = GoldBiterLedger.Pull(string.IsNullOrEmpty(type) ? TypeId : type, payout);
            if (jackpot > 0 && m_nview != null && m_nview.IsValid())
                m_nview.InvokeRPC(sender, "GoldBiter_Jackpot", jackpot);
        }

        /// <summary>
        /// Only the current owner drops jackpot coins, so copies that are not the owner do nothing.
        /// </summary>
        void RPC_Jackpot(long sender, int coins)
        {
            if (!IsOwner() || coins <= 0) return;
            Drop("Coins", coins);
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Jackpot. " + coins + " coins.");
        }

        // ---------- payout helpers ----------

        static string MetalName(string prefab)
        {
            // Display name for a metal prefab. Both flametal prefabs read "flametal", and an
            // unknown prefab is shown lowercased.
            switch (prefab)
            {
                case "Copper": return "copper";
                case "BlackMetal": return "black metal";
                case "Silver": return "silver";
                case "Iron": return "iron";
                case "Sap": return "sap";
                case "Flametal":
                case "FlametalNew": return "flametal";
                default:
                    return string.IsNullOrEmpty(prefab) ? "ingots" : prefab.ToLowerInvariant();
            }
        }

        /// <summary>
        /// Covers only the three bars RandomBar returns; anything else reads as iron.
        /// </summary>
        static string BarName(string prefab)
        {
            switch (prefab)
            {
                case "BlackMetal": return "black metal";
                case "Silver": return "silver";
                default: return "iron";
            }
        }

        /// <summary>
        /// One of four kits with equal odds, since Range(0, 4) yields 0 to 3.
        /// </summary>
        static string RandomKit()
        {
            switch (UnityEngine.Random.Range(0, 4))
            {
                case 0: return "Marcus_EmberKit";
                case 1: return "Marcus_FrostKit";
                case 2: return "Marcus_SparkKit";
                default: return "Marcus_BileKit";
            }
        }

        /// <summary>
        /// Iron, silver or black metal with equal odds.
        /// </summary>
        static string RandomBar()
        {
            switch (UnityEngine.Random.Range(0, 3))
            {
                case 0: return "Iron";
                case 1: return "Silver";
                default: return "BlackMetal";
            }
        }

        /// <summary>
        /// The crate spawn is tried first; when it fails, the item drops loose at Landing.
        /// Fireworks follow either way, except when the prefab is unknown.
        /// </summary>
        void Drop(string prefab, int amount)
        {
            if (amount <= 0 || ObjectDB.instance == null) return;
            if (!GoldBiterCrate.Spawn(this, prefab, amount))
            {
                // Unknown prefab: catch it in the log, never crash the machine.
                GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
                if (go == null)
                {
                    GoldBiterPlugin.Log.LogWarning("Gold-Biter: could not drop " + prefab + ".");
                    return;
                }
                ItemDrop item = go.GetComponent<ItemDrop>();
                if (item == null || item.m_itemData == null) return;
                ItemDrop.DropItem(item.m_itemData, amount, Landing(), Quaternion.identity);
            }
            GoldBiterCrate.Fireworks(Mouth() + Vector3.up * 0.6f);
        }

        /// Flat direction out of the cabinet's face.
        internal Vector3 Court()
        {
            // Out of the cabinet's face is its back vector, flattened. A cabinet tipped fully
            // vertical falls back to world forward so LookRotation never gets a zero vector.
            Vector3 toward = -transform.forward;
            toward.y = 0f;
            return toward.sqrMagnitude < 0.0001f ? Vector3.forward : toward.normalized;
        }

        /// <summary>
        /// The middle reel is where fish, grenades and fireworks leave from; a cabinet without one
        /// uses 1.05 m above its origin.
        /// </summary>
        internal Vector3 Mouth()
        {
            Transform middle = transform.Find("slot_visual/reel_1") ?? transform.Find("reel_1");
            return middle != null ? middle.position : transform.position + Vector3.up * 1.05f;
        }

        /// <summary>
        /// In front of the middle reel by ChestOut and sideways by ChestX, at ground height. The
        /// 0.17 m drop matches the cabinet's base set in FitArt and ApplySize.
        /// </summary>
        internal Vector3 Landing()
        {
            // In front of the middle reel plus the tuned offsets, at the tuned height.
            Vector3 drop = Mouth() + Court() * GoldBiterTune.ChestOut
                + transform.right * GoldBiterTune.ChestX;
            drop.y = transform.position.y - 0.17f + GoldBiterTune.ChestY;
            return drop;
        }

        /// Console command: a grenade from the nearest machine.
        public static void ForceGrenade()
        {
            // Throws a grenade from the nearest machine without any pull or roll.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                GoldBiterPlugin.Log.LogWarning("Gold-Biter: drop grenade needs a player.");
                return;
            }
            GoldBiterMachine m = GoldBiterTune.Nearest(player.transform.position);
            if (m == null)
            {
                GoldBiterPlugin.Log.LogWarning("Gold-Biter: drop grenade needs a machine.");
                player.Message(MessageHud.MessageType.Center, "No machine in range.");
                return;
            }
            SpawnBomb(m);
            player.Message(MessageHud.MessageType.Center, "Grenade.");
        }

        /// Console commands: the skull punishments on demand.
        public static void ForceThor()
        {
            // Both skull punishments are forced at the local player's position, and the returned
            // text is shown centre screen.
            Player player = Player.m_localPlayer;
            if (player == null) return;
            player.Message(MessageHud.MessageType.Center,
                GoldBiterWrath.ForceThor(player.transform.position));
        }

        public static void ForceOdin()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            player.Message(MessageHud.MessageType.Center,
                GoldBiterWrath.ForceOdin(player.transform.position));
        }

        /// Facing out of the cabinet, turned by the tuned yaw.
        internal Quaternion ChestFacing()
        {
            // The cabinet's outward face with the tuned yaw, used for the chest marker.
            return Quaternion.LookRotation(-transform.forward, Vector3.up)
                * Quaternion.Euler(0f, GoldBiterTune.ChestYaw, 0f);
        }

        // Template loaded once from bomb.glb and cloned per grenade.
        static GameObject s_bomb;

        /// A lit grenade thrown out of the machine's mouth toward the tuned spot.
        /// GoldBiterBombFuse owns the flight, fuse and blast.
        static void SpawnBomb(GoldBiterMachine machine)
        {
            // The grenade spawns at the mouth facing out and is kicked toward the tuned grenade
            // spot. Characters within 1.5 m of the mouth are pushed with 1 blunt damage as it
            // leaves.
            if (machine == null) return;
            Vector3 spawn = machine.Mouth();
            Vector3 land = GoldBiterTune.GrenadeSpot(machine);
            Vector3 toward = machine.Court();

            var body = new GameObject("GoldBiterGrenade")
            {
                transform = { position = spawn, rotation = Quaternion.LookRotation(toward, Vector3.up) },
            };

            DressBomb(body);
            var glow = body.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.45f, 0.12f);
            glow.range = 4f;
            glow.intensity = 2.2f;
            glow.shadows = LightShadows.None;

            var fuse = body.AddComponent<GoldBiterBombFuse>();
            fuse.Kick(spawn, land, toward);

            // A modest push at the mouth as it leaves.
            Shove(spawn, toward, 1.5f, 22f, 1f, 0f);

            // Plays only the first throw sound the scene has.
            Effect(spawn + Vector3.up * 0.3f, "sfx_spear_throw", "sfx_bow_fire", "sfx_blob_alert");
        }

        /// A grenade dropped from 18 m above the landing point, facing a random
        /// way; the fuse handles the fall and the blast.
        internal static void DropSkyGrenade(Vector3 land)
        {
            // The fall starts 18 m above the target with a random yaw, and gets a wider, brighter
            // glow than a thrown grenade.
            var body = new GameObject("GoldBiterSkyGrenade")
            {
                transform =
                {
                    position = land + Vector3.up * 18f,
                    rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f),
                },
            };
            DressBomb(body);

            var glow = body.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.45f, 0.12f);
            glow.range = 6f;
            glow.intensity = 2.6f;
            glow.shadows = LightShadows.None;

            body.AddComponent<GoldBiterBombFuse>().DropFromSky(land);
        }

        /// The grenade's mesh under `body`, scaled to a 0.36 m diameter,
        /// resting on the origin and centred on x/z. A sphere if the art is missing.
        static void DressBomb(GameObject body)
        {
            // The mesh is sized so its largest side is 0.36 m, and its base sits at the body
            // origin. A 1.2 m mesh scales to 0.3.
            GameObject art = BombArt();
            if (art == null)
            {
                GameObject orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                orb.name = "grenade_body";
                orb.transform.SetParent(body.transform, false);
                orb.transform.localScale = Vector3.one * 0.36f;
                Collider col = orb.GetComponent<Collider>();
                if (col != null) Destroy(col);
                return;
            }

            // The template is inactive, so each copy is switched on after it is made.
            GameObject mesh = UnityEngine.Object.Instantiate(art, body.transform, false);
            mesh.name = "grenade_body";
            mesh.SetActive(true);
            mesh.transform.localPosition = Vector3.zero;
            mesh.transform.localRotation = Quaternion.identity;
            mesh.transform.localScale = Vector3.one;

            // Measure, scale to the diameter, then lift the bottom to the origin.
            Bounds native = BombBounds(mesh.transform, body.transform);
            float extent = Mathf.Max(native.size.x, Mathf.Max(native.size.y, native.size.z));
            float full = 0.36f / Mathf.Max(0.05f, extent);
            mesh.transform.localScale = Vector3.one * full;

            // Measured again after scaling, so the recentring uses the scaled bounds.
            Bounds fit = BombBounds(mesh.transform, body.transform);
            mesh.transform.localPosition = new Vector3(-fit.center.x, -fit.min.y, -fit.center.z);

            foreach (Collider col in mesh.GetComponentsInChildren<Collider>(true))
                if (col != null) Destroy(col);
        }

        /// <summary>
        /// Loads bomb.glb once and keeps it as a hidden template in s_bomb. A failed load is
        /// retried on the next call, because s_bomb stays null.
        /// </summary>
        static GameObject BombArt()
        {
            if (s_bomb != null) return s_bomb;

            string dir = GoldBiterPlugin.PluginDir;
            if (string.IsNullOrEmpty(dir)) return null;
            string path = Path.Combine(dir, "bomb.glb");
            if (!File.Exists(path)) return null;

            s_bomb = GoldBiterGlb.Load(path);
            if (s_bomb == null)
            {
                GoldBiterPlugin.Log.LogWarning("Gold-Biter: bomb.glb did not load. The grenade stays a ball.");
                return null;
            }
            s_bomb.name = "bomb_template";
            // Cloned per throw; the template itself stays hidden.
            s_bomb.SetActive(false);
            GoldBiterPlugin.Log.LogInfo("Gold-Biter: grenade from bomb.glb.");
            return s_bomb;
        }

        /// <summary>
        /// Same corner walk as MeshBoundsIn, but with no meshes it falls back to a 0.2 m cube at
        /// the origin.
        /// </summary>
        static Bounds BombBounds(Transform art, Transform space)
        {
            var box = new Bounds(Vector3.zero, Vector3.zero);
            bool any = false;
            MeshFilter[] filters = art.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                Mesh mesh = filters[i] != null ? filters[i].sharedMesh : null;
                if (mesh == null) continue;
                Bounds b = mesh.bounds;
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = b.center + new Vector3(
                        (c & 1) == 0 ? -b.extents.x : b.extents.x,
                        (c & 2) == 0 ? -b.extents.y : b.extents.y,
                        (c & 4) == 0 ? -b.extents.z : b.extents.z);
                    Vector3 p = space.InverseTransformPoint(filters[i].transform.TransformPoint(corner));
                    if (!any) { box = new Bounds(p, Vector3.zero); any = true; }
                    else box.Encapsulate(p);
                }
            }
            return any ? box : new Bounds(Vector3.zero, Vector3.one * 0.2f);
        }

        // Knock-back and damage to every character in range.
        internal static void Shove(Vector3 from, Vector3 dir, float radius,
            float push, float blunt, float poison)
        {
            // Pushes every living character in range away from the point. Damage and push come
            // through the game's normal hit path.
            var hits = new List<Character>();
            Character.GetCharactersInRange(from, radius, hits);
            for (int i = 0; i < hits.Count; i++)
            {
                Character ch = hits[i];
                if (ch == null || ch.IsDead()) continue;
                Vector3 away = ch.transform.position - from;
                away.y = 0.4f;
                // Anyone within 0.2 m horizontally has no clear outward direction, so they are
                // pushed along dir with some lift. Every push gets a fixed 0.4 upward part before
                // normalizing.
                if (away.x * away.x + away.z * away.z < 0.04f) away = dir + Vector3.up * 0.4f;
                var hit = new HitData();
                hit.m_damage.m_blunt = blunt;
                hit.m_damage.m_poison = poison;
                hit.m_point = from;
                hit.m_dir = away.normalized;
                hit.m_pushForce = push;
                ch.Damage(hit);
            }
        }

        /// <summary>
        /// Spawns only the first prefab in the list that the scene knows, so later names are
        /// fallbacks.
        /// </summary>
        static void Effect(Vector3 pos, params string[] names)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            for (int i = 0; i < names.Length; i++)
            {
                GameObject prefab = scene.GetPrefab(names[i]);
                if (prefab == null) continue;
                UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                return;
            }
        }

        /// <summary>
        /// Null when there is no view or it is not valid yet, which covers world builds without a
        /// ZNetView.
        /// </summary>
        ZDO Zdo()
        {
            return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        }

        /// <summary>
        /// False without a valid view, so such a machine never rolls or pays.
        /// </summary>
        bool IsOwner()
        {
            return m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
        }

        /// The coin's item name, which is what CountItems matches.
        static string CoinName()
        {
            // The item's name token is read from ObjectDB, with the usual coins token as a
            // fallback before ObjectDB exists.
            if (ObjectDB.instance != null)
            {
                GameObject go = ObjectDB.instance.GetItemPrefab("Coins");
                ItemDrop item = go != null ? go.GetComponent<ItemDrop>() : null;
                if (item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                    && !string.IsNullOrEmpty(item.m_itemData.m_shared.m_name))
                    return item.m_itemData.m_shared.m_name;
            }
            return "$item_coins";
        }

        /// <summary>
        /// True blocks the placement. Only the cabinet prefabs are checked, and only when a
        /// predicate is set and it rejects the position.
        /// </summary>
        internal static bool BlocksPlacement(Piece piece, Vector3 pos, Player player)
        {
            if (piece == null || piece.gameObject == null) return false;
            string key = piece.gameObject.name;
            if (key == null) return false;
            // None of these are buildable outside the haven.
            if (key.IndexOf(PrefabName, StringComparison.Ordinal) < 0
                && key.IndexOf(EikthyrCab.Prefab, StringComparison.Ordinal) < 0
                && key.IndexOf(ElderCab.Prefab, StringComparison.Ordinal) < 0
                && key.IndexOf(BonemassCab.Prefab, StringComparison.Ordinal) < 0
                && key.IndexOf(ModerCab.Prefab, StringComparison.Ordinal) < 0
                && key.IndexOf(YagluthCab.Prefab, StringComparison.Ordinal) < 0
                && key.IndexOf(QueenCab.Prefab, StringComparison.Ordinal) < 0
                && key.IndexOf(FaderCab.Prefab, StringComparison.Ordinal) < 0) return false;
            // With no predicate, or a position the predicate accepts, placement goes ahead.
            if (s_inside == null || s_inside(pos)) return false;
            if (player != null && Time.time > s_havenTold)
            {
                s_havenTold = Time.time + 2f;
                player.Message(MessageHud.MessageType.Center, "That machine only stands in the harbor.");
            }
            return true;
        }
    }
}
