// Stand-in for the game's content: a small fixed set of entries of every kind that balance.txt can
// edit, and the map of a battle. Every call builds fresh objects with the content's own values.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using KingArt.BattleLib.Data;
using KingArt.BattleLib.Data.Conditions;
using KingArt.BattleLib.Factions;
using KingArt.BattleLib.Resources;
using KingArt.BattleLib.Systems;
using Vectrics;

namespace Game
{
    /// <summary>
    /// Load empties every registry, then registers the units, four structures with their build
    /// options and repair systems, a weapon and its projectile, two constructions, two abilities
    /// and a stratagem, linked only by shared identifiers such as the unit and headquarters ids.
    /// Build options and constructions take their cost from CostOf twice, so _buildCost and
    /// _cachedCombinedBuildCost start out equal, while the barracks option also carries a skirmish
    /// cost override of 90 and 2. The trooper's skirmish overrides (110 health, squad of 6) sit
    /// beside its own 100 and 5. Units builds new objects on each call, so its result is separate
    /// from what Load registers.
    /// </summary>
    public static class Content
    {
        public const string Trooper = "f1_unit_trooper_squad", Tank = "f1_unit_battle_tank";
        public static readonly string[] Upgrades = { "f1_upg_armor_plating", "f1_upg_power_grid" };

        /// <summary>The cost of a unit, as its build options and its production carry it, or of a construction.</summary>
        public static ResourceCost[] CostOf(string id)
        {
            switch (id)
            {
                case Trooper: return Cost((0, 100), (2, 2));
                case Tank: return Cost((0, 250), (1, 80), (2, 4));
                case "f1_con_barracks": return Cost((0, 200), (1, 50));
                case "f1_con_power_relay": return Cost((0, 150));
                default: return null;
            }
        }

        public static List<UnitSimulationData> Units()
        {
            var overrides = new SkirmishOverrides();
            overrides.SetFloatOverride("MaxHealth", 110);
            overrides.SetIntOverride("SquadSize", 6);
            return new List<UnitSimulationData>
            {
                new UnitSimulationData
                {
                    Identifier = Trooper, _maxHealth = 100, _squadSize = 5, _armorType = ArmorType.Infantry,
                    _vision = new VisionData { Range = 30, Angle = 120 }, _skirmishOverrides = overrides,
                    _modifiers = Array<AbstractModifierSimulationData>(
                        new ArmorModifierSimulationData { UniqueId = "f1_mod_trooper_armor", Value = 2 },
                        new SpeedModifierSimulationData { UniqueId = "f1_mod_trooper_speed", Factor = 1 }),
                },
                new UnitSimulationData
                {
                    Identifier = Tank, _maxHealth = 800, _squadSize = 1, _armorType = ArmorType.Vehicle,
                    _vision = new VisionData { Range = 45, Angle = 90 },
                    _modifiers = Array<AbstractModifierSimulationData>(new ArmorModifierSimulationData { UniqueId = "f1_mod_tank_armor", Value = 8 }),
                },
            };
        }

        /// <summary>Empties every registry, as in the game's menu.</summary>
        public static void Clear()
        {
            UnitSimulationData.Clear(); StructureSimulationData.Clear(); WeaponSharedSimulationData.Clear(); ProjectileSimulationData.Clear();
            ConstructionOptionSimulationData.Clear(); AbstractAbilitySimulationData.Clear(); StratagemSimulationData.Clear();
        }

