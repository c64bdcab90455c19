/*
 * Each test builds a scene from text lines and advances it. RunUntil runs for up to the given
 * number of seconds and reports whether its check came true; RunFor simply runs. A player line
 * gives a position and then a motion. The tests watch the T-rex's agent speed and destination, its
 * state and its targeting. Together they cover the top chase speed, leading a runner, slowing near
 * a still target, searching at the last known position with its time limit, and dropping a target.
 */
using System;
using UnityEngine;
using Xunit;
using State = JPOGTrex.JPOGTrexAI.State;

namespace JPOGTrex.Tests {
    public class ChaseTests {
        [Fact]
        public void TheChaseRunsDownAFleeingTargetAtUpToMaxSpeedAndLeadsIt() {
            var scene = Scenes.Load("player 0 0 14  4 0 0");
            Transform player = scene.Players[0].transform;
            float fastest = 0f;
            bool led = false;
            // The check always returns false, so the scene runs the whole second. Meanwhile it
            // records the top agent speed and whether the destination was ever more than 0.3 ahead
            // of the fleeing player along x.
            scene.RunUntil(() => {
                fastest = Math.Max(fastest, scene.Trex.agent.speed);
                led |= scene.Trex.agent.destination.x > player.position.x + 0.3f;
                return false;
            }, 1f);
            // 12 is the MaxChaseSpeed default that the plug-in writes to its config file.
            Assert.Equal(12f, fastest);
            Assert.True(led);
        }

        [Fact]
        public void TheChaseSlowsAsTheMouthClosesOnAStandingTarget() {
            var scene = Scenes.Load("player 0 0 14  0 0 0");
            Assert.True(scene.RunUntil(() => scene.Trex.CurrentState == State.ChasingTarget, 0.5f));
            float previous = float.MaxValue, first = 0f;
            // From the first chasing frame until the kill animation starts, the speed may stay the
            // same or drop but never rise.
            Assert.True(scene.RunUntil(() => {
                if (scene.Trex.Grab.InKillAnimation) return true;
                float speed = scene.Trex.agent.speed;
                if (first == 0f) first = speed;
                Assert.True(speed <= previous);
                previous = speed;
                return false;
            }, 3f));
            // The chase starts below the top speed of 12, between 8 and 11.9, and has come down to
            // 3 by the time the mouth closes.
            Assert.InRange(first, 8f, 11.9f);
            Assert.Equal(3f, previous);
        }

        [Fact]
        public void ATargetLostFromSightIsSoughtAtItsLastKnownPositionUntilTheTrexGetsThere() {
            // The player starts 12 ahead and runs off at 40 along z, fast enough to leave sight
            // within three seconds.
            var scene = Scenes.Load("player 0 0 12  0 0 40");
            Assert.True(scene.RunUntil(() => scene.Trex.Targeting.IsMovingTowardsLastKnownPosition, 3f));
            // While the T-rex heads for the last known position it holds no target player.
            Assert.Null(scene.Trex.targetPlayer);
            Vector3 lastKnown = scene.Trex.Targeting.LastKnownPosition;

            // Roaming resumes once the T-rex has come within 10 of where the target was last seen.
            Assert.True(scene.RunUntil(() => scene.Trex.CurrentState == State.RoamingBase, 10f));
            Assert.True(Vector3.Distance(scene.Trex.transform.position, lastKnown) < 10f);
        }

        [Fact]
        public void ASearchThatCannotArriveEndsAfterTwentySeconds() {
            // The player climbs out of reach as it flees: its last known position is high above the ground.
            var scene = Scenes.Load("player 0 0 12  0 8 40");
            Assert.True(scene.RunUntil(() => scene.Trex.Targeting.IsMovingTowardsLastKnownPosition, 3f));
            // 19.5 s into the search the state is still ChasingTarget, and roaming follows within
            // one more second, so the limit falls between 19.5 and 20.5 s.
            scene.RunFor(19.5f);
            Assert.Equal(State.ChasingTarget, scene.Trex.CurrentState);
            Assert.True(scene.RunUntil(() => scene.Trex.CurrentState == State.RoamingBase, 1f));
        }

        [Theory]
        [InlineData("dead", 0f)]
        [InlineData("ship", 0f)]
        [InlineData("ledge", 4.5f)]   // dropped five seconds on
        public void ATargetThatDiesEntersTheShipOrStaysOutOfReachIsDropped(string change, float keptFor) {
            var scene = Scenes.Load("player 0 0 12  0 0 0");
            var player = scene.Players[0];
            Assert.True(scene.RunUntil(() => scene.Trex.CurrentState == State.ChasingTarget, 0.3f));
            if (change == "dead") player.isPlayerDead = true;
            if (change == "ship") player.isInHangarShipRoom = true;
            // Moved 20 straight up, the player is alive and outside the ship but out of reach.
            if (change == "ledge") player.transform.position = new Vector3(0f, 20f, 12f);

            // The target must still be held for keptFor seconds and then be let go within 1.5 s
            // more, with targetPlayer cleared. For the ledge this places the drop between 4.5 and
            // 6 s.
            Assert.False(scene.RunUntil(() => scene.Trex.CurrentState == State.RoamingBase, keptFor));
            Assert.True(scene.RunUntil(() => scene.Trex.CurrentState == State.RoamingBase, 1.5f));
            Assert.Null(scene.Trex.targetPlayer);
        }
    }
}
