/*
 * Create looks up the rig's bones under the animator and returns null if any required bone is
 * missing. Apply works per frame: it casts a ray for the ground under the body, derives each leg's
 * contact weight from the gait phase with the right leg half a cycle behind the left, and passes
 * that to each Leg. A Leg pins its toe to an anchor, shifts and tilts it to the ground beneath,
 * and solves the thigh and calf rotations. Solve saves the rotations it overwrites so
 * RestoreAnimatedPose can put them back, and Reset also clears the plant and smoothing state.
 */
using UnityEngine;

namespace JPOGTrex {
    // Two-bone IK for the hind legs: each foot is pinned to its plant point during the contact part
    // of the gait and fitted to the ground beneath it.
    internal sealed class TrexFootIk {
        private readonly Transform root;
        private readonly Leg left;
        private readonly Leg right;
        private readonly int groundMask;
        /// <summary>
        /// Reused buffer for non-allocating raycasts, so at most 8 hits per cast are looked at.
        /// </summary>
        private readonly RaycastHit[] groundHits = new RaycastHit[8];

        private TrexFootIk(Transform root, Leg left, Leg right) {
            this.root = root;
            this.left = left;
            this.right = right;
            groundMask = LayerMask.GetMask("Default", "Room", "Colliders",
                "NavigationSurface", "MiscLevelGeometry", "Terrain");
        }

        public static TrexFootIk Create(Animator animator) {
            var root = animator.transform.Find("TRex/Scene_Root/D");
            if (root == null) return null;

            var left = Leg.Find(root, "L");
            var right = Leg.Find(root, "R");
            if (left == null || right == null) return null;

            return new TrexFootIk(animator.transform, left, right);
        }

        public void RestoreAnimatedPose() {
            left.RestoreAnimatedPose();
            right.RestoreAnimatedPose();
        }

        public void Reset() {
            left.Reset();
            right.Reset();
        }

        public void Apply(float gaitPhase, float speed, float turn, bool allowPlanting, float deltaTime) {
            // A zero or negative frame time leaves the pose and smoothing state untouched.
            if (deltaTime <= 0f) return;

            // Ray heights, reach limits and offset clamps all scale with the rig's vertical world
            // scale.
            float scale = Mathf.Abs(root.lossyScale.y);
            RaycastHit bodyGround = default;
            // If planting is not allowed or no ground is found, both legs receive contact 0 and
            // fade their IK out.
            bool grounded = allowPlanting && TryGround(root.position, scale, out bodyGround);
            // Turning loosens the horizontal pin so the feet can follow the body around.
            float horizontalLock = Mathf.Lerp(1f, 0.3f, Mathf.Abs(turn));
            // With turn 0 the full pin is kept; at |turn| 1 or more, 30% of it is kept. The right
            // leg samples the phase half a cycle behind the left.
            left.Apply(this, grounded ? ContactWeight(gaitPhase, speed) : 0f, bodyGround.point.y, horizontalLock, scale, deltaTime);
            right.Apply(this, grounded ? ContactWeight(gaitPhase - 0.5f, speed) : 0f, bodyGround.point.y, horizontalLock, scale, deltaTime);
        }

        private bool TryGround(Vector3 position, float scale, out RaycastHit ground) {
            // The ray always starts 0.9 scale above the body root, whatever the sampled point's
            // height, and reaches 2.2 scale down, which is 1.3 scale below the root.
            position.y = root.position.y + 0.9f * scale;
            int hitCount = Physics.RaycastNonAlloc(position, Vector3.down, groundHits, 2.2f * scale,
                groundMask, QueryTriggerInteraction.Ignore);

            float nearest = float.PositiveInfinity;
            ground = default;
            for (int i = 0; i < hitCount; i++) {
                RaycastHit hit = groundHits[i];
                // Keeps the nearest hit that faces upward (normal.y of at least 0.6, slopes up to
                // about 53°) and does not belong to the T-rex's own hierarchy.
                if (hit.distance >= nearest || hit.normal.y < 0.6f || hit.collider.transform.IsChildOf(root)) continue;
                nearest = hit.distance;
                ground = hit;
            }
            return !float.IsPositiveInfinity(nearest);
        }

