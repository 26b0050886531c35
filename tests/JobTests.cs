/*
 * Exercises the plugin end to end through the game's own calls. Each test starts from Host.Reset
 * and builds a fresh Rig, which has a rifle, a bolt handle, a foregrip and a left and a right
 * hand. The test drives that rig with calls such as HandBack, Swing, Fire, BeginInteraction, Step
 * and Host.Frame. It then checks PostCycleBuffer's static counters, the text in Host.Log or
 * Host.LoadLog, and the saved config file at Host.CfgPath. Settings are changed through
 * Host.Plugin's entries, and PostCycleBuffer sees them only after a Host.Frame.
 */
using System.IO;
using System.Text.RegularExpressions;
using FistVR;
using UnityEngine;
using Xunit;

namespace Dravirix.Tests
{
    // A stabiliser of a gun mod's quickbolt script, and one of another script that is left alone.
    public class QuickboltStabilizer : MonoBehaviour { public bool stabilizeAim = true; }
    /// <summary>
    /// This class has the same stabilizeAim field as QuickboltStabilizer, so the type is the only
    /// difference between the two, and the stabiliser test expects only the Quickbolt one to be
    /// switched off.
    /// </summary>
    public class AimStabilizer : MonoBehaviour { public bool stabilizeAim = true; }

    /// <summary>One test a job of shared/JOBS.md, reached by the host's calls.</summary>
    public class JobTests
    {
        // A 30 degree swing asks for 30 degrees in one 1/90 s step: 2700 deg/s undamped.
        private const float Swing = 30f;

        /// <summary>
        /// xUnit builds a new JobTests for every test, so Host.Reset runs before each one. The
        /// tests then assume that no window is open and that the settings have their defaults, such
        /// as TriggerOnHandBack = true.
        /// </summary>
        public JobTests()
        {
            Host.Reset();
        }

        [Fact]
        public void Load_BindsTheSettingsAndVerifiesEveryPatchGroup()
        {
            // The counts are pinned, so adding or removing a patch group or a verified target
            // means changing 6 or 7 here.
            Assert.Equal(6, Regex.Matches(Host.LoadLog, "patch group applied").Count);
            Assert.Equal(7, Regex.Matches(Host.LoadLog, "patch verified in Harmony").Count);
            Assert.DoesNotContain("FAILED", Host.LoadLog);
            Assert.Contains("CalmDownQuickbolt ready.", Host.LoadLog);
            // Description lines start with "##" and section lines with "[", so the pattern matches
            // only key lines. Save writes one key line per bound entry, so 18 is the number of
            // settings.
            Assert.Equal(18, Regex.Matches(File.ReadAllText(Host.CfgPath), "(?m)^\\w+ = ").Count);
        }

        [Fact]
        public void HandBack_HoldsTheAimAndCapsTheSpeed()
        {
            Rig rig = new Rig();
            // HandBack comes after a 30 degree swing, so the rig's next step would ask for 2700
            // deg/s if nothing damped it.
            rig.HandBack(Swing);
            Assert.Equal(1, PostCycleBuffer.ActiveWindows);
            // 5% of the pull survives the hold; the spring toward the latch asks for nothing.
            Assert.InRange(rig.Step(), 130f, 140f);
            Assert.Contains("buffer start on Rifle (hand back from BoltActionRifle_Handle)", Host.Log.ToString());
        }

        [Fact]
        public void SupportTriggerRelease_GoesStraightToTheTail()
        {
            Rig rig = new Rig();
            rig.HandBack(Swing);
            // Letting go of the support hand's trigger ends the hold, so the next step runs at the
            // tail's cap of 300 deg/s instead of the 135 of the hold.
            rig.Left.Input.TriggerPressed = false;
            // The tail only caps the pull, and the rifle still on the latch has caught up.
            Assert.Equal(300f, rig.Step(), 1);
            Assert.Equal(0, PostCycleBuffer.ActiveWindows);
            Assert.Contains("-> support trigger released after 0.00s, caught up", Host.Log.ToString());
        }

