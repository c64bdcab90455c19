using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace JPOGTrex.Tests {
    public class RoamingTests {
        private static readonly Vector3 Ahead = new Vector3(0f, 0f, 60f);
        private static readonly Vector3 FarAhead = new Vector3(0f, 0f, 140f);
        private static readonly Vector3 Aside = new Vector3(-124f, 0f, 105f);

        [Fact]
        public void TheTrexRoamsToReachableNodesInItsBandAheadFirstAndNotBackToRecentOnes() {
            var scene = Scenes.Load("player 0 0 -500  0 0 0",
                "node 0 0 60", "node 0 0 140", "node -124 0 105",
                "node 5 10 60",    // up on a ledge: no path
                "node 3 0 -8",     // too near
                "node 0 0 -200");  // too far
            scene.Step();
            Assert.Equal(Ahead, scene.Trex.destination);

            // From the first node the far one lies ahead in the band, the one aside beyond it.
            Assert.True(scene.RunUntil(() => scene.Trex.destination != Ahead, 20f));
            Assert.Equal(FarAhead, scene.Trex.destination);

            // From there both others lie behind; the first is recent.
            Assert.True(scene.RunUntil(() => scene.Trex.destination != FarAhead, 20f));
            Assert.Equal(Aside, scene.Trex.destination);
        }

        [Theory]
        [InlineData(0f, 6f)]      // stuck
        [InlineData(0.5f, 61f)]   // too slow: overdue
        public void ARoamTargetTheTrexCannotReachInTimeIsGivenUp(float speed, float seconds) {
            var scene = Scenes.Load("player 0 0 500  0 0 0", "node 0 0 80", "node 0 0 -60");
            scene.Trex.GetComponent<NavMeshAgent>()!.speed = speed;
            scene.Step();
            Assert.Equal(new Vector3(0f, 0f, 80f), scene.Trex.destination);

            scene.RunFor(seconds - 1.2f);
            Assert.Equal(new Vector3(0f, 0f, 80f), scene.Trex.destination);
            scene.RunFor(1.2f);
            Assert.Equal(new Vector3(0f, 0f, -60f), scene.Trex.destination);
        }
    }
}
