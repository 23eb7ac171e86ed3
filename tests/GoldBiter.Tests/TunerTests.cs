/*
 * Checks the tuning page's HTTP routes: GET /state reports the live settings, and POST /apply,
 * /toggle and /save change them. Post waits a few frames so the work queued by a request is done
 * on the game side before the test checks it. The tests cover number parsing under a comma-decimal
 * locale and saving to a config a fresh reader can load. They also cover 404s for GET on write
 * routes, bad bodies, and actions that need a machine nearby.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace GoldBiter.Tests
{
    public class TunerTests
    {
        private static JObject State()
        {
            (int status, string body) = Host.Http("GET", "/state");
            Assert.Equal(200, status);
            return JObject.Parse(body);
        }

        /// Posts to a write route, then runs frames so Pump does the queued work.
        private static void Post(string path, string body = "")
        {
            Assert.Equal(200, Host.Http("POST", path, body).Item1);
            // 0.1 s is about three frames.
            Host.Seconds(0.1f);
        }

        private static bool Shown(string name)
        {
            // Objects that are hidden count as not shown, because All leaves out inactive ones.
            return Host.All<Transform>().Any(t => t.name == name);
        }

        [Fact]
        public void ApplyRelaysTheStandingMachineStateShowsItAndSaveWritesWhatAFreshConfigReads()
        {
            Host.Clear();
            // On a comma-decimal locale the page's numbers still read as numbers.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Clones the invariant culture but uses ',' as its decimal separator; the page and the
            // POST bodies still use '.'.
            CultureInfo.CurrentCulture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator = ",";
            try
            {
                GoldBiterMachine machine = Host.Build();
                Transform sign = machine.transform.Find("slot_sign");
                float signY = sign.localPosition.y;
                // Gives the page time to report the machine as loaded.
                Host.Seconds(1.1f);
                JObject before = State();
                Assert.Equal(1, (int)before["loaded"]);
                float size = (float)before["machine"];

                Post("/apply", "{\"machine\":" + (size + 0.5f).ToString(CultureInfo.InvariantCulture)
                    + ",\"drumtype\":\"eikthyr\",\"gap\":0.33,\"scale\":0.5}");
                // Without art the plain cabinet's box tops out at 1.7 m; the sign rides it plus the 0.17 m hang-off, both scaled.
                Assert.Equal(signY + (1.7f + 0.17f) * 0.5f, sign.localPosition.y, 1e-3f);
                JObject after = State();
                Assert.Equal(size + 0.5f, (float)after["machine"], 1e-3f);
                Assert.Equal(0.33f, (float)after["drums"]["eikthyr"]["gap"], 1e-3f);
                Assert.Equal(0.5f, (float)after["drums"]["eikthyr"]["scale"], 1e-3f);
                // The untouched "moxxi" drum type and the global gap stay the same.
                Assert.Equal(before["drums"]["moxxi"].ToString(), after["drums"]["moxxi"].ToString());
                Assert.Equal((float)before["gap"], (float)after["gap"], 1e-3f);

                Post("/save");
                // Reads the saved file from disk; with saveOnInit false the reader does not
                // rewrite it, and Bind returns the stored value, not the default.
                var fresh = new ConfigFile(Host.ConfigFile, false);
                Assert.Equal(size + 0.5f, fresh.Bind("Reels", "Machine", 1.25f, "").Value, 1e-3f);
                JObject poses = JObject.Parse(fresh.Bind("Reels", "DrumPoses", "", "").Value);
                Assert.Equal(0.33f, (float)poses["eikthyr"]["gap"], 1e-3f);

                // Restore: the old size through the route, the empty pose table directly, then save.
                Post("/apply", "{\"machine\":" + size.ToString(CultureInfo.InvariantCulture) + "}");
                // The pose table has no reset route, so the private config entry is emptied by
                // reflection and s_posesReady is cleared before saving.
                FieldInfo drums = typeof(GoldBiterTune).GetField("s_drumJson", BindingFlags.NonPublic | BindingFlags.Static);
                ((ConfigEntry<string>)drums.GetValue(null)).Value = "";
                typeof(GoldBiterTune).GetField("s_posesReady", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                Post("/save");
                // The sign is back at its height from before the apply.
                Assert.Equal(signY, sign.localPosition.y, 1e-3f);
                Assert.Equal(before["drums"].ToString(), State()["drums"].ToString());
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Host.Clear();
        }

        [Fact]
        public void PageHasTheTopBarMarkedUnknownAndGetWritesAre404AndABadBodySetsNothing()
        {
            Host.Clear();
            (int status, string page) = Host.Http("GET", "/");
            Assert.Equal(200, status);
            // The page embeds the shared top bar markup.
            Assert.Contains(MelvoVia.Web.WebNav.Html("goldbiter"), page);
            Assert.Contains("<a class='here' href='http://127.0.0.1:8802/'>Gold-Biter</a>", page);
            foreach (string path in new[] { "/nope", "/apply", "/toggle", "/save" })
                Assert.Equal(404, Host.Http("GET", path).Item1);

            float size = GoldBiterTune.Machine;
            int mark = Host.Mark;
            // The body breaks off partway through, so it is not valid JSON.
            Post("/apply", "{\"machine\":2.5,\"width\":");
            // Post still got 200, so the failure shows only in the unchanged size and the logged
            // line.
            Assert.Equal(size, GoldBiterTune.Machine);
            Assert.Contains("reel page failed", Host.Since(mark));
        }

        [Fact]
        public void ToggleFlipsTheFourMarksShownInStateAndFlipNegatesPull()
        {
            Host.Clear();
            GoldBiterMachine machine = Host.Build();
            Transform lever = machine.transform.Find("ph_lever_slot");
            float pull = (float)State()["pull"];
            string[] names = { "lever", "chest", "grenade", "fishmark" };
            string[] keys = { "leverheld", "chestshown", "grenadeshown", "fishshown" };
            // Each of the four marks is toggled with its own POST, and "flip" with one more.
            foreach (string name in names) Post("/toggle", name);
            Post("/toggle", "flip");
            JObject on = State();
            foreach (string key in keys) Assert.Equal(1, (int)on[key]);
            Assert.Equal(-pull, (float)on["pull"], 1e-3f);
            // The held lever rests 55° from its rest pose.
            Assert.Equal(55f, Host.Angle(Quaternion.identity, lever.localRotation), 0.1f);
            Assert.True(machine.transform.Find("chest_mark").gameObject.activeSelf);
            Assert.True(Shown("grenade_mark") && Shown("fish_mark"));

            foreach (string name in names) Post("/toggle", name);
            Post("/toggle", "flip");
            JObject off = State();
            foreach (string key in keys) Assert.Equal(0, (int)off[key]);
            Assert.Equal(pull, (float)off["pull"], 1e-3f);
            Assert.Equal(0f, Host.Angle(Quaternion.identity, lever.localRotation), 0.1f);
            // The chest mark is inactive or gone, and the other two marks are no longer shown.
            Assert.False(Shown("chest_mark") || Shown("grenade_mark") || Shown("fish_mark"));
            Host.Clear();
        }

        [Fact]
        public void FishAndLootOnThePageNeedAMachine()
        {
            Host.Clear();
            int mark = Host.Mark;
            // With no machine nearby, the loot action only logs a message.
            Post("/toggle", "loot");
            Assert.Contains("[Center] No machine in range.", Host.Since(mark));
            Assert.Empty(Host.All<GoldBiterLootHold>());

            Host.Build();
            mark = Host.Mark;
            Post("/toggle", "fish");
            Post("/toggle", "loot");
            Assert.Contains("[Center] Fish.", Host.Since(mark));
            Assert.Contains("[Center] Loot box.", Host.Since(mark));
            Assert.Single(Host.All<GoldBiterFishHeckle>());
            Assert.Single(Host.All<GoldBiterLootHold>());
            Host.Clear();
        }
    }
}
