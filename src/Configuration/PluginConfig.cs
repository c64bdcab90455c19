/*
 * Declares the Trex's tuning values and binds each one under a section and key with a default and
 * a description. The constructor has to run with the plugin's ConfigFile before any Trex starts,
 * because JPOGTrexAI.Start reads every Value from Plugin.BoundConfig. That read happens once per
 * Trex, so a value changed later only affects Trexes that start afterwards.
 */
using BepInEx.Configuration;

namespace JPOGTrex.Configuration {
    // The Trex's tuning values, read from BepInEx/config/JPOGTrex.cfg when the plugin loads.
    public class PluginConfig {
        /// <summary>
        /// The fields are readonly, but each entry's Value is not. The constructor sets every one
        /// of them, so none is null after construction.
        /// </summary>
        public readonly ConfigEntry<float> MaxChaseSpeed;
        public readonly ConfigEntry<float> MinRoamDistance;
        public readonly ConfigEntry<float> MaxRoamDistance;
        public readonly ConfigEntry<float> MaxSuspicionLevel;
        public readonly ConfigEntry<float> SuspicionIncreaseRate;
        public readonly ConfigEntry<float> SuspicionDecreaseRate;
        public readonly ConfigEntry<float> SuspicionDecreaseInterval;
        /// <summary>
        /// Unlike the other distances this one is an int; it goes to Targeting.Configure.
        /// </summary>
        public readonly ConfigEntry<int> VisionRangeChase;
        public readonly ConfigEntry<float> VisionRangeLength;
        public readonly ConfigEntry<float> VisionRangeWidth;
        public readonly ConfigEntry<bool> AnimationPlaytestLogging;

        public PluginConfig(ConfigFile cfg) {
            // Each Bind call returns the value already stored for that section and key, or the
            // default when none is stored.
            MaxChaseSpeed = cfg.Bind("Chase", "MaxChaseSpeed", 12f,
                "Highest speed the Trex reaches while chasing a player.");
            VisionRangeChase = cfg.Bind("Chase", "VisionRangeChase", 50,
                "Beyond this distance, and out of sight, a chased player is lost.");
            MinRoamDistance = cfg.Bind("Roaming", "MinRoamDistance", 50f,
                "Nearest AI node, in metres, that the Trex prefers to roam to.");
            MaxRoamDistance = cfg.Bind("Roaming", "MaxRoamDistance", 130f,
                "Farthest AI node, in metres, that the Trex roams to.");
            MaxSuspicionLevel = cfg.Bind("Suspicion", "MaxSuspicionLevel", 100f,
                "Suspicion at which a player seen moving becomes the target.");
            SuspicionIncreaseRate = cfg.Bind("Suspicion", "SuspicionIncreaseRate", 10f,
                "Suspicion added each AI interval that a player is seen moving.");
            SuspicionDecreaseRate = cfg.Bind("Suspicion", "SuspicionDecreaseRate", 5f,
                "Suspicion removed each decrease interval that nobody is seen moving.");
            SuspicionDecreaseInterval = cfg.Bind("Suspicion", "SuspicionDecreaseInterval", 1f,
                "Seconds between two decreases of suspicion.");
            VisionRangeLength = cfg.Bind("Vision", "VisionRangeLength", 40f,
                "How far, in metres, the Trex sees a player moving.");
            // This is a half angle measured from the Trex's forward direction.
            VisionRangeWidth = cfg.Bind("Vision", "VisionRangeWidth", 60f,
                "Degrees either side of where the Trex looks that it still sees (60 gives a 120 degree cone).");
            // JPOGTrexAI.LogAnimation checks this value before writing anything.
            AnimationPlaytestLogging = cfg.Bind("Debug", "AnimationPlaytestLogging", false,
                "Logs the Trex's enemy bite animations and their contact events.");
        }
    }
}
