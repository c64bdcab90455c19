/*
 * These tests follow a body from the kill to the T-rex's return to roaming. They cover shaking
 * with grabbingPlayer set, eating with eatingPlayer set, the count of players eaten, a sliced body
 * left on the ground, and the two-player limit after which hunger ends.
 */
using System.Linq;
using Xunit;
using State = JPOGTrex.JPOGTrexAI.State;

namespace JPOGTrex.Tests {
    public class FeedingTests {
        [Fact]
        public void AKilledPlayerIsShakenThenEatenAndTheTrexRoamsAgain() {
            var scene = Scenes.Load("player 0 0 6  0 0 0");
            scene.Step();
            var feeding = scene.Trex.Feeding;
            // The player at 6 is in bite reach, so the kill and the shake begin within two seconds
            // with no chase.
            Assert.True(scene.RunUntil(() => feeding.IsShaking, 2f));
            Assert.True(scene.Trex.creatureAnimator.GetBool("grabbingPlayer"));
            Assert.True(scene.RunUntil(() => feeding.IsEating, 3f));
            Assert.True(scene.Trex.creatureAnimator.GetBool("eatingPlayer"));
            Assert.True(scene.RunUntil(() => scene.Trex.CurrentState == State.RoamingBase, 6f));
            Assert.Equal(1, feeding.PlayersEaten);
            Assert.True(scene.Players[0].deadBody!.deactivated);
        }

        [Fact]
        public void ABodySlicedInHalfIsDroppedUneaten() {
            // The first roll of the round's seed picks the death animation: below 0.15 it is sliced in half.
            int seed = Enumerable.Range(0, 100).First(s => new System.Random(s).NextDouble() < 0.15);
            var scene = Scenes.Load("player 0 0 6  0 0 0", $"seed {seed}");
            Assert.True(scene.RunUntil(() => scene.Players[0].isPlayerDead, 1.5f));
            Assert.True(scene.RunUntil(() => scene.Trex.CurrentState == State.RoamingBase, 6f));
            Assert.Equal(0, scene.Trex.Feeding.PlayersEaten);
            // A sliced body is neither fastened to the mouth nor hidden, and nothing is counted as
            // eaten.
            Assert.Null(scene.Players[0].deadBody!.attachedTo);
            Assert.False(scene.Players[0].deadBody!.deactivated);
        }

        [Fact]
        public void HungerEndsAtTwoPlayersEatenAndLaterBodiesAreDropped() {
            var scene = Scenes.Load("player 0 0 500  0 0 0", "player 5 0 500  0 0 0", "player 10 0 500  0 0 0");
            scene.Step();
            var feeding = scene.Trex.Feeding;
            // Feed kills each listed player and puts its body straight into the mouth. It then
            // forces the KillPlayer state and waits up to ten seconds for roaming, with no chase
            // or grab in between.
            void Feed(params int[] playerIds) {
                foreach (int id in playerIds) {
                    scene.Players[id].KillPlayer(default);
                    feeding.TakeBodyInMouth(id, true);
                }
                scene.Trex.SwitchToBehaviourState((int)State.KillPlayer);
                Assert.True(scene.RunUntil(() => scene.Trex.CurrentState == State.RoamingBase, 10f));
            }

            // Two bodies in one feeding bring the count to two and end hunger.
            Feed(0, 1);
            Assert.Equal(2, feeding.PlayersEaten);
            Assert.False(feeding.IsHungry);

            // Once hunger is over, a further body is let go: the count stays at two and the body
            // is attached to nothing.
            Feed(2);
            Assert.Equal(2, feeding.PlayersEaten);
            Assert.Null(scene.Players[2].deadBody!.attachedTo);
        }
    }
}
