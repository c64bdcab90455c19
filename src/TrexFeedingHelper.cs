/*
 * Tracks the feeding sequence: corpses attached to the mouth grip, then a shake phase and an eat
 * phase, each timed by a coroutine on the AI and reported through IsShaking and IsEating.
 * TakeBodyInMouth attaches a player's corpse and records whether it may count as eaten. When the
 * eat coroutine finishes, edible bodies still on the grip are deactivated and counted, everything
 * left is released, hunger is recomputed, and a one-shot flag is raised for ConsumeDoneEating. The
 * Local variants only set their flag, while the Start variants restart the coroutine that later
 * clears it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace JPOGTrex {
    internal class TrexFeedingHelper {
        /// <summary>
        /// Starts true and turns false once PlayersEaten reaches maxPlayersToEat at the end of an
        /// eat.
        /// </summary>
        public bool IsHungry { get; private set; } = true;
        public bool IsShaking { get; private set; }
        public bool IsEating { get; private set; }
        public int PlayersEaten { get; private set; }

        /// <summary>
        /// A listed body counts only while it is still attached to mouthGrip and not deactivated.
        /// </summary>
        public bool HasBodyInMouth {
            get {
                return carryingBodies.Exists(IsStillInMouth);
            }
        }

        public bool HasEdibleBodyInMouth {
            get {
                return carryingBodies.Exists(body => IsStillInMouth(body) && !inedibleBodies.Contains(body));
            }
        }

        private readonly JPOGTrexAI trexAI;
        // Every body in the mouth, not just the last one taken. Several players can be grabbed before
        // the chew completes, and each must be destroyed when the gulp happens.
        private readonly List<DeadBodyInfo> carryingBodies = new List<DeadBodyInfo>();
        // Bodies in the mouth that must not be counted as eaten.
        private readonly HashSet<DeadBodyInfo> inedibleBodies = new HashSet<DeadBodyInfo>();

        private readonly int maxPlayersToEat = 2;
        private readonly float shakeDuration = 2.6f;
        private readonly float eatDuration = 5.7f;

        private Coroutine shakeCoroutine;
        private Coroutine eatCoroutine;
        private bool doneEating;

        public TrexFeedingHelper(JPOGTrexAI trexAI) {
            this.trexAI = trexAI;
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private void LogIfDebugBuild(string text) => Plugin.Logger.LogInfo(text);

        /// <summary>
        /// Returns true once per finished eat and clears the flag, so a caller polling it reacts a
        /// single time.
        /// </summary>
        public bool ConsumeDoneEating() {
            if (!doneEating) {
                return false;
            }

            doneEating = false;
            return true;
        }

        /// <summary>
        /// Only sets the flag; the one place IsShaking goes back to false is the end of the
        /// coroutine started by StartShake.
        /// </summary>
        public void BeginShakeLocal() {
            IsShaking = true;
        }

        public void BeginEatingLocal() {
            IsEating = true;
        }

        public void StartShake() {
            IsShaking = true;
            // Stopping an earlier shake keeps its timer from clearing IsShaking partway through
            // the new one.
            if (shakeCoroutine != null) {
                trexAI.StopCoroutine(shakeCoroutine);
            }

            shakeCoroutine = trexAI.StartCoroutine(ShakeGrabbedBody());
        }

        public void StartEating() {
            IsEating = true;
            if (eatCoroutine != null) {
                trexAI.StopCoroutine(eatCoroutine);
            }

            eatCoroutine = trexAI.StartCoroutine(EatPlayerCoroutine());
        }

        public void TakeBodyInMouth(int playerId, bool canBeEaten) {
            // playerId indexes allPlayerScripts; a player who has no corpse yet is skipped.
            DeadBodyInfo deadBody = StartOfRound.Instance.allPlayerScripts[playerId].deadBody;
            if (deadBody == null) {
                return;
            }

            deadBody.attachedTo = trexAI.mouthGrip;
            deadBody.attachedLimb = deadBody.bodyParts[5];
            deadBody.matchPositionExactly = true;
            deadBody.MakeCorpseBloody();

            SetHeldByEnemy(deadBody, true);
            carryingBodies.Add(deadBody);
            if (!canBeEaten) {
                inedibleBodies.Add(deadBody);
            }
        }

        /// <summary>
        /// Every non-null listed body loses its held-by-enemy mark, but only bodies still on the
        /// grip are detached and given speedMultiplier 12. Both collections are then emptied.
        /// </summary>
        public void DropCarriedBodies() {
            foreach (DeadBodyInfo deadBody in carryingBodies) {
                if (deadBody != null) {
                    SetHeldByEnemy(deadBody, false);
                }

                if (IsStillInMouth(deadBody)) {
                    deadBody.speedMultiplier = 12f;
                    deadBody.attachedTo = null;
                    deadBody.attachedLimb = null;
                    deadBody.matchPositionExactly = false;
                }
            }
            carryingBodies.Clear();
            inedibleBodies.Clear();
        }

        private bool IsStillInMouth([NotNullWhen(true)] DeadBodyInfo body) {
            return body != null && !body.deactivated && body.attachedTo == trexAI.mouthGrip;
        }

        /// <summary>
        /// Corpses without a grab object are left unchanged.
        /// </summary>
        private void SetHeldByEnemy(DeadBodyInfo body, bool heldByEnemy) {
            if (body.grabBodyObject != null) {
                body.grabBodyObject.isHeldByEnemy = heldByEnemy;
            }
        }

        private IEnumerator ShakeGrabbedBody() {
            trexAI.creatureAnimator.SetTrigger("grabbingPlayer");
            yield return new WaitForSeconds(shakeDuration);

            IsShaking = false;
            shakeCoroutine = null;
        }

        private IEnumerator EatPlayerCoroutine() {
            trexAI.creatureAnimator.SetTrigger("eatingPlayer");
            yield return new WaitForSeconds(eatDuration);

            IsEating = false;

            foreach (DeadBodyInfo deadBody in carryingBodies) {
                // Skip bodies that were dropped or replaced during the chew, and inedible ones.
                if (IsStillInMouth(deadBody) && !inedibleBodies.Contains(deadBody)) {
                    SetHeldByEnemy(deadBody, false);
                    deadBody.DeactivateBody(false);
                    PlayersEaten++;
                }
            }

            // Release whatever the mouth still holds.
            DropCarriedBodies();

            // One edible body gives 1 < 2, so the T-rex stays hungry; the next eaten body reaches
            // 2 and ends the hunger. Two bodies eaten in a single chew end it at once.
            IsHungry = PlayersEaten < maxPlayersToEat;
            doneEating = true;
            eatCoroutine = null;
        }
    }
}
