/*
 * BepInEx entry point. Awake starts the shared bridge runtime and installs the poll driver only if
 * the runtime started; Update only logs a heartbeat.
 */
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace ElveLio
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class ObmerexPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "net.obmerex.unity.translate";
        public const string PluginName = "ElveLio";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Read by the text setter prefix, which does nothing while this is null.
        /// </summary>
        internal static BridgeRuntime Runtime;
        internal const int HeartbeatLogInterval = 300;

        private int _updateCount;

        private void Awake()
        {
            Runtime = BridgeRuntime.Start(Logger);
            Logger?.LogInfo("ElveLio plugin awake on frame " + Time.frameCount);
            if (Runtime != null)
            {
                PollDriver.Install(Logger);
            }
        }

        private void Update()
        {
            _updateCount++;
            // Logs on updates 1, 2 and 10, then on every 300th update, such as 300 and 600.
            if (_updateCount == 1 || _updateCount == 2 ||
                _updateCount == 10 || _updateCount % HeartbeatLogInterval == 0)
            {
                Logger?.LogInfo("ElveLio plugin update #" + _updateCount);
            }
        }

        private void OnDestroy()
        {
            // Runtime is not cleared here, and the poll driver lives on its own persistent object.
            Logger?.LogWarning("ElveLio plugin destroyed, bridge kept alive");
        }
    }
}
