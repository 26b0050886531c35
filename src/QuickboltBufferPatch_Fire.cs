/*
 * When ReleaseOnFire is set, a postfix on the weapon's five-parameter Fire overload immediately
 * releases the post-cycle buffer for that weapon.
 */
using FistVR;
using HarmonyLib;
using UnityEngine;

namespace Dravirix
{
    internal static class QuickboltBufferPatch_Fire
    {
        [HarmonyPatch(typeof(FVRFireArm), "Fire",
            new[] { typeof(FVRFireArmChamber), typeof(Transform), typeof(bool), typeof(float), typeof(float) })]
        [HarmonyPostfix]
        private static void Postfix(FVRFireArm __instance)
        {
            if (!PostCycleBuffer.ReleaseOnFire)
                return;
            PostCycleBuffer.ReleaseNow(__instance, "fired");
        }
    }
}
