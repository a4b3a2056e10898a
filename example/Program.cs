// Plays the game and BepInEx's loader, and nothing more: it builds a small scene on the stand-in
// engine, loads a built ElveLio.dll as BepInEx does, then runs frames and shows the game's text,
// which it reads from standard input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    internal static class Program
    {
        private const int FrameMilliseconds = 16;
        private const double AfterInputSeconds = 1.5;

        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <path of ElveLio.dll>");
                return 2;
            }

            // The scene is made before the plug-in loads; the UI Text already holds the first line,
            // as a saved scene's text does.
            new GameObject("Canvas").AddComponent<Canvas>();
            var label = new GameObject("Label").AddComponent<Text>();
            label.font = new Font("Arial");
            label.text = Console.ReadLine() ?? string.Empty;
            var title = new GameObject("Title").AddComponent<TextMeshProUGUI>();
            title.font = new TMP_FontAsset { name = "LiberationSans SDF" };
            var field = new GameObject("InputField").AddComponent<InputField>();
            var typed = new GameObject("Typed").AddComponent<Text>();
            typed.transform.parent = field.transform;
            new TMP_FontAsset { name = "NotoSansSC-Regular SDF" };

            BasePlugin plugin = LoadPlugin(args[0]);

            // The game keeps drawing while it waits for the player, so input is read on the side.
            var input = new ConcurrentQueue<string>();
            bool ended = false;
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    input.Enqueue(line);
                }
                Volatile.Write(ref ended, true);
            });
            reader.IsBackground = true;
            reader.Start();

            var clock = Stopwatch.StartNew();
            double quitAt = double.MaxValue;
            string shown = null;
            while (clock.Elapsed.TotalSeconds < quitAt)
            {
                // Read before the queue is drained, so no line that came before the end is missed.
                bool inputEnded = Volatile.Read(ref ended);
                while (input.TryDequeue(out string line))
                {
                    label.text = line;
                    title.text = line;
                    typed.text = line;
                }
                if (inputEnded && quitAt == double.MaxValue)
                {
                    quitAt = clock.Elapsed.TotalSeconds + AfterInputSeconds;
                }

                StandIn.RunFrame();
                string now = "Text=\"" + Shown(label, "m_Text") + "\" TMP=\"" + Shown(title, "m_text") +
                    "\" InputField=\"" + Shown(typed, "m_Text") + "\" | game reads \"" + label.text + "\"";
                if (now != shown)
                {
                    shown = now;
                    Console.WriteLine(now);
                }
                Thread.Sleep(FrameMilliseconds);
            }

            Console.WriteLine("Text font: " + label.font?.name);
            Console.WriteLine("TMP fallbacks: " +
                string.Join(", ", (title.font.fallbackFontAssetTable ?? new()).Select(asset => asset.name)) +
                "; characterSpacing: " + title.characterSpacing);
            plugin?.Unload();
            return 0;
        }

        /// <summary>
        /// Finds the class with BepInPlugin. A BasePlugin (BepInEx 6, IL2CPP) is created and loaded;
        /// a BaseUnityPlugin (BepInEx 5, Mono) is added to a new object of the loader's own.
        /// </summary>
        private static BasePlugin LoadPlugin(string path)
        {
            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(path));
            Type type = assembly.GetTypes().First(candidate => candidate.GetCustomAttribute<BepInPlugin>() != null);
            if (typeof(BasePlugin).IsAssignableFrom(type))
            {
                var plugin = (BasePlugin)Activator.CreateInstance(type);
                plugin.Load();
                return plugin;
            }
            new GameObject("BepInEx_Manager").AddComponent(type);
            return null;
        }

        /// <summary>
        /// What a text component shows is its backing field, which the renderer reads.
        /// </summary>
        private static string Shown(object component, string field)
        {
            return (string)component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(component);
        }
    }
}
