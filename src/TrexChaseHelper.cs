/*
 * Each Tick, while the AI's target player exists and is alive, the helper updates a smoothed
 * ground-plane velocity estimate for that player and measures the gap between the mouth sphere and
 * the player. From those two values it sets the NavMeshAgent speed and a predicted destination.
 * Destinations are snapped to the NavMesh and sent to the agent only when they have moved far
 * enough or a pending request has stalled, which limits how often paths are requested. Sampling
 * starts over when the target changes or Reset is called, and Configure replaces the top speed.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace JPOGTrex {
    // Drives the chase: samples the target's velocity, sets the agent speed from the gap between
    // the mouth and the target, and leads the destination ahead of the target.
    internal class TrexChaseHelper {
        private readonly JPOGTrexAI trexAI;

        /// <summary>
        /// Player whose velocity is being sampled; when the AI's target differs from it, sampling
        /// restarts from zero.
        /// </summary>
        private PlayerControllerB trackedPlayer;
        private Vector3 lastSamplePosition;
        private float lastSampleTime;
        private Vector3 lastRequestedDestination;
        private float lastDebugLogTime;

        public Vector3 TargetVelocity { get; private set; }

        private readonly float brakingStrength = 0.8f;
        private readonly float minChaseSpeed = 3f;
        private readonly float maxLeadTime = 0.4f;
        private readonly float leadFalloffDistance = 10f;
        private readonly float velocitySampleInterval = 0.2f;
        private readonly float destinationUpdateDistance = 0.5f;
        private readonly float pathUpdateInterval = 0.1f;
        private readonly float pendingPathTimeout = 0.5f;
        private readonly float navMeshSnapRadius = 3f;

        private float maxChaseSpeed = 12f;
        /// <summary>
        /// A start value of -100 lets the first MoveTowards call pass both time checks at once.
        /// </summary>
        private float lastPathRequestTime = -100f;

        public TrexChaseHelper(JPOGTrexAI trexAI) {
            this.trexAI = trexAI;
        }

        /// <summary>
        /// Sets the upper clamp used by GetChaseSpeed; the agent's speed changes only on the next
        /// Tick.
        /// </summary>
        public void Configure(float maxChaseSpeed) {
            this.maxChaseSpeed = maxChaseSpeed;
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private void LogIfDebugBuild(string text) => Plugin.Logger.LogInfo(text);

        /// <summary>
        /// Clears the tracked player so the next Tick seeds sampling again, and pushes the last
        /// request time far into the past so the throttle delays in MoveTowards do not hold back
        /// the next request.
        /// </summary>
        public void Reset() {
            trackedPlayer = null;
            TargetVelocity = Vector3.zero;
            lastPathRequestTime = -100f;
        }

        public void Tick() {
            PlayerControllerB target = trexAI.targetPlayer;
            // With no target or a dead one, agent speed and destination keep whatever the last
            // Tick set.
            if (target == null || target.isPlayerDead) {
                return;
            }

            SampleTargetVelocity(target);
            float gap = GetMouthGap(target);

            trexAI.agent.speed = GetChaseSpeed(gap);
            MoveTowards(GetLeadPosition(target, gap));

            if (Time.time - lastDebugLogTime >= 1f) {
                lastDebugLogTime = Time.time;
            }
        }

        // Distance from the mouth to the target, flattened onto the ground plane.
        private float GetMouthGap(PlayerControllerB target) {
            trexAI.Grab.GetMouthSphere(out Vector3 mouthCenter, out float mouthRadius);

            Vector3 toTarget = target.transform.position - mouthCenter;
            toTarget.y = 0f;

            Vector3 bodyForward = trexAI.transform.forward;
            bodyForward.y = 0f;

            // A target behind the body counts as a zero gap, so the braking term and the lead time
            // both drop to zero.
            if (Vector3.Dot(bodyForward, toTarget) < 0f) {
                return 0f;
            }

            // Measured to the surface of the mouth sphere, so a target inside the sphere gives 0.
            return Mathf.Max(0f, toTarget.magnitude - mouthRadius);
        }

        private float GetChaseSpeed(float gap) {
            float closingSpeed = TargetVelocity.magnitude;
            // Speed from which braking at acceleration times brakingStrength would stop within the
            // gap (v = sqrt(2ad)). With acceleration 10 and gap 5 this is sqrt(80) ≈ 8.9. Adding a
            // target speed of 4 gives 12.9, which is clamped to the default maximum of 12.
            float brakingBallpark = Mathf.Sqrt(2f * trexAI.agent.acceleration * brakingStrength * gap);
            float desiredSpeed = closingSpeed + brakingBallpark;
            return Mathf.Clamp(desiredSpeed, minChaseSpeed, maxChaseSpeed);
        }

        private Vector3 GetLeadPosition(PlayerControllerB target, float gap) {
            // The lead grows linearly with the gap and reaches maxLeadTime at 10 units. A gap of 5
            // gives 0.2 s, so a player moving at 6 units/s is led by 1.2 units; up close the aim
            // is the player's actual position.
            float leadTime = maxLeadTime * Mathf.Clamp01(gap / leadFalloffDistance);
            return target.transform.position + (TargetVelocity * leadTime);
        }

        private void MoveTowards(Vector3 position) {
            // Snaps the target to the NavMesh within 3 units; if nothing is found, the raw
            // position is used unchanged.
            if (NavMesh.SamplePosition(position, out NavMeshHit hit, navMeshSnapRadius, trexAI.agent.areaMask)) {
                position = hit.position;
            }

            trexAI.destination = position;
            // The destination is stored on the AI, but the agent's path is requested only by the
            // SetDestination call below.
            trexAI.moveTowardsDestination = false;

            // A request that is still computing is left alone for up to 0.5 s; after that a new
            // one may be sent even while it is pending.
            if (trexAI.agent.pathPending && Time.time - lastPathRequestTime < pendingPathTimeout) {
                return;
            }

            bool destinationShifted = Vector3.Distance(position, lastRequestedDestination) >= destinationUpdateDistance;
            // With an existing path, a new request goes out only when the point has moved at least
            // 0.5 units and at least 0.1 s has passed since the last one. Without a path, the
            // request is sent immediately.
            if (trexAI.agent.hasPath && (!destinationShifted || Time.time - lastPathRequestTime < pathUpdateInterval)) {
                return;
            }

            lastRequestedDestination = position;
            lastPathRequestTime = Time.time;
            trexAI.agent.SetDestination(position);
        }

        private void SampleTargetVelocity(PlayerControllerB target) {
            Vector3 targetPosition = target.transform.position;

            // For a new target, store its position and time and zero the velocity, then wait one
            // interval before measuring.
            if (target != trackedPlayer) {
                trackedPlayer = target;
                lastSamplePosition = targetPosition;
                lastSampleTime = Time.time;
                TargetVelocity = Vector3.zero;
                return;
            }

            float elapsed = Time.time - lastSampleTime;
            // Spacing measurements at least 0.2 s apart keeps frame-to-frame jitter out of the
            // division.
            if (elapsed < velocitySampleInterval) {
                return;
            }

            Vector3 displacement = targetPosition - lastSamplePosition;
            displacement.y = 0f;
            Vector3 measured = displacement / elapsed;
            // A half-way blend smooths the estimate: a previous speed of 4 and a measured 6 give
            // 5. Vertical motion was removed above.
            TargetVelocity = Vector3.Lerp(TargetVelocity, measured, 0.5f);

            lastSamplePosition = targetPosition;
            lastSampleTime = Time.time;
        }
    }
}
