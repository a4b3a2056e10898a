/*
 * Decides when text written to a component is stable enough to hand out for translation. Observe
 * keeps each component's latest text, weakly keyed by the component, and returns it only once
 * published. That happens at once when the text is marked complete or already confirmed. Otherwise
 * Flush publishes it after a quiet delay with no further changes. Text that grows by appending
 * counts as typing, and its delay is stretched from the measured gaps between growths.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ElveLio
{
    internal sealed class TextRequestStabilizer
    {
        internal const int InitialQuietMilliseconds = 250;
        internal const int UnknownTypingQuietMilliseconds = 750;

        /// <summary>
        /// Injectable clock in milliseconds, defaulting to Milliseconds.
        /// </summary>
        private readonly Func<long> _clock;

        private readonly object _gate = new object();
        /// <summary>
        /// Weak keys let a collected component drop out of the table without Cancel being called.
        /// </summary>
        private readonly ConditionalWeakTable<object, Observation> _slots = new ConditionalWeakTable<object, Observation>();
        private readonly HashSet<Observation> _pending = new HashSet<Observation>();
        /// <summary>
        /// Texts already published once; capped by clearing all of them when 4096 is reached.
        /// </summary>
        private readonly HashSet<string> _confirmed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Typing texts replaced by unrelated text before publication; the next Flush returns them.
        /// </summary>
        private readonly Queue<string> _departed = new Queue<string>();

        internal TextRequestStabilizer(Func<long> clock = null)
        {
            _clock = clock ?? Milliseconds;
        }

        internal static long Milliseconds()
        {
            long ticks = System.Diagnostics.Stopwatch.GetTimestamp(), frequency = System.Diagnostics.Stopwatch.Frequency;
            // Dividing before multiplying keeps ticks * 1000 from overflowing. With frequency
            // 10,000,000 and 25,000,000 ticks, this gives 2 * 1000 + 5,000,000 * 1000 / 10,000,000
            // = 2500 ms.
            return ticks / frequency * 1000 + ticks % frequency * 1000 / frequency;
        }

        internal string Observe(object component, string text, bool complete = false, bool remember = true)
        {
            lock (_gate)
            {
                var observation = _slots.GetValue(component, key => new Observation { Target = new WeakReference(key) });
                // Unchanged text keeps its timing; complete only publishes it, and the current
                // Published, which may be null, is returned.
                if (string.Equals(text, observation.Text, StringComparison.Ordinal))
                {
                    if (complete && !string.IsNullOrEmpty(text))
                    {
                        observation.Published = text;
                        if (remember)
                        {
                            if (_confirmed.Count >= 4096) _confirmed.Clear();
                            _confirmed.Add(text);
                        }
                    }
                    return observation.Published;
                }

                long now = _clock();
                bool extends = !string.IsNullOrEmpty(observation.Text) && !string.IsNullOrEmpty(text)
                    && text.StartsWith(observation.Text, StringComparison.Ordinal);
                bool shrinks = !string.IsNullOrEmpty(text) && observation.Text != null && observation.Text.StartsWith(text, StringComparison.Ordinal);
                // Unpublished typing text of at least four characters, replaced by text that
                // neither extends nor shrinks it, is queued so Flush still hands it out.
                if (!extends && !shrinks && observation.Typing && observation.Published == null && observation.Text.Length >= 4)
                    _departed.Enqueue(observation.Text);
                if (extends)
                {
                    observation.Typing = true;
                    // The last four gaps between growths sit in a ring. The delay is three times
                    // the largest gap, between the quiet floor and 2500 ms. Gaps of 40, 60 and 50
                    // ms give three growths, a floor of 250 and 3 * 60 = 180, so the delay is 250.
                    // A 400 ms gap gives 1200.
                    observation.GrowthIntervals[observation.GrowthCount++ % observation.GrowthIntervals.Length] = Math.Max(0, now - observation.ChangedAt);
                    long observed = 0;
                    foreach (var interval in observation.GrowthIntervals) observed = Math.Max(observed, interval);
                    int quiet = observation.GrowthCount >= 3 ? InitialQuietMilliseconds : UnknownTypingQuietMilliseconds;
                    observation.Delay = Math.Max(quiet, Math.Min(2500, observed * 3));
                }
                else
                {
                    observation.Typing = false;
                    observation.GrowthCount = 0;
                    Array.Clear(observation.GrowthIntervals, 0, observation.GrowthIntervals.Length);
                    // Text that does not grow resets the typing history; text of three characters
                    // or fewer waits 750 ms instead of 250.
                    observation.Delay = text != null && text.Length <= 3 ? UnknownTypingQuietMilliseconds : InitialQuietMilliseconds;
                }
                observation.Text = text;
                observation.ChangedAt = now;
                observation.Published = null;
                // Null or empty text is withdrawn from pending and never published.
                if (string.IsNullOrEmpty(text))
                {
                    _pending.Remove(observation);
                    return null;
                }

                _pending.Add(observation);
                // Text confirmed earlier is published at once, unless it is still being typed.
                if (complete || (!observation.Typing && _confirmed.Contains(text)))
                    observation.Published = text;
                if (complete && remember)
                {
                    if (_confirmed.Count >= 4096) _confirmed.Clear();
                    _confirmed.Add(text);
                }
                return observation.Published;
            }
        }

        internal List<string> Flush()
        {
            lock (_gate)
            {
                var ready = new List<string>();
                while (_departed.Count > 0) ready.Add(_departed.Dequeue());
                var stale = new List<Observation>();
                long now = _clock();
                foreach (var observation in _pending)
                {
                    if (!observation.Target.IsAlive)
                    {
                        stale.Add(observation);
                        continue;
                    }
                    // Published observations stay in _pending until Applied or Cancel removes
                    // them, but are not returned again.
                    if (observation.Published != null || now - observation.ChangedAt < observation.Delay)
                        continue;
                    observation.Published = observation.Text;
                    ready.Add(observation.Text);
                    if (_confirmed.Count >= 4096) _confirmed.Clear();
                    _confirmed.Add(observation.Text);
                }
                // Dead targets are removed after the loop, because the set cannot change while it
                // is being enumerated.
                foreach (var observation in stale)
                    _pending.Remove(observation);
                return ready;
            }
        }

        /// <summary>
        /// Returns live components that still have pending text, including text already published
        /// but not yet applied.
        /// </summary>
        internal List<object> PendingTargets()
        {
            lock (_gate)
            {
                var targets = new List<object>();
                foreach (var observation in _pending)
                {
                    var target = observation.Target.Target;
                    if (target != null)
                        targets.Add(target);
                }
                return targets;
            }
        }

        internal void Applied(object component, string source)
        {
            lock (_gate)
            {
                // Removal happens only when the applied source equals the published text, so a
                // newer text set in the meantime stays pending.
                if (_slots.TryGetValue(component, out var observation) && observation.Published == source)
                    _pending.Remove(observation);
            }
        }

        internal void Cancel(object component)
        {
            lock (_gate)
            {
                if (_slots.TryGetValue(component, out var observation))
                {
                    _pending.Remove(observation);
                    // Dropping the slot too means the next Observe for this component starts with
                    // no text or typing history.
                    _slots.Remove(component);
                }
            }
        }

        private sealed class Observation
        {
            internal WeakReference Target;
            internal string Text;
            internal string Published;
            internal long ChangedAt;
            internal long Delay;
            internal bool Typing;
            internal int GrowthCount;
            internal readonly long[] GrowthIntervals = new long[4];
        }
    }
}
