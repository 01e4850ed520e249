// Stand-in for the game's battle code: the battle and its systems, and the methods the plug-in
// hooks. Each hooked method is kept from inlining so that Harmony can patch it, and each one that a
// rule can refuse prints a "game: ..." line when it runs, so a run shows what got through.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using KingArt.BattleLib.Construction;
using KingArt.BattleLib.Data;
using KingArt.BattleLib.Factions;
using KingArt.BattleLib.Production;
using KingArt.BattleLib.Resources;
using KingArt.BattleLib.Stratagem;
using KingArt.BattleLib.Systems;
using KingArt.BattleLib.Upgrades;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Vectrics;

namespace Vectrics
{
    /// <summary>
    /// Battle.Instance holds the systems that Host builds, and the executors read it for the
    /// current tick and the options they name. StructureSystem sets a StructureId to the
    /// structure's list index only when IsStructure finds the entity, and its getters index that
    /// list directly. Construction and upgrade options are looked up by index, giving null when the
    /// index is out of range, and the slot argument is not used. Vector2D.Void has NaN coordinates,
    /// and IsVoid is true if either coordinate is NaN. Distance is Euclidean, so (0, 0) to (0, 60)
    /// gives 60. BattleSlotId names only None, so other slots are ints cast to it, and the local
    /// slot is always 1. The unit methods SetUnitStats, CreateStats and SpawnVehicle have empty
    /// bodies, so any change a caller sees in their data comes from elsewhere.
    /// </summary>
    public struct Vector2D
    {
        public Vector2D(float x, float y) { X = x; Y = y; }
        public float X { get; }
        public float Y { get; }

        /// <summary>No position at all, as when an order names an entity instead.</summary>
        public static Vector2D Void { get { return new Vector2D(float.NaN, float.NaN); } }
        public bool IsVoid { get { return float.IsNaN(X) || float.IsNaN(Y); } }

        public static float Distance(Vector2D a, Vector2D b) { return MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)); }

        public override string ToString() { return IsVoid ? "void" : "(" + X + ", " + Y + ")"; }
    }
}

namespace KingArt.BattleLib.Factions
{
    public enum BattleSlotId { None }
}

namespace KingArt.BattleLib
{
    public class Battle
    {
        public static Battle Instance { get; set; }
        public int CurrentTick { get; set; }
        public IStructureSystem _structureSystem { get; set; }
        public ConstructionSystem _constructionSystem { get; set; }
        public UpgradeSystem _upgradeSystem { get; set; }
    }

    public static class BattleView
    {
        /// <summary>Slot 1 is the player at this machine.</summary>
        public static BattleSlotId LocalPlayerBattleSlotId { [MethodImpl(MethodImplOptions.NoInlining)] get { return (BattleSlotId)1; } }
    }
}

namespace KingArt.BattleLib.Systems
{
    public struct StructureId
    {
        public int Index;
    }

    public interface IStructureSystem
    {
        bool IsStructure(int entityId, ref StructureId structureId);
        BattleSlotId GetBattleSlotId(StructureId structureId);
        Vector2D GetStructurePosition(StructureId structureId);
        void GetBattleSlotStructuresEntityIds(BattleSlotId battleSlotId, Il2CppSystem.Collections.Generic.List<int> entityIds);
        string GetIdentifier(StructureId structureId);
        bool IsConstructionFinished(StructureId structureId);
    }

    public record PlacedStructure(int EntityId, BattleSlotId Slot, string Identifier, Vector2D Position, bool Finished);

    /// <summary>The structures standing on the map.</summary>
    public class StructureSystem : IStructureSystem
    {
        readonly List<PlacedStructure> structures;
        public StructureSystem(List<PlacedStructure> structures) { this.structures = structures; }

        public bool IsStructure(int entityId, ref StructureId structureId)
        {
            int i = structures.FindIndex(s => s.EntityId == entityId);
            if (i >= 0) structureId.Index = i;
            return i >= 0;
        }

        public BattleSlotId GetBattleSlotId(StructureId structureId) { return structures[structureId.Index].Slot; }
        public Vector2D GetStructurePosition(StructureId structureId) { return structures[structureId.Index].Position; }
        public string GetIdentifier(StructureId structureId) { return structures[structureId.Index].Identifier; }
        public bool IsConstructionFinished(StructureId structureId) { return structures[structureId.Index].Finished; }

        public void GetBattleSlotStructuresEntityIds(BattleSlotId battleSlotId, Il2CppSystem.Collections.Generic.List<int> entityIds)
        {
            foreach (var s in structures) if (s.Slot == battleSlotId) entityIds.Add(s.EntityId);
        }
    }
}

