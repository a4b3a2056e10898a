/*
 * BepInEx IL2CPP plugin entry point: Load starts the shared BridgeRuntime and stores it in the
 * static field the text patches read, and Unload disposes it and clears that field.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;

namespace ElveLio
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class ObmerexPlugin : BasePlugin
    {
        public const string PluginGuid = "net.obmerex.unity.translate";
        public const string PluginName = "ElveLio";
        public const string PluginVersion = "1.0.0";

        internal static BridgeRuntime Runtime;

        public override void Load()
        {
            Runtime = BridgeRuntime.Start(Log);
        }

        public override bool Unload()
        {
            Runtime?.Dispose();
            Runtime = null;
            return true;
        }
    }
}
