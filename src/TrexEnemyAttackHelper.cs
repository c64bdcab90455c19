/*
 * Handles the T-rex biting another enemy. TryAttack picks an animation and a damage value from the
 * victim's size limit, then starts a coroutine on the AI that triggers the animation locally and
 * through a server RPC and keeps IsAttacking set for a fixed recovery time. The damage is stored
 * as pending and dealt by HitAtContact when the animation's contact event calls it. If no contact
 * arrives before recovery ends, the trigger is reset locally and through an RPC.
 */
using System.Collections;
using Unity.Netcode;
using UnityEngine;

namespace JPOGTrex {
    internal class TrexEnemyAttackHelper {
        /// <summary>
        /// Duration of the whole attack, which is also the deadline for the contact event.
        /// </summary>
        private const float AttackRecoverySeconds = 1.2f;

        public bool IsAttacking { get; private set; }

        private readonly JPOGTrexAI trexAI;
        private EnemyAI targetEntity;
        // Damage is dealt when the attack animation's contact event fires, not when the attack
        // begins. Zero means there is no attack awaiting its contact frame.
        private int pendingDamage;

        public TrexEnemyAttackHelper(JPOGTrexAI trexAI) {
            this.trexAI = trexAI;
        }

        public void TryAttack(EnemyAI collidedEnemy) {
            // Collisions during an attack are ignored, so targetEntity and pendingDamage always
            // belong to the running attack.
            if (IsAttacking || collidedEnemy.isEnemyDead) {
                return;
            }

            targetEntity = collidedEnemy;

            // Look at the target while attacking
            trexAI.turnCompass.LookAt(targetEntity.transform.position);

            // Enemies limited to medium spaces get the high bite for 10 damage; every other size
            // limit gets the low bite for 15.
            if (collidedEnemy.enemyType.SizeLimit == NavSizeLimit.MediumSpaces) {
                trexAI.StartCoroutine(AttackEnemy("attackEnemyHigh", 10));
            } else {
                trexAI.StartCoroutine(AttackEnemy("attackEnemyLow", 15));
            }
        }

        private IEnumerator AttackEnemy(string animationName, int damage) {
            IsAttacking = true;
            pendingDamage = damage;

            if (trexAI.AnimationPlaytestLogging && targetEntity != null) {
                trexAI.LogAnimation($"Enemy bite requested ({animationName}) against {targetEntity.enemyType.enemyName} {targetEntity.NetworkObjectId}");
            }

            // Trigger animation
            trexAI.creatureAnimator.SetTrigger(animationName);
            trexAI.DoAnimationServerRpc(animationName, true);

            // Wait for the contact frame: HitAtContact applies the damage there.
            yield return new WaitForSeconds(AttackRecoverySeconds);

            // Clear the attack trigger
            if (pendingDamage != 0) {
                // Damage still pending here means the contact event never came; the trigger is
                // cleared on both sides so the animation cannot fire later.
                trexAI.LogAnimation($"Enemy bite timed out after {AttackRecoverySeconds:F1}s without a contact marker ({animationName})");
                trexAI.creatureAnimator.ResetTrigger(animationName);
                trexAI.ResetAnimationTriggerServerRpc(animationName);
            }

            // Cleared in every case so a late contact event finds nothing pending and a new attack
            // can begin.
            pendingDamage = 0;
            targetEntity = null;
            IsAttacking = false;
        }

        public void HitAtContact() {
            if (pendingDamage == 0) {
                trexAI.LogAnimation("Enemy bite contact marker ignored (no damage pending)");
                return;
            }

            int damage = pendingDamage;
            // Zeroed before the damage is dealt, so a repeated contact event in the same attack
            // deals nothing.
            pendingDamage = 0;
            // Only a living target takes the damage.
            if (targetEntity != null && !targetEntity.isEnemyDead) {
                trexAI.LogAnimation($"Enemy bite contacted target {targetEntity.NetworkObjectId} (dispatching {damage} damage)");
                targetEntity.HitEnemyOnLocalClient(damage, default, null, true);
            } else {
                trexAI.LogAnimation("Enemy bite contact marker received (target was dead or missing)");
            }
        }
    }
}
