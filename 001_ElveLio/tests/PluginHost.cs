using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElveLio.Tests
{
    /// <summary>
    /// Harmony's patches and the translator's state are process-wide, so every test of a process
    /// runs in this one collection, each with texts of its own.
    /// </summary>
    [CollectionDefinition(Name)]
    public sealed class PluginCollection : ICollectionFixture<PluginHost>
    {
        public const string Name = "Plugin";
    }

    /// <summary>
    /// Plays the game and BepInEx's loader once per test process, as the example does: the bridge
    /// folder gets its tables, the scene its canvas and shipped font, then the plug-in loads.
    /// </summary>
    public sealed class PluginHost
    {
        public static readonly string Folder = Path.GetDirectoryName(typeof(ObmerexPlugin).Assembly.Location);

        public PluginHost()
        {
            foreach (string file in Directory.GetFiles(Folder, "*.tsv"))
                File.Delete(file);
            Append("settings.tsv", "OverrideFont\ttrue", "FontSpacing\t2");
            Append("translations.tsv", Id("Start Game") + "\t开始游戏", Id("Continue") + "\t继续", Id("Save Game") + "\t保存游戏");
            Append("templates.tsv", "unity:HP __OBMEREX_DYNAMIC_0__/__OBMEREX_DYNAMIC_1__\t生命 __OBMEREX_DYNAMIC_0__/__OBMEREX_DYNAMIC_1__",
                "unity:MP __OBMEREX_DYNAMIC_0__/__OBMEREX_DYNAMIC_1__\t法力 __OBMEREX_DYNAMIC_0__/__OBMEREX_DYNAMIC_1__");
            Append("ignored.tsv", Id("MP 3/9"));
            new GameObject("Canvas").AddComponent<Canvas>();
            new TMP_FontAsset { name = "NotoSansSC-Regular SDF" };
#if MONO
            // A saved scene's text, there before the plug-in loads.
            Preloaded = NewText("Continue");
            new GameObject("BepInEx_Manager").AddComponent<ObmerexPlugin>();
#else
            Plugin = new ObmerexPlugin();
            Plugin.Load();
#endif
        }

#if MONO
        public Text Preloaded { get; }
#else
        public ObmerexPlugin Plugin { get; }
#endif

        public static string Id(string text)
        {
            return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        public static void Append(string file, params string[] rows)
        {
            File.AppendAllText(Path.Combine(Folder, file), string.Concat(Array.ConvertAll(rows, row => row + "\n")));
        }

        public static string[] Lines(string file)
        {
            string path = Path.Combine(Folder, file);
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        public static Text NewText(string text = null)
        {
            var component = new GameObject("Text").AddComponent<Text>();
            if (text != null)
                component.text = text;
            return component;
        }

        /// <summary>
        /// What a text component shows is its backing field, which the renderer reads.
        /// </summary>
        public static string Shown(object component)
        {
            string field = component is TMP_Text ? "m_text" : "m_Text";
            return (string)component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(component);
        }

        /// <summary>
        /// Runs frames at about 60 a second until the condition holds or the time is up.
        /// </summary>
        public static bool RunUntil(Func<bool> condition, int milliseconds = 3000)
        {
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < milliseconds)
            {
                StandIn.RunFrame();
                if (condition())
                    return true;
                Thread.Sleep(16);
            }
            return false;
        }

        public static void RunFor(int milliseconds)
        {
            RunUntil(() => false, milliseconds);
        }
    }
}
