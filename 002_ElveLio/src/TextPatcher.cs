/*
 * Hooks the string text setters and getters of several Unity UI and TextMesh Pro text types with
 * Harmony. The setter prefix swaps the incoming string for TextTranslator's result and captures a
 * reveal color when the text changed; the postfix then restores that color and reports the
 * display. The getter postfix lets TextTranslator choose what game code reads back. Types not yet
 * loaded are retried on each assembly load until every target type is settled.
 * TextRequestStabilizer, defined below, is the time-based gate that decides when a text is ready
 * to publish.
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
        /// <summary>
        /// Types are looked up by name at run time, so absent ones are skipped until a later
        /// assembly load provides them.
        /// </summary>
        private static readonly string[] TargetTypes =
        {
            "UnityEngine.UI.Text",
            "TMPro.TMP_Text",
            "TMPro.TextMeshProUGUI",
            "TMPro.TextMeshPro",
            "SuperTextMesh"
        };

        /// <summary>
        /// May be called more than once; null arguments keep the runtime and log from an earlier
        /// call.
        /// </summary>
        public static void Install(BridgeRuntime runtime, ManualLogSource log)
        {
            _runtime = runtime ?? _runtime;
            _log = log ?? _log;
            PatchPending();
        }

        /// <summary>
        /// True once at least one setter is patched; PollDriver then polls every 1 s instead of
        /// every 0.2 s.
        /// </summary>
        public static bool IsActive
        {
            get { lock (PatchLock) { return PatchedMethods.Count > 0; } }
        }

        private static BridgeRuntime _runtime;
        private static ManualLogSource _log;
        /// <summary>
        /// Keyed by each setter's base definition, so types that resolve to the same method are
        /// patched once.
        /// </summary>
        private static readonly HashSet<MethodBase> PatchedMethods =
            new HashSet<MethodBase>();
        /// <summary>
        /// A type is settled once it was found and its properties were checked without an
        /// exception; settled types are not scanned again.
        /// </summary>
        private static readonly HashSet<string> SettledTypes =
            new HashSet<string>();
        /// <summary>
        /// Holds type names whose failure was already reported, so each warning appears once.
        /// </summary>
        private static readonly HashSet<string> ReportedFailures =
            new HashSet<string>();
        private static readonly object PatchLock = new object();
        private static bool _assemblyHookAttached;

        private static readonly string[] TextProperties = { "text", "Text" };

        private static void PatchPending()
        {
            // The same Harmony id is used on every call, so all patches belong to one owner.
            var harmony = new Harmony(ObmerexPlugin.PluginGuid);
            TextMainThread.Install(_log);
            foreach (var typeName in TargetTypes)
            {
                // The lock is released before TryPatch, which takes it again in smaller steps.
                lock (PatchLock)
                {
                    if (SettledTypes.Contains(typeName))
                    {
                        continue;
                    }
                }

                TryPatch(harmony, typeName);
            }
            EnsureAssemblyHook();
        }

        /// <summary>
        /// Attaches the assembly-load handler at most once, and not at all when every target type
        /// is already settled.
        /// </summary>
        private static void EnsureAssemblyHook()
        {
            lock (PatchLock)
            {
                if (_assemblyHookAttached ||
                    SettledTypes.Count >= TargetTypes.Length)
                {
                    return;
                }
                _assemblyHookAttached = true;
            }
            // Subscribed outside the lock; the flag set under the lock keeps a second caller from
            // subscribing twice.
            AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
        }

        private static void OnAssemblyLoad(object sender,
                                           AssemblyLoadEventArgs args)
        {
            // Exceptions are swallowed so that patching never disturbs an assembly load.
            try
            {
                // A newly loaded assembly may provide a missing type, so the whole unsettled list
                // is retried.
                PatchPending();
                lock (PatchLock)
                {
                    // Once every target type is settled, the handler detaches itself and clears
                    // the flag.
                    if (SettledTypes.Count >= TargetTypes.Length)
                    {
                        AppDomain.CurrentDomain.AssemblyLoad -=
                            OnAssemblyLoad;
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
                Type type = AccessTools.TypeByName(typeName);
                // A type that is not yet loaded is not settled, so the next assembly load retries
                // it.
                if (type == null)
                {
                    return;
                }

                foreach (string propertyName in TextProperties)
                {
                    TryPatchProperty(harmony, type, typeName, propertyName);
                }
                // A type is settled even when neither property had a patchable setter, such as a
                // type without a string text setter.
                MarkSettled(typeName);
            }
            catch (Exception ex)
            {
                lock (PatchLock)
                {
                    // HashSet.Add returns false for a name already reported, so repeat failures
                    // stay quiet. A failed type is not settled and is retried on later loads.
                    if (!ReportedFailures.Add(typeName))
                    {
                        return;
                    }
                }
                _log?.LogWarning("ElveLio failed to patch " +
                                 typeName + ": " + ex.Message);
                _runtime?.RecordEvent(
                    "warning", "挂接 " + typeName + " 失败: " + ex.Message);
            }
        }

        private static bool TryPatchProperty(Harmony harmony, Type type,
                                             string typeName,
                                             string propertyName)
        {
            MethodInfo setter = AccessTools.PropertySetter(type, propertyName);
            ParameterInfo[] parameters =
                setter?.GetParameters();
            // Only setters with exactly one string parameter are patched; a missing property or
            // setter returns false without patching.
            if (parameters == null || parameters.Length != 1 ||
                parameters[0].ParameterType != typeof(string))
            {
                return false;
            }

            // The base definition is the duplicate-check key, so types that share an inherited
            // setter resolve to one entry in PatchedMethods.
            setter = setter.GetBaseDefinition();
            lock (PatchLock)
            {
                if (PatchedMethods.Contains(setter))
                {
                    return true;
                }
            }

            var prefix = new HarmonyMethod(
                typeof(TextPatcher).GetMethod(
                    "Prefix", BindingFlags.Static | BindingFlags.NonPublic));
            var postfix = new HarmonyMethod(
                typeof(TextPatcher).GetMethod(
                    "Postfix",
                    BindingFlags.Static | BindingFlags.NonPublic));
            // Harmony injects __instance, the setter's value argument (matched by name), and a
            // __state shared by the prefix and postfix of the same call.
            harmony.Patch(setter,
                          prefix: prefix,
                          postfix: postfix);

            // Patch the matching getter too, so game code reads back its own
            // text rather than the translation.
            MethodInfo getter = AccessTools.PropertyGetter(type,
                                                           propertyName);
            if (getter != null)
            {
                getter = getter.GetBaseDefinition();
                harmony.Patch(
                    getter,
                    postfix: new HarmonyMethod(
                        typeof(TextPatcher).GetMethod(
                            "GetterPostfix",
                            BindingFlags.Static | BindingFlags.NonPublic)));
            }

            // Recorded only after the setter and getter patches were both applied without an
            // exception.
            lock (PatchLock)
            {
                PatchedMethods.Add(setter);
            }
            _log?.LogInfo("ElveLio patched " + typeName + "." +
                          propertyName);
            _runtime?.RecordEvent(
                "patch", "已挂接 " + typeName + "." + propertyName);
            return true;
        }

        private static void MarkSettled(string typeName)
        {
            lock (PatchLock)
            {
                SettledTypes.Add(typeName);
            }
        }

        /// <summary>
        /// Harmony prefix on each patched setter. Because value is passed by ref, the game's setter
        /// stores whatever is assigned to it here.
        /// </summary>
        private static void Prefix(object __instance,
                                   ref string value,
                                   ref object __state)
        {
            // __state stays null unless the text actually changed, which tells the postfix whether
            // a color needs restoring.
            __state = null;
            BridgeRuntime runtime = ObmerexPlugin.Runtime;
            if (runtime == null || __instance == null)
            {
                return;
            }
            if (TextTranslator.IsDisplayAccess)
            {
                return;
            }
            // Editable input fields are never translated.
            if (TextTranslator.IsInputFieldText(__instance))
            {
                return;
            }
            try
            {
                string translated =
                    TextTranslator.Translate(runtime, __instance, value);
                // An ordinally different string is the only trigger for capturing the reveal color
                // before the new text is stored.
                if (!string.Equals(translated, value, StringComparison.Ordinal))
                {
                    __state = TextTranslator.CaptureRevealColor(
                        __instance, __instance.GetType());
                }
                value = translated;
            }
            catch (Exception)
            {
                // Never block the game's own text writes.
            }
        }

        private static void Postfix(object __instance, object __state)
        {
            // Reported for every write, including skipped and unchanged ones, before the null
            // checks.
            TextTranslator.TranslationWasDisplayed(__instance);
            if (__instance == null || __state == null)
            {
                return;
            }
            TextTranslator.RestoreRevealColor(
                __instance, __instance.GetType(), __state);
        }

        private static void GetterPostfix(object __instance,
                                          ref string __result)
        {
            // Through the ref __result, TextTranslator replaces the value the original getter
            // returned.
            __result = TextTranslator.GetGameText(__instance, __result);
        }
    }

    // Tracks each component's text and decides when it has stopped changing
    // long enough to be translated, adapting to typewriter-style reveals.
    internal sealed class TextRequestStabilizer
    {
        /// <summary>
        /// The default quiet period before a text publishes; it is also the floor once three growth
        /// steps have been seen.
        /// </summary>
        internal const int InitialQuietMilliseconds = 250;
        /// <summary>
        /// The quiet period for texts of three characters or fewer, and for reveals with fewer than
        /// three growth steps, whose pace is not yet known.
        /// </summary>
        internal const int UnknownTypingQuietMilliseconds = 750;

        /// <summary>
        /// Per-component state. Text is the latest snapshot and Published is the text released
        /// (null while waiting). ChangedAt and Delay time the quiet period, and GrowthIntervals is
        /// a ring of the last four gaps between growth steps.
        /// </summary>
        private sealed class Observation
        {
            /// <summary>
            /// Weak, so Flush can drop the slot of a component that has been collected.
            /// </summary>
            internal WeakReference Target;
            internal string Text;
            internal string Published;
            internal long ChangedAt;
            internal long Delay;
            internal bool Typing;
            internal int GrowthCount;
            internal readonly long[] GrowthIntervals = new long[4];
        }

        private readonly System.Func<long> _clock;
        /// <summary>
        /// Keys slots by component without keeping the component alive.
        /// </summary>
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable
            <object, Observation> _slots =
            new System.Runtime.CompilerServices.ConditionalWeakTable
                <object, Observation>();
        /// <summary>
        /// Slots waiting for publication, or published and waiting for Applied; Flush and
        /// PendingTargets scan this set.
        /// </summary>
        private readonly HashSet<Observation> _pending =
            new HashSet<Observation>();
        /// <summary>
        /// Texts published before, capped at 4096 by clearing the whole set. A later non-typing
        /// write of one of them publishes at once.
        /// </summary>
        private readonly HashSet<string> _confirmed =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Abandoned reveals, handed out by the next Flush.
        /// </summary>
        private readonly Queue<string> _departed =
            new Queue<string>();
        private readonly object _gate = new object();

        /// <summary>
        /// Takes an optional clock returning milliseconds; null selects Milliseconds.
        /// </summary>
        internal TextRequestStabilizer(System.Func<long> clock = null)
        {
            _clock = clock ?? Milliseconds;
        }

        // Milliseconds from the high-resolution Stopwatch, computed without
        // overflowing the tick count.
        internal static long Milliseconds()
        {
            long ticks = System.Diagnostics.Stopwatch.GetTimestamp();
            long frequency = System.Diagnostics.Stopwatch.Frequency;
            // With a frequency of 10,000,000 and 25,000,000 ticks, the first term gives 2000 and
            // the remainder 5,000,000 gives 500, for 2500 ms. Splitting the division this way
            // avoids multiplying the full tick count by 1000.
            return ticks / frequency * 1000L +
                   ticks % frequency * 1000L / frequency;
        }

        /// <summary>
        /// Returns the text currently published for the component, or null while it is still
        /// waiting. complete publishes at once, and remember adds the text to _confirmed.
        /// </summary>
        internal string Observe(object component, string text,
                                bool complete = false, bool remember = true)
        {
            lock (_gate)
            {
                // A new slot starts with Text null, so a first write of null matches it and
                // returns null.
                Observation slot = _slots.GetValue(
                    component, key => new Observation
                    {
                        Target = new WeakReference(key)
                    });
                if (string.Equals(text, slot.Text, StringComparison.Ordinal))
                {
                    // An unchanged text is published only by a complete write.
                    if (complete && !string.IsNullOrEmpty(text))
                    {
                        slot.Published = text;
                        if (remember)
                        {
                            if (_confirmed.Count >= 4096)
                            {
                                _confirmed.Clear();
                            }
                            _confirmed.Add(text);
                        }
                    }
                    return slot.Published;
                }
                long now = _clock();
                // Growth means the new text extends the previous snapshot, as "Hel" then "Hello"
                // does.
                bool grewFromSnapshot = !string.IsNullOrEmpty(slot.Text) &&
                                        !string.IsNullOrEmpty(text) &&
                                        text.StartsWith(
                                            slot.Text, StringComparison.Ordinal);
                // A new text that is a prefix of the old one, as "Hello" then "Hell" is, does not
                // count as abandoning the reveal.
                bool correctedCompletePrefix = !string.IsNullOrEmpty(text) &&
                                               slot.Text != null &&
                                               slot.Text.StartsWith(
                                                   text, StringComparison.Ordinal);
                // Remember an abandoned, unpublished reveal of at least four
                // characters.
                if (!grewFromSnapshot && !correctedCompletePrefix &&
                    slot.Typing && slot.Published == null &&
                    slot.Text.Length >= 4)
                {
                    _departed.Enqueue(slot.Text);
                }
                if (grewFromSnapshot)
                {
                    slot.Typing = true;
                    // Adapt the quiet period to the observed reveal cadence.
                    slot.GrowthIntervals[slot.GrowthCount %
                                         slot.GrowthIntervals.Length] =
                        System.Math.Max(0, now - slot.ChangedAt);
                    slot.GrowthCount++;
                    long largestInterval = 0;
                    foreach (long interval in slot.GrowthIntervals)
                    {
                        if (interval > largestInterval)
                        {
                            largestInterval = interval;
                        }
                    }
                    int quietMilliseconds = slot.GrowthCount >= 3
                        ? InitialQuietMilliseconds
                        : UnknownTypingQuietMilliseconds;
                    // After three growth steps with gaps of 40, 50 and 60 ms, Delay is max(250,
                    // min(2500, 180)) = 250. A single growth step with a 400 ms gap gives max(750,
                    // 1200) = 1200.
                    slot.Delay = System.Math.Max(
                        quietMilliseconds, System.Math.Min(2500,
                            largestInterval * 3L));
                }
                else
                {
                    slot.Typing = false;
                    slot.GrowthCount = 0;
                    Array.Clear(slot.GrowthIntervals, 0,
                                slot.GrowthIntervals.Length);
                    // Very short texts may be the start of a reveal, so they
                    // wait longer.
                    slot.Delay = text != null &&
                        text.Length <= 3
                        ? UnknownTypingQuietMilliseconds
                        : InitialQuietMilliseconds;
                }
                // Any change restarts the timer and withdraws the earlier publication.
                slot.Text = text;
                slot.ChangedAt = now;
                slot.Published = null;
                // A text that becomes empty stops waiting and publishes nothing.
                if (string.IsNullOrEmpty(text))
                {
                    _pending.Remove(slot);
                    return null;
                }
                _pending.Add(slot);
                // A typing reveal is never published from _confirmed, only by complete or by the
                // end of its quiet period.
                if (complete || (!slot.Typing && _confirmed.Contains(text)))
                {
                    // Complete or already confirmed texts publish at once.
                    slot.Published = text;
                }
                if (complete && remember)
                {
                    if (_confirmed.Count >= 4096)
                    {
                        _confirmed.Clear();
                    }
                    _confirmed.Add(text);
                }
                return slot.Published;
            }
        }

        /// <summary>
        /// Returns abandoned reveals first, then each live pending text whose quiet period has
        /// ended. Published slots stay in _pending until Applied or Cancel.
        /// </summary>
        internal List<string> Flush()
        {
            lock (_gate)
            {
                var ready = new List<string>();
                while (_departed.Count > 0)
                {
                    ready.Add(_departed.Dequeue());
                }
                var expired = new List<Observation>();
                long now = _clock();
                foreach (Observation slot in _pending)
                {
                    // Dead slots are collected and removed after the loop, since a HashSet cannot
                    // be changed while it is enumerated.
                    if (!slot.Target.IsAlive)
                    {
                        expired.Add(slot);
                        continue;
                    }
                    // With ChangedAt at 1000 and Delay at 250, the text publishes at the first
                    // Flush at or after 1250.
                    if (slot.Published == null &&
                        now - slot.ChangedAt >= slot.Delay)
                    {
                        slot.Published = slot.Text;
                        ready.Add(slot.Text);
                        if (_confirmed.Count >= 4096)
                        {
                            _confirmed.Clear();
                        }
                        _confirmed.Add(slot.Text);
                    }
                }
                foreach (Observation slot in expired)
                {
                    _pending.Remove(slot);
                }
                return ready;
            }
        }

        /// <summary>
        /// Returns live components still in _pending, including published ones not yet applied.
        /// </summary>
        internal List<object> PendingTargets()
        {
            lock (_gate)
            {
                var targets = new List<object>();
                foreach (Observation slot in _pending)
                {
                    object target = slot.Target.Target;
                    if (target != null)
                    {
                        targets.Add(target);
                    }
                }
                return targets;
            }
        }

        /// <summary>
        /// Clears the pending wait only when the applied source equals the current publication, so
        /// a translation of stale text leaves a newer wait in place.
        /// </summary>
        internal void Applied(object component, string source)
        {
            lock (_gate)
            {
                Observation slot;
                if (_slots.TryGetValue(component, out slot) &&
                    slot.Published == source)
                {
                    _pending.Remove(slot);
                }
            }
        }

        /// <summary>
        /// Forgets the component entirely, so its next Observe starts a fresh slot.
        /// </summary>
        internal void Cancel(object component)
        {
            lock (_gate)
            {
                Observation slot;
                if (_slots.TryGetValue(component, out slot))
                {
                    _pending.Remove(slot);
                    _slots.Remove(component);
                }
            }
        }
    }
}
