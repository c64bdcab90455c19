/*
 * Defines the T-rex enemy as a state machine over four states. Start builds the seven helpers,
 * configures them from Plugin.BoundConfig, seeds EnemyRandom from the map seed and enters
 * RoamingBase. Each frame, every client ticks targeting and, while roaming, the sight check, but
 * only the owner steers the chase. DoAIInterval runs one step of the current state: roaming leads
 * to chasing, chasing to a grab, and a kill under way to KillPlayer. Every way back goes through
 * ReturnToRoaming, and the ServerRpc and ClientRpc pairs relay the owner's decisions to every
 * client through the server.
 */
using GameNetcodeStuff;
using JPOGTrex.Configuration;
using Unity.Netcode;
using UnityEngine;

namespace JPOGTrex {
    // The T-rex enemy: it owns the helpers, runs their state machine once an AI interval on the owner, and
    // carries the RPCs through which they act on every client.
    public class JPOGTrexAI : EnemyAI {
        /// <summary>
        /// The values serve as behaviour state indices, and CurrentState casts
        /// currentBehaviourStateIndex back to them, so reordering the names changes which index
        /// each state uses.
        /// </summary>
        internal enum State { RoamingBase, ChasingTarget, BeginningGrab, KillPlayer }

        // Set on the prefab. Without a bite zone the grab bites around mouthGrip.
        public Transform turnCompass = null!;
        public Transform mouthGrip = null!;
        public SphereCollider? mouthBiteZone;

        /// <summary>
        /// The helpers are null until Start runs, so any earlier call through them throws.
        /// </summary>
        internal TrexRoamingHelper Roaming { get; private set; } = null!;
        internal TrexSuspicionHelper Suspicion { get; private set; } = null!;
        internal TrexTargetingHelper Targeting { get; private set; } = null!;
        internal TrexChaseHelper Chase { get; private set; } = null!;
        internal TrexGrabHelper Grab { get; private set; } = null!;
        internal TrexFeedingHelper Feeding { get; private set; } = null!;
        internal TrexEnemyAttackHelper EnemyAttack { get; private set; } = null!;

        internal System.Random EnemyRandom { get; private set; } = null!;
        internal float VisionRangeLength { get; private set; }
        internal float VisionRangeWidth { get; private set; }
        internal bool AnimationPlaytestLogging { get; private set; }

        internal State CurrentState => (State)currentBehaviourStateIndex;

        private TrexFootIk? footIk;
        /// <summary>
        /// The agent speed read in Start; Roam sets agent.speed back to it every interval, undoing
        /// whatever speed the chase left behind.
        /// </summary>
        private float roamingSpeed;
        private float timeOfLastHit;
        /// <summary>
        /// Makes the body get shaken only once per meal; only ReturnToRoaming clears it.
        /// </summary>
        private bool shookBody;
        /// <summary>
        /// Holds last frame's rotation, which LateUpdate compares with the current one to get the
        /// turn rate.
        /// </summary>
        private Quaternion lastRotation;

        public override void Start() {
            base.Start();
            Roaming = new TrexRoamingHelper(this);
            Suspicion = new TrexSuspicionHelper(this);
            Targeting = new TrexTargetingHelper(this);
            Chase = new TrexChaseHelper(this);
            Grab = new TrexGrabHelper(this);
            Feeding = new TrexFeedingHelper(this);
            EnemyAttack = new TrexEnemyAttackHelper(this);
            // Null when the rig lacks a leg bone: the Trex then walks without foot IK.
            footIk = TrexFootIk.Create(creatureAnimator);

            // The plugin has loaded, and bound its config, before any enemy spawns.
            PluginConfig config = Plugin.BoundConfig;
            // Config values are copied once here, so later edits do not reach a Trex that has
            // already started.
            Chase.Configure(config.MaxChaseSpeed.Value);
            Roaming.Configure(config.MinRoamDistance.Value, config.MaxRoamDistance.Value);
            Suspicion.Configure(config.MaxSuspicionLevel.Value, config.SuspicionIncreaseRate.Value,
                config.SuspicionDecreaseRate.Value, config.SuspicionDecreaseInterval.Value);
            Targeting.Configure(config.VisionRangeChase.Value);
            VisionRangeLength = config.VisionRangeLength.Value;
            VisionRangeWidth = config.VisionRangeWidth.Value;
            AnimationPlaytestLogging = config.AnimationPlaytestLogging.Value;

            // Every client seeds alike, so they all roll the same roam points and death animations.
            EnemyRandom = new System.Random(StartOfRound.Instance.randomMapSeed);
            // This is read before any state runs, so it is the prefab's own speed.
            roamingSpeed = agent.speed;
            lastRotation = transform.rotation;
            SwitchToBehaviourState((int)State.RoamingBase);
        }

