// Starts the plug-in afresh in a temporary game folder, as the stand-in game's loader does, and
// plays the stand-in game's commands. The plug-in keeps static state, so the tests run one at a time.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using Game;
using HarmonyLib;
using KingArt.BattleLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dow4Balance.Tests
{
    static class Play
    {
        static StringWriter output;

        /// <summary>The plug-in's balance folder in this test's game folder.</summary>
        public static string Dir { get; private set; }
        public static string Output { get { return output.ToString(); } }

        /// <summary>A fresh game in its menu, with this balance.txt (none when null), before the loader runs.</summary>
        public static void Prepare(string balance)
        {
            Set(typeof(Balance), "Loaded", false); Set(typeof(Balance), "Errors", 0); Set(typeof(Balance), "lastUnits", -1);
            Set(typeof(Balance), "nextDrift", 0f); Set(typeof(Balance), "dumpPending", false);
            Set(typeof(Notice), "text", null); Set(typeof(Notice), "pending", null);
            foreach (var (type, name) in new[] { (typeof(Balance), "spawnSeen"), (typeof(Costs), "ids"), (typeof(Costs), "seen") })
                ((dynamic)type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
            var harmony = typeof(Rules).GetField("harmony", BindingFlags.Static | BindingFlags.NonPublic);
            ((Harmony)harmony.GetValue(null))?.UnpatchAll("rendanor.dow4balance");
            harmony.SetValue(null, null);
            EngineLoop.Reset();
            Battle.Instance = null;
            Content.Clear();

            Paths.BepInExRootPath = Path.Combine(Directory.CreateTempSubdirectory("dow4balance").FullName, "BepInEx");
            Dir = Path.Combine(Paths.BepInExRootPath, "balance");
            if (balance != null) { Directory.CreateDirectory(Dir); File.WriteAllText(Path.Combine(Dir, "balance.txt"), balance); }
            Console.SetOut(output = new StringWriter());
        }

        /// <summary>Prepares, loads the plug-in and plays the commands.</summary>
        public static string Start(string balance, params string[] commands)
        {
            Prepare(balance);
            Host.LoadPlugins();
            return Run(commands);
        }

        /// <summary>Plays the commands and returns what they printed.</summary>
        public static string Run(params string[] commands)
        {
            int from = output.GetStringBuilder().Length;
            foreach (var c in commands) Host.Command(c);
            return Output.Substring(from);
        }

        public static string Read(string file) { return File.ReadAllText(Path.Combine(Dir, file)); }

        static void Set(Type type, string field, object value)
        {
            type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, value);
        }
    }
}
