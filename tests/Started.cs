using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Example;
using OneShotRework;
using RoR2;
using RoR2.ContentManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The start, made once for the whole run as the game loads a plugin once, in a folder of its
    /// own whose settings file has one value edited before the plugin reads it.
    /// </summary>
    public abstract class Started
    {
        protected static readonly string ConfigPath;
        static readonly StringWriter output = new StringWriter();
        protected static readonly Game Game;

        static Started()
        {
            string folder = Path.Combine(Path.GetTempPath(), "osp-tests-" + Guid.NewGuid().ToString("N"));
            ConfigPath = Path.Combine(folder, "BepInEx", "config", OneShotReworkPlugin.GUID + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[Timing]\nCooldownTime = 12\n");
            Directory.SetCurrentDirectory(folder);
            System.Console.SetOut(output);
            Game = new Game();
        }

        protected static CharacterBody Player => Game.Player;

        /// <summary>Runs typed lines; gives what they wrote.</summary>
        protected static string Run(params string[] lines)
        {
            int from = output.GetStringBuilder().Length;
            foreach (string line in lines) Game.Run(line);
            return output.ToString().Substring(from);
        }

        protected static int Count(string buff, CharacterBody body = null) =>
            (body ?? Player).GetBuffCount(ContentManager.buffDefs.Single(b => b.name == buff));

        protected static float Health(CharacterBody body = null) => (body ?? Player).healthComponent.health;

        /// <summary>Sets a setting as a user would; it is put back on Dispose.</summary>
        protected static IDisposable Set(string section, string key, string value)
        {
            var entry = Chainloader.PluginInfos[OneShotReworkPlugin.GUID].Instance.Config[section, key];
            string old = entry.ValueText;
            entry.ValueText = value;
            return new Undo(() => entry.ValueText = old);
        }

        /// <summary>Typed lines that put the game back on Dispose.</summary>
        protected static IDisposable After(params string[] lines) => new Undo(() => Run(lines));

        sealed class Undo : IDisposable
        {
            readonly Action undo;
            public Undo(Action undo) { this.undo = undo; }
            public void Dispose() => undo();
        }
    }
}
