/*
 * Harmony postfixes on a bolt-action handle's interaction update and bolt drive both route into
 * CheckClosed. It stores a closed flag for each handle, keyed by instance ID, and calls
 * PostCycleBuffer.Engage only when a handle moves from open to closed while TriggerOnBoltClose is
 * set.
 */
using FistVR;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace Dravirix
{
    internal static class QuickboltBufferPatch_BoltClose
    {
        /// <summary>
        /// Shared by both postfixes and keyed by GetInstanceID. Entries are added or overwritten
        /// but never removed here.
        /// </summary>
        private static readonly Dictionary<int, bool> WasClosed = new Dictionary<int, bool>();

        [HarmonyPatch(typeof(BoltActionRifle_Handle), "UpdateInteraction", new[] { typeof(FVRViveHand) })]
        [HarmonyPostfix]
        private static void InteractionPostfix(BoltActionRifle_Handle __instance, FVRViveHand hand)
        {
            CheckClosed(__instance, hand);
        }

        [HarmonyPatch(typeof(BoltActionRifle_Handle), "DriveBolt", new[] { typeof(float) })]
        [HarmonyPostfix]
        private static void DriveBoltPostfix(BoltActionRifle_Handle __instance)
        {
            CheckClosed(__instance, null);
        }

        private static void CheckClosed(BoltActionRifle_Handle handle, FVRViveHand hand)
        {
            if (handle == null)
                return;
            bool isClosed = handle.HandleState == BoltActionRifle_Handle.BoltActionHandleState.Forward
                && handle.HandleRot == BoltActionRifle_Handle.BoltActionHandleRot.Down;
            int id = handle.GetInstanceID();
            bool wasClosed;
            bool hadPrevious = WasClosed.TryGetValue(id, out wasClosed);
            // The state is stored before the setting check, so turning TriggerOnBoltClose on later
            // compares against current state rather than stale state.
            WasClosed[id] = isClosed;
            if (!PostCycleBuffer.TriggerOnBoltClose)
                return;

            // A handle's first sighting never engages. Only a stored false followed by a current
            // true passes this check.
            if (!hadPrevious || wasClosed || !isClosed)
                return;
            if (handle.Rifle == null)
                return;

            // The DriveBolt path passes a null hand, so the handle's own m_hand is used instead.
            PostCycleBuffer.Engage(handle.Rifle, hand != null ? hand : handle.m_hand, "bolt closed");
        }
    }
}
