/*
 * Reads balance.txt once and splits it into field edits, list appends and cost edits, and passes
 * its rule lines to Rules. It then applies the edits by reflection to the game's registered data
 * entries. Tick drives everything: it loads on the first call, makes every change pending again
 * whenever the registered unit count changes, applies pending changes, runs Rules and any
 * requested dumps, and every five seconds re-reads finished changes to reapply those the game has
 * reset. Entries are found through a static TryGetEntry registry on each data type. Dotted paths
 * with [index] or [match] steps are walked by Get and Set, and each applied batch is appended to
 * applied.txt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Dow4Balance
{
    static class Balance
    {
        /// <summary>
        /// Set at the start of Load, before the file is read, so a missing file is not looked for
        /// again on every Tick.
        /// </summary>
        internal static bool Loaded;
        /// <summary>
        /// True only when the file has at least one change and every change is either done or
        /// failed; rules are not counted here.
        /// </summary>
        internal static bool Applied;
        /// <summary>
        /// Counts parse errors, rule hook failures and changes that threw while being applied;
        /// nothing here resets it.
        /// </summary>
        internal static int Errors;
        /// <summary>
        /// Stays "none" with Hash "-" when there is no file, becomes "unnamed" when the file has no
        /// name line, and otherwise holds the text after "name ".
        /// </summary>
        internal static string Name = "";
        internal static string Hash = "";
        static bool dumped;

        static int checks;
        /// <summary>
        /// One "Kind identifier path = value" line; Line is 1-based and Raw is the text after the
        /// first '='.
        /// </summary>
        internal class Change
        {
            public int Line;
            public string Kind, Id, Path, Raw, Text; public bool Reported;
            /// <summary>
            /// Done is cleared again when the unit count changes; Failed is never cleared, and it
            /// keeps the change out of apply, drift checks and CostsFor.
            /// </summary>
            public bool Done, Failed;
            /// <summary>
            /// Set by the "path += value" form, which adds a new item to a list instead of
            /// overwriting a field.
            /// </summary>
            public bool Append;
            /// <summary>
            /// Filled in by Override when a skirmish override was also updated, and added to the
            /// applied.txt note.
            /// </summary>
            public string OverrideNote = "";
        }

        /// <summary>
        /// Kept in file order, which is also the order the hash covers and the order Apply works
        /// through.
        /// </summary>
        static readonly List<Change> changes = new List<Change>();
        /// <summary>
        /// The whitespace-split tokens of each dump or list line, handed unchanged to Dump.Run.
        /// </summary>
        static readonly List<string[]> dumps = new List<string[]>();
        /// <summary>
        /// Maps the word after "cost." to the number compared with a cost element's TypeOfResource;
        /// ResourceOf also accepts a plain number.
        /// </summary>
        static readonly Dictionary<string, int> resources = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "req", 0 }, { "requisition", 0 }, { "power", 1 }, { "pop", 2 }, { "population", 2 },
            { "waaagh", 3 }, { "research", 4 }, { "dominion", 5 }, { "cp", 6 },
        };
        /// <summary>
        /// Caches TypeFor results, misses included, so each kind name costs only one assembly scan.
        /// </summary>
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at -1 so the first Tick always counts as a data change but does not log one.
        /// </summary>
        static int lastUnits = -1;
        /// <summary>
        /// Keys already logged by ReapplyTo, so each hook, entry, path and outcome is noted only
        /// once.
        /// </summary>
        static readonly HashSet<string> spawnSeen = new HashSet<string>();
        /// <summary>
        /// Short kind names; any other kind gets "SimulationData" appended in TypeFor.
        /// </summary>
        static readonly Dictionary<string, string> alias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Unit", "UnitSimulationData" }, { "Weapon", "WeaponSharedSimulationData" },
            { "Projectile", "ProjectileSimulationData" }, { "Veterancy", "VeterancySimulationData" },
            { "Stratagem", "StratagemSimulationData" }, { "Model", "ModelSimulationData" },
            { "Vehicle", "VehicleSimulationData" }, { "Structure", "StructureSimulationData" },

            { "Construction", "ConstructionOptionSimulationData" }, { "Ability", "AbstractAbilitySimulationData" },
        };

        static string FilePath { get { return Path.Combine(Plugin.Dir, "balance.txt"); } }

        static void Load()
        {
            Loaded = true;
            // Rules are cleared together with the changes so rules and changes both come from the
            // same file.
            changes.Clear();
            dumps.Clear();
            Rules.Clear();
            var ruleTexts = new List<string>();
            // With no file, nothing is parsed, Rules.Patch is not called and old log files are
            // left in place.
            if (!File.Exists(FilePath)) { Name = "none"; Hash = "-"; Plugin.Note("no balance.txt, nothing to change"); return; }
            var bytes = File.ReadAllBytes(FilePath);
            Name = "unnamed";
            // The split is on '\n' only; the Trim below strips the '\r' that CRLF files leave. A
            // byte-order mark that an editor saves is dropped first, since Trim keeps it.
            var lines = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF').Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("//")) continue;
                // Needs the trailing space, so a bare "name" line falls through to the edit parser
                // and is reported as malformed.
                if (line.StartsWith("name ", StringComparison.OrdinalIgnoreCase)) { Name = line.Substring(5).Trim(); continue; }
                if (line.StartsWith("dump ", StringComparison.OrdinalIgnoreCase) || line.StartsWith("list ", StringComparison.OrdinalIgnoreCase)) { dumps.Add(line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)); continue; }
                if (line.StartsWith("rule ", StringComparison.OrdinalIgnoreCase))
                {
                    // Rules.Parse takes the 1-based line number and returns the text that goes
                    // into the hash; a parse exception counts as an error, and loading goes on.
                    try { ruleTexts.Add(Rules.Parse(i + 1, line)); }
                    catch (Exception ex) { Errors++; Plugin.Note("line " + (i + 1) + ": " + ex.Message); }
                    continue;
                }
                // A line without '=' gets an empty left side, which splits into zero words and is
                // reported below.
                int eq = line.IndexOf('=');
                string left = eq < 0 ? "" : line.Substring(0, eq).TrimEnd();
                // Both "Unit x list += Foo" and "Unit x list+= Foo" end in '+' after TrimEnd, so
                // both become appends with the same three head words.
                bool append = left.EndsWith("+");
                if (append) left = left.Substring(0, left.Length - 1);
                string[] head = left.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Exactly kind, identifier and path are needed; a fourth word or a missing one
                // makes the line an error, and it is not kept.
                if (head.Length != 3) { Errors++; Plugin.Note("line " + (i + 1) + ": expected 'Kind identifier field.path = value': " + line); continue; }
                // Raw is taken after the first '=' only, so append values such as "Foo damage=5"
                // keep their own '=' signs.
                changes.Add(new Change { Line = i + 1, Kind = head[0], Id = head[1], Path = head[2],
                    Raw = line.Substring(eq + 1).Trim(), Text = line, Append = append });
            }

            // The hash covers the parsed changes and rules in file order.
            var canon = new StringBuilder(Name).Append('\n');
            // Kind and path are lowercased while id and value are not, so changing the case of a
            // kind or path keeps the hash, but changing an id or value alters it; comments and
            // blank lines never affect it.
            foreach (var c in changes) canon.Append($"{c.Kind.ToLowerInvariant()}|{c.Id}|{c.Path.ToLowerInvariant()}|{(c.Append ? "+" : "")}{c.Raw}\n");
            foreach (var r in ruleTexts) canon.Append(r).Append('\n');
            using (var sha = System.Security.Cryptography.SHA256.Create())
                Hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(canon.ToString()))).Replace("-", "").Substring(0, 8).ToLowerInvariant();
            Plugin.Note($"balance '{Name}' #{Hash}: {changes.Count} changes, {Rules.Total} rules");
            // Rule hooks are installed after parsing; if that throws, the error is counted and the
            // field changes still apply.
            try { Rules.Patch(); } catch (Exception ex) { Errors++; Plugin.Note("rule hooks failed: " + ex); }
            // Old copies are removed so applied.txt only holds batches from this load; delete
            // failures are ignored.
            try { File.Delete(Path.Combine(Plugin.Dir, "applied.txt")); } catch { }
            try { File.Delete(Path.Combine(Plugin.Dir, "production_ids.txt")); } catch { }
        }

        // Cost edits the file makes to one entry: resource, amount and line.

        internal static List<(int res, float amount, int line)> CostsFor(string kind, string id)
        {
            // Matches kind case-insensitively but id exactly; for example "Unit marine cost.power
            // = 40" gives (1, 40, its line).
            var li = new List<(int, float, int)>();
            foreach (var c in changes)
                if (!c.Failed && c.Path.StartsWith("cost.", StringComparison.OrdinalIgnoreCase)
                    && c.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase) && c.Id == id)
                    li.Add((ResourceOf(c), float.Parse(c.Raw, CultureInfo.InvariantCulture), c.Line));
            return li;
        }

        // Put the file's values back onto one entry.

        internal static void ReapplyTo(string kind, object o, string how)
        {
            // Works on an entry object that the caller supplies, and finds its changes by reading
            // the entry's Identifier.
            if (o == null) return;
            var id = Member(o, "Identifier") as string;
            if (id == null) return;
            foreach (var c in changes)
            {
                // Only plain field edits are reapplied here; appends and costs are skipped, and
                // the id is matched case-insensitively.
                if (c.Failed || c.Append || !c.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase)
                    || !c.Id.Equals(id, StringComparison.OrdinalIgnoreCase) || c.Path.StartsWith("cost.", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    // The file value is parsed as the type of the current value, and nothing is
                    // written when the two already match.
                    var was = Get(o, c.Path);
                    bool had = Equal(was, Parse(c, was?.GetType()));
                    // The outcome is part of the key, so an entry that first matched and later
                    // differed is logged once for each case.
                    var key = how + "|" + id + "|" + c.Path + "|" + had;
                    if (!had) Set(o, c.Path, c);
                    if (spawnSeen.Add(key)) Plugin.Note("spawn hook " + how + " " + id + " " + c.Path + ": "
                        + (had ? "already " + Show(was) : Show(was) + " -> " + Show(Get(o, c.Path)) + " (match copy differed)"));
                }
                catch (Exception e) { if (spawnSeen.Add("err|" + id + c.Path)) Plugin.Note("spawn hook " + id + " " + c.Path + " failed: " + Inner(e).Message); }
            }
        }

        internal static bool HasUnitFields()
        {
            // True when the file has any plain Unit field edit that ReapplyTo could put back.
            return changes.Any(c => !c.Failed && !c.Append && c.Kind.Equals("Unit", StringComparison.OrdinalIgnoreCase)
                && !c.Path.StartsWith("cost.", StringComparison.OrdinalIgnoreCase));
        }

        internal static bool HasCosts(string kind)
        {
            // True when any cost edit of this kind is still usable.
            return changes.Any(c => !c.Failed && c.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase) && c.Path.StartsWith("cost.", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Rule counts are added so progress covers both changes and rules.
        /// </summary>
        internal static int Done { get { return changes.Count(c => c.Done) + Rules.Done; } }
        internal static int Total { get { return changes.Count + Rules.Total; } }

        internal static void Tick()
        {
            // Load runs only once; later Ticks reuse the parsed lists.
            if (!Loaded) Load();
            // A different unit count is read as the game having loaded or rebuilt its data.
            int units = UnitCount();
            if (units != lastUnits)
            {
                if (lastUnits >= 0) Plugin.Note("game data changed (" + lastUnits + " -> " + units + " units registered)");
                lastUnits = units;
                // Everything that has not failed is made pending so the whole file is written onto
                // the new data; appends do not duplicate because AppendItem looks for its marker
                // first.
                foreach (var c in changes) if (!c.Failed) c.Done = false;
                Rules.Reset();
                // Dumps run once per data change, and only after some units are registered.
                dumpPending = dumps.Count > 0 && units > 0;
            }

            // A snapshot, since Apply changes Done while it works through the list.
            var pending = changes.Where(c => !c.Done && !c.Failed).ToList();
            if (pending.Count > 0) Apply(pending, "data loaded");
            Rules.Tick();
            // The flag is cleared before the run so a dump happens once per data change.
            if (dumpPending) { dumpPending = false; Dump.Run(dumps, TypeFor); }
            Applied = changes.Count > 0 && changes.All(c => c.Done || c.Failed);

            // The game may reset some of these after loading; check every few seconds.
            if (Time.realtimeSinceStartup < nextDrift) return;
            nextDrift = Time.realtimeSinceStartup + 5f;
            var drifted = new List<Change>();
            // Only finished changes are checked; a check that throws is ignored and the change
            // keeps its Done flag.
            foreach (var c in changes.Where(c => c.Done))
            {
                try
                {
                    // Costs count as drifted when any owner's _buildCost differs from the file
                    // value.
                    if (c.Path.StartsWith("cost.", StringComparison.OrdinalIgnoreCase)) { if (CostDrift(c)) drifted.Add(c); continue; }
                    if (c.Append)
                    {
                        var owner = Entry(c);
                        // An append counts as drifted when its marked item is missing from the
                        // list, for example after the list was rebuilt.
                        if (owner != null && FindMarked(Get(owner, c.Path), Marker(c)) < 0) drifted.Add(c);
                        continue;
                    }
                    var e = Entry(c);
                    if (e == null) continue;
                    var got = Get(e, c.Path);
                    // A field counts as drifted when its current value no longer equals the file
                    // value parsed as that value's type.
                    if (!Equal(got, Parse(c, got?.GetType()))) drifted.Add(c);
                }
                catch { }
            }
            if (Rules.Drifted()) Rules.Tick();
            // Drifted changes go back through Apply, and the reason is written to the log.
            if (drifted.Count > 0) Apply(drifted, drifted.Count + " values were reset by the game");
        }

        static float nextDrift;
        static bool dumpPending;

        static int UnitCount()
        {
            try
            {
                // Any failure, including an unknown Unit type, makes the count 0.
                var t = TypeFor("Unit");
                // The registry's static AllEntries is declared on the data type's base class.
                var all = t.BaseType.GetMethod("AllEntries", BindingFlags.Public | BindingFlags.Static).Invoke(null, null);
                return (int)all.GetType().GetProperty("Count").GetValue(all);
            }
            catch { return 0; }
        }

        static void Apply(List<Change> list, string why)
        {
            // A change whose entry or cost owner is not available yet is skipped without being
            // marked, so it stays pending and is retried on the next Tick.
            int done = 0;
            var lines = new StringBuilder();
            foreach (var c in list)
            {
                try
                {
                    string note;
                    if (c.Path.StartsWith("cost.", StringComparison.OrdinalIgnoreCase))
                    {
                        // SetCost returns null when no owner holds a cost of that resource; the
                        // change then stays pending.
                        var cost = SetCost(c); if (cost == null) continue; note = cost;
                    }
                    else if (c.Append)
                    {
                        var e = Entry(c); if (e == null) continue; note = AppendItem(e, c);
                    }
                    else
                    {
                        var o = Entry(c);
                        if (o == null) continue;
                        var before = Get(o, c.Path);
                        Set(o, c.Path, c);
                        // For example "120 -> 150", plus a note when a skirmish override was also
                        // set.
                        note = Show(before) + " -> " + Show(Get(o, c.Path)) + c.OverrideNote;
                    }
                    // Reached only when the write did not throw; a thrown exception instead marks
                    // the change failed for good.
                    c.Done = true; done++;
                    lines.AppendLine(c.Kind + " " + c.Id + " " + c.Path + ": " + note);
                }
                catch (Exception ex)
                {
                    c.Failed = true; Errors++;
                    Plugin.Note("line " + c.Line + " failed: " + c.Text + "  (" + Inner(ex).Message + ")");
                }
            }
            // A batch where nothing was applied writes nothing to either log.
            if (done == 0) return;
            // The header's Done/Total already counts this batch.
            File.AppendAllText(Path.Combine(Plugin.Dir, "applied.txt"),
                $"--- {DateTime.Now:yyyy-MM-dd HH:mm:ss} balance '{Name}' #{Hash}: {done} applied ({why}), {Done}/{Total} done\n" + lines);
            Plugin.Note("applied " + done + " (" + why + "), " + Done + "/" + Total + " done");
        }

        static Exception Inner(Exception ex)
        {
            // Reflection Invoke wraps errors in TargetInvocationException; the inner exception
            // carries the message worth logging.
            return (ex as TargetInvocationException)?.InnerException ?? ex;
        }

        // --- lookup ---

        internal static Type TypeFor(string kind)
        {
            // "Unit" becomes UnitSimulationData through the alias table, "Foo" becomes
            // FooSimulationData, and "BarSimulationData" is kept; the game's data namespace is
            // preferred over any other type with that name.
            Type t;
            if (types.TryGetValue(kind, out t)) return t;
            string mapped;
            string name = alias.TryGetValue(kind, out mapped) ? mapped : kind.EndsWith("SimulationData") ? kind : kind + "SimulationData";
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] all;
                try { all = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { all = e.Types.Where(x => x != null).ToArray(); }
                t = all.FirstOrDefault(x => x.Name == name && x.Namespace == "KingArt.BattleLib.Data")
                    ?? all.FirstOrDefault(x => x.Name == name);
                if (t != null) break;
            }
            // A miss is cached as null, so an unknown kind always returns null.
            types[kind] = t;
            return t;
        }

        internal static object Entry(Change c)
        {
            // An unknown kind or a type without a registry throws, and Apply then marks the change
            // failed.
            Type t = TypeFor(c.Kind);
            if (t == null) throw new Exception("unknown kind " + c.Kind);
            // Looks for a static TryGetEntry(string, out T), first on the base class and then
            // through the type's hierarchy.
            MethodInfo m = t.BaseType?.GetMethod("TryGetEntry", BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(string), t.MakeByRefType() }, null)
                ?? t.GetMethod("TryGetEntry", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy, null,
                    new[] { typeof(string), t.MakeByRefType() }, null);
            if (m == null) throw new Exception("no registry for " + t.Name);
            var id = c.Id;
            // @Weapon edits the projectile a weapon fires.
            if (id.StartsWith("@"))
            {
                // A weapon that is not registered yet gives null, so the projectile edit stays
                // pending.
                var w = Entry(new Change { Kind = "Weapon", Id = id.Substring(1) });
                if (w == null) return null;
                id = Member(w, "ProjectileIdentifier") as string;
                if (string.IsNullOrEmpty(id)) throw new Exception("weapon " + c.Id.Substring(1) + " has no projectile");
                if (!c.Reported) { c.Reported = true; Plugin.Note("line " + c.Line + ": " + c.Id.Substring(1) + " fires projectile " + id); }
            }
            // The registry writes its out parameter into args[1]; a false result means the id is
            // not registered yet.
            object[] args = { id, null };
            return (bool)m.Invoke(null, args) ? args[1] : null;
        }

        /// <summary>
        /// Index is -1 for a plain member; with Match set, Index is found again by MatchIndex on
        /// every Read.
        /// </summary>
        class Step { public string Name; public string Match; public int Index = -1; }

        // "array[MarineMedium]" picks the item whose type name contains it,
        // so you don't have to use the array position, which is not written down anywhere.
        static List<Step> Steps(string path)
        {
            // "weapons[2].damage" gives {weapons, Index 2} then {damage}; the bracket text is
            // everything between '[' and the last character of the part.
            var steps = new List<Step>();
            foreach (var part in path.Split('.'))
            {
                var s = new Step { Name = part };
                int open = part.IndexOf('[');
                if (open >= 0)
                {
                    s.Name = part.Substring(0, open);
                    string arg = part.Substring(open + 1, part.Length - open - 2);
                    int i;
                    if (int.TryParse(arg, out i)) s.Index = i;
                    else { s.Match = arg; s.Index = 0; }
                }
                steps.Add(s);
            }
            return steps;
        }

        internal static object Member(object o, string name)
        {
            // Properties are tried before fields, names match without regard to case, and a
            // missing member throws with the type's name.
            var p = o.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (p != null) return p.GetValue(o);
            var f = o.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (f != null) return f.GetValue(o);
            throw new Exception(o.GetType().Name + " has no field '" + name + "'");
        }

        internal static void SetMember(object o, string name, object value)
        {
            var p = o.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (p != null) { p.SetValue(o, value); return; }
            var f = o.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (f != null) { f.SetValue(o, value); return; }
            throw new Exception(o.GetType().Name + " has no field '" + name + "'");
        }

        static Type MemberType(object o, string name)
        {
            var p = o.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (p != null) return p.PropertyType;
            var f = o.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (f != null) return f.FieldType;
            throw new Exception(o.GetType().Name + " has no field '" + name + "'");
        }

        /// <summary>
        /// Steps builds fresh Step objects on every call, so the Index that MatchIndex writes does
        /// not carry over between paths.
        /// </summary>
        static object Read(object o, Step s)
        {
            object v = Member(o, s.Name);
            if (s.Index < 0) return v;
            // An indexed step on a null member throws instead of returning null.
            if (v == null) throw new Exception(s.Name + " is empty");
            var p = v.GetType().GetProperty("Item");
            if (s.Match != null) s.Index = MatchIndex(v, s.Match);
            // Items are Il2CppSystem objects that the caller may see as the game's own type.
            return Real(p.GetValue(v, new object[] { s.Index }));
        }

        static int MatchIndex(object list, string match)
        {
            // Lists report Count and arrays report Length, so either size property is used.
            int n = (int)(list.GetType().GetProperty("Count") ?? list.GetType().GetProperty("Length")).GetValue(list);
            var p = list.GetType().GetProperty("Item");
            var names = new List<string>();
            for (int i = 0; i < n; i++)
            {
                string tn = TypeName(p.GetValue(list, new object[] { i }));
                names.Add(tn);
                // The first item whose type name contains the text, ignoring case, wins; when none
                // does, the error lists every item's type name.
                if (tn.IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0) return i;
            }
            throw new Exception("no item matching '" + match + "' (items: " + string.Join(", ", names) + ")");
        }

        static string TypeName(object e)
        {
            var o = e as Il2CppObjectBase;
            // Wrapped objects report their runtime game class; if the cast fails, the managed
            // wrapper's name is used.
            if (o != null) { try { return o.Cast<Il2CppSystem.Object>().GetIl2CppType().Name; } catch { } }
            return e?.GetType().Name ?? "null";
        }

        // Items come back typed as a base class; cast them to their actual game type.
        static object Real(object o)
        {
            // Plain managed values and IL2CPP strings are passed through unchanged.
            if (!(o is Il2CppObjectBase) || o is Il2CppSystem.String) return o;
            string tn = TypeName(o);
            // The wrapper already has the runtime type, or no matching managed type exists, so no
            // cast is needed.
            if (tn == o.GetType().Name) return o;
            Type t = TypeFor(tn);
            if (t == null || t == o.GetType()) return o;
            return typeof(Il2CppObjectBase).GetMethod("Cast").MakeGenericMethod(t).Invoke(o, null);
        }

        // Tags items this file appended, one mark per line and value.

        static string Marker(Change c) { return "dow4balance:" + c.Line + ":" + c.Raw.GetHashCode().ToString("x"); }

        static int FindMarked(object arr, string marker)
        {
            // Returns -1 for a missing list or when no item carries the marker; items without a
            // UniqueId member are skipped.
            if (arr == null) return -1;
            int n = (int)(arr.GetType().GetProperty("Count") ?? arr.GetType().GetProperty("Length")).GetValue(arr);
            var p = arr.GetType().GetProperty("Item");
            for (int i = 0; i < n; i++)
            {
                var it = p.GetValue(arr, new object[] { i });
                if (it == null) continue;
                try { if ((string)Member(Real(it), "UniqueId") == marker) return i; } catch { }
            }
            return -1;
        }

        static string AppendItem(object root, Change c)
        {
            // Everything but the last step is walked to reach the object that owns the list.
            var steps = Steps(c.Path);
            object parent = root;
            for (int i = 0; i < steps.Count - 1; i++)
                parent = Read(parent, steps[i]) ?? throw new Exception(steps[i].Name + " is empty");
            var last = steps[steps.Count - 1];
            var list = Member(parent, last.Name);
            var marker = Marker(c);
            // The same line and value produce the same marker, so a second apply after a data
            // change does not add another copy.
            if (FindMarked(list, marker) >= 0) return "already added";

            // For example "Foo damage=5" creates FooSimulationData, tags it with the marker and
            // sets damage, parsed as that field's own type.
            var parts = c.Raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string typeName = parts[0].EndsWith("SimulationData") ? parts[0] : parts[0] + "SimulationData";
            var instance = Activator.CreateInstance(TypeFor(typeName) ?? throw new Exception("unknown type " + typeName));
            SetMember(instance, "UniqueId", marker);
            foreach (var extra in parts.Skip(1))
            {
                int eq = extra.IndexOf('=');
                if (eq < 0) throw new Exception("expected field=value, got " + extra);
                string fieldName = extra.Substring(0, eq);
                SetMember(instance, fieldName, Parse(new Change { Raw = extra.Substring(eq + 1) }, MemberType(instance, fieldName)));
            }
            var arrayType = MemberType(parent, last.Name);
            // The new object is cast to the element type of the list or array member.
            var item = typeof(Il2CppObjectBase).GetMethod("Cast").MakeGenericMethod(arrayType.GetGenericArguments()[0]).Invoke(instance, null);
            // Reference arrays have a fixed size, so a copy one longer is built and assigned back;
            // a null array counts as length 0, so 3 items become 4.
            if (arrayType.Name.StartsWith("Il2CppReferenceArray"))
            {
                int n = list == null ? 0 : (int)list.GetType().GetProperty("Length").GetValue(list);
                var bigger = Activator.CreateInstance(arrayType, new object[] { (long)(n + 1) });
                var p = arrayType.GetProperty("Item");
                for (int i = 0; i < n; i++) p.SetValue(bigger, list.GetType().GetProperty("Item").GetValue(list, new object[] { i }), new object[] { i });
                p.SetValue(bigger, item, new object[] { n });
                SetMember(parent, last.Name, bigger);
                return "added " + parts[0] + " (" + n + " -> " + (n + 1) + " items)";
            }
            // Lists grow in place, so unlike arrays a missing list cannot be created here.
            if (list == null) throw new Exception(last.Name + " is empty");
            list.GetType().GetMethod("Add").Invoke(list, new[] { item });
            return "added " + parts[0];
        }

        static void Write(object o, Step s, object value)
        {
            // A plain step sets the member; an indexed step writes into the existing collection
            // through its Item indexer.
            if (s.Index < 0) { SetMember(o, s.Name, value); return; }
            object arr = Member(o, s.Name);
            arr.GetType().GetProperty("Item").SetValue(arr, value, new object[] { s.Index });
        }

        static object Get(object o, string path)
        {
            foreach (var s in Steps(path))
            {
                // A null anywhere on the path gives null instead of an exception.
                if (o == null) return null;
                o = Read(o, s);
            }
            return o;
        }

        static void Set(object root, string path, Change c)
        {
            var steps = Steps(path);
            // owners[i] is the object that holds step i; for "a.b.c" that is root, root.a and
            // root.a.b.
            var owners = new List<object> { root };
            for (int i = 0; i < steps.Count - 1; i++)
                owners.Add(Read(owners[i], steps[i]) ?? throw new Exception(steps[i].Name + " is empty"));
            var last = steps[steps.Count - 1];
            object old = Read(owners[owners.Count - 1], last);
            // The new value is parsed as the old value's type, or as the declared member or
            // element type when the old value is null.
            object value = Parse(c, old?.GetType() ?? ValueType(owners[owners.Count - 1], last));
            Write(owners[owners.Count - 1], last, value);
            // Where the entry has a skirmish override for this field, keep it in step.
            if (last.Index < 0) Override(owners[owners.Count - 1], last.Name, value, c);
            // Write struct copies back up the path.
            for (int i = steps.Count - 2; i >= 0; i--)
            {
                // Stops at the first reference type, since writes into it already reach the real
                // object.
                if (!owners[i + 1].GetType().IsValueType) break;
                Write(owners[i], steps[i], owners[i + 1]);
            }
        }

        static void Override(object owner, string field, object value, Change c)
        {
            // Entries without a _skirmishOverrides property are left alone.
            var so = owner.GetType().GetProperty("_skirmishOverrides", BindingFlags.Public | BindingFlags.Instance)?.GetValue(owner);
            if (so == null) return;
            string key = field.TrimStart('_');
            if (key.Length == 0) return;
            // The field name is turned into the override key, so "_damage" becomes "Damage".
            key = char.ToUpperInvariant(key[0]) + key.Substring(1);
            if (value is float)
            {
                object[] args = { key, 0f };
                // Only an override that already exists is updated; none is created, and only float
                // and int values are handled.
                if ((bool)so.GetType().GetMethod("TryGetFloatOverride").Invoke(so, args))
                {
                    so.GetType().GetMethod("SetFloatOverride").Invoke(so, new object[] { key, value });
                    c.OverrideNote = " (skirmish override " + Show(args[1]) + " also set)";
                }
            }
            else if (value is int)
            {
                object[] args = { key, 0 };
                if ((bool)so.GetType().GetMethod("TryGetIntOverride").Invoke(so, args))
                {
                    so.GetType().GetMethod("SetIntOverride").Invoke(so, new object[] { key, value });
                    c.OverrideNote = " (skirmish override " + Show(args[1]) + " also set)";
                }
            }
        }

        static int ResourceOf(Change c)
        {
            // The text after "cost." is looked up, so "cost.power" gives 1 and "cost.3" gives 3.
            string name = c.Path.Substring(5);
            int i;
            if (resources.TryGetValue(name, out i)) return i;
            if (int.TryParse(name, out i)) return i;
            throw new Exception("unknown resource " + name + " (use req, power, waaagh, dominion, cp or a number)");
        }

        // --- costs, which also have to be stored in the build menus afterwards ---

        static IEnumerable<object> CostOwners(Change c)
        {
            if (c.Kind.Equals("Unit", StringComparison.OrdinalIgnoreCase))
            {
                // A unit's cost lives in the build options of the structures that build it.
                var structT = TypeFor("Structure");
                // Walks every Structure entry's SystemData and keeps unit and reserve build
                // options whose UnitIdentifier exactly equals the change's id.
                MethodInfo all = structT.BaseType.GetMethod("AllEntries", BindingFlags.Public | BindingFlags.Static);
                var v = all.Invoke(null, null);
                int n = (int)v.GetType().GetProperty("Count").GetValue(v);
                var p = v.GetType().GetProperty("Item");
                for (int i = 0; i < n; i++)
                {
                    var st = p.GetValue(v, new object[] { i });
                    var sys = Member(st, "SystemData");
                    if (sys == null) continue;
                    int m = (int)sys.GetType().GetProperty("Count").GetValue(sys);
                    var sp = sys.GetType().GetProperty("Item");
                    for (int k = 0; k < m; k++)
                    {
                        var s = sp.GetValue(sys, new object[] { k });
                        if (s == null) continue;
                        // The stored element is a base-class wrapper, so its runtime class name
                        // decides whether it is a build option.
                        string tn = ((Il2CppObjectBase)s).Cast<Il2CppSystem.Object>().GetIl2CppType().Name;
                        if (tn != "UnitBuildOptionSimulationData" && tn != "ReserveBuildOptionSimulationData") continue;
                        var bo = CastTo(s, tn);
                        if ((string)Member(bo, "UnitIdentifier") == c.Id) yield return bo;
                    }
                }
            }
            else
            {
                // Any other kind has its cost on its own registered entry.
                var e = Entry(c); if (e != null) yield return e;
            }
        }

        // The types some operations need are only known at run time.

        static object CastTo(object d, string name)
        {
            return typeof(Il2CppObjectBase).GetMethod("Cast").MakeGenericMethod(TypeFor(name)).Invoke(d, null);
        }

        static string SetCost(Change c)
        {
            // Every owner gets the value in both its build cost and its cached combined cost, and
            // in any existing skirmish ResourceCost override.
            int res = ResourceOf(c);
            float value = float.Parse(c.Raw, CultureInfo.InvariantCulture);
            var notes = new List<string>();
            foreach (var o in CostOwners(c))
            {
                foreach (var af in new[] { "_buildCost", "_cachedCombinedBuildCost" })
                {
                    var arr = Member(o, af); if (arr == null) continue;
                    var note = SetCostIn(arr, res, value);
                    if (note != null) notes.Add(af + " " + note);
                }
                var so = Member(o, "_skirmishOverrides");
                if (so != null)
                {
                    // The override's cost array comes back through the out parameter in args[1].
                    object[] args = { "ResourceCost", null };
                    var mi = so.GetType().GetMethod("TryGetResourceCostsOverride");
                    if (mi != null && (bool)mi.Invoke(so, args) && args[1] != null)
                    {
                        var note = SetCostIn(args[1], res, value);
                        if (note != null) notes.Add("skirmish override " + note);
                    }
                }
            }
            // Null means no owner held a cost of this resource, and Apply leaves the change
            // pending.
            return notes.Count == 0 ? null : string.Join(", ", notes);
        }

        // Returns the "old -> new" note, or null when the array has no cost of that resource.

        internal static string SetCostIn(object arr, int res, float value)
        {
            // Only the first element of the requested resource is changed.
            int n = (int)arr.GetType().GetProperty("Length").GetValue(arr);
            var p = arr.GetType().GetProperty("Item");
            for (int i = 0; i < n; i++)
            {
                var co = p.GetValue(arr, new object[] { i });
                // TypeOfResource is an enum or a number, so it is compared through its integer
                // value.
                if (Convert.ToInt32(Member(co, "TypeOfResource")) != res) continue;
                object old = Member(co, "Amount");
                SetMember(co, "Amount", value);
                p.SetValue(arr, co, new object[] { i }); // it's a struct, store the copy back
                return Show(old) + " -> " + Show(value);
            }
            return null;
        }

        // True when a build cost no longer holds the file's value.

        static bool CostDrift(Change c)
        {
            // Only _buildCost is checked, with a tolerance of 0.001, so the cached and override
            // copies are not part of drift detection.
            int res = ResourceOf(c);
            float want = float.Parse(c.Raw, CultureInfo.InvariantCulture);
            foreach (var o in CostOwners(c))
            {
                var arr = Member(o, "_buildCost");
                if (arr == null) continue;
                int n = (int)arr.GetType().GetProperty("Length").GetValue(arr);
                var p = arr.GetType().GetProperty("Item");
                for (int i = 0; i < n; i++)
                {
                    var co = p.GetValue(arr, new object[] { i });
                    if (Convert.ToInt32(Member(co, "TypeOfResource")) != res) continue;
                    if (Math.Abs(Convert.ToSingle(Member(co, "Amount")) - want) > 0.001f) return true;
                }
            }
            return false;
        }

        // The "writable" type is the generic argument when the value is an array element.

        static Type ValueType(object o, Step s)
        {
            // A step with an index on a generic collection writes its element type; for example a
            // List<float> member gives float.
            Type t = MemberType(o, s.Name);
            if (s.Index >= 0 && t.IsGenericType) t = t.GetGenericArguments()[0];
            return t;
        }

        static object Parse(Change c, Type t)
        {
            string s = c.Raw;
            // With no known type the raw text is returned, so a comparison against a null value
            // sees a string.
            if (t == null) return s;
            var inv = CultureInfo.InvariantCulture;
            // Numbers ending in '%' are refused, so the file has to give the new number itself.
            if (s.EndsWith("%"))
            {
                if (t == typeof(float) || t == typeof(int) || t == typeof(double))
                    throw new Exception("percent values are not supported, give the new number");
            }
            if (t == typeof(float)) return float.Parse(s, inv);
            if (t == typeof(double)) return double.Parse(s, inv);
            if (t == typeof(int)) return int.Parse(s, inv);
            // Only "1" and "true" (any case) give true; any other text gives false.
            if (t == typeof(bool)) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (t == typeof(string)) return s;
            if (t.IsEnum)
            {
                int n;
                // Enums take either a number or a member name, ignoring case.
                return int.TryParse(s, out n) ? Enum.ToObject(t, n) : Enum.Parse(t, s, true);
            }
            throw new Exception("cannot set a value of type " + t.Name);
        }

        static bool Equal(object a, object b)
        {
            // Two floats within 0.0001 count as equal, so rounding in the stored value is not read
            // as drift; other values use Equals.
            if (a is float && b is float) return Math.Abs((float)a - (float)b) < 0.0001f;
            return Equals(a, b);
        }

        static string Show(object v)
        {
            // Floats show up to four decimals, so 1.23456 shows as "1.2346" and 40 as "40".
            if (v is float) return ((float)v).ToString("0.####", CultureInfo.InvariantCulture);
            return v?.ToString() ?? "null";
        }
    }
}
