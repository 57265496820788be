/*
 * Poses a seated player each frame, after scripts of default execution order. Bind, called first,
 * records the seat and its rest position, picks a foot-rest offset for the mount kind, finds the
 * rider's bones and adds tack. It sets Ready only if all six leg bones are found. LateUpdate then
 * moves the seat so the hips rest on the back or saddle, snaps the rider to it, bends each leg to
 * the foot rest with two-bone inverse kinematics, and passes hand grip points to the reins.
 */
using UnityEngine;

namespace Brisarex.Valheim.Mount
{
    // Seats the rider's pelvis on the mount, bends the legs toward the foot rests and keeps the hands on the reins.
    [DefaultExecutionOrder(100)]
    internal sealed class MountRiderPose : MonoBehaviour
    {
        internal bool Ready { get; private set; }
        private const float PelvisClearance = .17f;
        private Player rider; private Transform seat;
        /// <summary>
        /// Rows are left (0) and right (1); columns run hip, knee, foot for legs and shoulder,
        /// elbow, hand for arms.
        /// </summary>
        private readonly Transform[,] legs = new Transform[2, 3];
        private readonly Transform[,] arms = new Transform[2, 3];
        private readonly Transform[] fingers = new Transform[2];
        /// <summary>
        /// backPoint is the seat's local position at Bind, so later seat moves do not shift the
        /// unsaddled target; footRest is a right-side offset that is mirrored for the left leg.
        /// </summary>
        private Vector3 backPoint, footRest;
        private Quaternion seatRotation;
        private MountTack tack; private MountVitals vitals;

        internal void Bind(Player player, RavenModel mount, MountVitals mountedVitals)
        {
            rider = player; vitals = mountedVitals; seat = mount.Seat; backPoint = seat.localPosition;
            footRest = mount.IsBat ? new Vector3(.38f, -.45f, -.15f) : mount.IsGryphon ? new Vector3(.62f, -.25f, -.15f) : mount.IsCliffGlider ? new Vector3(.58f, -.28f, -.21f) : new Vector3(.52f, -.33f, -.29f);
            // With no animator the method returns before tack is added, so Ready stays false and
            // nothing is posed.
            var animator = player.GetComponentInChildren<Animator>(); if (animator == null) return;
            if (animator.isHuman && animator.avatar != null && animator.avatar.isValid)
            {
                legs[0, 0] = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
                legs[0, 1] = animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
                legs[0, 2] = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
                legs[1, 0] = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
                legs[1, 1] = animator.GetBoneTransform(HumanBodyBones.RightLowerLeg);
                legs[1, 2] = animator.GetBoneTransform(HumanBodyBones.RightFoot);
                BindArm(animator, 0, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand, HumanBodyBones.LeftMiddleIntermediate);
                BindArm(animator, 1, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand, HumanBodyBones.RightMiddleIntermediate);
            }
            else
            {
                var joints = animator.GetComponentsInChildren<Transform>(true);
                ResolveGeneric(joints, 0, "left"); ResolveGeneric(joints, 1, "right");
            }
            tack = mount.AddTack(); Ready = true;
            // Arm and finger bones may be missing because hands are checked each frame, but any
            // missing leg bone leaves Ready false.
            foreach (var joint in legs) Ready &= joint != null;
        }

        internal void FitSeat()
        {
            if (!Ready || rider == null || rider.GetAttachPoint() != seat) return;
            var mountSpace = seat.parent;
            var hips = (legs[0, 0].position + legs[1, 0].position) * .5f;
            // The hips are taken in the rider's local space so that the seat can be placed to
            // bring the hips, not the rider's root, onto the target.
            var ridingOffset = rider.transform.InverseTransformPoint(hips);
            var targetHips = mountSpace.TransformPoint((vitals.Saddled ? tack.SeatSurface : backPoint) + Vector3.up * PelvisClearance);
            seatRotation = seat.rotation;
            // Restores the rider's scale, which InverseTransformPoint removed, and uses the seat
            // rotation that LateUpdate gives the rider.
            seat.position = targetHips - seatRotation * Vector3.Scale(ridingOffset, rider.transform.lossyScale);
        }

        private void ResolveGeneric(Transform[] joints, int index, string side)
        {
            legs[index, 0] = Find(joints, side, "upperleg", "upleg", "thigh");
            legs[index, 1] = Find(joints, side, "lowerleg", "leg", "shin", "calf");
            legs[index, 2] = Find(joints, side, "foot", "ankle");
            arms[index, 0] = Find(joints, side, "upperarm", "arm");
            arms[index, 1] = Find(joints, side, "lowerarm", "forearm");
            arms[index, 2] = Find(joints, side, "hand", "wrist");
            fingers[index] = Find(joints, side, "handmiddle2", "middle2", "middlefinger2", "handmiddle1", "middle1");
        }

