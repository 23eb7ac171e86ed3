/*
 * Starts one shared world and the GoldBiter plug-in once for the whole test run, in the same order
 * the host uses, and gives the tests helpers to drive and inspect it. The static constructor first
 * captures console output, then writes a config with a free web port and the two icons, and only
 * after that boots the world and adds the plug-in. Tests take Mark before an action and read
 * Since(mark) afterwards to find the messages it logged. Seconds and Engine.Frame advance game
 * time. Clear resets the shared world between tests, Build places a machine through the Hammer's
 * piece, and Http calls the plug-in's page on the chosen port.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GoldBiter.Tests
{
    /// One world and one plug-in for the whole run, started the way the host starts them:
    /// the game's world first (here still without its Hammer table), then BepInEx adding the plug-in.
    internal static class Host
    {
        /// <summary>
        /// Holds everything written to Console through Capture; every read and write locks on this
        /// builder, so frames and HTTP callbacks can write while a test reads.
        /// </summary>
        private static readonly StringBuilder s_log = new StringBuilder();
        private static readonly HttpClient s_http = new HttpClient();

        public static readonly Player Player;
        public static readonly int Port;
        public static readonly string ConfigFile;
        /// What was logged while the world had no Hammer table yet.
        public static readonly string BeforeHammer;

        static Host()
        {
            // Redirected before anything else starts, so the very first lines the world and the
            // plug-in write, including the centre messages the tests match, are captured.
            Console.SetOut(new Capture());
            // A new temp folder for each run keeps a config from an earlier run from being read.
            string dir = Path.Combine(Path.GetTempPath(), "goldbiter-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Paths.ConfigPath = dir;
            // Binding to port 0 lets the OS choose a free loopback port; the port is released at
            // once and written into the config so the plug-in's page listens there.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            ConfigFile = Path.Combine(dir, GoldBiterPlugin.PluginGUID + ".cfg");
            // Only WebPort is written; StartTests expects the plug-in to add the other keys, such
            // as Machine = 1.25 and DrumPoses, when it binds them.
            File.WriteAllText(ConfigFile, "[Reels]\nWebPort = " + Port + "\n");

            // The icons beside the dll, as a release ships them: build_icon.png 48x32, loot_icon.png 40x20.
            string dll = Path.GetDirectoryName(typeof(GoldBiterPlugin).Assembly.Location);
            File.WriteAllBytes(Path.Combine(dll, "build_icon.png"), Png(48, 32));
            File.WriteAllBytes(Path.Combine(dll, "loot_icon.png"), Png(40, 20));

            // Order matters: the world starts without a Hammer table, the plug-in is added on a
            // BepInEx_Manager object and gets half a second of frames, the log is kept as
            // BeforeHammer, and only then is the table added, with 0.2 s more to react to it.
            Player = World.Boot(hammer: false);
            new GameObject("BepInEx_Manager").AddComponent<GoldBiterPlugin>();
            Seconds(0.5f);
            BeforeHammer = Log;
            World.AddHammer();
            Seconds(0.2f);
        }

        /// <summary>
        /// Mark is just the log's current length; Since(mark) returns only what was written after
        /// it, so a mark of 120 on a 150-character log yields the last 30 characters.
        /// </summary>
        public static string Log { get { lock (s_log) return s_log.ToString(); } }
        public static int Mark { get { lock (s_log) return s_log.Length; } }
        public static string Since(int mark) { lock (s_log) return s_log.ToString(mark, s_log.Length - mark); }

        public static void Seconds(float seconds)
        {
            // Steps are fixed at 1/30 s, so 0.5 s is about 15 frames; float rounding in t can add
            // one more step.
            for (float t = 0f; t < seconds; t += 1f / 30f) Engine.Frame(1f / 30f);
        }

        /// The machine's piece on the Hammer's table.
        public static Piece HammerPiece()
        {
            // Reaches the build table through the Hammer prefab's shared item data.
            PieceTable table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            foreach (GameObject go in table.m_pieces)
                if (go.GetComponent<Piece>().m_name == GoldBiterMachine.DisplayName) return go.GetComponent<Piece>();
            // Null when the table has no piece with the machine's display name, for example before
            // the plug-in has added it.
            return null;
        }

        /// Builds a machine 3 m in front of the player through Player.PlacePiece, its face toward the player.
        public static GoldBiterMachine Build()
        {
            Piece piece = HammerPiece();
            Vector3 at = Player.transform.position + Player.transform.forward * 3f;
            // Uses the player's own rotation; the assert fails the test if placement is refused.
            Assert.True(Player.PlacePiece(piece, at, Player.transform.rotation));
            // One frame lets the placed machine appear before it is looked up.
            Engine.Frame(1f / 30f);
            GoldBiterMachine[] all = All<GoldBiterMachine>();
            return all[all.Length - 1];
        }

        /// Clears what earlier tests left in the world and gives the player the boot's pack, at the origin.
        public static void Clear()
        {
            foreach (GoldBiterMachine m in All<GoldBiterMachine>())
                Object.Destroy(m.gameObject);
            foreach (GoldBiterLootHold h in All<GoldBiterLootHold>())
                Object.Destroy(h.gameObject);
            foreach (GoldBiterFishHeckle f in All<GoldBiterFishHeckle>())
                Object.Destroy(f.gameObject);
            foreach (GoldBiterBombFuse b in All<GoldBiterBombFuse>())
                Object.Destroy(b.gameObject);
            Player.transform.position = Vector3.zero;
            Player.transform.rotation = Quaternion.identity;
            Inventory pack = Player.GetInventory();
            // ToArray takes a snapshot, because removing items changes the list being walked.
            foreach (ItemDrop.ItemData item in pack.GetAllItems().ToArray()) pack.RemoveItem(item, item.m_stack);
            // Every test starts from this same pack: 500 coins, 20 FineWood, 5 Bronze and 2
            // SurtlingCore.
            pack.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 500);
            pack.AddItem(ObjectDB.instance.GetItemPrefab("FineWood"), 20);
            pack.AddItem(ObjectDB.instance.GetItemPrefab("Bronze"), 5);
            pack.AddItem(ObjectDB.instance.GetItemPrefab("SurtlingCore"), 2);
            // One frame so the Destroy calls above, which Unity defers, take effect before the
            // test goes on.
            Engine.Frame(1f / 30f);
        }

        /// The live objects that carry a T.
        public static T[] All<T>() where T : Object
        {
            // Inactive objects are left out, and the result comes in no set order.
            return Object.FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        }

        /// <summary>
        /// Counts the pieces between matches, so "ab|ab" split on "ab" gives three pieces and two
        /// occurrences.
        /// </summary>
        public static int Occurrences(string text, string part) { return text.Split(part).Length - 1; }

        public static int Coins() { return Player.GetInventory().CountItems("$item_coins"); }

        /// Degrees between two rotations.
        public static float Angle(Quaternion a, Quaternion b)
        {
            // The absolute value treats q and -q as the same rotation, and the clamp keeps Acos
            // from returning NaN when rounding pushes the dot just past 1.
            float dot = Math.Min(1f, Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w));
            // Example: identity against a 90° turn gives a dot of about 0.7071, Acos 45°, doubled
            // to 90°.
            return (float)(Math.Acos(dot) * 2.0 * 180.0 / Math.PI);
        }

        public static (int, string) Http(string method, string path, string body = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:" + Port + path);
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            // Blocks on the send; error statuses such as 404 come back as the number rather than
            // as an exception, which the 404 tests rely on.
            HttpResponseMessage response = s_http.Send(request);
            return ((int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        /// A valid grey PNG of the given size.
        public static byte[] Png(int width, int height)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < height; y++)
            {
                // Each row starts with filter byte 0 (none), followed by three bytes per pixel.
                raw.WriteByte(0);
                raw.Write(new byte[width * 3], 0, width * 3);
            }
            var packed = new MemoryStream();
            // leaveOpen is true so packed can still be read after disposing z has flushed the
            // compressed data into it.
            using (var z = new ZLibStream(packed, CompressionLevel.Fastest, true)) raw.WriteTo(z);
            var png = new MemoryStream();
            // The fixed eight-byte signature every PNG file begins with.
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            // IHDR holds width and height as big-endian 32-bit values, then bit depth 8, colour
            // type 2 (RGB) and zero compression, filter and interlace methods.
            Chunk(png, "IHDR", new byte[] { (byte)(width >> 24), (byte)(width >> 16), (byte)(width >> 8), (byte)width,
                (byte)(height >> 24), (byte)(height >> 16), (byte)(height >> 8), (byte)height, 8, 2, 0, 0, 0 });
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] head = Encoding.ASCII.GetBytes(type);
            // Each chunk is length, type, data, then the CRC.
            s.Write(BigEndian((uint)data.Length));
            s.Write(head);
            s.Write(data);
            // Bitwise CRC-32 with the reflected polynomial, taken over type and data but not the
            // length, then inverted, as PNG requires.
            uint crc = 0xFFFFFFFF;
            foreach (byte b in head.Concat(data))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            s.Write(BigEndian(~crc));
        }

        private static byte[] BigEndian(uint v) { return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }; }

        /// <summary>
        /// Only Write(char) and Write(string) are overridden; TextWriter's other Write and
        /// WriteLine overloads reach the log through these.
        /// </summary>
        private sealed class Capture : TextWriter
        {
            public override Encoding Encoding { get { return Encoding.UTF8; } }
            public override void Write(char value) { lock (s_log) s_log.Append(value); }
            public override void Write(string value) { lock (s_log) s_log.Append(value); }
        }
    }
}