        /// <summary>Registers fresh entries of every kind, replacing what was registered before.</summary>
        public static void Load()
        {
            Clear();
            foreach (var u in Units()) UnitSimulationData.Register(u);

            var skirmishCost = new SkirmishOverrides();
            skirmishCost.SetResourceCostsOverride("ResourceCost", Struct(Cost((0, 90), (2, 2))));
            Structure("f1_bld_headquarters", 3000, Option(new UnitBuildOptionSimulationData(), "f1_opt_hq_trooper", Trooper), Repair("f1_sys_hq_repair", 5));
            Structure("f1_bld_barracks", 1200, Option(new UnitBuildOptionSimulationData { _skirmishOverrides = skirmishCost }, "f1_opt_barracks_trooper", Trooper),
                Option(new ReserveBuildOptionSimulationData(), "f1_opt_barracks_trooper_reserve", Trooper));
            Structure("f1_bld_vehicle_bay", 1500, Repair("f1_sys_bay_repair", 8), Option(new UnitBuildOptionSimulationData(), "f1_opt_bay_tank", Tank));
            Structure("f1_bld_power_relay", 600);

            WeaponSharedSimulationData.Register(new WeaponSharedSimulationData { Identifier = "f1_wpn_battle_cannon", ProjectileIdentifier = "f1_prj_cannon_shell", _damage = 60, _range = 40 });
            ProjectileSimulationData.Register(new ProjectileSimulationData { Identifier = "f1_prj_cannon_shell", _speed = 30, _damage = 60 });

            Construction("f1_con_barracks", 30);
            Construction("f1_con_power_relay", 20);

            AbstractAbilitySimulationData.Register(new AbstractAbilitySimulationData
            { Identifier = "f1_abl_smoke_barrage", _cooldown = 30, ExecutionConditions = Array<AbstractConditionData>(Near("f1_cnd_smoke_range", "f1_bld_headquarters", 200)) });
            AbstractAbilitySimulationData.Register(new AbstractAbilitySimulationData
            { Identifier = "f1_abl_deep_strike", _cooldown = 60, ExecutionConditions = Array<AbstractConditionData>(Near("f1_cnd_strike_range", "f1_bld_headquarters", 300), Near("f1_cnd_strike_relay", "f1_bld_power_relay", 300)) });
            StratagemSimulationData.Register(new StratagemSimulationData
            { Identifier = "f1_str_supply_drop", _cooldown = 90, Conditions = Array<AbstractConditionData>(Near("f1_cnd_drop_range", "f1_bld_headquarters", 500)) });
        }

        /// <summary>Both slots' structures; slot 1's power relay is still being built.</summary>
        public static List<PlacedStructure> Map()
        {
            return new List<PlacedStructure>
            {
                new PlacedStructure(101, (BattleSlotId)1, "f1_bld_headquarters", new Vector2D(0, 0), true),
                new PlacedStructure(102, (BattleSlotId)1, "f1_bld_barracks", new Vector2D(40, 0), true),
                new PlacedStructure(103, (BattleSlotId)1, "f1_bld_power_relay", new Vector2D(0, 60), false),
                new PlacedStructure(201, (BattleSlotId)2, "f1_bld_headquarters", new Vector2D(300, 0), true),
                new PlacedStructure(202, (BattleSlotId)2, "f1_bld_barracks", new Vector2D(260, 0), true),
            };
        }

        static void Structure(string id, float health, params AbstractSystemSimulationData[] systems)
        {
            var list = new Il2CppSystem.Collections.Generic.List<AbstractSystemSimulationData>();
            foreach (var s in systems) list.Add(s);
            StructureSimulationData.Register(new StructureSimulationData { Identifier = id, _maxHealth = health, SystemData = list });
        }

        static UnitBuildOptionSimulationData Option(UnitBuildOptionSimulationData option, string uniqueId, string unit)
        {
            option.UniqueId = uniqueId;
            option.UnitIdentifier = unit;
            option._buildCost = Struct(CostOf(unit));
            option._cachedCombinedBuildCost = Struct(CostOf(unit));
            return option;
        }

        static RepairSystemSimulationData Repair(string uniqueId, float rate) { return new RepairSystemSimulationData { UniqueId = uniqueId, _rate = rate }; }

        static void Construction(string id, float time)
        {
            ConstructionOptionSimulationData.Register(new ConstructionOptionSimulationData
            { Identifier = id, _buildTime = time, _buildCost = Struct(CostOf(id)), _cachedCombinedBuildCost = Struct(CostOf(id)) });
        }

        static HasDistanceToStructureConditionSimulationData Near(string uniqueId, string structure, float distance)
        {
            return new HasDistanceToStructureConditionSimulationData
            { UniqueId = uniqueId, StructureIdentifier = structure, Distance = distance, CompareType = CompareType.LessOrEqual, PlayerOwned = true };
        }

        public static ResourceCost[] Cost(params (int res, float amount)[] lines)
        {
            return lines.Select(l => new ResourceCost { TypeOfResource = (ResourceType)l.res, Amount = l.amount }).ToArray();
        }

        public static Il2CppStructArray<ResourceCost> Struct(ResourceCost[] items)
        {
            var array = new Il2CppStructArray<ResourceCost>(items.Length);
            for (int i = 0; i < items.Length; i++) array[i] = items[i];
            return array;
        }

        static Il2CppReferenceArray<T> Array<T>(params T[] items) where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
        {
            var array = new Il2CppReferenceArray<T>(items.Length);
            for (int i = 0; i < items.Length; i++) array[i] = items[i];
            return array;
        }
    }
}
