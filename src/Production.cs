/*
 * Overrides the resource amounts of unit and building options as the game sets them up, using the
 * amounts Balance.CostsFor returns for each option's identifier. Three Harmony prefixes run before
 * ProductionOptionModel.Setup, ProductionOptionModel.Reinitialize and
 * ConstructionOptionModel.InitializeBuildCost, so the edited costs are in place before those
 * methods use them. Each prefix catches exceptions, so a failed override only adds a log note.
 * Costs keeps two per-session sets: one so each production identifier is appended to
 * production_ids.txt once, and one so each distinct result note is logged once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Il2CppInterop.Runtime;
using KingArt.BattleLib.Production;
using KingArt.BattleLib.Resources;

namespace Dow4Balance
{
    internal static class Costs
    {
        static readonly HashSet<string> ids = new HashSet<string>();

        /// <summary>
        /// Every rule from CostsFor is checked against every cost line by resource number, so a
        /// rule replaces the amount on each line with that resource. For example, a rule with res 0
        /// and amount 150 turns a resource-0 line of 100 into 150 and records "line N 100 -&gt;
        /// 150".
        /// </summary>
        internal static void Production(string identifier, Il2CppSystem.Collections.Generic.List<ResourceCost> buildCost)
        {
            if (identifier == null || buildCost == null) return;
            // HashSet.Add returns false for a repeat, so each identifier is written to the file at
            // most once per session, and a failed write is ignored.
            if (ids.Add(identifier))
            {
                try { File.AppendAllText(System.IO.Path.Combine(Plugin.Dir, "production_ids.txt"), identifier + "\n"); } catch { }
            }
            var set = Balance.CostsFor("Unit", identifier);
            // Options with no rule are left untouched and produce no note.
            if (set.Count == 0) return;
            var changed = new List<string>();
            foreach (var c in set)
                for (int i = 0; i < buildCost.Count; i++)
                {
                    var cost = buildCost[i];
                    if ((int)cost.TypeOfResource != c.res) continue;
                    var before = cost.Amount;
                    cost.Amount = c.amount;
                    buildCost[i] = cost;    // ResourceCost is a struct, so write it back
                    changed.Add($"line {c.line} {before} -> {c.amount}");
                }
            // Repeated Setup or Reinitialize calls for the same unit with the same outcome log
            // only a single note.
            Once("production " + identifier + ": " + (changed.Count == 0 ? "no matching resource in its cost" : string.Join(", ", changed)));
        }

        internal static void Construction(ConstructionOptionModel model)
        {
            string id = model?.Identifier;
            if (id == null) return;
            var set = Balance.CostsFor("Construction", id);
            if (set.Count == 0) return;

            // The menu may read the combined cost cached on the data, so write to that copy too.
            var data = model.Data;
            // Null entries are skipped below, so a missing Data or cache does not stop the other
            // copies from being changed.
            var targets = new object[] { data?._buildCost, data?._cachedCombinedBuildCost, model._buildCost };

            var changed = new List<string>();
            foreach (var c in set)
                foreach (var o in targets)
                {
                    if (o == null) continue;
                    // Only a non-null return is recorded as a change.
                    string note = Balance.SetCostIn(o, c.res, c.amount);
                    if (note != null) changed.Add($"line {c.line} {note}");
                }

            Once("construction " + id + ": " + (changed.Count == 0 ? "no matching resource" : string.Join(", ", changed)));
        }

        static readonly HashSet<string> seen = new HashSet<string>();
        /// <summary>
        /// Identical notes are dropped for the rest of the session, while a note that differs in
        /// any value is logged again.
        /// </summary>
        static void Once(string line)
        {
            if (seen.Add(line)) Plugin.Note("cost hook " + line);
        }
    }

    // Every unit is set up through here; production_ids.txt collects each identifier seen.
    [HarmonyPatch(typeof(ProductionOptionModel), nameof(ProductionOptionModel.Setup))]
    internal static class ProductionCostPatch
    {
        static void Prefix(string identifier, Il2CppSystem.Collections.Generic.List<ResourceCost> buildCost)
        {
            try { Costs.Production(identifier, buildCost); }
            catch (Exception e) { Plugin.Note("production cost hook failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(ProductionOptionModel), nameof(ProductionOptionModel.Reinitialize))]
    internal static class ProductionReinitPatch
    {
        static void Prefix(ProductionOptionModel __instance)
        {
            try { Costs.Production(__instance.Identifier, __instance.BuildCosts); }
            catch (Exception e) { Plugin.Note("production reinit hook failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(ConstructionOptionModel), nameof(ConstructionOptionModel.InitializeBuildCost))]
    internal static class ConstructionCostPatch
    {
        static void Prefix(ConstructionOptionModel __instance)
        {
            try { Costs.Construction(__instance); }
            catch (Exception e) { Plugin.Note("construction cost hook failed: " + e.Message); }
        }
    }
}