        private void BindArm(Animator animator, int index, HumanBodyBones shoulder, HumanBodyBones elbow, HumanBodyBones hand, HumanBodyBones middle)
        {
            arms[index, 0] = animator.GetBoneTransform(shoulder);
            arms[index, 1] = animator.GetBoneTransform(elbow);
            arms[index, 2] = animator.GetBoneTransform(hand);
            fingers[index] = animator.GetBoneTransform(middle);
        }

        private static Transform Find(Transform[] joints, string side, params string[] aliases)
        {
            // Aliases are tried in order, each against every joint, so an earlier alias wins:
            // upperleg is sought before the looser leg.
            foreach (var alias in aliases) foreach (var joint in joints)
            {
                var cleanName = joint.name.ToLowerInvariant().Replace("_", "").Replace(".", "").Replace("-", "").Replace(" ", ""); var prefix = side.Substring(0, 1);
                // Names are lowercased and stripped of underscores, dots, dashes and spaces. A
                // name then matches if it ends with the side word placed before or after the
                // alias, or if it is just the side's first letter joined to the alias. Left_Thigh
                // becomes leftthigh and matches; so does lfoot.
                if (cleanName.EndsWith(side + alias, System.StringComparison.Ordinal) || cleanName.EndsWith(alias + side, System.StringComparison.Ordinal) || cleanName == prefix + alias || cleanName == alias + prefix) return joint;
            }
            return null;
        }

        private void LateUpdate()
        {
            if (!Ready || rider == null || rider.GetAttachPoint() != seat) return;
            FitSeat(); rider.transform.SetPositionAndRotation(seat.position, seatRotation);
            var mountSpace = seat.parent;
            for (int side = 0; side < 2; side++)
            {
                var hip = legs[side, 0]; var knee = legs[side, 1]; var foot = legs[side, 2];
                float sideSign = side == 0 ? -1 : 1, femur = Vector3.Distance(hip.position, knee.position), shin = Vector3.Distance(knee.position, foot.position);
                var seatSurface = vitals.Saddled ? tack.SeatSurface : backPoint;
                var targetFoot = mountSpace.TransformPoint(seatSurface + new Vector3(sideSign * footRest.x, footRest.y, footRest.z));
                var reach = targetFoot - hip.position;
                // Skips a leg whose target lies at the hip or whose bones are under 5 cm.
                if (reach.sqrMagnitude < .001f || Mathf.Min(femur, shin) < .05f) continue;
                // Clamping keeps a valid triangle, 5 mm short of fully straight or fully folded,
                // so the square root below has a real answer.
                float length = Mathf.Clamp(reach.magnitude, Mathf.Abs(femur - shin) + .005f, femur + shin - .005f);
                var direction = reach.normalized;
                var desiredOutward = mountSpace.TransformDirection(new Vector3(sideSign * .7f, -.1f, .75f));
                // The knee bends toward a direction that points outward, slightly down and forward
                // in mount space, taken at right angles to the leg line.
                var outward = Vector3.ProjectOnPlane(desiredOutward, direction).normalized;
                // Law of cosines: along is how far down the hip–foot line the knee lies, and lift
                // is its height off that line. Femur and shin of 0.45 with length 0.6 give along
                // 0.3 and lift about 0.335.
                float along = (femur * femur - shin * shin + length * length) / (2 * length);
                float lift = Mathf.Sqrt(Mathf.Max(0, femur * femur - along * along));
                var kneeTarget = hip.position + direction * along + outward * lift;
                var footTarget = hip.position + direction * length;
                // The foot's world rotation is saved first, since turning hip and knee moves the
                // child foot with them.
                var footOrientation = foot.rotation;
                // The hip turns first, so the knee's rotation is computed from positions the hip
                // turn has already moved.
                hip.rotation = Quaternion.FromToRotation(knee.position - hip.position, kneeTarget - hip.position) * hip.rotation;
                knee.rotation = Quaternion.FromToRotation(foot.position - knee.position, footTarget - knee.position) * knee.rotation;
                foot.rotation = Quaternion.AngleAxis(26, seat.right) * footOrientation;
            }
            if (tack == null) return;
            tack.SetSaddled(vitals.Saddled);
            for (int side = 0; side < 2; side++)
            {
                var hand = arms[side, 2]; if (hand == null || arms[side, 1] == null) continue;
                // Grip is 85% of the way from the hand to the middle finger bone; without that
                // bone it is 8.5 cm beyond the hand along the forearm.
                var gripPoint = fingers[side] != null ? Vector3.Lerp(hand.position, fingers[side].position, .85f) : hand.position + (hand.position - arms[side, 1].position).normalized * .085f;
                tack.UpdateRein(side, gripPoint);
            }
        }
    }
}
