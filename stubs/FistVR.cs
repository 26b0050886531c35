// Stand-in for the game's own code (namespace FistVR), which is not served. Only the members the
// plugin, its example and its tests call: interactive objects taken into hands, the per-step hand
// follow that writes a held object's rigidbody velocities (FU, which the plugin damps), a bolt-action
// rifle with its bolt handle and foregrip, the hands and the player body. Every method that a patch
// targets is declared on the type the patch names and is never inlined, so Harmony can patch it.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FistVR
{
    public class FVRInteractiveObject : MonoBehaviour
    {
        public FVRViveHand m_hand;

        public bool IsHeld
        {
            get { return m_hand != null; }
        }

        /// <summary>Takes the object into the hand.</summary>
        public virtual void BeginInteraction(FVRViveHand hand)
        {
            m_hand = hand;
            hand.CurrentInteractable = this;
        }

        public virtual void UpdateInteraction(FVRViveHand hand)
        {
        }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public Rigidbody RootRigidbody;
        public FVRAlternateGrip AltGrip;
        public bool IsAltHeld;

        /// <summary>
        /// The per-step hand follow: writes the held object's rigidbody velocities so that it
        /// reaches its hand's PoseOverride in one physics step.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FU()
        {
            if (!IsHeld || RootRigidbody == null || m_hand.PoseOverride == null) return;
            float dt = Time.fixedDeltaTime;
            Transform target = m_hand.PoseOverride;
            RootRigidbody.velocity = (target.position - transform.position) * (1f / dt);
            float angle;
            Vector3 axis;
            (target.rotation * Quaternion.Inverse(transform.rotation)).ToAngleAxis(out angle, out axis);
            if (angle > 180f) angle -= 360f;
            RootRigidbody.angularVelocity = axis * (angle * Mathf.Deg2Rad / dt);
        }

        /// <summary>The per-physics-step update, which runs the hand follow.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FVRFixedUpdate()
        {
            FU();
        }
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
        }

        /// <summary>Fires the round in the chamber; the stand-in has no rounds, muzzle or recoil.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire(FVRFireArmChamber chamber, Transform muzzle, bool doBuzz, float velMult, float rangeOverride)
        {
        }
    }

    public class BoltActionRifle : FVRFireArm
    {
    }

    public class BoltActionRifle_Handle : FVRInteractiveObject
    {
        public enum BoltActionHandleState { Forward, Rear }
        public enum BoltActionHandleRot { Up, Down }

        public BoltActionRifle Rifle;
        public BoltActionHandleState HandleState;
        public BoltActionHandleRot HandleRot;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
        }

        /// <summary>Drives the bolt by the game's own code; the stand-in leaves the handle's state as
        /// the host set it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DriveBolt(float amount)
        {
        }
    }

    public class FVRAlternateGrip : FVRInteractiveObject
    {
        public FVRPhysicalObject PrimaryObject;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
        }
    }

    public class FVRFireArmChamber : MonoBehaviour
    {
    }

    public class HandInput
    {
        public bool TriggerPressed;
    }

    public class FVRViveHand : MonoBehaviour
    {
        public FVRInteractiveObject CurrentInteractable;
        public HandInput Input = new HandInput();
        public Transform PoseOverride;
        public FVRViveHand OtherHand;

        /// <summary>Hands the hand over to the object, which is then held by it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ForceSetInteractable(FVRInteractiveObject inter)
        {
            CurrentInteractable = inter;
            if (inter != null) inter.m_hand = this;
        }
    }

    public class FVRPlayerBody : MonoBehaviour
    {
        public Transform Head;
    }

    public static class GM
    {
        public static FVRPlayerBody CurrentPlayerBody;
    }
}