        [Fact]
        public void BoltClose_OpensAWindowOnlyOnTheOpenToClosedTransition()
        {
            Host.Plugin.configTriggerOnBoltClose.Value = true;
            // A setting reaches PostCycleBuffer only on the next frame, so this frame has to run
            // before the handle is driven.
            Host.Frame(0f, KeyCode.None);
            Rig rig = new Rig();
            // The handle is first seen at Rear, so the later Forward and Down state counts as a
            // change from open to closed.
            rig.Handle.HandleState = BoltActionRifle_Handle.BoltActionHandleState.Rear;
            rig.Handle.UpdateInteraction(rig.Right);
            rig.Handle.HandleState = BoltActionRifle_Handle.BoltActionHandleState.Forward;
            rig.Handle.HandleRot = BoltActionRifle_Handle.BoltActionHandleRot.Down;
            // DriveBolt with the handle Forward and Down is the call on which the window is
            // expected to open.
            rig.Handle.DriveBolt(1f);
            Assert.Equal(1, PostCycleBuffer.ActiveWindows);
            Assert.Contains("(bolt closed)", Host.Log.ToString());

            // Firing ends the window. Updating the handle again while it stays closed must not
            // open a new one, because no transition has happened.
            rig.Rifle.Fire(null, null, false, 1f, 1f);
            rig.Handle.UpdateInteraction(rig.Right);
            Assert.Equal(0, PostCycleBuffer.ActiveWindows);

            // The first sighting of a handle that is already closed only records it.
            Rig closed = new Rig();
            closed.Handle.HandleRot = BoltActionRifle_Handle.BoltActionHandleRot.Down;
            closed.Handle.UpdateInteraction(closed.Right);
            Assert.Equal(0, PostCycleBuffer.ActiveWindows);
        }

        [Fact]
        public void Regrab_OfAGunHeldByTheOtherHandOpensAWindow()
        {
            Rig altHeld = new Rig();
            // With IsAltHeld set, a grab by the left hand opens no window, while the same grab on
            // a plain rig below opens one.
            altHeld.Rifle.IsAltHeld = true;
            altHeld.Rifle.BeginInteraction(altHeld.Left);
            Assert.Equal(0, PostCycleBuffer.ActiveWindows);

            Rig rig = new Rig();
            rig.Rifle.BeginInteraction(rig.Left);
            Assert.Equal(1, PostCycleBuffer.ActiveWindows);
            Assert.Contains("(re-grab while held)", Host.Log.ToString());
        }

        [Fact]
        public void Fire_ReleasesTheHoldAtOnce()
        {
            Rig rig = new Rig();
            rig.HandBack(Swing);
            rig.Rifle.Fire(null, null, false, 1f, 1f);
            Assert.Equal(0, PostCycleBuffer.ActiveWindows);
            // Once the hold is released the step is undamped, so the full 2700 deg/s is expected,
            // to the nearest whole number.
            Assert.Equal(2700f, rig.Step(), 0);
        }

        [Fact]
        public void ForegripGrab_ScalesTheVelocitiesUntilItsTriggerLetsGo()
        {
            Rig rig = new Rig();
            rig.Grip.BeginInteraction(rig.Left);
            Assert.Equal(1, PostCycleBuffer.SmoothingActive);
            rig.Swing(Swing);
            // While the foregrip is held only 3% of the velocity passes: 2700 × 0.03 = 81 deg/s.
            Assert.Equal(2700f * 0.03f, rig.Step(), 0);

            // Releasing the left trigger ends the smoothing on the very next step, which is back
            // to 2700.
            rig.Left.Input.TriggerPressed = false;
            Assert.Equal(2700f, rig.Step(), 0);
            Assert.Equal(0, PostCycleBuffer.SmoothingActive);
        }

        [Fact]
        public void Stabilisers_AreTakenOverForTheWindowAndHandedBack()
        {
            Rig rig = new Rig();
            // Both stabilisers sit on a child object of the rifle, so they are expected to be
            // found below the gun and not only on it.
            GameObject child = rig.AddChild();
            QuickboltStabilizer bolt = child.AddComponent<QuickboltStabilizer>();
            AimStabilizer aim = child.AddComponent<AimStabilizer>();

            rig.HandBack(Swing);
            Assert.False(bolt.stabilizeAim);
            Assert.True(aim.stabilizeAim);
            rig.Rifle.Fire(null, null, false, 1f, 1f);
            Assert.True(bolt.stabilizeAim);
        }