        public override void Update() {
            base.Update();
            // Runs on every client, not just the owner.
            Targeting.Tick(Time.deltaTime);
            if (CurrentState == State.RoamingBase) {
                Suspicion.TickLocalSightCheck(Time.deltaTime);
            }
            // Only the owner steers, and only while the target is alive; in the other states the
            // agent is left to the AI interval.
            if (IsOwner && (CurrentState == State.ChasingTarget || CurrentState == State.BeginningGrab) &&
                targetPlayer != null && !targetPlayer.isPlayerDead) {
                Chase.Tick();
            }
            // The animator poses the legs after this, and LateUpdate fits them to the ground again.
            footIk?.RestoreAnimatedPose();
        }

        private void LateUpdate() {
            // The turn is given in half turns a second: turning that fast loosens the foot pins fully.
            float turn = Quaternion.Angle(lastRotation, transform.rotation) / (180f * Time.deltaTime);
            lastRotation = transform.rotation;
            footIk?.Apply(creatureAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime, agent.velocity.magnitude,
                turn, !isEnemyDead, Time.deltaTime);
        }

        public override void DoAIInterval() {
            base.DoAIInterval();
            switch (CurrentState) {
                case State.RoamingBase:
                    Roam();
                    break;
                case State.ChasingTarget:
                    ChaseTarget();
                    break;
                case State.BeginningGrab:
                    // A bite that lands goes back to the chase, which then sees the kill under way.
                    if (Grab.ConsumeHitConnect()) {
                        SwitchToBehaviourState((int)State.ChasingTarget);
                    } else if (!Grab.BeginningGrab) {
                        Grab.RegisterMiss();
                        SwitchToBehaviourState((int)State.ChasingTarget);
                    }
                    break;
                case State.KillPlayer:
                    Feed();
                    break;
            }
        }

        private void Roam() {
            agent.speed = roamingSpeed;
            Suspicion.DecreaseSuspicion();
            // IsValidNewTarget runs only when TryTakeMovingPlayer returned true.
            bool caughtMoving = Suspicion.TryTakeMovingPlayer(out PlayerControllerB? movingPlayer) &&
                Targeting.IsValidNewTarget(movingPlayer!);
            if (caughtMoving) {
                targetPlayer = movingPlayer;
            }
            // When nobody was caught moving, FoundClosestPlayerInRange alone decides, and
            // targetPlayer is not set here. Chase.Reset runs before the switch so the chase starts
            // fresh.
            if (caughtMoving || Targeting.FoundClosestPlayerInRange()) {
                Chase.Reset();
                SwitchToBehaviourState((int)State.ChasingTarget);
                return;
            }
            Roaming.UpdateRoaming();
        }

        private void ChaseTarget() {
            // A kill under way takes priority over every other chase check.
            if (Grab.InKillAnimation) {
                SwitchToBehaviourState((int)State.KillPlayer);
                return;
            }

            // While heading to the last known position, the target checks and grab checks below
            // are skipped.
            if (Targeting.IsMovingTowardsLastKnownPosition) {
                if (Targeting.FoundClosestPlayerInRange()) {
                    Targeting.ResetLostPlayer();
                } else if (Targeting.ReachedLastKnownPosition() || Targeting.HasSearchTimedOut) {
                    ReturnToRoaming();
                }
                return;
            }

            if (targetPlayer == null || targetPlayer.isPlayerDead || targetPlayer.isInHangarShipRoom ||
                !Targeting.IsTargetTargetable()) {
                ReturnToRoaming();
                return;
            }

            // Being unreachable too long wins over losing sight, and losing sight wins over
            // grabbing, so a grab only starts on a target that is both reachable and visible.
            Targeting.UpdateUnreachableTimer();
            if (Targeting.HasBeenUnreachableTooLong) {
                ReturnToRoaming();
            } else if (Targeting.IsTargetLostFromSight()) {
                Grab.ResetMisses();
                Targeting.StartMovingToLastKnownPosition();
            } else if (Targeting.IsInGrabRange() && Grab.CanGrab && !Grab.IsBusy) {
                Grab.StartGrab();
                SwitchToBehaviourState((int)State.BeginningGrab);
            }
        }

