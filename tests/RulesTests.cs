/*
 * Exercises the balance rules end to end: each test starts a battle from a rule text through the
 * Play harness and runs console-style commands against it. It then checks whether each command
 * reached the game or was refused. Build cooldowns, blocked automatic upgrades, blocked
 * conversions and near-structure range rules for abilities and stratagems are covered. The
 * near-structure tests also inspect the condition arrays the rules append to the simulation data,
 * and the last test checks the refusal text drawn on screen.
 */
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using KingArt.BattleLib.Control;
using KingArt.BattleLib.Control.Commands;
using KingArt.BattleLib.Data;
using KingArt.BattleLib.Data.Conditions;
using KingArt.BattleLib.Factions;
using KingArt.BattleLib.Stratagem;
using UnityEngine;
using Vectrics;
using Xunit;

namespace Dow4Balance.Tests
{
    public class RulesTests
    {
        const string Near = "rule near-structure Ability f1_abl_smoke_barrage 60 f1_bld_barracks,f1_bld_power_relay\n"
            + "rule near-structure Ability f1_abl_deep_strike 30 f1_bld_power_relay\n"
            + "rule near-structure Stratagem f1_str_supply_drop 80 f1_bld_headquarters\n";

        /// <summary>
        /// Reads the ability's live execution conditions so tests can count the entries and check
        /// their order after a rule is applied.
        /// </summary>
        static Il2CppReferenceArray<AbstractConditionData> Conditions(string ability)
        {
            AbstractAbilitySimulationData.TryGetEntry(ability, out var entry);
            return entry.ExecutionConditions;
        }

        /// <summary>
        /// A command counts as reaching the game when its output holds the "game: " prefix; any
        /// other output is treated as a refusal.
        /// </summary>
        static bool Ran(string command) { return Play.Run(command).Contains("game: "); }

        [Fact]
        public void BuildCooldown_RefusesInsideIt_PerSlot_AndARefusalDoesNotExtendIt()
        {
            // The second build on slot 1 falls inside the 2 s window, while slot 2 and a different
            // construction are unaffected. The final build is expected to pass after only 1.75 s
            // more, which can hold only if the refused attempt did not restart the window.
            Play.Start("rule build-cooldown f1_con_barracks 2\n", "wait 3", "battle");
            Assert.True(Ran("build 1 f1_con_barracks"));
            Assert.False(Ran("build 1 f1_con_barracks"));
            Assert.True(Ran("build 2 f1_con_barracks"));
            Assert.True(Ran("build 1 f1_con_power_relay"));
            Play.Run("wait 1.75");
            Assert.True(Ran("build 1 f1_con_barracks"));
        }

        [Fact]
        public void BlockAutoUpgrade_BlocksTheAutomaticRoutes_AndOnlyLogsAnOrder()
        {
            // The preapplied and enqueue routes are refused, and the instant route reports that no
            // upgrade started. An unlisted upgrade still passes, and a manual order goes through
            // and is only recorded by the upgrade watch.
            Play.Start("rule block-auto-upgrade f1_upg_armor_plating\n", "wait 3", "battle");
            Assert.False(Ran("upgrade preapplied 1 101 f1_upg_armor_plating"));
            Assert.Contains("game: instant upgrade started: False", Play.Run("upgrade instant 1 101 f1_upg_armor_plating"));
            Assert.DoesNotContain("game: instant upgrade f1", Play.Output);
            Assert.False(Ran("upgrade enqueue 1 101 f1_upg_armor_plating"));
            Assert.True(Ran("upgrade preapplied 1 101 f1_upg_power_grid"));
            var order = Play.Run("upgrade order 1 101 f1_upg_armor_plating");
            Assert.Contains("game: slot 1 starts upgrade f1_upg_armor_plating", order);
            Assert.Contains("upgrade watch: f1_upg_armor_plating started on entity 101", order);
        }

        [Fact]
        public void BlockConvert_RefusesBothRoutesForTheBlockedStructureOnly()
        {
            // Both the action route and the data route are tried for the blocked structure and for
            // an unlisted one.
            Play.Start("rule block-convert f1_bld_vehicle_bay\n", "wait 3", "battle");
            Assert.False(Ran("convert action 102 f1_bld_vehicle_bay"));
            Assert.False(Ran("convert data 102 f1_bld_vehicle_bay"));
            Assert.True(Ran("convert action 102 f1_bld_barracks"));
            Assert.True(Ran("convert data 102 f1_bld_barracks"));
        }

