/*
 * With the config file removed, loading a scene writes the file with its defaults and logs the
 * load message. A MaxChaseSpeed edited in that file is read at the next load and caps the T-rex's
 * chase speed.
 */
using System;
using System.IO;
using JPOGTrex.Example;
using Xunit;

namespace JPOGTrex.Tests {
    public class PluginTests {
        [Fact]
        public void AwakeWritesTheDefaultsAndLogsAndAnEditedValueReachesTheTrex() {
            string file = Path.Combine(Scenes.ConfigFolder, "BepInEx", "config", "JPOGTrex.cfg");
            if (File.Exists(file)) File.Delete(file);
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // Console output is captured only around the first load and is restored straight after
            // it; the finally block restores it if the load throws.
            Console.SetOut(output);
            try {
                Scenes.Load("player 0 0 500  0 0 0");
                Console.SetOut(console);
                Assert.Contains("Plugin [JPOGTrex] is loaded!", output.ToString());
                string defaults = File.ReadAllText(file);
                Assert.Contains("MaxChaseSpeed = 12", defaults);

                File.WriteAllText(file, defaults.Replace("MaxChaseSpeed = 12", "MaxChaseSpeed = 7"));
                // Noticed at once, and running away.
                TrexScene scene = Scenes.Load("player 0 0 14  0 0 6");
                float fastest = 0f;
                // The check can never be true, since a speed is not negative, so the scene runs
                // the full 1.5 s while keeping the top speed.
                scene.RunUntil(() => (fastest = Math.Max(fastest, scene.Trex.agent.speed)) < 0f, 1.5f);
                Assert.Equal(7f, fastest);
            } finally {
                Console.SetOut(console);
                // Removing the edited file keeps later loads from reading the value of 7.
                File.Delete(file);
            }
        }
    }
}
