/*
 * Holds the plugin's diagnostics and on-screen parts. Plugin.Load prepares the balance folder,
 * rotates its log and attaches an injected Runner component. Runner then calls Balance.Tick about
 * once a second and, on each GUI pass, draws Notice's message and a status line for the loaded
 * balance. Dump writes game entries to text files by reflection over the interop wrappers: it gets
 * a kind's static AllEntries list and walks the properties, fields and indexed items of each
 * entry. Notice hands a message from Show to Draw through a volatile field and shows it for a few
 * seconds, and Plugin.Note is the shared log sink.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using KingArt.BattleLib.Factions;
using Type = System.Type;

namespace Dow4Balance
{
    internal static class Dump
    {
        static string Dir { get { return Path.Combine(Plugin.Dir, "dump"); } }

        // An archive only returns real entries once the game has loaded them, so ask again
        // instead of giving up.
        internal static bool Ready()
        {
            // Any exception, such as the type not being resolvable yet, counts as not ready.
            try { return Count(All(Balance.TypeFor("Unit"))) > 0; } catch { return false; }
        }

        static object All(Type t)
        {
            // AllEntries is looked up on the base type of the given type and invoked as a static
            // method with no arguments.
            return t.BaseType.GetMethod("AllEntries", BindingFlags.Public | BindingFlags.Static).Invoke(null, null);
        }

        static int Count(object list)
        {
            var t = list.GetType();
            // Lists expose Count and arrays expose Length, and Count is tried first.
            return (int)(t.GetProperty("Count") ?? t.GetProperty("Length")).GetValue(list);
        }

        /// <summary>
        /// Each entry of lines is one request: d[0] is the verb, d[1] the kind passed to typeFor,
        /// and for any verb but "list" each later element is an identifier to dump. For example,
        /// {"show","Unit","a","b"} writes Unit_a.txt and Unit_b.txt. A failing request is noted and
        /// the remaining requests still run.
        /// </summary>
        internal static void Run(List<string[]> lines, Func<string, Type> typeFor)
        {
            Directory.CreateDirectory(Dir);
            foreach (var d in lines)
            {
                try
                {
                    var t = typeFor(d[1]);
                    if (t == null) throw new Exception("unknown kind " + d[1]);

                    if (d[0].Equals("list", StringComparison.OrdinalIgnoreCase))
                    {
                        var all = All(t);
                        var item = all.GetType().GetProperty("Item");
                        var names = new List<string>();
                        for (int i = 0, n = Count(all); i < n; i++)
                            names.Add((string)Balance.Member(item.GetValue(all, new object[] { i }), "Identifier"));
                        // An ordinal sort keeps the file order independent of culture.
                        names.Sort(StringComparer.Ordinal);
                        File.WriteAllLines(Path.Combine(Dir, "list_" + d[1] + ".txt"), names);
                        Plugin.Note("listed " + names.Count + " " + d[1]);
                        continue;
                    }

                    for (int i = 2; i < d.Length; i++)
                    {
                        var obj = Balance.Entry(new Balance.Change { Kind = d[1], Id = d[i] });
                        // Identifiers that Balance.Entry does not return are skipped without a
                        // note.
                        if (obj == null) continue;
                        var sb = new StringBuilder();
                        // Each entry gets a fresh seen set, so an object shared by two dumped
                        // entries is printed in full in both files.
                        Write(sb, obj, 0, new HashSet<IntPtr>());
                        File.WriteAllText(Path.Combine(Dir, d[1] + "_" + d[i] + ".txt"), sb.ToString());
                        Plugin.Note("dumped " + d[1] + " " + d[i]);
                    }
                }
                catch (Exception e) { Plugin.Note("dump '" + string.Join(" ", d) + "' failed: " + e.Message); }
            }
        }

        // An item pulled out of an array carries only the base type; cast it to its own type.
        static object Real(object o)
        {
            var il = o as Il2CppObjectBase;
            if (il == null || o is Il2CppSystem.String) return o;
            try
            {
                // Compares the name of the object's IL2CPP runtime type with the wrapper class
                // name. When they differ and Balance.TypeFor knows that name, the generic Cast is
                // invoked through reflection to get a wrapper of the derived type. Any failure
                // returns the object unchanged.
                string declared = il.Cast<Il2CppSystem.Object>().GetIl2CppType().Name;
                if (declared != o.GetType().Name)
                {
                    var t = Balance.TypeFor(declared);
                    if (t != null && t != o.GetType())
                        return typeof(Il2CppObjectBase).GetMethod("Cast").MakeGenericMethod(t).Invoke(o, null);
                }
            }
            catch { }
            return o;
        }

        /// <summary>
        /// These are wrapper bookkeeping properties rather than game data, so dumps leave them out.
        /// </summary>
        static readonly HashSet<string> skip = new HashSet<string> {
            "Pointer", "ObjectClass", "WasCollected", "isWrapped", "pooledPtr", "Il2CppType" };

        // `seen` holds objects already printed, so each is printed once.
        static void Write(StringBuilder sb, object o, int depth, HashSet<IntPtr> seen)
        {
            o = Real(o);
            string indent = new string(' ', depth * 2);
            var il = o as Il2CppObjectBase;
            // Objects are keyed by native pointer, so two wrappers around the same IL2CPP object
            // count as one.
            if (il != null && !seen.Add(il.Pointer)) { sb.AppendLine(indent + "(already shown)"); return; }
            // Nesting stops past depth 5, so a chain prints at most six levels.
            if (depth > 5) { sb.AppendLine(indent + "..."); return; }

            var t = o.GetType();
            var count = t.GetProperty("Count") ?? t.GetProperty("Length");
            var item = t.GetProperty("Item");
            // Anything with Count or Length and an int indexer is printed as a list. The header
            // shows the full count, but only the first 40 items are written.
            if (count != null && item != null && item.GetIndexParameters().Length == 1
                && item.GetIndexParameters()[0].ParameterType == typeof(int))
            {
                int n = (int)count.GetValue(o);
                sb.AppendLine(indent + "[" + n + " items]");
                for (int i = 0; i < Math.Min(n, 40); i++)
                {
                    object v;
                    try { v = item.GetValue(o, new object[] { i }); }
                    catch (Exception e) { sb.AppendLine(indent + "[" + i + "] ! " + e.GetBaseException().Message); continue; }
                    Line(sb, "[" + i + "]", v, depth, seen);
                }
                return;
            }

            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexers are skipped here because they need an argument.
                if (p.GetIndexParameters().Length != 0 || skip.Contains(p.Name)) continue;
                object v;
                // A getter that throws leaves a line with "!" and the base exception's message,
                // and the walk continues.
                try { v = p.GetValue(o); }
                catch (Exception e) { sb.AppendLine(indent + p.Name + " ! " + e.GetBaseException().Message); continue; }
                Line(sb, p.Name, v, depth, seen);
            }
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
                Line(sb, f.Name, f.GetValue(o), depth, seen);
        }

        static void Line(StringBuilder sb, string name, object v, int depth, HashSet<IntPtr> seen)
        {
            string indent = new string(' ', depth * 2);
            if (v == null) { sb.AppendLine(indent + name + " = null"); return; }
            // Strings, primitives and enums print inline. Anything else gets a header with its
            // runtime type name and is expanded one level deeper.
            if (v is string || v.GetType().IsPrimitive || v.GetType().IsEnum || v is Il2CppSystem.String)
            { sb.AppendLine(indent + name + " = " + v); return; }
            var r = Real(v);
            sb.AppendLine(indent + name + " : " + r.GetType().Name);
            Write(sb, r, depth + 1, seen);
        }
    }

    internal static class Notice
    {
        static string text;
        static float until;

        static UnityEngine.GUIStyle style;
        // May be set from another thread, read on the main one in Draw.
        static volatile string pending;

        /// <summary>
        /// Stores the given slot id as the local slot; __result is the name Harmony uses for a
        /// patched method's return value.
        /// </summary>
        internal static void SeenLocalSlot(BattleSlotId __result)
        {
            localSlot = (int)__result;
        }

        internal static void Show(int slot, string message)
        {
            try
            {
                // Messages for other slots are dropped, and so is every message until a positive
                // local slot has been stored, since localSlot starts at -1.
                if (localSlot <= 0 || slot != localSlot) return;
                pending = message;
            }
            catch { }
        }

        static int localSlot = -1;

        internal static string Pretty(string id)
        {
            if (string.IsNullOrEmpty(id)) return "?";
            // Drops the first two underscore-separated parts, then empty parts and two-character
            // parts made of 's' followed by a digit. For example, "x_y_big_s3_gun" becomes "Big
            // gun", and if nothing is left the raw id is returned.
            var words = id.Split('_').Skip(2)
                .Where(p => p.Length > 0 && !(p.Length == 2 && p[0] == 's' && char.IsDigit(p[1])));
            string rest = string.Join(" ", words);
            return rest.Length == 0 ? id : char.ToUpperInvariant(rest[0]) + rest.Substring(1);
        }

        internal static string Near(string id, float metres, HashSet<string> ids, float best)
        {
            string list = string.Join(" or ", ids.Select(Pretty));
            // A best value of float.MaxValue means no candidate was measured, so the message asks
            // for a finished building instead of giving a distance.
            return best == float.MaxValue
                ? $"{Pretty(id)}: needs a finished {list}"
                : $"{Pretty(id)}: target must be within {metres:0} m of your {list} (was {best:0} m)";
        }

        internal static void Draw()
        {
            // Take whatever is waiting first of all.
            // It is cleared in the same step, so a message that Show stores meanwhile waits for
            // the next draw.
            string got = System.Threading.Interlocked.Exchange(ref pending, null);
            // A new message replaces the current one and restarts a 3.5-second window, measured in
            // real time so the game's time scale does not change it.
            if (got != null) { text = got; until = UnityEngine.Time.realtimeSinceStartup + 3.5f; }

            if (text == null || UnityEngine.Time.realtimeSinceStartup > until) return;

            // The style is built on the first draw and reused, so its font size follows the screen
            // height at that moment: 1080 / 55 gives 19, with 14 as the floor.
            if (style == null)
            {
                style = new UnityEngine.GUIStyle
                {
                    fontSize = Math.Max(14, UnityEngine.Screen.height / 55),
                    alignment = UnityEngine.TextAnchor.MiddleCenter,
                    fontStyle = UnityEngine.FontStyle.Bold,
                };
                style.normal.textColor = new UnityEngine.Color(1f, 0.82f, 0.35f, 1f);
            }
            // The band starts at 72% of screen height, spans the full width and is twice the font
            // size tall.
            var area = new UnityEngine.Rect(0, UnityEngine.Screen.height * 0.72f,
                                            UnityEngine.Screen.width, style.fontSize * 2);
            var shadow = new UnityEngine.Rect(area.x + 2, area.y + 2, area.width, area.height);
            // Draws the text first in translucent black, offset 2 pixels as a shadow, then
            // restores the colour and draws the text over it.
            var was = style.normal.textColor;
            style.normal.textColor = new UnityEngine.Color(0f, 0f, 0f, 0.8f);
            UnityEngine.GUI.Label(shadow, text, style);
            style.normal.textColor = was;
            UnityEngine.GUI.Label(area, text, style);
        }
    }

    [BepInPlugin("rendanor.dow4balance", "Dow4Balance", "0.1.6")]
    public class Plugin : BasePlugin
    {
        internal static ManualLogSource L;
        internal static string Dir;

        public override void Load()
        {
            L = Log;
            // Dir must be set before Rotate and before anything calls Note, which writes into it.
            Dir = Path.Combine(Paths.BepInExRootPath, "balance");
            Directory.CreateDirectory(Dir);
            Rotate(Path.Combine(Dir, "log.txt"));
            // The Runner type must be registered with IL2CPP before AddComponent can attach it.
            ClassInjector.RegisterTypeInIl2Cpp<Runner>();

            AddComponent<Runner>();
            L.LogInfo("Dow4Balance loaded, balance folder " + Dir);
        }

        static void Rotate(string path)
        {
            try
            {
                // A log over 1 MiB is moved to log.old.txt, replacing any earlier one, and a new
                // log.txt starts on the next Note.
                if (File.Exists(path) && new FileInfo(path).Length > 1024 * 1024)
                    File.Move(path, Path.ChangeExtension(path, ".old.txt"), true);
            }
            catch { }
        }

        internal static void Note(string line)
        {
            // Each sink has its own try, so a failed file write still leaves the BepInEx log line
            // and Note never throws to its caller.
            try { L.LogInfo(line); } catch { }
            try
            {
                File.AppendAllText(Path.Combine(Dir, "log.txt"),
                    DateTime.Now.ToString("MM-dd HH:mm:ss ") + line + "\n");
            }
            catch { }
        }
    }

    // A component gives us Update without Harmony, so there is no patching to get wrong.
    public class Runner : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop needs this native-pointer constructor to create instances of an injected
        /// type.
        /// </summary>
        public Runner(IntPtr p) : base(p) { }
        float next = 3f;
        void Update()
        {
            // The first tick waits until 3 seconds of real time have passed, and later ticks come
            // about once a second.
            if (UnityEngine.Time.realtimeSinceStartup < next) return;
            next = UnityEngine.Time.realtimeSinceStartup + 1f;
            try { Balance.Tick(); }
            catch (Exception e) { Plugin.Note("tick failed: " + e); }
        }

        UnityEngine.GUIStyle style;

        void OnGUI()
        {
            try { Notice.Draw(); } catch { }

            // No status line is drawn while nothing is loaded or the balance name is "none".
            if (!Balance.Loaded || Balance.Name == "none") return;
            if (style == null)
            {
                // Built once: on a 1080-pixel screen the font is 1080 / 90 = 12, and it is never
                // under 11.
                style = new UnityEngine.GUIStyle { fontSize = Math.Max(11, UnityEngine.Screen.height / 90) };
                style.normal.textColor = new UnityEngine.Color(1f, 0.85f, 0.4f, 0.75f);
            }
            string label = $"Balance v0.1.6: {Balance.Name}  #{Balance.Hash}  {Balance.Done}/{Balance.Total} active";
            if (Balance.Errors > 0) label += $"  {Balance.Errors} errors";
            // The label sits at the bottom-left, its two-line-high box ending 6 pixels above the
            // screen edge.
            UnityEngine.GUI.Label(new UnityEngine.Rect(8, UnityEngine.Screen.height - style.fontSize * 2 - 6,
                                                       UnityEngine.Screen.width, style.fontSize * 2), label, style);
        }
    }
}
