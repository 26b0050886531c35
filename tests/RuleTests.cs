/*
 * Checks the pure rules of BufferMath against fixed numbers. It then checks the guards of
 * PostCycleBuffer.Engage, the tail cap, the parsing of the hotkey name and the plugin's private
 * PatchGroup, which is reached by reflection with the two patch classes below. As in JobTests, the
 * constructor's Host.Reset runs before every test.
 */
using System.Reflection;
using FistVR;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Dravirix.Tests
{
    /// <summary>
    /// This patch class is empty, so PatchGroup applies nothing from it and only checks the targets
    /// passed next to it.
    /// </summary>
    internal static class NoPatches
    {
    }

    internal static class BrokenPatch
    {
        /// <summary>
        /// The target is a method named NoSuchMethod, and Harmony throws when a patch's target
        /// cannot be found, so applying this class fails.
        /// </summary>
        [HarmonyPatch(typeof(FVRPhysicalObject), "NoSuchMethod")]
        [HarmonyPostfix]
        private static void Postfix()
        {
        }
    }

    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        public RuleTests()
        {
            Host.Reset();
        }

        /// <summary>
        /// In the ramp case the ramp starts at 1.3 − 0.7 = 0.6 s, so an elapsed time of 0.95 s is
        /// half way through it. The hold value is 1 − 0.95 = 0.05, and half way from 0.05 to 1
        /// gives 0.05 + 0.5 × 0.95 = 0.525. A zero duration or a zero strength gives 1, which is no
        /// damping.
        /// </summary>
        [Theory]
        [InlineData(0.3f, 0f, 0.7f, 0.95f, 1f)]      // no window
        [InlineData(0.3f, 1.3f, 0.7f, 0f, 1f)]      // zero strength
        [InlineData(0.3f, 1.3f, 0.7f, 0.95f, 0.05f)] // flat hold
        [InlineData(0.95f, 1.3f, 0.7f, 0.95f, 0.525f)] // half way down the ramp
        [InlineData(1.3f, 1.3f, 0.7f, 0.95f, 1f)]   // window over
        public void Multiplier_HoldsThenRampsOut(float elapsed, float duration, float rampOut, float strength, float expected)
        {
            Assert.Equal(expected, BufferMath.Multiplier(elapsed, duration, rampOut, strength), 3);
        }

        [Fact]
        public void HoldActive_HonoursTheGateOnlyWhenUsed()
        {
            // With the first flag off, the second flag is ignored. With the first flag on, the
            // hold lasts only while the second flag is true. Third and fourth arguments that are
            // equal end the hold, so that bound is exclusive.
            Assert.True(BufferMath.HoldActive(false, false, 0.5f, 1f));
            Assert.False(BufferMath.HoldActive(true, false, 0.5f, 1f));
            Assert.True(BufferMath.HoldActive(true, true, 0.5f, 1f));
            Assert.False(BufferMath.HoldActive(true, true, 1f, 1f));
        }

        [Fact]
        public void ClampMagnitude_ZeroIsNoLimitAndTheDirectionIsKept()
        {
            // A limit of 0 means no limit; any other limit caps the length and keeps the sign or
            // the direction. The vector (0, 1.44, 1.92) is 2.4 long, so a cap of 1.2 halves it to
            // (0, 0.72, 0.96).
            Assert.Equal(-5f, BufferMath.ClampMagnitude(-5f, 0f));
            Assert.Equal(-1.2f, BufferMath.ClampMagnitude(-5f, 1.2f));
            Vector3 v = BufferMath.ClampMagnitude(new Vector3(0f, 1.44f, 1.92f), 1.2f);
            Assert.Equal(0.72f, v.y, 4);
            Assert.Equal(0.96f, v.z, 4);
            Assert.Equal(2.4f, BufferMath.ClampMagnitude(new Vector3(0f, 1.44f, 1.92f), 0f).magnitude, 4);
        }

        [Fact]
        public void IsBoltLike_RejectsTheGunItselfAndIgnoresCase()
        {
            // These cases pin the rule: names that contain Bolt or Handle in any case count,
            // except the gun-level names BoltActionRifle, BoltWeapon and BoltReceiver, and null
            // does not count.
            Assert.False(BufferMath.IsBoltLike("BoltActionRifle"));
            Assert.False(BufferMath.IsBoltLike("BoltWeapon"));
            Assert.False(BufferMath.IsBoltLike("BoltReceiver"));
            Assert.True(BufferMath.IsBoltLike("BoltActionRifle_Handle"));
            Assert.True(BufferMath.IsBoltLike("straightpullBOLT"));
            Assert.True(BufferMath.IsBoltLike("railtaterHandle"));
            Assert.False(BufferMath.IsBoltLike("FVRAlternateGrip"));
            Assert.False(BufferMath.IsBoltLike(null));
        }

        [Fact]
        public void StampIsNew_OnlyAfterTheFirstSighting()
        {
            // -1 stands for a stamp that has never been seen. The first sighting is not new and
            // neither is an unchanged stamp; only a change from a value already seen is new.
            Assert.False(BufferMath.StampIsNew(-1L, 5L));
            Assert.False(BufferMath.StampIsNew(5L, 5L));
            Assert.True(BufferMath.StampIsNew(5L, 6L));
        }

        [Fact]
        public void Engage_RefusesALooseOrKinematicGunAndZeroStrengths()
        {
            Rig loose = new Rig();
            // A gun with no hand, or one whose root body is kinematic, makes Engage open nothing.
            loose.Rifle.m_hand = null;
            PostCycleBuffer.Engage(loose.Rifle, loose.Right, "test");
            Rig kinematic = new Rig();
            kinematic.Rifle.RootRigidbody.isKinematic = true;
            PostCycleBuffer.Engage(kinematic.Rifle, kinematic.Right, "test");
            Assert.Equal(0, PostCycleBuffer.ActiveWindows);

            // With both strengths at 0 there is nothing to damp. The frame passes the new values
            // to PostCycleBuffer before Engage is called.
            Host.Plugin.configRotationStrength.Value = 0f;
            Host.Plugin.configPositionStrength.Value = 0f;
            Host.Frame(0f, KeyCode.None);
            Rig rig = new Rig();
            PostCycleBuffer.Engage(rig.Rifle, rig.Right, "test");
            Assert.Equal(0, PostCycleBuffer.ActiveWindows);
        }

        [Fact]
        public void Tail_EndsWhenTheCapRunsOutIfTheRifleNeverCatchesUp()
        {
            Rig rig = new Rig();
            rig.HandBack(10f);
            rig.Rifle.transform.rotation = rig.Right.transform.rotation;
            // 1.3 s of window and 0.5 s of tail at 90 steps a second.
            Assert.InRange(rig.RunOut(), 161, 163);
            Assert.Contains("-> window over, tail cap over", Host.Log.ToString());
        }

        [Fact]
        public void ToggleKey_AnUnknownNameTurnsTheHotkeyOff()
        {
            // An unknown key name is expected to be logged and to leave no hotkey, so F10 no
            // longer toggles Enabled.
            Host.Plugin.configToggleKey.Value = "NotAKey";
            Host.Frame(0f, KeyCode.None);
            Host.Frame(0f, KeyCode.F10);
            Assert.True(Host.Plugin.configEnabled.Value);
            Assert.Contains("ToggleKey 'NotAKey'", Host.Log.ToString());
        }

        [Fact]
        public void PatchGroup_ReportsAThrowingGroupAsFailedAndAnUnownedTargetAsUnverified()
        {
            // PatchGroup is a private instance method, so it is called by reflection on
            // Host.Plugin. It returns a boxed int, which Assert.Equal compares as an object.
            MethodInfo patchGroup = typeof(CalmDownQuickbolt).GetMethod("PatchGroup", BindingFlags.Instance | BindingFlags.NonPublic);
            object failed = patchGroup.Invoke(Host.Plugin, new object[] { typeof(BrokenPatch), new MethodInfo[0] });
            Assert.Equal(0, failed);
            // FU was patched, so the fallback on FVRFixedUpdate was not applied.
            MethodInfo fixedUpdate = AccessTools.Method(typeof(FVRPhysicalObject), "FVRFixedUpdate");
            // The targets are FVRFixedUpdate, which NoPatches does not patch, and a null, and both
            // are expected to count toward the 2.
            object unverified = patchGroup.Invoke(Host.Plugin, new object[] { typeof(NoPatches), new MethodInfo[] { fixedUpdate, null } });
            Assert.Equal(2, unverified);
        }
    }
}
