using System.IO;
using System.Linq;
using Game;
using KingArt.BattleLib.Data;
using KingArt.BattleLib.Data.Conditions;
using KingArt.BattleLib.Production;
using KingArt.BattleLib.Resources;
using UnityEngine;
using Xunit;

namespace Dow4Balance.Tests
{
    public class BalanceTests
    {
        const string Trooper = Content.Trooper, Tank = Content.Tank;

        /// <summary>
        /// TryGetEntry leaves u null for an unregistered identifier, so a missing entry makes the
        /// calling test fail with a NullReferenceException rather than an assertion message.
        /// </summary>
        static UnitSimulationData Unit(string id) { UnitSimulationData.TryGetEntry(id, out var u); return u; }

        static StructureSimulationData Structure(string id) { StructureSimulationData.TryGetEntry(id, out var s); return s; }

        /// <summary>
        /// Returns the amount of the first cost of the given type. It returns -1 when the type is
        /// absent, which a real zero amount can't be mistaken for: for [Requisition 120, Population
        /// 2], asking for Power gives -1.
        /// </summary>
        static float Amount(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<ResourceCost> costs, ResourceType type)
        {
            for (int i = 0; i < costs.Length; i++) if (costs[i].TypeOfResource == type) return costs[i].Amount;
            return -1;
        }

        [Fact]
        public void Reading_NamesAndHashesTheFile_DrawsTheStatus_AndCountsAMalformedLine()
        {
            // The third line has no field path or '=', so it fails on its own. Line numbers count
            // from 1 and include the name line. No "battle" has run, so the status label shows
            // none of the one valid edit as active.
            Play.Start("name Test\nUnit f1_unit_trooper_squad _maxHealth = 150\nnot an edit\n", "wait 3");
            string hash = Balance.Hash;
            Assert.Equal("Test", Balance.Name);
            Assert.Contains("line 3: expected 'Kind identifier field.path = value': not an edit", Play.Output);
            Assert.Contains($"Balance v0.1.6: Test  #{hash}  0/1 active  1 errors", EngineLoop.Drawn);

            // The hash covers only the parsed edits. Comments, blank lines, the dropped malformed
            // line and the lower-case kind "unit" leave it equal to the first run's hash.
            Play.Start("# a comment\n\nname Test\n\nunit f1_unit_trooper_squad _maxHealth = 150\n", "wait 3");
            Assert.Equal(hash, Balance.Hash);
            // Saved by an editor with a byte-order mark before the name line.
            Play.Start("\uFEFFname Test\nUnit f1_unit_trooper_squad _maxHealth = 150\n", "wait 3");
            // The byte-order mark is stripped before parsing, so the name line still reads, the
            // hash matches, and no error is counted.
            Assert.Equal(("Test", hash, 0), (Balance.Name, Balance.Hash, Balance.Errors));
            // Changing only the value from 150 to 151 is enough to change the hash.
            Play.Start("name Test\nUnit f1_unit_trooper_squad _maxHealth = 151\n", "wait 3");
            Assert.NotEqual(hash, Balance.Hash);

            // Without a balance.txt the name reads "none" and the status label isn't drawn at all.
            Play.Start(null, "wait 3");
            Assert.Equal("none", Balance.Name);
            Assert.Empty(EngineLoop.Drawn);
        }

        [Fact]
        public void FieldEdits_WalkIndexMatchAndStructSteps_AndKeepTheSkirmishOverride()
        {
            // The four lines exercise four path steps: a plain field, a numeric index ([1]), a
            // word matched against item type names ([armor] finds the ArmorModifierSimulationData
            // at index 0), and a field inside the VisionData struct.
            Play.Start("Unit f1_unit_trooper_squad _maxHealth = 150\nUnit f1_unit_trooper_squad _modifiers[1].Factor = 1.5\n"
                + "Unit f1_unit_battle_tank _modifiers[armor].Value = 10\nUnit f1_unit_trooper_squad _vision.Range = 40\n", "wait 3", "battle", "wait 1");
            var trooper = Unit(Trooper);
            Assert.Equal(150f, trooper._maxHealth);
            // Editing _maxHealth also writes the "MaxHealth" skirmish override, so a skirmish
            // match sees 150 as well. applied.txt records the override's previous value, 110.
            trooper._skirmishOverrides.TryGetFloatOverride("MaxHealth", out float skirmish);
            Assert.Equal(150f, skirmish);
            Assert.Equal(1.5f, ((SpeedModifierSimulationData)trooper._modifiers[1]).Factor);
            Assert.Equal(10f, ((ArmorModifierSimulationData)Unit(Tank)._modifiers[0]).Value);
            // VisionData is a struct, so the property getter returns a copy. The edit only sticks
            // if the changed copy is written back, and Angle staying at 120 shows that the other
            // struct fields survive that write.
            Assert.Equal(40f, trooper._vision.Range);
            Assert.Equal(120f, trooper._vision.Angle);
            var applied = Play.Read("applied.txt");
            Assert.Contains("_maxHealth: 100 -> 150 (skirmish override 110 also set)", applied);
            Assert.Contains("_vision.Range: 30 -> 40", applied);
        }