namespace KingArt.BattleLib.Production
{
    public class ProductionOptionModel
    {
        public string Identifier { get; set; }
        public Il2CppSystem.Collections.Generic.List<ResourceCost> BuildCosts { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup(string identifier, Il2CppSystem.Collections.Generic.List<ResourceCost> buildCost)
        {
            Identifier = identifier;
            BuildCosts = buildCost;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reinitialize() { Console.WriteLine("game: production " + Identifier + " reinitialized"); }
    }

    public class ConstructionOptionModel
    {
        public string Identifier { get; set; }
        public ConstructionOptionSimulationData Data { get; set; }
        public Il2CppStructArray<ResourceCost> _buildCost { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeBuildCost() { Console.WriteLine("game: construction " + Identifier + " build cost initialized"); }
    }
}

namespace KingArt.BattleLib.Construction
{
    public struct ConstructionOptionId
    {
        public int Index;
    }

    public class ConstructionSystem
    {
        /// <summary>The options every slot may build, in the order of their ids.</summary>
        public List<ConstructionOptionModel> Options { get; } = new List<ConstructionOptionModel>();

        public ConstructionOptionModel GetConstructionOption(BattleSlotId battleSlotId, ConstructionOptionId constructionOptionId)
        {
            return constructionOptionId.Index >= 0 && constructionOptionId.Index < Options.Count ? Options[constructionOptionId.Index] : null;
        }
    }
}

namespace KingArt.BattleLib.Construction.Commands
{
    public class StartConstructionCommand
    {
        public BattleSlotId BattleSlotId { get; set; }
        public ConstructionOptionId ConstructionOptionId { get; set; }
    }
}

namespace KingArt.BattleLib.Construction.Executors
{
    public class StartConstructionCommandExecutor
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Execute(Commands.StartConstructionCommand command)
        {
            var option = Battle.Instance?._constructionSystem?.GetConstructionOption(command.BattleSlotId, command.ConstructionOptionId);
            Console.WriteLine("game: slot " + (int)command.BattleSlotId + " starts construction " + option?.Identifier
                + " at tick " + Battle.Instance?.CurrentTick);
        }
    }
}

namespace KingArt.BattleLib.Upgrades
{
    public struct UpgradeOptionId
    {
        public int Index;
    }

    public enum StartUpgradeType { Ordered }

    public class UpgradeOptionModel
    {
        public string Identifier { get; set; }
    }

    public class UpgradeSystem
    {
        public List<UpgradeOptionModel> Options { get; } = new List<UpgradeOptionModel>();

        public UpgradeOptionModel GetUpgradeOption(BattleSlotId battleSlotId, UpgradeOptionId upgradeOptionId)
        {
            return upgradeOptionId.Index >= 0 && upgradeOptionId.Index < Options.Count ? Options[upgradeOptionId.Index] : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartPreappliedUpgrade(int entityId, string upgradeIdentifier)
        {
            Console.WriteLine("game: preapplied upgrade " + upgradeIdentifier + " on entity " + entityId);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StartInstantUpgrade(int entityId, string upgradeIdentifier)
        {
            Console.WriteLine("game: instant upgrade " + upgradeIdentifier + " on entity " + entityId);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnqueueInstantUpgrade(int entityId, string upgradeIdentifier)
        {
            Console.WriteLine("game: enqueued upgrade " + upgradeIdentifier + " on entity " + entityId);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartUpgrade(BattleSlotId battleSlotId, int entityId, UpgradeOptionId upgradeOptionId, StartUpgradeType startUpgradeType)
        {
            Console.WriteLine("game: slot " + (int)battleSlotId + " starts upgrade " + GetUpgradeOption(battleSlotId, upgradeOptionId)?.Identifier
                + " on entity " + entityId + " (" + startUpgradeType + ")");
        }
    }
}

namespace KingArt.BattleLib.Abilities
{
    public class AbstractAbilityState
    {
        public string Identifier { get; set; }
        public int OwnerEntityId { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Pending(int targetEntityId, Vector2D targetPosition)
        {
            Console.WriteLine("game: ability " + Identifier + " from entity " + OwnerEntityId + " pending at " + targetPosition + " target " + targetEntityId);
        }
    }

    public class MultiStepAbilityState : AbstractAbilityState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Pending(int targetEntityId, Vector2D targetPosition)
        {
            Console.WriteLine("game: multi-step ability " + Identifier + " from entity " + OwnerEntityId + " pending at " + targetPosition + " target " + targetEntityId);
        }
    }
}

namespace KingArt.BattleLib.Stratagem
{
    public struct StratagemTargetInputInfo
    {
        public int TargetEntityId { get; set; }
        public Vector2D TargetPosition { get; set; }
    }
}

namespace KingArt.BattleLib.Control.Commands
{
    public class TriggerStratagemCommand
    {
        public string Identifier { get; set; }
        public BattleSlotId BattleSlotId { get; set; }
        public Il2CppSystem.Collections.Generic.List<StratagemTargetInputInfo> StratagemTargets { get; set; }
    }
}

namespace KingArt.BattleLib.Control
{
    public class TriggerStratagemCommandExecutor
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Execute(Commands.TriggerStratagemCommand command)
        {
            Console.WriteLine("game: slot " + (int)command.BattleSlotId + " triggers stratagem " + command.Identifier
                + " on " + command.StratagemTargets.Count + " targets");
        }
    }
}

namespace KingArt.BattleLib.Data.Actions
{
    public class ConvertStructureActionConfigSimulationData
    {
        public string StructureIdentifier { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Execute(int entityId) { Console.WriteLine("game: entity " + entityId + " converts to " + StructureIdentifier + " (action data)"); }
    }
}

namespace KingArt.BattleLib.Control.Actions
{
    public class ConvertStructureAction
    {
        public string Identifier { get; set; }
        public int EntityId { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Execute() { Console.WriteLine("game: entity " + EntityId + " converts to " + Identifier + " (action)"); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetUnitStats(UnitSimulationData unitSimulationData) { }
    }

    public class SpawnUnitAction
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateStats(UnitSimulationData unitSimulationData) { }
    }

    public class ConvertUnitAction
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetUnitStats(UnitSimulationData unitSimulationData) { }
    }
}

namespace KingArt.BattleLib.Util
{
    public static class SpawnUtil
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnVehicle(UnitSimulationData unitSimulationData) { }
    }
}