        [Fact]
        public void Hotkey_TogglesEnabledSavesItAndDropsTheWindows()
        {
            Rig rig = new Rig();
            QuickboltStabilizer bolt = rig.AddChild().AddComponent<QuickboltStabilizer>();
            rig.HandBack(Swing);

            // F10 toggles Enabled under the default ToggleKey and the file is saved at once, but
            // the open window is expected to last until the following frame.
            Host.Frame(0f, KeyCode.F10);
            Assert.False(Host.Plugin.configEnabled.Value);
            Assert.Contains("Enabled = false", File.ReadAllText(Host.CfgPath));
            Assert.Equal(1, PostCycleBuffer.ActiveWindows);
            // One frame later the window is dropped and the stabiliser gets its stabilizeAim back.
            Host.Frame(0f, KeyCode.None);
            Assert.Equal(0, PostCycleBuffer.ActiveWindows);
            Assert.True(bolt.stabilizeAim);
        }

        [Fact]
        public void LiveSettingChange_TakesEffectOnTheNextUpdate()
        {
            // Setting Value saves the file and raises SettingChanged, but PostCycleBuffer keeps
            // the old value until Host.Frame runs.
            Host.Plugin.configTriggerOnHandBack.Value = false;
            Assert.True(PostCycleBuffer.TriggerOnHandBack);
            Host.Frame(0f, KeyCode.None);
            new Rig().HandBack(Swing);
            Assert.Equal(0, PostCycleBuffer.ActiveWindows);
        }

        [Fact]
        public void ConfigEditedOnDisk_IsReloaded()
        {
            Host.Frame(1f, KeyCode.None);
            File.WriteAllText(Host.CfgPath, File.ReadAllText(Host.CfgPath)
                .Replace("TriggerOnHandBack = true", "TriggerOnHandBack = false"));
            // The write time is moved a minute later so that it surely differs from the time of
            // the last save. The reload is expected to notice that change on the next frame.
            File.SetLastWriteTimeUtc(Host.CfgPath, File.GetLastWriteTimeUtc(Host.CfgPath).AddMinutes(1));
            Host.Frame(1f, KeyCode.None);
            Assert.Contains("config file changed on disk, reloaded.", Host.Log.ToString());
            Assert.False(Host.Plugin.configTriggerOnHandBack.Value);
            Assert.False(PostCycleBuffer.TriggerOnHandBack);
        }

        [Fact]
        public void StaleWindows_ArePurgedOnceASecond()
        {
            Rig rig = new Rig();
            rig.HandBack(Swing);
            rig.Grip.BeginInteraction(rig.Left);
            // Moving the clock on 7 s makes both the hold window and the foregrip smoothing stale.
            Time.realtimeSinceStartup += 7f;
            // Half a second is not yet the full second between purges, so the window survives this
            // frame and goes on the next, which completes the second.
            Host.Frame(0.5f, KeyCode.None);
            Assert.Equal(1, PostCycleBuffer.ActiveWindows);
            Host.Frame(0.5f, KeyCode.None);
            Assert.Equal(0, PostCycleBuffer.ActiveWindows);
            Assert.Equal(0, PostCycleBuffer.SmoothingActive);
        }

        [Fact]
        public void DebugSummary_ReportsTheRiflesPeakAndHowTheHoldEnded()
        {
            Rig rig = new Rig();
            rig.HandBack(Swing);
            // One step at the 30 degree swing records the rifle's peak of 2700 deg/s, and Swing(0)
            // then lets the window run out without motion.
            rig.Step();
            rig.Swing(0f);
            // The window runs 1.3 s (117 steps); the rifle on the latch has caught up at once.
            Assert.InRange(rig.RunOut() + 1, 117, 118);
            Assert.Contains("(hand back from BoltActionRifle_Handle) -> window over, caught up", Host.Log.ToString());
            Assert.Contains("rifle max 2700deg/s", Host.Log.ToString());
        }
    }
}