        [Fact]
        public void Appends_GrowAnArrayAndAList_OnceOnly()
        {
            // "+=" builds a new item of the named type with the given fields. The tank's one
            // modifier becomes two, and the power relay's empty SystemData gets a RepairSystem at
            // index 0.
            Play.Start("Unit f1_unit_battle_tank _modifiers += SpeedModifier Factor=0.8\nStructure f1_bld_power_relay SystemData += RepairSystem _rate=3\n",
                "wait 3", "battle", "wait 1");
            var modifiers = Unit(Tank)._modifiers;
            Assert.Equal(2, modifiers.Length);
            Assert.Equal(0.8f, ((SpeedModifierSimulationData)modifiers[1]).Factor);
            Assert.Equal(3f, ((RepairSystemSimulationData)Structure("f1_bld_power_relay").SystemData[0])._rate);

            // Registering a third unit makes the plug-in see changed game data and apply again.
            // The lengths staying at 2 and 1 show that appends are not repeated, and applied.txt
            // notes them as already added.
            UnitSimulationData.Register(new UnitSimulationData { Identifier = "f1_unit_extra" });
            Assert.Contains("game data changed (2 -> 3 units registered)", Play.Run("wait 1"));
            Assert.Equal(2, Unit(Tank)._modifiers.Length);
            Assert.Equal(1, Structure("f1_bld_power_relay").SystemData.Count);
            Assert.Contains("already added", Play.Read("applied.txt"));
        }

        [Fact]
        public void Costs_ReachTheUnitsBuildOptions_AndTheConstructionsEntry()
        {
            // "req" and "power" name the Requisition and Power resources. A Unit cost edit is
            // applied to the unit's build options inside structures, not to the unit entry itself.
            Play.Start("Unit f1_unit_trooper_squad cost.req = 120\nConstruction f1_con_barracks cost.power = 75\n", "wait 3", "battle", "wait 1");
            // The loop checks every unit build option in both structures, so it relies on each of
            // them offering only the trooper. Both the build cost and the cached combined cost
            // must show 120, and Population 2 must be kept.
            foreach (var id in new[] { "f1_bld_headquarters", "f1_bld_barracks" })
            {
                var options = Structure(id).SystemData;
                for (int i = 0; i < options.Count; i++)
                    if (options[i] is UnitBuildOptionSimulationData o)
                    {
                        Assert.Equal(120f, Amount(o._buildCost, ResourceType.Requisition));
                        Assert.Equal(120f, Amount(o._cachedCombinedBuildCost, ResourceType.Requisition));
                        Assert.Equal(2f, Amount(o._buildCost, ResourceType.Population));
                    }
            }
            var barracks = (UnitBuildOptionSimulationData)Structure("f1_bld_barracks").SystemData[0];
            // The barracks option's "ResourceCost" skirmish override is rewritten too.
            barracks._skirmishOverrides.TryGetResourceCostsOverride("ResourceCost", out var skirmish);
            Assert.Equal(120f, Amount(skirmish, ResourceType.Requisition));
            // The vehicle bay's second option stays at its own 250 Requisition, so only options
            // for the edited unit change.
            Assert.Equal(250f, Amount(((UnitBuildOptionSimulationData)Structure("f1_bld_vehicle_bay").SystemData[1])._buildCost, ResourceType.Requisition));

            ConstructionOptionSimulationData.TryGetEntry("f1_con_barracks", out var construction);
            // The Power cost is set in both copies, and the construction's Requisition of 200 is
            // kept alongside it.
            Assert.Equal(75f, Amount(construction._buildCost, ResourceType.Power));
            Assert.Equal(75f, Amount(construction._cachedCombinedBuildCost, ResourceType.Power));
            Assert.Equal(200f, Amount(construction._buildCost, ResourceType.Requisition));
        }

        [Fact]
        public void WeaponStep_EditsTheProjectileThatWeaponFires()
        {
            // "@" followed by a weapon id names the projectile that this weapon fires, found
            // through its ProjectileIdentifier. The edit changes the shell's damage to 75 and
            // leaves the weapon's own 60.
            Play.Start("Projectile @f1_wpn_battle_cannon _damage = 75\n", "wait 3", "battle", "wait 1");
            ProjectileSimulationData.TryGetEntry("f1_prj_cannon_shell", out var shell);
            WeaponSharedSimulationData.TryGetEntry("f1_wpn_battle_cannon", out var cannon);
            Assert.Equal(75f, shell._damage);
            Assert.Equal(60f, cannon._damage);
            Assert.Contains("f1_wpn_battle_cannon fires projectile f1_prj_cannon_shell", Play.Output);
        }

