// Stand-in for the game with its mod loader. The loader's part creates the [BepInPlugin] classes of
// the Dow4Balance assembly and calls Load; the engine's part runs the frame loop, 16 frames a second,
// and prints what GUI.Label draws; the game's part reads typed commands, one a line, and calls the
// game methods that the plug-in hooks. The game folder is the current directory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using KingArt.BattleLib;
using KingArt.BattleLib.Abilities;
using KingArt.BattleLib.Construction;
using KingArt.BattleLib.Construction.Commands;
using KingArt.BattleLib.Construction.Executors;
using KingArt.BattleLib.Control;
using KingArt.BattleLib.Control.Actions;
using KingArt.BattleLib.Control.Commands;
using KingArt.BattleLib.Data;
using KingArt.BattleLib.Data.Actions;
using KingArt.BattleLib.Factions;
using KingArt.BattleLib.Production;
using KingArt.BattleLib.Resources;
using KingArt.BattleLib.Stratagem;
using KingArt.BattleLib.Systems;
using KingArt.BattleLib.Upgrades;
using KingArt.BattleLib.Util;
using UnityEngine;
using Vectrics;

namespace Game
{
    /// <summary>
    /// Main loads the plug-ins, then passes each console line to Command until input ends. Blank
    /// lines and lines starting with '#' are skipped. "wait s" runs round(s /
    /// EngineLoop.FrameSeconds) frames: at a sixteenth of a second a frame, "wait 0.5" runs 8.
    /// Every other line goes to Play and is followed by exactly one Frame, and a parse error or
    /// missing key prints the usage instead of ending the run. Commands that read Battle.Instance
    /// or matchUnits need "battle" first, and "produce reinit" needs an earlier "produce setup" for
    /// the same unit. Frame prints screen text only when the distinct texts differ from the last
    /// frame's.
    /// </summary>
    public static class Host
    {
        const string Usage = "commands: wait <seconds> | battle | build <slot> <construction> | ability <single|multi> <ability> <owner entity> <x> <y> [target entity]"
            + " | stratagem <slot> <stratagem> <x> <y> [target entity] | upgrade <preapplied|instant|enqueue|order> <slot> <entity> <upgrade>"
            + " | convert <action|data> <entity> <structure> | spawn <unit|convert-unit|convert-structure|vehicle> <unit> | produce <setup|reinit> <unit> | construct <construction>";

        static Dictionary<string, UnitSimulationData> matchUnits = new Dictionary<string, UnitSimulationData>();
        static readonly Dictionary<string, ProductionOptionModel> productions = new Dictionary<string, ProductionOptionModel>();
        static string[] shown = new string[0];

        public static void Main()
        {
            LoadPlugins();
            string line;
            while ((line = Console.ReadLine()) != null) Command(line);
        }

        /// <summary>The mod loader's part: create each [BepInPlugin] class and call its Load.</summary>
        public static void LoadPlugins()
        {
            var log = new ManualLogSource("BepInEx");
            foreach (var type in Assembly.Load("Dow4Balance").GetTypes())
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                ((BasePlugin)Activator.CreateInstance(type)).Load();
            }
        }

        /// <summary>One frame: the battle advances a tick, the UI reads the local slot, the engine runs its components.</summary>
        public static void Frame()
        {
            var battle = Battle.Instance;
            if (battle != null) { battle.CurrentTick++; _ = BattleView.LocalPlayerBattleSlotId; }
            EngineLoop.Frame();
            var texts = EngineLoop.Drawn.Distinct().ToArray();
            if (!texts.SequenceEqual(shown)) foreach (var t in texts) Console.WriteLine("screen: " + t);
            shown = texts;
        }

        public static void Command(string line)
        {
            var a = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#")) return;
            try
            {
                if (a[0] == "wait")
                {
                    for (int i = (int)Math.Round(float.Parse(a[1], CultureInfo.InvariantCulture) / EngineLoop.FrameSeconds); i > 0; i--) Frame();
                    return;
                }
                if (!Play(a)) Console.WriteLine("unknown command '" + line.Trim() + "'; " + Usage);
            }
            catch (Exception e)
            {
                Console.WriteLine("cannot read '" + line.Trim() + "' (" + e.Message + "); " + Usage);
            }
            Frame();
        }

