/*
 * Hooks Tick onto Unity's static Canvas.willRenderCanvases event, so pending translations are
 * refreshed each time canvases are about to render. Install builds the delegate directly when the
 * event type is a managed delegate. Otherwise it goes through Il2CppInterop's
 * DelegateSupport.ConvertDelegate. Tick limits refreshes to one per 100 ms unless the translation
 * revision has changed.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace ElveLio
{
    internal static class TextMainThread
    {
        private static object _callback;
        private static bool _installing;
        private static long _nextTick;
        private static int _lastTranslationRevision;
        private static bool _reportedFailure;

        internal static void Install(ManualLogSource log)
        {
            // _installing blocks re-entry during an install, and once _callback is set later calls
            // do nothing. A failed install leaves _callback null, so the next call tries again.
            if (_callback != null || _installing)
                return;
            _installing = true;
            try
            {
                var canvasType = AccessTools.TypeByName("UnityEngine.Canvas");
                var add = canvasType?.GetMethod("add_willRenderCanvases", BindingFlags.Public | BindingFlags.Static);
                if (add == null)
                    return;
                var delegateType = add.GetParameters()[0].ParameterType;
                Action action = Tick;
                object converted = null;
                if (typeof(Delegate).IsAssignableFrom(delegateType))
                {
                    // Tick is static, so the delegate is created without a target.
                    converted = Delegate.CreateDelegate(delegateType, action.Method);
                }
                else
                {
                    var supportType = AccessTools.TypeByName("Il2CppInterop.Runtime.DelegateSupport");
                    if (supportType != null)
                        foreach (var candidate in supportType.GetMethods(BindingFlags.Public | BindingFlags.Static))
                            if (candidate.Name == "ConvertDelegate" && candidate.IsGenericMethodDefinition
                                && candidate.GetGenericArguments().Length == 1 && candidate.GetParameters().Length == 1)
                            {
                                converted = candidate.MakeGenericMethod(delegateType).Invoke(null, new object[] { action });
                                break;
                            }
                }
                if (converted == null)
                    return;
                add.Invoke(null, new object[] { converted });
                _callback = converted;
                log?.LogInfo("ElveLio pending text render callback installed");
            }
            catch (Exception exception)
            {
                // Only the first failure is logged, because TextPatcher calls Install on every
                // patching pass.
                if (!_reportedFailure)
                {
                    _reportedFailure = true;
                    log?.LogWarning("ElveLio pending text render callback unavailable: " + exception.GetType().Name);
                }
            }
            finally
            {
                _installing = false;
            }
        }

        internal static void Tick()
        {
            var now = TextRequestStabilizer.Milliseconds();
            var revision = TextTranslator.TranslationRevision;
            // A changed revision bypasses the 100 ms wait: a translation arriving 20 ms after a
            // refresh is applied on the next render, not 80 ms later.
            if (now < _nextTick && revision == _lastTranslationRevision)
                return;
            _lastTranslationRevision = revision;
            _nextTick = now + 100;
            TextTranslator.RefreshPending();
        }
    }
}