        [Fact]
        public void Reapply_FollowsTheGameLoadingData_AndANewMatchResettingIt()
        {
            // Before any "battle" no data is registered, so four seconds of waiting apply nothing.
            Assert.DoesNotContain("applied", Play.Start("Unit f1_unit_trooper_squad _maxHealth = 150\nUnit f1_unit_trooper_squad cost.req = 120\n", "wait 4"));
            // The first battle registers two units, and the plug-in applies both edits as soon as
            // it sees the count change from 0 to 2.
            Assert.Contains("game data changed (0 -> 2 units registered)", Play.Run("battle", "wait 1"));
            Assert.Contains("applied 2 (data loaded), 2/2 done", Play.Output);

            // A new match resets the trooper to its loaded 100. The plug-in only notices later, so
            // the test waits five seconds before expecting both values applied again.
            Play.Run("battle");
            Assert.Equal(100f, Unit(Trooper)._maxHealth);
            Assert.Contains("applied 2 (2 values were reset by the game)", Play.Run("wait 5"));
            Assert.Equal(150f, Unit(Trooper)._maxHealth);
            Assert.Equal(120f, Amount(((UnitBuildOptionSimulationData)Structure("f1_bld_barracks").SystemData[0])._buildCost, ResourceType.Requisition));
        }

        [Fact]
        public void DumpAndList_WriteTheirFilesOnceDataIsRegistered()
        {
            // A dump requested before the data is registered stays pending and writes no folder
            // yet.
            Play.Start("dump Unit f1_unit_trooper_squad\nlist Structure\n", "wait 4");
            Assert.False(Directory.Exists(Path.Combine(Play.Dir, "dump")));
            Play.Run("battle", "wait 1");
            // The dump file is named after the kind and the identifier. The list file holds one
            // identifier per line, in the order asserted here.
            Assert.Contains("_maxHealth = 100", Play.Read("dump/Unit_f1_unit_trooper_squad.txt"));
            Assert.Equal(new[] { "f1_bld_barracks", "f1_bld_headquarters", "f1_bld_power_relay", "f1_bld_vehicle_bay" },
                File.ReadAllLines(Path.Combine(Play.Dir, "dump/list_Structure.txt")));
        }

        [Fact]
        public void SpawnHooks_ReapplyUnitFieldsToTheMatchCopy()
        {
            // Each spawn path hands the game a match copy of the unit entry. The hook reapplies
            // the edit to that copy, so the game reports 150 and the log notes that the copy held
            // 100.
            Play.Start("Unit f1_unit_trooper_squad _maxHealth = 150\n", "wait 3");
            foreach (var (how, tag) in new[] { ("unit", "spawn"), ("convert-unit", "convert-unit"), ("convert-structure", "convert-structure"), ("vehicle", "vehicle") })
            {
                // Every iteration starts a new battle, so each hook sees the game's reset value of
                // 100.
                Assert.Contains($"game: {how} f1_unit_trooper_squad has _maxHealth 150,", Play.Run("battle", "spawn " + how + " " + Trooper));
                Assert.Contains($"spawn hook {tag} f1_unit_trooper_squad _maxHealth: 100 -> 150 (match copy differed)", Play.Output);
            }
        }

        [Fact]
        public void ProductionHooks_RewriteMatchingCostLines_AndListEachIdOnce()
        {
            Play.Start("Unit f1_unit_trooper_squad cost.req = 120\n", "wait 3");
            // The hook rewrites only the Requisition line of the trooper's costs and keeps
            // Population 2. The tank's costs come through unchanged.
            Assert.Contains("costs Requisition 120, Population 2", Play.Run("produce setup " + Trooper));
            Assert.Contains("costs Requisition 250, Power 80, Population 4", Play.Run("produce setup " + Tank, "produce setup " + Trooper));
            // The trooper is set up twice, yet production_ids.txt lists it once, and in the order
            // first seen.
            Assert.Equal(new[] { Trooper, Tank }, File.ReadAllLines(Path.Combine(Play.Dir, "production_ids.txt")));

            // Calling the model directly: after the caller resets the cost list's first entry to
            // 100, Reinitialize brings the edited 120 back.
            var model = new ProductionOptionModel();
            var costs = new Il2CppSystem.Collections.Generic.List<ResourceCost>();
            foreach (var c in Content.CostOf(Trooper)) costs.Add(c);
            model.Setup(Trooper, costs);
            costs[0] = new ResourceCost { TypeOfResource = ResourceType.Requisition, Amount = 100 };
            model.Reinitialize();
            Assert.Equal(120f, model.BuildCosts[0].Amount);
        }

