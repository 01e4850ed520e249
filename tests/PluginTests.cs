/*
 * Covers the plug-in's start-up and hook installation. On load it creates the balance folder,
 * rotates an oversized log, waits until three seconds have passed before its first tick, applies a
 * field edit, and installs every class that carries a HarmonyPatch attribute.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using KingArt.BattleLib.Data;
using Xunit;

namespace Dow4Balance.Tests
{
    public class PluginTests
    {
        [Fact]
        public void Load_MakesTheFolder_RotatesABigLog_AndTicksOnlyAfterThreeSeconds()
        {
            // The balance folder is created even when there is no balance.txt.
            Play.Start(null);
            Assert.True(Directory.Exists(Play.Dir));

            Play.Prepare(null);
            Directory.CreateDirectory(Play.Dir);
            // A log of 1 MiB plus one byte is moved whole to log.old.txt on load.
            File.WriteAllText(Path.Combine(Play.Dir, "log.txt"), new string('x', 1024 * 1024 + 1));
            Game.Host.LoadPlugins();
            Assert.Equal(1024 * 1024 + 1, new FileInfo(Path.Combine(Play.Dir, "log.old.txt")).Length);
            // Frames last 1/16 s, so 2.875 s is 46 frames and 0.125 s is 2 more: the first tick
            // comes at exactly 48 frames, or 3 s.
            Assert.DoesNotContain("nothing to change", Play.Run("wait 2.875"));
            Assert.Contains("no balance.txt, nothing to change", Play.Run("wait 0.125"));
        }

        [Fact]
        public void FieldEdit_ReachesTheRegisteredEntry_AndIsRecorded()
        {
            Play.Start("Unit f1_unit_trooper_squad _maxHealth = 150\n", "wait 3", "battle", "wait 1");
            UnitSimulationData.TryGetEntry("f1_unit_trooper_squad", out var unit);
            Assert.Equal(150f, unit._maxHealth);
            Assert.Contains("Unit f1_unit_trooper_squad _maxHealth: 100 -> 150", Play.Read("applied.txt"));
        }

        [Fact]
        public void Hooks_InstallEveryPatchClass()
        {
            // One rule line is enough to install the hooks.
            Play.Start("rule block-convert f1_bld_vehicle_bay\n", "wait 3");
            Assert.Contains("rule hooks installed", Play.Output);
            Assert.DoesNotContain("rule hooks failed", Play.Output);
            var patched = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(p => p.Prefixes.Concat(p.Postfixes)).Select(p => p.PatchMethod.DeclaringType).ToHashSet();
            var classes = typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
            // The plug-in assembly carries 17 patch classes. Each of them must show up as the
            // declaring type of at least one installed prefix or postfix.
            Assert.Equal(17, classes.Count);
            Assert.All(classes, c => Assert.Contains(c, patched));
            Assert.Contains(typeof(Notice), patched);
        }
    }
}