        static bool Play(string[] a)
        {
            var battle = Battle.Instance;
            // These commands name a kind of their own after the verb.
            bool kind = a.Length > 1 && new[] { "ability", "upgrade", "convert", "spawn", "produce" }.Contains(a[0]);
            switch (kind ? a[0] + " " + a[1] : a[0])
            {
                case "battle":
                    Content.Load();
                    battle = Battle.Instance = new Battle { _structureSystem = new StructureSystem(Content.Map()), _constructionSystem = new ConstructionSystem(), _upgradeSystem = new UpgradeSystem() };
                    var constructions = ConstructionOptionSimulationData.AllEntries();
                    for (int i = 0; i < constructions.Count; i++)
                        battle._constructionSystem.Options.Add(new ConstructionOptionModel { Identifier = constructions[i].Identifier, Data = constructions[i] });
                    foreach (var u in Content.Upgrades) battle._upgradeSystem.Options.Add(new UpgradeOptionModel { Identifier = u });
                    matchUnits = Content.Units().ToDictionary(u => u.Identifier);
                    Console.WriteLine("game: battle started, " + UnitSimulationData.AllEntries().Count + " units registered");
                    return true;
                case "build":
                    new StartConstructionCommandExecutor().Execute(new StartConstructionCommand
                    { BattleSlotId = Slot(a[1]), ConstructionOptionId = new ConstructionOptionId { Index = battle?._constructionSystem.Options.FindIndex(o => o.Identifier == a[2]) ?? -1 } });
                    return true;
                case "ability single":
                case "ability multi":
                    var state = a[1] == "multi" ? new MultiStepAbilityState() : new AbstractAbilityState();
                    state.Identifier = a[2];
                    state.OwnerEntityId = int.Parse(a[3]);
                    state.Pending(a.Length > 6 ? int.Parse(a[6]) : 0, Position(a[4], a[5]));
                    return true;
                case "stratagem":
                    var targets = new Il2CppSystem.Collections.Generic.List<StratagemTargetInputInfo>();
                    targets.Add(new StratagemTargetInputInfo { TargetPosition = Position(a[3], a[4]), TargetEntityId = a.Length > 5 ? int.Parse(a[5]) : 0 });
                    new TriggerStratagemCommandExecutor().Execute(new TriggerStratagemCommand { Identifier = a[2], BattleSlotId = Slot(a[1]), StratagemTargets = targets });
                    return true;
                case "upgrade preapplied": battle._upgradeSystem.StartPreappliedUpgrade(int.Parse(a[3]), a[4]); return true;
                case "upgrade instant": Console.WriteLine("game: instant upgrade started: " + battle._upgradeSystem.StartInstantUpgrade(int.Parse(a[3]), a[4])); return true;
                case "upgrade enqueue": battle._upgradeSystem.EnqueueInstantUpgrade(int.Parse(a[3]), a[4]); return true;
                case "upgrade order":
                    battle._upgradeSystem.StartUpgrade(Slot(a[2]), int.Parse(a[3]), new UpgradeOptionId { Index = battle._upgradeSystem.Options.FindIndex(o => o.Identifier == a[4]) }, StartUpgradeType.Ordered);
                    return true;
                case "convert action": new ConvertStructureAction { EntityId = int.Parse(a[2]), Identifier = a[3] }.Execute(); return true;
                case "convert data": new ConvertStructureActionConfigSimulationData { StructureIdentifier = a[3] }.Execute(int.Parse(a[2])); return true;
                case "spawn unit": new SpawnUnitAction().CreateStats(matchUnits[a[2]]); Describe(a[1], matchUnits[a[2]]); return true;
                case "spawn convert-unit": new ConvertUnitAction().SetUnitStats(matchUnits[a[2]]); Describe(a[1], matchUnits[a[2]]); return true;
                case "spawn convert-structure": new ConvertStructureAction().SetUnitStats(matchUnits[a[2]]); Describe(a[1], matchUnits[a[2]]); return true;
                case "spawn vehicle": SpawnUtil.SpawnVehicle(matchUnits[a[2]]); Describe(a[1], matchUnits[a[2]]); return true;
                case "produce setup":
                    var buildCost = new Il2CppSystem.Collections.Generic.List<ResourceCost>();
                    foreach (var c in Content.CostOf(a[2]) ?? throw new KeyNotFoundException("no unit " + a[2])) buildCost.Add(c);
                    var model = productions[a[2]] = new ProductionOptionModel();
                    model.Setup(a[2], buildCost);
                    Console.WriteLine("game: production " + a[2] + " costs " + Costs(model.BuildCosts.Count, i => model.BuildCosts[i]));
                    return true;
                case "produce reinit":
                    var again = productions[a[2]];
                    again.Reinitialize();
                    Console.WriteLine("game: production " + a[2] + " costs " + Costs(again.BuildCosts.Count, i => again.BuildCosts[i]));
                    return true;
                case "construct":
                    ConstructionOptionSimulationData.TryGetEntry(a[1], out var data);
                    var option = new ConstructionOptionModel { Identifier = a[1], Data = data ?? throw new KeyNotFoundException("no construction " + a[1]), _buildCost = Content.Struct(Content.CostOf(a[1])) };
                    option.InitializeBuildCost();
                    Console.WriteLine("game: construction " + a[1] + " costs " + Costs(option._buildCost.Length, i => option._buildCost[i])
                        + "; its data " + Costs(data._buildCost.Length, i => data._buildCost[i]) + ", cached " + Costs(data._cachedCombinedBuildCost.Length, i => data._cachedCombinedBuildCost[i]));
                    return true;
            }
            return false;
        }

        static BattleSlotId Slot(string text) { return (BattleSlotId)int.Parse(text); }

        static Vector2D Position(string x, string y) { return x == "-" && y == "-" ? Vector2D.Void : new Vector2D(float.Parse(x, CultureInfo.InvariantCulture), float.Parse(y, CultureInfo.InvariantCulture)); }

        static string Costs(int count, Func<int, ResourceCost> item) { return string.Join(", ", Enumerable.Range(0, count).Select(i => item(i).ToString())); }

        static void Describe(string how, UnitSimulationData u)
        {
            Console.WriteLine($"game: {how} {u.Identifier} has _maxHealth {u._maxHealth}, _squadSize {u._squadSize}, _armorType {u._armorType}, "
                + $"_vision {u._vision.Range}/{u._vision.Angle}, {u._modifiers.Length} modifiers");
        }
    }
}
