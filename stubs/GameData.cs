// Stand-in for the game's data classes, as the interop layer exposes them: every data member is a
// property. Each kind of entry has a registry that the game fills when it loads its data.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using KingArt.BattleLib.Data.Conditions;
using KingArt.BattleLib.Resources;

namespace KingArt.BattleLib.Resources
{
    public enum ResourceType { Requisition, Power, Population, Fury, Research, Dominion, CommandPoints }

    public struct ResourceCost
    {
        public ResourceType TypeOfResource { get; set; }
        public float Amount { get; set; }
        public override string ToString() { return TypeOfResource + " " + Amount; }
    }
}

namespace KingArt.BattleLib.Data
{
    /// <summary>The registry of one kind of entry, keyed by Identifier.</summary>
    public abstract class DataArchive<T> : Il2CppSystem.Object where T : DataArchive<T>
    {
        static Il2CppSystem.Collections.Generic.List<T> all = new Il2CppSystem.Collections.Generic.List<T>();
        static readonly Dictionary<string, T> byId = new Dictionary<string, T>();

        public string Identifier { get; set; }

        public static Il2CppSystem.Collections.Generic.List<T> AllEntries() { return all; }

        public static bool TryGetEntry(string identifier, out T entry) { return byId.TryGetValue(identifier, out entry); }

        public static void Register(T entry) { all.Add(entry); byId[entry.Identifier] = entry; }

        public static void Clear() { all = new Il2CppSystem.Collections.Generic.List<T>(); byId.Clear(); }
    }

    /// <summary>Values that a skirmish match uses instead of the entry's own, kept by key.</summary>
    public class SkirmishOverrides : Il2CppSystem.Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public bool TryGetFloatOverride(string key, out float value) { return TryGet(key, out value); }
        public void SetFloatOverride(string key, float value) { values[key] = value; }
        public bool TryGetIntOverride(string key, out int value) { return TryGet(key, out value); }
        public void SetIntOverride(string key, int value) { values[key] = value; }
        public bool TryGetResourceCostsOverride(string key, out Il2CppStructArray<ResourceCost> value) { return TryGet(key, out value); }
        public void SetResourceCostsOverride(string key, Il2CppStructArray<ResourceCost> value) { values[key] = value; }

        bool TryGet<T>(string key, out T value)
        {
            bool found = values.TryGetValue(key, out var v) && v is T;
            value = found ? (T)v : default;
            return found;
        }
    }

    public enum ArmorType { Infantry, Vehicle, Building }

    public struct VisionData
    {
        public float Range { get; set; }
        public float Angle { get; set; }
    }

    public abstract class AbstractModifierSimulationData : Il2CppSystem.Object
    {
        public string UniqueId { get; set; }
    }

    public class ArmorModifierSimulationData : AbstractModifierSimulationData
    {
        public float Value { get; set; }
    }

    public class SpeedModifierSimulationData : AbstractModifierSimulationData
    {
        public float Factor { get; set; }
    }

    public class UnitSimulationData : DataArchive<UnitSimulationData>
    {
        public float _maxHealth { get; set; }
        public int _squadSize { get; set; }
        public ArmorType _armorType { get; set; }
        public VisionData _vision { get; set; }
        public Il2CppReferenceArray<AbstractModifierSimulationData> _modifiers { get; set; }
        public SkirmishOverrides _skirmishOverrides { get; set; }
    }

    /// <summary>One of the systems a structure carries.</summary>
    public abstract class AbstractSystemSimulationData : Il2CppSystem.Object
    {
        public string UniqueId { get; set; }
    }

    public class RepairSystemSimulationData : AbstractSystemSimulationData
    {
        public float _rate { get; set; }
    }

    public class UnitBuildOptionSimulationData : AbstractSystemSimulationData
    {
        public string UnitIdentifier { get; set; }
        public Il2CppStructArray<ResourceCost> _buildCost { get; set; }
        public Il2CppStructArray<ResourceCost> _cachedCombinedBuildCost { get; set; }
        public SkirmishOverrides _skirmishOverrides { get; set; }
    }

    public class ReserveBuildOptionSimulationData : UnitBuildOptionSimulationData { }

    public class StructureSimulationData : DataArchive<StructureSimulationData>
    {
        public float _maxHealth { get; set; }
        public Il2CppSystem.Collections.Generic.List<AbstractSystemSimulationData> SystemData { get; set; }
    }

    public class WeaponSharedSimulationData : DataArchive<WeaponSharedSimulationData>
    {
        public string ProjectileIdentifier { get; set; }
        public float _damage { get; set; }
        public float _range { get; set; }
    }

    public class ProjectileSimulationData : DataArchive<ProjectileSimulationData>
    {
        public float _speed { get; set; }
        public float _damage { get; set; }
    }

    public class ConstructionOptionSimulationData : DataArchive<ConstructionOptionSimulationData>
    {
        public float _buildTime { get; set; }
        public Il2CppStructArray<ResourceCost> _buildCost { get; set; }
        public Il2CppStructArray<ResourceCost> _cachedCombinedBuildCost { get; set; }
        public SkirmishOverrides _skirmishOverrides { get; set; }
    }

    public class AbstractAbilitySimulationData : DataArchive<AbstractAbilitySimulationData>
    {
        public float _cooldown { get; set; }
        public Il2CppReferenceArray<AbstractConditionData> ExecutionConditions { get; set; }
    }

    public class StratagemSimulationData : DataArchive<StratagemSimulationData>
    {
        public float _cooldown { get; set; }
        public Il2CppReferenceArray<AbstractConditionData> Conditions { get; set; }
    }
}

namespace KingArt.BattleLib.Data.Conditions
{
    public abstract class AbstractConditionData : Il2CppSystem.Object
    {
        public string UniqueId { get; set; }
    }

    public enum CompareType { Less, LessOrEqual, Equal, GreaterOrEqual, Greater }

    public class HasDistanceToStructureConditionSimulationData : AbstractConditionData
    {
        public string StructureIdentifier { get; set; }
        public float Distance { get; set; }
        public CompareType CompareType { get; set; }
        public bool PlayerOwned { get; set; }
        public bool ConstructionSitesAreConsidered { get; set; }
    }

    /// <summary>Holds when any one of its conditions holds.</summary>
    public class OrConditionSimulationData : AbstractConditionData
    {
        public Il2CppReferenceArray<AbstractConditionData> Conditions { get; set; }
    }
}
