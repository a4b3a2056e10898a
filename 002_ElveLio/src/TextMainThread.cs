/*
 * Lets the pending-text refresh run on Unity's main thread from two sources, the render callback
 * installed here and the per-frame PollDriver. Both go through Tick and so share one throttle.
 * Install reaches Canvas by reflection and adapts the callback to whatever delegate type the event
 * declares. It is attempted each time TextPatcher scans for types, until one attempt succeeds.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace ElveLio
{
    // Registers a Canvas.willRenderCanvases callback that refreshes pending
    // text at most every 100 ms, or sooner when the translation revision
    // changes.
    internal static class TextMainThread
    {
        /// <summary>
        /// Holds the registered delegate; when it is non-null, installation has succeeded and later
        /// calls return at once.
        /// </summary>
        private static object _callback;
        /// <summary>
        /// Blocks a nested Install while one is running; it is cleared in finally whatever the
        /// outcome.
        /// </summary>
        private static bool _installing;
        private static long _nextTick;
        private static int _lastTranslationRevision;
        private static bool _reportedFailure;

        internal static void Install(ManualLogSource log)
        {
            if (_callback != null || _installing)
            {
                return;
            }
            _installing = true;
            try
            {
                var canvasType = AccessTools.TypeByName(
                    "UnityEngine.Canvas");
                var registration = canvasType?.GetMethod(
                    "add_willRenderCanvases",
                    BindingFlags.Public | BindingFlags.Static);
                if (registration == null)
                {
                    // Without the event, Install returns without logging and _callback stays null,
                    // so a later call tries again.
                    return;
                }
                var delegateType = registration.GetParameters()[0]
                    .ParameterType;
                // Tick is static, so its MethodInfo alone is enough to build a delegate of the
                // event's own type.
                Action callback = Tick;
                object converted = null;
                if (typeof(Delegate)
                    .IsAssignableFrom(delegateType))
                {
                    converted = Delegate.CreateDelegate(
                        delegateType, callback.Method);
                }
                else
                {
                    // IL2CPP events need an interop delegate; convert it
                    // reflectively so Mono builds need no interop reference.
                    var delegateSupport = AccessTools.TypeByName(
                        "Il2CppInterop.Runtime.DelegateSupport");
                    if (delegateSupport != null)
                    {
                        // Uses the first public static generic ConvertDelegate with one type
                        // argument and one parameter, instantiated with the event's delegate type.
                        foreach (var method in delegateSupport.GetMethods(
                            BindingFlags.Public | BindingFlags.Static))
                        {
                            if (method.Name != "ConvertDelegate" ||
                                !method.IsGenericMethodDefinition ||
                                method.GetGenericArguments().Length != 1 ||
                                method.GetParameters().Length != 1)
                            {
                                continue;
                            }
                            converted = method.MakeGenericMethod(
                                delegateType).Invoke(
                                null, new object[] { callback });
                            break;
                        }
                    }
                }
                // If no conversion was possible, nothing is registered and nothing is logged.
                if (converted == null)
                {
                    return;
                }
                registration.Invoke(null, new object[] { converted });
                // Stored only after registration succeeded, so an exception from registration
                // leaves later retries open.
                _callback = converted;
                log?.LogInfo(
                    "ElveLio pending text render callback installed");
            }
            catch (Exception ex)
            {
                // Only the first failure is logged, so repeated retries do not repeat the warning.
                if (!_reportedFailure)
                {
                    _reportedFailure = true;
                    log?.LogWarning(
                        "ElveLio pending text render callback " +
                        "unavailable: " + ex.GetType().Name);
                }
            }
            finally
            {
                _installing = false;
            }
        }

        internal static void Tick()
        {
            // Uses the same Stopwatch clock as the stabilizer.
            long now = TextRequestStabilizer.Milliseconds();
            int revision = TextTranslator.TranslationRevision;
            // With _nextTick at 1100 and an unchanged revision, a call at 1050 returns early.
            // After a revision change, the same call refreshes and moves _nextTick to 1150.
            if (now < _nextTick && revision == _lastTranslationRevision)
            {
                return;
            }
            _lastTranslationRevision = revision;
            _nextTick = now + 100;
            TextTranslator.RefreshPending();
        }
    }
}