        [Fact]
        public void ConstructionHook_SetsAllThreeCopies()
        {
            Play.Start("Construction f1_con_barracks cost.power = 75\n", "wait 3", "battle", "wait 1");
            ConstructionOptionSimulationData.TryGetEntry("f1_con_barracks", out var data);
            // Putting back the content's original costs (Requisition 200 only) after the edit was
            // applied means that only the construct hook can produce the 75 in all three copies
            // printed below.
            data._buildCost = Content.Struct(Content.CostOf("f1_con_barracks"));
            data._cachedCombinedBuildCost = Content.Struct(Content.CostOf("f1_con_barracks"));
            Assert.Contains("costs Requisition 200, Power 75; its data Requisition 200, Power 75, cached Requisition 200, Power 75",
                Play.Run("construct f1_con_barracks"));
        }

        [Fact]
        public void Notes_ReachTheFileLogAndTheLoadersLog()
        {
            // A name line alone produces a note, which is written to log.txt and also to the
            // loader's console log under the plug-in's source name.
            Play.Start("name Logged\n", "wait 3");
            Assert.Contains("balance 'Logged'", Play.Read("log.txt"));
            Assert.Contains("[Info   :Dow4Balance] balance 'Logged'", Play.Output);
        }

        [Fact]
        public void BadLines_FailAlone_AndValuesParseAsTheCodeSays()
        {
            Play.Start("rule build-cooldown f1_con_barracks\nrule block-auto-upgrade\nrule block-convert a b\nrule near-structure Ability x 30\nrule speed-limit x\n"
                + "Unit f1_unit_trooper_squad _maxHealth = 120%\nUnit f1_unit_trooper_squad _modifiers[Shield].Value = 1\n"
                + "Gadget f1_gadget_x _size = 1\nUnit f1_unit_trooper_squad cost.gold = 5\n"
                + "Unit f1_unit_trooper_squad _squadSize = 7\nUnit f1_unit_trooper_squad _armorType = vehicle\nUnit f1_unit_battle_tank _armorType = 2\n"
                + "Ability f1_abl_smoke_barrage ExecutionConditions[0].PlayerOwned = yes\nAbility f1_abl_smoke_barrage ExecutionConditions[0].ConstructionSitesAreConsidered = TRUE\n"
                + "Ability f1_abl_smoke_barrage ExecutionConditions[0].CompareType = greater\n",
                "wait 3", "battle", "wait 1");
            var log = Play.Output;
            Assert.Contains("line 1: expected: rule build-cooldown <construction id> <seconds>", log);
            Assert.Contains("line 2: expected: rule block-auto-upgrade <upgrade id>", log);
            Assert.Contains("line 3: expected: rule block-convert <structure id>", log);
            Assert.Contains("line 4: expected: rule near-structure", log);
            Assert.Contains("line 5: unknown rule speed-limit", log);
            Assert.Contains("line 6 failed: Unit f1_unit_trooper_squad _maxHealth = 120%  (percent values are not supported", log);
            Assert.Contains("line 7 failed: Unit f1_unit_trooper_squad _modifiers[Shield].Value = 1  (no item matching 'Shield' (items: ArmorModifierSimulationData, SpeedModifierSimulationData))", log);
            Assert.Contains("line 8 failed: Gadget f1_gadget_x _size = 1  (unknown kind Gadget)", log);
            Assert.Contains("line 9 failed: Unit f1_unit_trooper_squad cost.gold = 5  (unknown resource gold", log);
            // Exactly nine errors means none of the later value lines is counted as an error.
            Assert.Equal(9, Balance.Errors);

            Assert.Equal(7, Unit(Trooper)._squadSize);
            // Enum values parse from a name in any case ("vehicle") or from a number: 2 is the
            // third ArmorType, Building.
            Assert.Equal(ArmorType.Vehicle, Unit(Trooper)._armorType);
            Assert.Equal(ArmorType.Building, Unit(Tank)._armorType);
            AbstractAbilitySimulationData.TryGetEntry("f1_abl_smoke_barrage", out var ability);
            var condition = (HasDistanceToStructureConditionSimulationData)ability.ExecutionConditions[0];
            // The test expects "yes" to leave PlayerOwned false without a tenth error, while
            // "TRUE" in capitals sets ConstructionSitesAreConsidered, and "greater" parses to
            // CompareType.Greater.
            Assert.False(condition.PlayerOwned);
            Assert.True(condition.ConstructionSitesAreConsidered);
            Assert.Equal(CompareType.Greater, condition.CompareType);
        }
    }
}
