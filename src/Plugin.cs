/*
 * BepInEx entry point that, on Awake, publishes the plugin's logger as the static Plugin.Logger
 * and wraps the BepInEx config file in a PluginConfig held in BoundConfig. TrexKey is a static
 * DawnLib namespaced key of DawnEnemyInfo.
 */
using BepInEx;
using BepInEx.Logging;
using Dawn;
using JPOGTrex.Configuration;

namespace JPOGTrex {
    [BepInPlugin("JPOGTrex", "JPOGTrex", "1.1.8")]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin {
        public static readonly NamespacedKey<DawnEnemyInfo> TrexKey = NamespacedKey<DawnEnemyInfo>.From("jpog_trex", "trex");

        internal static new ManualLogSource Logger = null;
        internal static PluginConfig BoundConfig { get; private set; } = null;

        private void Awake() {
            // Assigned before anything else so that code logging through Plugin.Logger has a
            // logger.
            Logger = base.Logger;
            BoundConfig = new PluginConfig(Config);

            Logger.LogInfo("Plugin [JPOGTrex] is loaded!");
        }
    }
}
