/*
 * These tests cover the bite. A player in reach dies and its body goes to the mouth grip. The kill
 * RPC runs once per player and turns the T-rex to the most open side. A grab that finds nobody
 * counts a miss, and a landed bite holds off the next grab for a cooldown.
 */
using UnityEngine;
using Xunit;
using State = JPOGTrex.JPOGTrexAI.State;

namespace JPOGTrex.Tests {
    public class GrabTests {
        [Fact]
        public void APlayerInBiteReachIsGrabbedKilledAndTakenInTheMouth() {
            var scene = Scenes.Load("player 0 0 6  0 0 0");
            var player = scene.Players[0];
            Assert.True(scene.RunUntil(() => player.isPlayerDead, 1.5f));
            Assert.Same(scene.Trex, player.inAnimationWithEnemy);
            // The body is fastened to the mouth grip within 0.1 s of the death.
            Assert.True(scene.RunUntil(() => player.deadBody!.attachedTo == scene.Trex.mouthGrip, 0.1f));
        }

        [Fact]
        public void AKillRunsOncePerPlayerAndTurnsTheTrexToTheMostOpenSide() {
            // A wall ahead leaves the side at 60 degrees as the most open way to face.
            var scene = Scenes.Load("player 0 0 500  0 0 0", "wall 0 3 20  60 6 1");
            var player = scene.Players[0];
            scene.Step();
            scene.Trex.KillPlayerServerRpc(0);
            Assert.Same(scene.Trex, player.inAnimationWithEnemy);
            player.inAnimationWithEnemy = null;
            // With inAnimationWithEnemy cleared by hand, a second kill RPC for the same player
            // leaves it null, showing that the kill does not run twice.
            scene.Trex.KillPlayerServerRpc(0);
            Assert.Null(player.inAnimationWithEnemy);

            Assert.True(player.isPlayerDead);
            scene.RunFor(2.5f);
            // Within 2.5 s the T-rex faces 60 degrees from straight ahead, to one decimal place,
            // turned toward +x.
            Assert.Equal(60f, Vector3.Angle(Vector3.forward, scene.Trex.transform.forward), 1);
            Assert.True(scene.Trex.transform.forward.x > 0f);
        }

        // The player stands on a crate in bite reach but above the bite zone.
        private static readonly string[] PlayerOnACrate = { "wall 0 2 6  2 4 2", "player 0 4 6  0 0 0" };

        [Fact]
        public void AGrabThatMeetsNobodyCountsAMiss() {
            // The crate line is centred 2 up and 4 tall, so its top is at 4, which is where the
            // player line stands.
            var scene = Scenes.Load(PlayerOnACrate);
            Assert.True(scene.RunUntil(() => scene.Trex.CurrentState == State.BeginningGrab, 1f));
            // With nobody in the bite zone, the grab ends with one miss counted and the chase
            // resumed.
            Assert.True(scene.RunUntil(() => scene.Trex.Grab.ConsecutiveMisses == 1, 1.5f));
            Assert.Equal(State.ChasingTarget, scene.Trex.CurrentState);
            Assert.False(scene.Players[0].isPlayerDead);
        }

        [Fact]
        public void ALandedBiteHoldsTheNextGrabForTheCooldown() {
            var scene = Scenes.Load(PlayerOnACrate);
            Assert.True(scene.RunUntil(() => scene.Trex.CurrentState == State.BeginningGrab, 1f));
            // The RPC marks the bite as landed even though the player is above the bite zone.
            scene.Trex.SetHitConnectToTrueServerRpc();
            Assert.True(scene.RunUntil(() => scene.Trex.CurrentState == State.ChasingTarget, 0.3f));
            // No new grab comes within 3.6 s of the chase resuming, then one comes within 0.5 s
            // more, so the cooldown ends between 3.6 and 4.1 s.
            Assert.False(scene.RunUntil(() => scene.Trex.CurrentState == State.BeginningGrab, 3.6f));
            Assert.True(scene.RunUntil(() => scene.Trex.CurrentState == State.BeginningGrab, 0.5f));
        }
    }
}
