using System;
using System.IO;
using HarmonyLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Guilds.Tests
{
    /// <summary>Boots the stand-in game with the plug-in once, as the example does; each test then
    /// opens a world of its own (a new data file, a new local player with an empty inventory).</summary>
    public class GameFixture
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "guilds-tests-" + Guid.NewGuid().ToString("N"));
        public static string Boot = "";
        static int _worlds;

        public GameFixture()
        {
            Directory.CreateDirectory(Root);
            Boot = Capture(() => Host.Boot(Root, false, "boot", typeof(Plugin).Assembly));
        }

        public static string ConfigDir => BepInEx.Paths.ConfigPath;

        /// <summary>Opens a new world with a name of its own and returns that name.</summary>
        public static string NewWorld()
        {
            string name = "w" + ++_worlds;
            Capture(() => Host.OpenWorld(name));
            return name;
        }

        /// <summary>Ragnar founds a guild in the window, paying the founding cost in carried coins.</summary>
        public static string Found(string name, string tag)
        {
            return Play("spawn Coins 1000", "key F9", "click FOUND", "fill 1 " + name, "fill 2 " + tag, "click Found the guild", "key Escape");
        }

        /// <summary>Does the player's actions, one line each, and returns what the player saw.</summary>
        public static string Play(params string[] lines)
        {
            return Capture(() => { foreach (string l in lines) Host.Do(l); });
        }

        /// <summary>Runs an action with these settings changed in the game (the "set" action), then puts them back.</summary>
        public static void With(Action a, params (BepInEx.Configuration.ConfigEntryBase entry, object value)[] set)
        {
            object[] old = new object[set.Length];
            for (int i = 0; i < set.Length; i++) { old[i] = set[i].entry.BoxedValue; Play(Set(set[i].entry, set[i].value)); }
            try { a(); }
            finally { for (int i = 0; i < set.Length; i++) Play(Set(set[i].entry, old[i])); }
        }

        static string Set(BepInEx.Configuration.ConfigEntryBase entry, object value)
        {
            return "set \"" + entry.Definition.Section + "\" " + entry.Definition.Key + " \"" + Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) + "\"";
        }

        /// <summary>Starts the game anew as its own process (the example) in a folder, with the given
        /// input lines, and returns what it printed.</summary>
        public static string Start(string dir, string input, params string[] args)
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "example", "bin",
                new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0", "Example.dll");
            var psi = new System.Diagnostics.ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.ArgumentList.Add(dll);
            foreach (string a in args) psi.ArgumentList.Add(a);
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                p.StandardInput.Write(input);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        public static string Capture(Action a)
        {
            TextWriter old = System.Console.Out;
            StringWriter w = new StringWriter();
            System.Console.SetOut(w);
            try { a(); }
            finally { System.Console.SetOut(old); }
            return w.ToString();
        }
    }

    /// <summary>Real time passes: the UTC clock the server reads runs this many hours ahead until
    /// disposed (a test-only patch of DateTime.UtcNow; the project's code is built unoptimised
    /// here, so no caller inlines the clock past the patch).</summary>
    public sealed class Later : IDisposable
    {
        static TimeSpan _by;
        readonly Harmony _h = new Harmony("guilds.tests.clock");
        public Later(double hours)
        {
            _by = TimeSpan.FromHours(hours);
            _h.Patch(AccessTools.PropertyGetter(typeof(DateTime), nameof(DateTime.UtcNow)), postfix: new HarmonyMethod(typeof(Later), nameof(Shift)));
        }
        static void Shift(ref DateTime __result) { __result += _by; }
        public void Dispose() { _h.UnpatchAll(_h.Id); _by = TimeSpan.Zero; }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }
}
