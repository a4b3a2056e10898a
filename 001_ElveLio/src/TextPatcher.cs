/*
 * Uses Harmony to patch the string setters, and their getters, of the listed UI text component
 * types. The setter prefix swaps the incoming value for TextTranslator's result and captures the
 * reveal color when the text changed. The postfix reports the display and restores that color. The
 * getter postfix passes the returned text through TextTranslator.GetGameText. Types that are not
 * loaded yet are retried from AppDomain.AssemblyLoad, and the handler removes itself once every
 * listed type is settled. PatchLock guards the shared sets.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace ElveLio
{
    internal static class TextPatcher
    {
        private static readonly string[] TargetTypes =
        {
            "UnityEngine.UI.Text", "TMPro.TMP_Text", "TMPro.TextMeshProUGUI",
            "TMPro.TextMeshPro", "SuperTextMesh"
        };
        /// <summary>
        /// Holds setter base definitions, so a setter reached through several listed types is
        /// patched only once.
        /// </summary>
        private static readonly HashSet<MethodBase> PatchedMethods = new HashSet<MethodBase>();
        /// <summary>
        /// Holds only type names that resolved; a name that does not resolve yet stays out, so
        /// later passes retry it.
        /// </summary>
        private static readonly HashSet<string> SettledTypes = new HashSet<string>();
        /// <summary>
        /// Makes each failing type warn only once.
        /// </summary>
        private static readonly HashSet<string> ReportedFailures = new HashSet<string>();
        private static readonly object PatchLock = new object();
        private static readonly string[] TextProperties = { "text", "Text" };
        private static BridgeRuntime _runtime;
        private static ManualLogSource _log;
        private static bool _assemblyHookAttached;

        public static void Install(BridgeRuntime runtime, ManualLogSource log)
        {
            // A null argument keeps the earlier value, so a repeated install cannot clear it.
            _runtime = runtime ?? _runtime;
            _log = log ?? _log;
            PatchPending();
        }

        public static bool IsActive
        {
            get { lock (PatchLock) return PatchedMethods.Count > 0; }
        }

        private static void PatchPending()
        {
            var harmony = new Harmony(ObmerexPlugin.PluginGuid);
            // Called on every pass; TextMainThread.Install returns at once after its callback is
            // set.
            TextMainThread.Install(_log);
            foreach (var typeName in TargetTypes)
            {
                lock (PatchLock)
                    if (SettledTypes.Contains(typeName))
                        continue;
                TryPatch(harmony, typeName);
            }
            EnsureAssemblyHook();
        }

        private static void EnsureAssemblyHook()
        {
            lock (PatchLock)
            {
                // The handler is attached at most once, and not at all when every type is already
                // settled.
                if (_assemblyHookAttached || SettledTypes.Count >= TargetTypes.Length)
                    return;
                _assemblyHookAttached = true;
            }
            AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
        }

        private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            try
            {
                // Each assembly load retries the unsettled types, and exceptions are dropped so
                // the load event is never disturbed.
                PatchPending();
                lock (PatchLock)
                {
                    if (SettledTypes.Count >= TargetTypes.Length)
                    {
                        AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
                        _assemblyHookAttached = false;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static void TryPatch(Harmony harmony, string typeName)
        {
            try
            {
                var type = AccessTools.TypeByName(typeName);
                if (type == null)
                    return;

                foreach (var propertyName in TextProperties)
                    TryPatchProperty(harmony, type, typeName, propertyName);
                // A resolved type counts as settled even when neither property could be patched,
                // so it is not tried again.
                MarkSettled(typeName);
            }
            catch (Exception exception)
            {
                lock (PatchLock)
                    if (!ReportedFailures.Add(typeName))
                        return;
                _log?.LogWarning("ElveLio failed to patch " + typeName + ": " + exception.Message);
                _runtime?.RecordEvent("warning", "挂接 " + typeName + " 失败: " + exception.Message);
            }
        }

        private static bool TryPatchProperty(Harmony harmony, Type type, string typeName, string propertyName)
        {
            var setter = AccessTools.PropertySetter(type, propertyName);
            var parameters = setter?.GetParameters();
            // Only a setter taking a single string is accepted; anything else is skipped and
            // reports false.
            if (parameters == null || parameters.Length != 1 || parameters[0].ParameterType != typeof(string))
                return false;
            // The setter is mapped to its base definition, which is also the key kept in
            // PatchedMethods.
            setter = setter.GetBaseDefinition();
            lock (PatchLock)
                if (PatchedMethods.Contains(setter))
                    return true;

            var prefix = new HarmonyMethod(typeof(TextPatcher).GetMethod("Prefix", BindingFlags.NonPublic | BindingFlags.Static));
            var postfix = new HarmonyMethod(typeof(TextPatcher).GetMethod("Postfix", BindingFlags.NonPublic | BindingFlags.Static));
            harmony.Patch(setter, prefix, postfix);
            var getter = AccessTools.PropertyGetter(type, propertyName)?.GetBaseDefinition();
            if (getter != null)
                harmony.Patch(getter, postfix: new HarmonyMethod(typeof(TextPatcher).GetMethod("GetterPostfix", BindingFlags.NonPublic | BindingFlags.Static)));

            lock (PatchLock)
                PatchedMethods.Add(setter);
            _log?.LogInfo("ElveLio patched " + typeName + "." + propertyName);
            _runtime?.RecordEvent("patch", "已挂接 " + typeName + "." + propertyName);
            return true;
        }

        private static void MarkSettled(string typeName)
        {
            lock (PatchLock)
                SettledTypes.Add(typeName);
        }

        private static void Prefix(object __instance, ref string value, ref object __state)
        {
            __state = null;
            var runtime = ObmerexPlugin.Runtime;
            // The prefix leaves the value as given while TextTranslator.IsDisplayAccess is set,
            // and for input field text.
            if (runtime == null || __instance == null || TextTranslator.IsDisplayAccess)
                return;
            if (TextTranslator.IsInputFieldText(__instance))
                return;
            // Any exception leaves value untouched, so the setter runs with the original text.
            try
            {
                var translated = TextTranslator.Translate(runtime, __instance, value);
                // The color is captured only when the value actually changes. That non-null
                // __state is what tells the postfix to restore it.
                if (!string.Equals(translated, value, StringComparison.Ordinal))
                    __state = TextTranslator.CaptureRevealColor(__instance, __instance.GetType());
                value = translated;
            }
            catch (Exception)
            {
            }
        }

        private static void Postfix(object __instance, object __state)
        {
            // Runs even when nothing was translated, and before the null check.
            TextTranslator.TranslationWasDisplayed(__instance);
            if (__instance == null || __state == null)
                return;
            TextTranslator.RestoreRevealColor(__instance, __instance.GetType(), __state);
        }

        private static void GetterPostfix(object __instance, ref string __result)
        {
            // Every read of the patched property goes through TextTranslator, which decides what
            // the caller sees.
            __result = TextTranslator.GetGameText(__instance, __result);
        }
    }
}