        // How firmly a foot is on the ground at the given gait phase; standing still keeps it planted.
        private static float ContactWeight(float phase, float speed) {
            // The phase is shifted by 0.03 and wrapped into 0..1. The foot sets down over cycle 0
            // to 0.105 and lifts in the 0.1 before liftOff, which moves from 0.49 at speed 6 or
            // less to 0.42 at speed 12 or more. At speed 9, liftOff is 0.455, so the weight is 1
            // from 0.105 to 0.355 and 0 again by 0.455. At speeds of 0.25 or less the weight is 1
            // at any phase, and the full gait curve applies from speed 2.
            float cycle = Mathf.Repeat(phase + 0.03f, 1f);
            float gait = Mathf.InverseLerp(6f, 12f, speed);
            float liftOff = Mathf.Lerp(0.49f, 0.42f, gait);
            float touchDown = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.105f, cycle));
            float release = Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(liftOff - 0.1f, liftOff, cycle));
            return Mathf.Lerp(1f, touchDown * release, Mathf.InverseLerp(0.25f, 2f, speed));
        }

        private sealed class Leg {
            /// <summary>
            /// The toe marks the ground contact point; the foot is reached through the horse-link
            /// bone, which Solve does not rotate.
            /// </summary>
            private readonly Transform thigh, calf, foot, toe;
            private Quaternion animatedThigh, animatedCalf, animatedFoot;
            private bool poseApplied;
            /// <summary>
            /// World position of the toe at the moment the foot planted.
            /// </summary>
            private Vector3 anchor;
            private bool planted;
            private float weight;
            /// <summary>
            /// offset and tilt are smoothed ground corrections, and weight fades the whole IK
            /// effect in and out.
            /// </summary>
            private Vector3 offset;
            private Quaternion tilt = Quaternion.identity;

            private Leg(Transform thigh, Transform calf, Transform foot, Transform toe) {
                this.thigh = thigh; this.calf = calf; this.foot = foot; this.toe = toe;
            }

            public static Leg Find(Transform hips, string side) {
                var thigh = hips.Find($"D_Thigh.{side}");
                var calf = thigh?.Find($"D_Calf.{side}");
                var foot = calf?.Find($"D_HorseLink.{side}/D_Foot.{side}");
                var toe = foot?.Find($"D_Toe0.{side}");
                return thigh != null && calf != null && foot != null && toe != null
                    ? new Leg(thigh, calf, foot, toe) : null;
            }

            public void RestoreAnimatedPose() {
                if (!poseApplied) return;
                thigh.localRotation = animatedThigh;
                calf.localRotation = animatedCalf;
                foot.localRotation = animatedFoot;
                poseApplied = false;
            }

            public void Reset() {
                RestoreAnimatedPose();
                planted = false;
                weight = 0f; offset = Vector3.zero; tilt = Quaternion.identity;
            }

            public void Apply(TrexFootIk rig, float contact, float groundHeight, float horizontalLock, float scale, float deltaTime) {
                Vector3 currentContact = toe.position;
                Vector3 travel = Vector3.ProjectOnPlane(anchor - currentContact, Vector3.up);
                float maxTravel = 0.55f * scale;
                // The foot unplants when contact falls below 0.2 or when the toe has been carried
                // more than twice maxTravel from the anchor (compared squared, 4·maxTravel²).
                if (contact < 0.2f || travel.sqrMagnitude > 4f * maxTravel * maxTravel) planted = false;

                // Planting at 0.65 and releasing below 0.2 gives hysteresis, so contact values in
                // between keep the current state.
                if (!planted && contact >= 0.65f) {
                    anchor = currentContact;
                    travel = Vector3.zero;
                    planted = true;
                }
                // The pin pulls the foot back toward the anchor by at most maxTravel, reduced
                // while turning.
                travel = planted ? Vector3.ClampMagnitude(travel, maxTravel) * horizontalLock : Vector3.zero;

                Vector3 groundOffset = Vector3.zero;
                Quaternion groundTilt = Quaternion.identity;
                if (contact > 0f && rig.TryGround(currentContact + travel, scale, out RaycastHit ground)) {
                    groundOffset = travel;
                    // The height offset is the ground under the foot relative to the ground under
                    // the body, clamped to -0.65 to 0.85 scale. The tilt follows the ground normal
                    // but by no more than 22 degrees.
                    groundOffset.y = Mathf.Clamp(ground.point.y - groundHeight, -0.65f * scale, 0.85f * scale);
                    groundTilt = Quaternion.RotateTowards(Quaternion.identity,
                        Quaternion.FromToRotation(Vector3.up, ground.normal), 22f);
                } else {
                    // With no ground or no contact the plant is dropped and the target weight
                    // becomes 0.
                    planted = false;
                    contact = 0f;
                }

                // weight moves by at most deltaTime/0.09 per frame, so a full fade takes 0.09 s.
                weight = Mathf.MoveTowards(weight, contact, deltaTime / 0.09f);
                // Smoothing that does not depend on frame rate: at 60 fps, 1 - e^-0.4 ≈ 0.33 of
                // the remaining gap is closed each frame.
                float blend = 1f - Mathf.Exp(-24f * deltaTime);
                offset = Vector3.Lerp(offset, groundOffset, blend);
                tilt = Quaternion.Slerp(tilt, groundTilt, blend);

                if (weight <= 0.001f) return;
                Quaternion appliedTilt = Quaternion.Slerp(Quaternion.identity, tilt, weight);
                // Skips the solve when the correction is negligible, leaving the animated pose as
                // it is.
                if (offset.sqrMagnitude < 0.000001f && appliedTilt.w > 0.9999999f) return;

                // Moves the toe by the weighted offset, then subtracts the tilted foot-to-toe
                // vector, so the toe rather than the foot joint lands on the corrected point.
                Vector3 target = currentContact + offset * weight -
                    appliedTilt * (currentContact - foot.position);
                Solve(target, appliedTilt * foot.rotation);
            }

            private void Solve(Vector3 target, Quaternion footRotation) {
                Vector3 hip = thigh.position;
                Vector3 knee = calf.position;
                Vector3 bone = knee - hip;
                float thighLength = bone.magnitude;
                float calfLength = Vector3.Distance(knee, foot.position);

                Vector3 targetDirection = target - hip;
                Vector3 axis = targetDirection.normalized;
                Vector3 awayFromKnee = Vector3.ProjectOnPlane(bone, axis).normalized;
                // Bones that are too short, a target at the hip, or a thigh lying along the target
                // line all leave the pose unsolved.
                if (thighLength < 0.01f || calfLength < 0.01f || axis == Vector3.zero ||
                    awayFromKnee == Vector3.zero) return;

                // Clamping the reach keeps the triangle solvable; a target beyond thigh plus calf
                // is treated as just short of full extension.
                float length = Mathf.Clamp(targetDirection.magnitude,
                    Mathf.Abs(thighLength - calfLength) + 0.01f,
                    thighLength + calfLength - 0.01f);
                // Law of cosines: axial is the knee's distance along the hip-to-target line and
                // radial its distance off that line, on the side the knee already bends toward.
                // With thigh 1, calf 1 and length 1.2, axial is 0.6 and radial 0.8.
                float axial = (thighLength * thighLength - calfLength * calfLength + length * length) / (2f * length);
                float radial = Mathf.Sqrt(Mathf.Max(0f, thighLength * thighLength - axial * axial));
                Vector3 kneeTarget = hip + axis * axial + awayFromKnee * radial;
                Vector3 desired = hip + axis * length;

                // The animated rotations are saved just before they are overwritten, so
                // RestoreAnimatedPose can undo this solve.
                animatedThigh = thigh.localRotation;
                animatedCalf = calf.localRotation;
                animatedFoot = foot.localRotation;
                poseApplied = true;

                // The thigh turns first so the knee lands on kneeTarget, then the calf turns so
                // the foot reaches the target. This order is needed because turning the thigh
                // moves the calf and foot.
                thigh.rotation = Quaternion.FromToRotation(bone, kneeTarget - hip) * thigh.rotation;
                calf.rotation = Quaternion.FromToRotation(foot.position - calf.position,
                    desired - calf.position) * calf.rotation;
                foot.rotation = footRotation;
            }
        }
    }
}
