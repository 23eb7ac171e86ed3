/*
 * Confirms that starting the plug-in the way the host does binds its config keys, patches the five
 * game methods it needs, and serves its page on the configured port.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace GoldBiter.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartedAsTheHostStartsItThePluginBindsPatchesAndServesThePage()
        {
            string cfg = File.ReadAllText(Host.ConfigFile);
            Assert.Contains("[Reels]", cfg);
            Assert.Contains("WebPort = " + Host.Port, cfg);
            Assert.Contains("Machine = 1.25", cfg);
            Assert.Contains("DrumPoses =", cfg);

            // Patched methods are named as declaring type plus method, so the nested item-data
            // type shows as "ItemData".
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            foreach (string method in new[] { "Player.PlacePiece", "Player.FindHoverObject", "Humanoid.UseItem", "ItemData.GetTooltip", "ItemDrop.GetHoverText" })
                Assert.Contains(method, patched);

            (int status, string page) = Host.Http("GET", "/");
            Assert.Equal(200, status);
            Assert.Contains("<h1>Gold-Biter reels</h1>", page);
        }
    }
}
