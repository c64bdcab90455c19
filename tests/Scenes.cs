using System;
using System.IO;
using System.Linq;
using JPOGTrex.Example;
using Xunit;

// The stand-in engine keeps one scene at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JPOGTrex.Tests {
    // Scenes built by the start's own TrexScene: flat ground and a Trex at the origin facing +z, plus the lines given.
    internal static class Scenes {
        public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), $"jpogtrex-tests-{Environment.ProcessId}");

        static Scenes() {
            Directory.CreateDirectory(ConfigFolder);
            Directory.SetCurrentDirectory(ConfigFolder);
        }

        public static TrexScene Load(params string[] lines) =>
            TrexScene.Load(new[] { "ground 0 -0.5 0  400 1 400", "trex 0 0 0  0" }.Concat(lines));

        // Steps frames until the condition holds; false when it has not within the time given.
        public static bool RunUntil(this TrexScene scene, Func<bool> condition, float seconds) {
            for (float t = 0f; t < seconds; t += TrexScene.FrameTime) {
                scene.Step();
                if (condition()) return true;
            }
            return false;
        }
    }
}