        // The meal: the body in the mouth is shaken once, then eaten while the Trex is hungry and the body
        // is edible; otherwise it is dropped.
        private void Feed() {
            // Finishing a meal is checked first, and the Trex then waits out any shake or eating
            // already running.
            if (Feeding.ConsumeDoneEating()) {
                ReturnToRoaming();
                return;
            }
            if (Feeding.IsShaking || Feeding.IsEating) {
                return;
            }

            if (!Feeding.HasBodyInMouth) {
                // A kill that brought no body.
                if (!Grab.InKillAnimation) {
                    ReturnToRoaming();
                }
            } else if (!shookBody) {
                shookBody = true;
                Feeding.BeginShakeLocal();
                ShakeBodyServerRpc();
            } else if (Feeding.IsHungry && Feeding.HasEdibleBodyInMouth) {
                Feeding.BeginEatingLocal();
                EatBodyServerRpc();
            } else {
                // The bodies are dropped before ReturnToRoaming clears the meal state.
                DropBodiesServerRpc();
                ReturnToRoaming();
            }
        }

        /// <summary>
        /// Every exit from chasing or feeding comes through here, so the next chase starts with no
        /// target, no lost player, no misses and a fresh roam target.
        /// </summary>
        private void ReturnToRoaming() {
            targetPlayer = null;
            shookBody = false;
            Targeting.ResetLostPlayer();
            Grab.ResetMisses();
            Roaming.ResetRoamTarget();
            SwitchToBehaviourState((int)State.RoamingBase);
        }

        internal void LogAnimation(string text) {
            if (AnimationPlaytestLogging) {
                Plugin.Logger.LogInfo(text);
            }
        }

        internal void ResetHitTimer() {
            timeOfLastHit = Time.time;
        }

        public override void OnCollideWithEnemy(Collider other, EnemyAI? collidedEnemy = null) {
            base.OnCollideWithEnemy(other, collidedEnemy);
            // Only the owner attacks, and a collision with itself is ignored.
            if (IsOwner && collidedEnemy != null && collidedEnemy != this) {
                EnemyAttack.TryAttack(collidedEnemy);
            }
        }

        // Called by the enemy bite animation's contact event.
        public void OnEnemyBiteContact() {
            EnemyAttack.HitAtContact();
        }

        [ServerRpc]
        public void DoAnimationServerRpc(string animationName, bool ownerAlreadySet) {
            // The server only relays the call; every client, including the owner, receives the
            // ClientRpc.
            DoAnimationClientRpc(animationName, ownerAlreadySet);
        }

        [ClientRpc]
        public void DoAnimationClientRpc(string animationName, bool ownerAlreadySet) {
            // An owner that set the trigger itself does not set it twice.
            if (ownerAlreadySet && IsOwner) {
                return;
            }
            creatureAnimator.SetTrigger(animationName);
        }

        [ServerRpc]
        public void ResetAnimationTriggerServerRpc(string animationName) {
            ResetAnimationTriggerClientRpc(animationName);
        }

        [ClientRpc]
        public void ResetAnimationTriggerClientRpc(string animationName) {
            creatureAnimator.ResetTrigger(animationName);
        }

        // Each client reports its own player seen moving.
        [ServerRpc(RequireOwnership = false)]
        public void IncreaseSuspicionServerRpc(int playerId) {
            // RequireOwnership = false lets a non-owner client make this call.
            Suspicion.OnPlayerSeenMoving(playerId);
        }

        [ServerRpc(RequireOwnership = false)]
        public void SetHitConnectToTrueServerRpc() {
            Grab.OnHitConnected();
        }

        [ServerRpc]
        public void StartGrabCheckServerRpc() {
            Grab.OnStartGrabCheck();
        }

        [ServerRpc]
        public void StopGrabCheckServerRpc() {
            Grab.OnStopGrabCheck();
        }

        // The server lets one kill run per player, and every client plays it.
        [ServerRpc(RequireOwnership = false)]
        public void KillPlayerServerRpc(int playerId) {
            // The server chooses the death animation once and sends it out, so every client plays
            // the same one.
            if (Grab.TryBeginKill(playerId)) {
                KillPlayerClientRpc(playerId, Grab.ChooseDeathAnimation());
            }
        }

        [ClientRpc]
        public void KillPlayerClientRpc(int playerId, int deathAnimation) {
            // playerId indexes allPlayerScripts, so it has to be a valid index on every client.
            StartOfRound.Instance.allPlayerScripts[playerId].inAnimationWithEnemy = this;
            Grab.StartKill(playerId, deathAnimation);
        }

        [ServerRpc]
        public void ShakeBodyServerRpc() {
            ShakeBodyClientRpc();
        }

        [ClientRpc]
        public void ShakeBodyClientRpc() {
            Feeding.StartShake();
        }

        [ServerRpc]
        public void EatBodyServerRpc() {
            EatBodyClientRpc();
        }

        [ClientRpc]
        public void EatBodyClientRpc() {
            Feeding.StartEating();
        }

        [ServerRpc]
        public void DropBodiesServerRpc() {
            DropBodiesClientRpc();
        }

        [ClientRpc]
        public void DropBodiesClientRpc() {
            Feeding.DropCarriedBodies();
        }
    }
}