        [Fact]
        public void NearStructureAbility_NeedsAFinishedListedStructureOfTheCastersSlotInRange_AndAddsItsBlockOnce()
        {
            // "1 -> 2" means the rule appended exactly one condition to the ability. The casts
            // vary the target point, the caster and a target entity. An owner that is not a
            // structure is let through.
            var log = Play.Start(Near, "wait 3", "battle", "wait 1");
            Assert.Contains("line 1 applied: Ability f1_abl_smoke_barrage ExecutionConditions 1 -> 2", log);
            Assert.True(Ran("ability single f1_abl_smoke_barrage 101 50 10"));
            Assert.False(Ran("ability single f1_abl_smoke_barrage 101 0 100"));
            Assert.False(Ran("ability multi f1_abl_deep_strike 101 0 60"));
            Assert.False(Ran("ability single f1_abl_smoke_barrage 201 40 0"));
            Assert.True(Ran("ability single f1_abl_smoke_barrage 101 - - 102"));
            Assert.False(Ran("ability single f1_abl_smoke_barrage 101 - - 201"));
            Assert.True(Ran("ability multi f1_abl_deep_strike 999 0 0"));
            Assert.Contains("owner 999 is not a structure, allowed", Play.Output);

            // Six more seconds of ticks must not append a second block. The ability's own
            // condition stays first and the rule's block follows it.
            Play.Run("wait 6");
            var conditions = Conditions("f1_abl_smoke_barrage");
            Assert.Equal(2, conditions.Length);
            Assert.Equal("f1_cnd_smoke_range", conditions[0].UniqueId);
            Assert.Equal("dow4balance:rule:1", conditions[1].UniqueId);
        }

        [Fact]
        public void NearStructureStratagem_NeedsEveryTargetInRange_AndAddsItsBlock()
        {
            Assert.Contains("line 3 applied: Stratagem f1_str_supply_drop Conditions 1 -> 2", Play.Start(Near, "wait 3", "battle", "wait 1"));
            StratagemSimulationData.TryGetEntry("f1_str_supply_drop", out var stratagem);
            Assert.Equal("dow4balance:rule:3", stratagem.Conditions[1].UniqueId);

            Assert.True(Ran("stratagem 1 f1_str_supply_drop 50 50"));
            Assert.True(Ran("stratagem 1 f1_str_supply_drop - - 102"));
            // The first target stays fixed while the second is moved out of range, so a refusal
            // shows that one target in range is not enough. The command is run directly to pass
            // two targets, and only output written after "before" is checked.
            foreach (var (second, allowed) in new[] { (new Vector2D(10, 0), true), (new Vector2D(500, 0), false) })
            {
                var targets = new Il2CppSystem.Collections.Generic.List<StratagemTargetInputInfo>();
                targets.Add(new StratagemTargetInputInfo { TargetPosition = new Vector2D(0, 10) });
                targets.Add(new StratagemTargetInputInfo { TargetPosition = second });
                int before = Play.Output.Length;
                new TriggerStratagemCommandExecutor().Execute(new TriggerStratagemCommand
                { Identifier = "f1_str_supply_drop", BattleSlotId = (BattleSlotId)1, StratagemTargets = targets });
                Assert.Equal(allowed, Play.Output.Substring(before).Contains("game: "));
            }
        }

        [Fact]
        public void NearStructure_ReaddsItsBlockToANewMatchesData()
        {
            // The second "battle" starts a new match whose data has only its own condition again.
            // The rule must re-add its block on a later tick.
            Play.Start(Near, "wait 3", "battle", "wait 1", "battle");
            Assert.Equal(1, Conditions("f1_abl_smoke_barrage").Length);
            Assert.Contains("line 1 applied: Ability f1_abl_smoke_barrage ExecutionConditions 1 -> 2", Play.Run("wait 5"));
            Assert.Equal(2, Conditions("f1_abl_smoke_barrage").Length);
        }

        [Fact]
        public void NearStructure_DumpShowsTheOrBlockWithAChildPerStructure()
        {
            Play.Start(Near + "dump Ability f1_abl_smoke_barrage\n", "wait 3", "battle", "wait 1");
            var dump = Play.Read("dump/Ability_f1_abl_smoke_barrage.txt");
            Assert.Contains("[1] : OrConditionSimulationData", dump);
            Assert.Contains("UniqueId = dow4balance:rule:1:0", dump);
            Assert.Contains("StructureIdentifier = f1_bld_power_relay", dump);
            Assert.Contains("UniqueId = dow4balance:rule:1:1", dump);
            Assert.DoesNotContain("rule:1:2", dump);
        }

        [Fact]
        public void Refusals_ShowForTheLocalSlotOnly_WithTheTimeLeftOrTheDistance()
        {
            // The second build is refused and its time left is drawn on screen.
            Play.Start("rule build-cooldown f1_con_barracks 2\n" + Near, "wait 3", "battle", "wait 1", "build 1 f1_con_barracks", "build 1 f1_con_barracks");
            Assert.Contains("Barracks: build cooldown, 1.9 s left", EngineLoop.Drawn);
            // Refusals for slot 2 are logged, but no screen text is drawn for them.
            var other = Play.Run("wait 4", "build 2 f1_con_barracks", "build 2 f1_con_barracks", "ability single f1_abl_smoke_barrage 201 40 0", "wait 1");
            Assert.Contains("slot 2 f1_con_barracks refused", other);
            Assert.DoesNotContain("screen: Barracks", other);
            Assert.DoesNotContain("screen: Smoke", other);
            Play.Run("ability single f1_abl_smoke_barrage 101 0 100");
            Assert.Contains("Smoke barrage: target must be within 60 m of your Barracks or Power relay (was 108 m)", EngineLoop.Drawn);
            Play.Run("ability multi f1_abl_deep_strike 101 0 60");
            Assert.Contains("Deep strike: needs a finished Power relay", EngineLoop.Drawn);
        }
    }
}
