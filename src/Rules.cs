/*
 * Reads rule lines into lookup tables and enforces them through Harmony prefixes on the game's
 * battle code. Parse fills the cooldown, block and near-structure tables. Patch then installs
 * every patch class in the assembly once, and the prefixes at the bottom call the Allow and
 * Blocked checks, which decide whether the game's own method may run. Tick, Reset and Drifted
 * track each rule's Done and Failed state and, for rules that edit game data, re-add the condition
 * block when it goes missing. Clear empties every table but leaves installed hooks in place.
 * Refusals are written to the log and, where possible, shown to the refused slot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using KingArt.BattleLib;
using KingArt.BattleLib.Abilities;
using KingArt.BattleLib.Construction.Commands;
using KingArt.BattleLib.Control;
using KingArt.BattleLib.Control.Actions;
using KingArt.BattleLib.Control.Commands;
using KingArt.BattleLib.Data;
using KingArt.BattleLib.Data.Actions;
using KingArt.BattleLib.Data.Conditions;
using KingArt.BattleLib.Factions;
using KingArt.BattleLib.Stratagem;
using KingArt.BattleLib.Systems;
using KingArt.BattleLib.Upgrades;
using Vectrics;

namespace Dow4Balance;

// Rule lines:
//   rule build-cooldown <construction id> <seconds>
//   rule block-auto-upgrade <upgrade id>
//   rule block-convert <structure id>
//   rule near-structure <Ability|Stratagem> <id> <metres> <structure,structure,...>
// that last says the player may start the ability, or launch the stratagem, only with one of
// the listed structures finished within that distance.
internal static class Rules
{
    /// <summary>
    /// Null until Patch runs; Tick also reads it as the sign that the hooks are in place.
    /// </summary>
    static Harmony harmony;
    /// <summary>
    /// Game ticks per second, used to turn rule seconds into ticks and ticks back into the seconds
    /// shown in the cooldown message.
    /// </summary>
    const int TicksPerSecond = 16;

    /// <summary>
    /// Number of parsed rules marked Done, reported against Total.
    /// </summary>
    internal static int Done { get { return rules.Count(r => r.Done); } }
    internal static int Total { get { return rules.Count; } }

    /// <summary>
    /// Forgets every rule and table, including recorded build ticks; the Harmony hooks stay
    /// installed and simply find empty tables.
    /// </summary>
    internal static void Clear()
    {
        rules.Clear();
        cooldownTicks.Clear();
        blocked.Clear();
        lastBuild.Clear();
        blockedConvert.Clear();
        nearAbility.Clear();
        nearStratagem.Clear();
    }

    class Rule
    {
        /// <summary>
        /// Line number from the rule file; it names the rule in logs and forms its condition
        /// marker.
        /// </summary>
        public int Line;
        public string Type; // build-cooldown, block-auto-upgrade, block-convert, near-structure
        public string Text;
        public string[] Args;
        /// <summary>
        /// Done means enforced or applied, so Tick skips it; Failed means it threw once, and it is
        /// not retried.
        /// </summary>
        public bool Done;
        public bool Failed;
    }

    static readonly List<Rule> rules = new List<Rule>();
    static readonly Dictionary<string, int> cooldownTicks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tick of each slot's last accepted build, keyed "slot|construction id"; unlike the other
    /// tables, its keys compare case-sensitively.
    /// </summary>
    static readonly Dictionary<string, int> lastBuild = new Dictionary<string, int>();
    static readonly HashSet<string> blockedConvert = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // ability/special id, structure ids allowed, and the range in metres
    static readonly Dictionary<string, (float Range, HashSet<string> Structures)> nearAbility =
        new Dictionary<string, (float, HashSet<string>)>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Same shape as nearAbility, for lines whose kind is not Ability.
    /// </summary>
    static readonly Dictionary<string, (float Range, HashSet<string> Structures)> nearStratagem =
        new Dictionary<string, (float, HashSet<string>)>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Splits on spaces and tabs; the first word is skipped, the second is the rule type and the
    /// rest are its arguments. A wrong count or a bad number throws before the rule is recorded. A
    /// repeated id overwrites the earlier table entry, while both lines stay in the rule list.
    /// Example: "rule build-cooldown X 2.5" stores round(2.5 × 16) = 40 ticks under X. Returns a
    /// compact "rule|type|args" form of the line.
    /// </summary>
    internal static string Parse(int line, string text)
    {
        string[] parts = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        var r = new Rule { Line = line, Text = text, Type = parts.Length > 1 ? parts[1].ToLowerInvariant() : "" };
        r.Args = parts.Skip(2).ToArray();
        switch (r.Type)
        {
            case "build-cooldown":
                if (r.Args.Length != 2) throw new Exception("expected: rule build-cooldown <construction id> <seconds>");
                cooldownTicks[r.Args[0]] = (int)Math.Round(float.Parse(r.Args[1], CultureInfo.InvariantCulture) * TicksPerSecond);
                break;
            case "block-auto-upgrade":
                if (r.Args.Length != 1) throw new Exception("expected: rule block-auto-upgrade <upgrade id>");
                blocked.Add(r.Args[0]);
                break;
            case "block-convert":
                if (r.Args.Length != 1) throw new Exception("expected: rule block-convert <structure id>");
                blockedConvert.Add(r.Args[0]);
                break;
            case "near-structure":
                if (r.Args.Length != 4)
                    throw new Exception("expected: rule near-structure <Ability|Stratagem> <id> <metres> <structure,structure,...>");
                // The kind word picks the table: Ability, in any case, goes to nearAbility and
                // anything else to nearStratagem; the structure list splits on commas and drops
                // empty entries.
                float range = float.Parse(r.Args[2], CultureInfo.InvariantCulture);
                (IsAbility(r) ? nearAbility : nearStratagem)[r.Args[1]] =
                    (range, new HashSet<string>(r.Args[3].Split(',', StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase));
                break;
            default: throw new Exception("unknown rule " + r.Type);
        }
        rules.Add(r);
        return "rule|" + r.Type + "|" + string.Join(" ", r.Args);
    }

    internal static void Patch()
    {
        // Installs hooks once, and only if something needs them: rules, or unit or construction
        // costs or unit fields, which rely on the spawn patches at the end. Because && binds
        // tighter than ||, an existing harmony instance returns on its own.
        if (harmony != null || rules.Count == 0 && !Balance.HasCosts("Unit") && !Balance.HasCosts("Construction") && !Balance.HasUnitFields()) return;
        harmony = new Harmony("rendanor.dow4balance");
        // Applies every [HarmonyPatch] class in this assembly, the rule checks and the spawn stat
        // patches alike.
        harmony.PatchAll(typeof(Rules).Assembly);
        Plugin.Note("rule hooks installed");
        try
        {
            // Patched separately so that a missing getter only turns off on-screen refusal
            // messages, not the rules themselves.
            var getter = AccessTools.PropertyGetter(typeof(BattleView), "LocalPlayerBattleSlotId");
            harmony.Patch(getter, postfix: new HarmonyMethod(typeof(Notice), "SeenLocalSlot"));
        }
        catch (Exception e) { Plugin.Note("local slot hook unavailable, refusal messages off: " + e.Message); }
    }

    /// <summary>
    /// Reopens the data-editing rules so that Tick applies them again.
    /// </summary>
    internal static void Reset()
    {
        // Rules whose earlier attempt failed are not reopened, they would fail again on every mode.
        foreach (Rule r in rules) { if (!r.Failed && Data(r)) r.Done = false; }
    }

    /// <summary>
    /// Walks the open rules on each call. A rule that edits no data is Done once the hooks exist,
    /// since its prefixes enforce it. Otherwise NearStructure is tried, and a null result leaves
    /// the rule open for the next call. Any exception marks the rule Failed for good and counts an
    /// error.
    /// </summary>
    internal static void Tick()
    {
        foreach (Rule r in rules)
        {
            if (r.Done || r.Failed) continue;
            try
            {
                if (!Data(r)) { r.Done = harmony != null; if (r.Done) Plugin.Note($"line {r.Line} active: {r.Text}"); continue; }
                string note = NearStructure(r);
                if (note == null) continue;
                r.Done = true;
                Plugin.Note($"line {r.Line} applied: {note}");
            }
            catch (Exception e) { r.Failed = true; Balance.Errors++; Plugin.Note($"line {r.Line} failed: {e.Message}"); }
        }
    }

    /// <summary>
    /// Reopens any applied data rule whose marker block is no longer in its owner's condition
    /// array, so the next Tick re-adds it; returns whether any rule was reopened. Lookup errors are
    /// ignored and leave that rule as it was.
    /// </summary>
    internal static bool Drifted()
    {
        bool reopened = false;
        foreach (Rule r in rules.Where(r => r.Done && Data(r)))
        {
            try
            {
                if (Find(Owner(r), Field(r), Marker(r)) < 0) { r.Done = false; reopened = true; }
            }
            catch { }
        }
        return reopened;
    }

    /// <summary>
    /// The kind check ignores case; an empty argument list is not an ability.
    /// </summary>
    static bool IsAbility(Rule r) { return r.Args.Length > 0 && r.Args[0].Equals("Ability", StringComparison.OrdinalIgnoreCase); }
    static bool Data(Rule r) { return r.Type == "near-structure"; }
    /// <summary>
    /// Ability lines edit ExecutionConditions; every other kind edits Conditions.
    /// </summary>
    static string Field(Rule r) { return IsAbility(r) ? "ExecutionConditions" : "Conditions"; }
    /// <summary>
    /// Built from the line number, this tag on the added block lets Find spot it, so a line never
    /// appends its block twice.
    /// </summary>
    static string Marker(Rule r) { return "dow4balance:rule:" + r.Line; }

    // What the condition is added to, the ability, special or stratagem the line names.
    static object Owner(Rule r)
    {
        // Kind and id are passed as written; a null result makes NearStructure return null, which
        // leaves the rule open.
        return Balance.Entry(new Balance.Change { Kind = r.Args[0], Id = r.Args[1] });
    }

    /// <summary>
    /// Returns the index of the top-level condition whose UniqueId equals the marker, or -1 when
    /// the owner, the array or a match is missing. Only top-level entries are searched, so the
    /// block's children, tagged marker:i, do not match.
    /// </summary>
    static int Find(object owner, string field, string marker)
    {
        if (owner == null) return -1;
        Il2CppReferenceArray<AbstractConditionData> conditions = (Il2CppReferenceArray<AbstractConditionData>)Balance.Member(owner, field);
        if (conditions == null) return -1;
        for (int i = 0; i < conditions.Length; i++) if (conditions[i] != null && conditions[i].UniqueId == marker) return i;
        return -1;
    }

    // Keeps whatever conditions are already there, including the game's own, and appends one OR
    // block. The block wraps one HasDistanceToStructure per structure because all of a block's
    // conditions must hold, while one of these must.
    static string NearStructure(Rule r)
    {
        object owner = Owner(r);
        if (owner == null) return null;
        string field = Field(r);
        string marker = Marker(r);
        // Keeps the call idempotent: a block that is already present counts as applied, and no
        // second one is appended.
        if (Find(owner, field, marker) >= 0) return "already added";

        float range = float.Parse(r.Args[2], CultureInfo.InvariantCulture);
        string[] ids = r.Args[3].Split(',', StringSplitOptions.RemoveEmptyEntries);

        // One child per listed structure, each tagged with its index. Example: "a,b" at 30 gives
        // marker:0 for a and marker:1 for b, each requiring a structure with that id at 30 m or
        // less, with construction sites excluded.
        var any = new Il2CppReferenceArray<AbstractConditionData>(ids.Length);
        for (int i = 0; i < ids.Length; i++)
        {
            var c = new HasDistanceToStructureConditionSimulationData();
            c.UniqueId = marker + ":" + i;
            c.StructureIdentifier = ids[i];
            c.Distance = range;
            c.CompareType = CompareType.LessOrEqual;
            c.PlayerOwned = true;
            c.ConstructionSitesAreConsidered = false;
            any[i] = c;
        }
        var block = new OrConditionSimulationData();
        block.UniqueId = marker;
        block.Conditions = any;

        // The Il2Cpp array has a fixed length, so existing entries are copied into an array one
        // slot longer and the block goes last; with three existing conditions the note reads 3 ->
        // 4.
        var current = (Il2CppReferenceArray<AbstractConditionData>)Balance.Member(owner, field);
        int n = current == null ? 0 : current.Length;
        var next = new Il2CppReferenceArray<AbstractConditionData>(n + 1);
        for (int i = 0; i < n; i++) next[i] = current[i];
        next[n] = block;
        Balance.SetMember(owner, field, next);

        return $"{r.Args[0]} {r.Args[1]} {field} {n} -> {n + 1} (within {range} m of {string.Join(", ", ids)})";
    }

    /// <summary>
    /// Refuses a construction when the same slot started the same construction less than its
    /// cooldown ago. Only accepted builds update lastBuild, so refusals do not extend the wait.
    /// Example: cooldown 40, last build at tick 100, command at tick 130: 30 &lt; 40, so it is
    /// refused with (40 − 30) / 16 = 0.6 s left. At tick 140 it passes and 140 is stored. A tick
    /// below the stored one also passes.
    /// </summary>
    internal static bool AllowBuild(StartConstructionCommand cmd)
    {
        if (cooldownTicks.Count == 0) return true;
        Battle battle = Battle.Instance;
        // Without a battle or a construction system nothing can be looked up, so the command goes
        // through.
        if (battle == null || battle._constructionSystem == null) return true;
        string id = battle._constructionSystem.GetConstructionOption(cmd.BattleSlotId, cmd.ConstructionOptionId)?.Identifier;
        if (id == null || !cooldownTicks.TryGetValue(id, out int cooldown)) return true;
        int tick = battle.CurrentTick;
        // Putting the slot in the key keeps each player's cooldown separate.
        string key = ((int)cmd.BattleSlotId).ToString() + "|" + id;
        if (lastBuild.TryGetValue(key, out int last) && tick >= last && tick - last < cooldown)
        {
            Plugin.Note($"build-cooldown: slot {(int)cmd.BattleSlotId} {id} refused at tick {tick} ({tick - last}/{cooldown} ticks since last)");
            // Message failures are swallowed so the refusal still stands.
            try { Notice.Show((int)cmd.BattleSlotId, $"{Notice.Pretty(id)}: build cooldown, {(cooldown - (tick - last)) / (float)TicksPerSecond:0.0} s left"); }
            catch { }
            return false;
        }
        lastBuild[key] = tick;
        return true;
    }

    /// <summary>
    /// Allows an ability only if a listed, finished structure of the owner's slot lies within range
    /// of the target point. An ability whose owner is not a structure is allowed and logged, since
    /// the slot is read from the owning structure.
    /// </summary>
    internal static bool AllowAbility(AbstractAbilityState st, int targetEntityId, Vector2D target)
    {
        if (nearAbility.Count == 0 || st == null) return true;
        string id = st.Identifier;
        if (id == null || !nearAbility.TryGetValue(id, out var rule)) return true;
        Battle battle = Battle.Instance;
        IStructureSystem structures = battle?._structureSystem;
        if (structures == null) return true;
        StructureId owner = default;
        if (!structures.IsStructure(st.OwnerEntityId, ref owner))
        {
            Plugin.Note($"near-structure: {id} owner {st.OwnerEntityId} is not a structure, allowed");
            return true;
        }
        BattleSlotId slot = structures.GetBattleSlotId(owner);
        StructureId targetStructure = default;
        // When the target position is void and the target entity is a structure, that structure's
        // position is used instead; distance is measured from the target, not from the caster.
        if (target.IsVoid && targetEntityId > 0 && structures.IsStructure(targetEntityId, ref targetStructure))
            target = structures.GetStructurePosition(targetStructure);
        float nearest = Nearest(structures, slot, rule.Structures, target);
        // Nearest returns float.MaxValue when nothing qualifies, which refuses for any finite
        // range and is shown as "none".
        if (nearest <= rule.Range) return true;
        Plugin.Note($"near-structure: {id} from entity {st.OwnerEntityId} refused at tick {battle.CurrentTick}, nearest allowed structure {(nearest == float.MaxValue ? "none" : nearest.ToString("0.0") + " m")}");
        try { Notice.Show((int)slot, Notice.Near(id, rule.Range, rule.Structures, nearest)); }
        catch { }
        return false;
    }

    /// <summary>
    /// Shortest distance from the target to a finished structure of this slot whose identifier is
    /// in ids, or float.MaxValue if there is none. A null identifier is looked up as empty, which
    /// cannot match because the lists drop empty entries.
    /// </summary>
    static float Nearest(IStructureSystem structures, BattleSlotId slot, HashSet<string> ids, Vector2D target)
    {
        // The game fills this list with the slot's structure entity ids.
        var entities = new Il2CppSystem.Collections.Generic.List<int>();
        structures.GetBattleSlotStructuresEntityIds(slot, entities);
        float best = float.MaxValue;
        StructureId structure = default;
        for (int i = 0; i < entities.Count; i++)
        {
            if (!structures.IsStructure(entities[i], ref structure)) continue;
            if (ids.Contains(structures.GetIdentifier(structure) ?? "") && structures.IsConstructionFinished(structure))
                best = Math.Min(best, Vector2D.Distance(structures.GetStructurePosition(structure), target));
        }
        return best;
    }

    /// <summary>
    /// Every target of the command must be in range, and the first one out of range refuses the
    /// whole stratagem. A command with no targets, or a battle with no structure system, is
    /// allowed.
    /// </summary>
    internal static bool AllowStratagem(TriggerStratagemCommand cmd)
    {
        if (nearStratagem.Count == 0 || cmd == null) return true;
        string id = cmd.Identifier;
        if (id == null || !nearStratagem.TryGetValue(id, out var rule)) return true;
        Battle battle = Battle.Instance;
        IStructureSystem structures = battle?._structureSystem;
        Il2CppSystem.Collections.Generic.List<StratagemTargetInputInfo> targets = cmd.StratagemTargets;
        if (structures == null || targets == null || targets.Count == 0) return true;
        StructureId targetStructure = default;
        for (int i = 0; i < targets.Count; i++)
        {
            StratagemTargetInputInfo info = targets[i];
            Vector2D position = info.TargetPosition;
            if (position.IsVoid && info.TargetEntityId > 0 && structures.IsStructure(info.TargetEntityId, ref targetStructure))
                position = structures.GetStructurePosition(targetStructure);
            float nearest = Nearest(structures, cmd.BattleSlotId, rule.Structures, position);
            // Written as a negated <= so that a NaN distance also refuses.
            if (!(nearest <= rule.Range))
            {
                Plugin.Note($"near-structure: {id} for slot {(int)cmd.BattleSlotId} refused at tick {battle.CurrentTick}, nearest allowed structure {(nearest == float.MaxValue ? "none" : nearest.ToString("0.0") + " m")}");
                try { Notice.Show((int)cmd.BattleSlotId, Notice.Near(id, rule.Range, rule.Structures, nearest)); }
                catch { }
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns false for a blocked structure id, which makes the calling prefix skip the
    /// conversion; nothing is shown to the player.
    /// </summary>
    internal static bool AllowConvert(string structure, int entity, string how)
    {
        if (structure == null || !blockedConvert.Contains(structure)) return true;
        Plugin.Note($"block-convert: {structure} on entity {entity} via {how} blocked at tick {Battle.Instance?.CurrentTick}");
        return false;
    }

    /// <summary>
    /// Opposite sense to the Allow methods: true means blocked, and the caller must skip the game
    /// method.
    /// </summary>
    internal static bool Blocked(string upgrade, string how, int entity)
    {
        if (upgrade == null || !blocked.Contains(upgrade)) return false;
        Plugin.Note($"block-auto-upgrade: {upgrade} on entity {entity} via {how} blocked at tick {Battle.Instance?.CurrentTick}");
        return true;
    }

    /// <summary>
    /// Only logs when a blocked upgrade starts through an order; StartUpgrade itself is not
    /// stopped, so the block covers the preapplied, instant and enqueued routes only. Errors are
    /// swallowed so that a lookup failure does not reach the game's upgrade call.
    /// </summary>
    internal static void Watch(BattleSlotId slot, int entity, UpgradeOptionId option, StartUpgradeType type)
    {
        if (blocked.Count == 0) return;
        try
        {
            Battle battle = Battle.Instance;
            UpgradeOptionModel model = battle?._upgradeSystem?.GetUpgradeOption(slot, option);
            string id = model == null ? null : Balance.Member(model, "Identifier") as string;
            if (id != null && blocked.Contains(id))
                Plugin.Note($"upgrade watch: {id} started on entity {entity} as {type} at tick {battle.CurrentTick} (ordered upgrade, allowed)");
        }
        catch { }
    }
}

[HarmonyPatch(typeof(KingArt.BattleLib.Construction.Executors.StartConstructionCommandExecutor), "Execute")]
internal static class BuildCooldownPatch
{
    /// <summary>
    /// Returning false skips Execute, so a refused construction is not started; if the check
    /// throws, the build is allowed.
    /// </summary>
    static bool Prefix(KingArt.BattleLib.Construction.Commands.StartConstructionCommand command)
    {
        try { return Rules.AllowBuild(command); }
        catch (Exception e) { Plugin.Note("build-cooldown hook failed: " + e.Message); return true; }
    }
}

[HarmonyPatch(typeof(KingArt.BattleLib.Upgrades.UpgradeSystem), "StartPreappliedUpgrade")]
internal static class PreappliedPatch
{
    /// <summary>
    /// Skips the preapplied upgrade when its identifier is blocked.
    /// </summary>
    static bool Prefix(int entityId, string upgradeIdentifier) { return !Rules.Blocked(upgradeIdentifier, "preapplied", entityId); }
}

[HarmonyPatch(typeof(KingArt.BattleLib.Upgrades.UpgradeSystem), "StartInstantUpgrade")]
internal static class InstantPatch
{
    /// <summary>
    /// Setting __result to false while skipping the original hands the caller a failed start.
    /// </summary>
    static bool Prefix(int entityId, string upgradeIdentifier, ref bool __result)
    {
        if (!Rules.Blocked(upgradeIdentifier, "instant", entityId)) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(KingArt.BattleLib.Upgrades.UpgradeSystem), "EnqueueInstantUpgrade")]
internal static class EnqueuePatch
{
    /// <summary>
    /// Stops a blocked upgrade before it is queued.
    /// </summary>
    static bool Prefix(int entityId, string upgradeIdentifier) { return !Rules.Blocked(upgradeIdentifier, "enqueued", entityId); }
}

[HarmonyPatch(typeof(KingArt.BattleLib.Upgrades.UpgradeSystem), "StartUpgrade")]
internal static class StartUpgradeWatch
{
    /// <summary>
    /// A void prefix cannot stop StartUpgrade; it only reports.
    /// </summary>
    static void Prefix(KingArt.BattleLib.Factions.BattleSlotId battleSlotId, int entityId, KingArt.BattleLib.Upgrades.UpgradeOptionId upgradeOptionId, KingArt.BattleLib.Upgrades.StartUpgradeType startUpgradeType)
    {
        Rules.Watch(battleSlotId, entityId, upgradeOptionId, startUpgradeType);
    }
}

// Allows or refuses an ability when it is started, which is also when a refusal message can
// still be shown.
[HarmonyPatch(typeof(KingArt.BattleLib.Abilities.AbstractAbilityState), "Pending")]
internal static class AbilityPendingPatch
{
    static bool Prefix(KingArt.BattleLib.Abilities.AbstractAbilityState __instance, int targetEntityId, Vectrics.Vector2D targetPosition)
    {
        // If the check throws, the ability is allowed, so a failing check does not block play.
        try { return Rules.AllowAbility(__instance, targetEntityId, targetPosition); }
        catch (Exception e) { Plugin.Note("near-structure hook failed: " + e.Message); return true; }
    }
}

// A multi-step state overrides Pending instead of using the base implementation, so the
// prefix above never reaches it.
[HarmonyPatch(typeof(KingArt.BattleLib.Abilities.MultiStepAbilityState), "Pending")]
internal static class MultiStepPendingPatch
{
    /// <summary>
    /// The parameter is typed as the base state so that both Pending patches share AllowAbility.
    /// </summary>
    static bool Prefix(KingArt.BattleLib.Abilities.AbstractAbilityState __instance, int targetEntityId, Vectrics.Vector2D targetPosition)
    {
        try { return Rules.AllowAbility(__instance, targetEntityId, targetPosition); }
        catch (Exception e) { Plugin.Note("near-structure hook failed: " + e.Message); return true; }
    }
}

// Both conversion routes refuse a blocked structure.
[HarmonyPatch(typeof(KingArt.BattleLib.Data.Actions.ConvertStructureActionConfigSimulationData), "Execute")]
internal static class ConvertConfigPatch
{
    static bool Prefix(KingArt.BattleLib.Data.Actions.ConvertStructureActionConfigSimulationData __instance, int entityId)
    {
        // The structure id comes from the action data and the entity from the call.
        try { return Rules.AllowConvert(__instance.StructureIdentifier, entityId, "action data"); }
        catch (Exception e) { Plugin.Note("block-convert hook failed: " + e.Message); return true; }
    }
}

[HarmonyPatch(typeof(KingArt.BattleLib.Control.Actions.ConvertStructureAction), "Execute")]
internal static class ConvertActionPatch
{
    static bool Prefix(KingArt.BattleLib.Control.Actions.ConvertStructureAction __instance)
    {
        // This route carries both the structure id and the entity on the action itself.
        try { return Rules.AllowConvert(__instance.Identifier, __instance.EntityId, "action"); }
        catch (Exception e) { Plugin.Note("block-convert hook failed: " + e.Message); return true; }
    }
}

// Stratagems start through the executor rather than the state, so this covers the route the
// Pending patches above miss.
[HarmonyPatch(typeof(KingArt.BattleLib.Control.TriggerStratagemCommandExecutor), "Execute", new Type[] { typeof(KingArt.BattleLib.Control.Commands.TriggerStratagemCommand) })]
internal static class StratagemTriggerPatch
{
    // The Type[] on the attribute picks the Execute overload that takes this command type.
    static bool Prefix(KingArt.BattleLib.Control.Commands.TriggerStratagemCommand command)
    {
        try { return Rules.AllowStratagem(command); }
        catch (Exception e) { Plugin.Note("near-structure stratagem hook failed: " + e.Message); return true; }
    }
}

[HarmonyPatch(typeof(KingArt.BattleLib.Control.Actions.SpawnUnitAction), "CreateStats")]
internal static class SpawnCreateStatsPatch
{
    /// <summary>
    /// Reapplies unit changes to the simulation data before the spawned unit's stats are created
    /// from it; a failure is logged and the spawn goes on.
    /// </summary>
    static void Prefix(KingArt.BattleLib.Data.UnitSimulationData unitSimulationData)
    {
        try { Balance.ReapplyTo("Unit", unitSimulationData, "spawn"); }
        catch (Exception e) { Plugin.Note("spawn hook failed: " + e.Message); }
    }
}

[HarmonyPatch(typeof(KingArt.BattleLib.Control.Actions.ConvertUnitAction), "SetUnitStats")]
internal static class ConvertUnitStatsPatch
{
    /// <summary>
    /// Gives units converted through ConvertUnitAction the same reapply, tagged convert-unit.
    /// </summary>
    static void Prefix(KingArt.BattleLib.Data.UnitSimulationData unitSimulationData)
    {
        try { Balance.ReapplyTo("Unit", unitSimulationData, "convert-unit"); }
        catch (Exception e) { Plugin.Note("spawn hook failed: " + e.Message); }
    }
}

[HarmonyPatch(typeof(KingArt.BattleLib.Control.Actions.ConvertStructureAction), "SetUnitStats")]
internal static class ConvertStructureStatsPatch
{
    /// <summary>
    /// Gives units produced by structure conversion the same reapply, tagged convert-structure.
    /// </summary>
    static void Prefix(KingArt.BattleLib.Data.UnitSimulationData unitSimulationData)
    {
        try { Balance.ReapplyTo("Unit", unitSimulationData, "convert-structure"); }
        catch (Exception e) { Plugin.Note("spawn hook failed: " + e.Message); }
    }
}

[HarmonyPatch(typeof(KingArt.BattleLib.Util.SpawnUtil), "SpawnVehicle")]
internal static class SpawnVehiclePatch
{
    /// <summary>
    /// Gives vehicles spawned through SpawnUtil the same reapply, tagged vehicle.
    /// </summary>
    static void Prefix(KingArt.BattleLib.Data.UnitSimulationData unitSimulationData)
    {
        try { Balance.ReapplyTo("Unit", unitSimulationData, "vehicle"); }
        catch (Exception e) { Plugin.Note("spawn hook failed: " + e.Message); }
    }
}
