using System;
using FistVR;
using HarmonyLib;
using UnityEngine;

namespace Dravirix
{
    // FU() is the per-frame force-integration step on every FVRPhysicalObject.
    // Post-patching it means we run after the rigidbody velocity for the frame
    // has been written, which is where a velocity cap can bite.
    internal static class QuickboltBufferPatch_Fu
    {
        [HarmonyPatch(typeof(FVRPhysicalObject), "FU")]
        [HarmonyPostfix]
        private static void Postfix(FVRPhysicalObject __instance)
        {
            // FU runs for every physical object in the scene; bail on the common
            // no-window path before entering Damp.
            if (!(__instance is FVRFireArm)) return;
            // Both counts are checked, since either a cycle window or a foregrip smoothing window
            // is enough reason to call Damp.
            if (PostCycleBuffer.ActiveWindows == 0 && PostCycleBuffer.SmoothingActive == 0) return;
            PostCycleBuffer.Damp(__instance);
        }
    }

    // Second pass at the end of FVRFixedUpdate, so a window still damps every
    // physics step.
    internal static class QuickboltBufferPatch_FixedUpdate
    {
        [HarmonyPatch(typeof(FVRPhysicalObject), "FVRFixedUpdate")]
        [HarmonyPostfix]
        private static void Postfix(FVRPhysicalObject __instance)
        {
            // Only firearms are ever damped, matching the FU postfix.
            if (!(__instance is FVRFireArm)) return;
            if (PostCycleBuffer.ActiveWindows == 0 && PostCycleBuffer.SmoothingActive == 0) return;
            PostCycleBuffer.Damp(__instance);
        }
    }

    // Starts a window when a hand that was holding a bolt-like interactable is
    // handed back to a firearm.
    internal static class QuickboltBufferPatch_HandBack
    {
        [HarmonyPatch(typeof(FVRViveHand), "ForceSetInteractable",
            new Type[] { typeof(FVRInteractiveObject) })]
        [HarmonyPrefix]
        private static void Prefix(FVRViveHand __instance, FVRInteractiveObject inter)
        {
            if (!PostCycleBuffer.TriggerOnHandBack) return;
            // Only a hand being handed back to a firearm counts, not one switching to any other
            // object.
            if (inter == null || !(inter is FVRFireArm)) return;

            FVRInteractiveObject cur = __instance.CurrentInteractable;
            // A hand re-set to the object it already holds is not a hand-back.
            if (cur == null || cur == inter) return;

            // The bolt is recognised by the name pattern of its type.
            if (!BufferMath.IsBoltLike(cur.GetType().Name)) return;

            // A firearm is an FVRPhysicalObject, so this cast does not yield null here; Engage
            // also rejects null.
            PostCycleBuffer.Engage(inter as FVRPhysicalObject, __instance,
                "hand back from " + cur.GetType().Name);
        }
    }

    // Starts a window when a hand takes hold of a gun that another hand
    // already holds.
    internal static class QuickboltBufferPatch_Regrab
    {
        [HarmonyPatch(typeof(FVRFireArm), "BeginInteraction", new Type[] { typeof(FVRViveHand) })]
        [HarmonyPrefix]
        private static void Prefix(FVRFireArm __instance, FVRViveHand hand)
        {
            if (!PostCycleBuffer.TriggerOnRegrab) return;
            if (__instance == null || hand == null) return;

            // A gun held by its alternate grip is skipped.
            if (__instance.IsAltHeld) return;

            if (!PostCycleBuffer.HeldByOtherHand(__instance, hand)) return;

            PostCycleBuffer.Engage(__instance, hand, "re-grab while held");
        }
    }

    // The foregrip smoothing: when the alternate grip of a gun is grabbed,
    // the gun's primary object gets a short smoothing window.
    internal static class QuickboltForegripSmoothPatch
    {
        [HarmonyPatch(typeof(FVRAlternateGrip), "BeginInteraction", new Type[] { typeof(FVRViveHand) })]
        [HarmonyPrefix]
        private static void Prefix(FVRAlternateGrip __instance, FVRViveHand hand)
        {
            if (__instance == null || hand == null) return;
            // StartForegripSmooth handles a null PrimaryObject and also checks the enabled setting
            // itself.
            PostCycleBuffer.StartForegripSmooth(__instance.PrimaryObject, hand);
        }
    }
}
