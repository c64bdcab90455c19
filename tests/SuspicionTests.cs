/*
 * These tests check what raises the T-rex's suspicion: a player seen moving, within range, inside
 * the view cone, not behind a wall and not lost in outdoor fog. Each sighting adds to the level
 * until the chase begins at 100, and the level decays in steps when nobody is seen.
 */
using Xunit;
using State = JPOGTrex.JPOGTrexAI.State;

namespace JPOGTrex.Tests {
    public class SuspicionTests {
        [Fact]
        public void APlayerSeenMovingRaisesSuspicionUntilTheTrexGivesChase() {
            var scene = Scenes.Load("player -10 0 30  1 0 0");
            scene.RunFor(1f);
            // Ten a sighting, a sighting each 0.2 s AI interval.
            Assert.InRange(scene.Trex.Suspicion.SuspicionLevel, 40f, 60f);
            Assert.Equal(State.RoamingBase, scene.Trex.CurrentState);

            Assert.True(scene.RunUntil(() => scene.Trex.CurrentState == State.ChasingTarget, 1.5f));
            // The level has reached its cap of 100 by the time the chase begins.
            Assert.Equal(100f, scene.Trex.Suspicion.SuspicionLevel);
            Assert.Same(scene.Players[0], scene.Trex.targetPlayer);
        }

        /// <summary>
        /// Measured from the origin, a mover at (-5, 0, 35) is about 35.4 away and is seen, while
        /// one at (-5, 0, 45), about 45.3 away, is not. Under outdoor fog 35.4 is too far but 25.5
        /// is close enough, and indoors the fog changes nothing.
        /// </summary>
        [Theory]
        [InlineData(true, "player -5 0 35  1 0 0")]
        [InlineData(false, "player -5 0 35  0 0 0")]                        // standing still
        [InlineData(false, "player -5 0 45  1 0 0")]                        // too far
        [InlineData(false, "player 30 0 10  0 0 1")]                        // outside the view cone
        [InlineData(false, "player -5 0 35  1 0 0", "wall 0 3 20  30 6 1")] // behind a wall
        [InlineData(false, "player -5 0 35  1 0 0", "weather Foggy", "outside 1")]
        [InlineData(true, "player -5 0 25  1 0 0", "weather Foggy", "outside 1")]
        [InlineData(true, "player -5 0 35  1 0 0", "weather Foggy")]       // indoors
        public void OnlyAMovingPlayerInSightRaisesSuspicion(bool raised, params string[] lines) {
            var scene = Scenes.Load(lines);
            scene.RunFor(1f);
            Assert.Equal(raised, scene.Trex.Suspicion.SuspicionLevel > 0f);
        }

        [Fact]
        public void SuspicionDecaysAStepASecondWhenNobodyIsSeenButNotBelowZero() {
            var scene = Scenes.Load("player 0 0 500  0 0 0");
            scene.Step();
            scene.Trex.Suspicion.SetPercent(12f);
            scene.RunFor(2.3f);
            // Falling one step of five each second, the level goes 12, 7, 2 by 2.3 s. The next
            // step would give -3, which is held at 0.
            Assert.Equal(2f, scene.Trex.Suspicion.SuspicionLevel);
            scene.RunFor(1f);
            Assert.Equal(0f, scene.Trex.Suspicion.SuspicionLevel);
        }
    }
}
