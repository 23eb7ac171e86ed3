using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GoldBiter.Tests
{
    /// One world and one plug-in for the whole run, started the way the host starts them:
    /// the game's world first (here still without its Hammer table), then BepInEx adding the plug-in.
    internal static class Host
    {
        private static readonly StringBuilder s_log = new StringBuilder();
        private static readonly HttpClient s_http = new HttpClient();

        public static readonly Player Player;
        public static readonly int Port;
        public static readonly string ConfigFile;
        /// What was logged while the world had no Hammer table yet.
        public static readonly string BeforeHammer;

        static Host()
        {
            Console.SetOut(new Capture());
            string dir = Path.Combine(Path.GetTempPath(), "goldbiter-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Paths.ConfigPath = dir;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            ConfigFile = Path.Combine(dir, GoldBiterPlugin.PluginGUID + ".cfg");
            File.WriteAllText(ConfigFile, "[Reels]\nWebPort = " + Port + "\n");

            Player = World.Boot(hammer: false);
            new GameObject("BepInEx_Manager").AddComponent<GoldBiterPlugin>();
            Seconds(0.5f);
            BeforeHammer = Log;
            World.AddHammer();
            Seconds(0.2f);
        }

        public static string Log { get { lock (s_log) return s_log.ToString(); } }
        public static int Mark { get { lock (s_log) return s_log.Length; } }
        public static string Since(int mark) { lock (s_log) return s_log.ToString(mark, s_log.Length - mark); }

        public static void Seconds(float seconds)
        {
            for (float t = 0f; t < seconds; t += 1f / 30f) Engine.Frame(1f / 30f);
        }

        public static (int, string) Http(string method, string path, string body = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:" + Port + path);
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            HttpResponseMessage response = s_http.Send(request);
            return ((int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        private sealed class Capture : TextWriter
        {
            public override Encoding Encoding { get { return Encoding.UTF8; } }
            public override void Write(char value) { lock (s_log) s_log.Append(value); }
            public override void Write(string value) { lock (s_log) s_log.Append(value); }
        }
    }
}
