/*
 * A hidden, persistent MonoBehaviour ticks the pending-text refresh on every frame. On a timer
 * measured in unscaled time it also calls TextTranslator.Poll, more often while no setter is
 * patched. Install creates the single instance once, and later calls return early.
 */
using BepInEx.Logging;
using UnityEngine;

namespace ElveLio
{
    // Safety net for text writes Harmony cannot observe: polls the translator
    // every second while patches are active, more often while they are not.
    internal sealed class PollDriver : MonoBehaviour
    {
        private const float PollIntervalSeconds = 1f;
        private const float UnhookedPollIntervalSeconds = 0.2f;

        /// <summary>
        /// Set only after the component is added, so a failed install leaves it null and can be
        /// retried.
        /// </summary>
        private static PollDriver _instance;

        private ManualLogSource _log;
        private float _nextPollTime;
        private int _ticks;

        public static void Install(ManualLogSource log)
        {
            if (_instance != null)
            {
                return;
            }
            try
            {
                var holder = new GameObject("ElveLioPoll");
                // Hidden and kept across scene loads, so a scene change does not remove the poll.
                holder.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(holder);
                _instance = holder.AddComponent<PollDriver>();
                _instance._log = log;
                log?.LogInfo("ElveLio poll driver installed on frame " +
                             Time.frameCount);
            }
            catch (System.Exception ex)
            {
                log?.LogWarning("ElveLio poll driver failed: " + ex);
            }
        }

        private void Update()
        {
            // Runs on every frame, before the interval check, because TextMainThread.Tick applies
            // its own throttle.
            TextMainThread.Tick();
            // Unscaled time keeps the poll running while the game's timeScale is 0.
            float now = Time.unscaledTime;
            if (now < _nextPollTime)
            {
                return;
            }
            // The next poll comes 1 s later while setters are patched, and 0.2 s later otherwise.
            _nextPollTime = now + (TextPatcher.IsActive
                ? PollIntervalSeconds
                : UnhookedPollIntervalSeconds);
            _ticks++;
            if (_ticks == 1 || _ticks == 2 || _ticks == 10 ||
                _ticks % ObmerexPlugin.HeartbeatLogInterval == 0)
            {
                _log?.LogInfo(
                    "ElveLio poll driver tick #" + _ticks);
            }

            TextTranslator.Poll();
        }
    }
}
