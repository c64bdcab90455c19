/*
 * These tests load one enemy line (kind, position, motion, size class and HP) beside a player 500
 * away. They check how much a bite takes from the enemy's HP, and that a bite whose contact event
 * comes too late deals nothing.
 */
using UnityEngine;
using Xunit;

namespace JPOGTrex.Tests {
    public class EnemyAttackTests {
        [Theory]
        [InlineData("MediumSpaces", 10)]
        [InlineData("SmallSpaces", 15)]
        public void AnEnemyThatWalksIntoTheTrexIsBitten(string size, int damage) {
            var scene = Scenes.Load("player 0 0 500  0 0 0", $"enemy Crawler 0 0 -8  0 0 2  {size} 40");
            EnemyAI enemy = scene.Enemies[0];
            // Starting at z -8 and moving along +z at 2, the enemy is bitten within 5 s. A
            // MediumSpaces enemy loses 10 of its 40 HP and a SmallSpaces one loses 15.
            Assert.True(scene.RunUntil(() => enemy.enemyHP < 40, 5f));
            Assert.Equal(40 - damage, enemy.enemyHP);
        }

        [Fact]
        public void ABiteWithNoContactEventInTimeDealsNothingAndALateOneIsIgnored() {
            var scene = Scenes.Load("player 0 0 500  0 0 0", "enemy Crawler 0 0 -3  0 0 0  MediumSpaces 40");
            EnemyAI enemy = scene.Enemies[0];
            // The engine alone: no collision system or animator events from the scene.
            EngineLoop.Step(0.02f);
            scene.Trex.OnCollideWithEnemy(enemy.GetComponent<Collider>()!, enemy);
            Assert.True(scene.Trex.creatureAnimator.GetBool("attackEnemyHigh"));

            // 65 frames of 0.02 s make 1.3 s, enough for the high-bite flag to clear with no
            // contact event having come.
            for (int frame = 0; frame < 65; frame++) EngineLoop.Step(0.02f);
            Assert.False(scene.Trex.creatureAnimator.GetBool("attackEnemyHigh"));
            // A contact that arrives after the bite has ended changes nothing, so the enemy keeps
            // all 40 HP.
            scene.Trex.OnEnemyBiteContact();
            Assert.Equal(40, enemy.enemyHP);
        }
    }
}
