using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using FistVR;
using UnityEngine;

namespace Dravirix
{
    /// <summary>
    /// Soaks the hand/rifle swing felt after a quickbolt (and friends) cycles.
    ///
    /// Post-patched on <c>FVRPhysicalObject.FU()</c> and
    /// <c>FVRPhysicalObject.FVRFixedUpdate()</c>, so the damping is applied after
    /// the rigidbody velocity has been written for the frame.
    ///
    /// Inside the window the gun is spring-tracked toward an orientation and
    /// position latched relative to the player body when the window starts, and
    /// the rigidbody velocity is blended toward that spring. At the end the
    /// velocities are only capped until the gun has caught up or a tail cap runs out.
    ///
    /// Release is instant through ReleaseNow.
    /// </summary>
    internal static class PostCycleBuffer
    {
        /// <summary>
        /// Open cycle windows keyed by the firearm's Unity instance id, so one weapon has at most
        /// one window; a second Engage on the same id reuses and resets it.
        /// </summary>
        private static readonly Dictionary<int, CycleWindow> Windows = new Dictionary<int, CycleWindow>();

        /// <summary>
        /// Held by value and replaced whole by SetSettings; every read between frames sees one
        /// consistent snapshot of the settings.
        /// </summary>
        private static BufferSettings _s;

        /// <summary>Gun rotational pull while holding.</summary>
        private const float HoldSpringAngular = 14f;
        /// <summary>Gun positional pull while holding.</summary>
        private const float HoldSpringLinear = 12f;

        public static int ActiveWindows
        {
            get { return Windows.Count; }
        }

        /// <summary>
        /// Per-frame blend of the rigidbody velocity toward the hold springs.
        /// </summary>
        internal static void ApplyHold(FVRPhysicalObject obj, Rigidbody rb,
            Vector3 latchPos, Quaternion latchRot, float rotMult, float posMult)
        {
            // Both springs are capped at the same limits applied again after blending, so a full
            // blend toward a spring cannot exceed the caps.
            Vector3 springSpin = AngularSpring(obj.transform.rotation, latchRot,
                HoldSpringAngular, _s.MaxAngularSpeed * Mathf.Deg2Rad);
            Vector3 springVelocity = LinearSpring(obj.transform.position, latchPos,
                HoldSpringLinear, _s.MaxLinearSpeed);

            // A multiplier of 1 keeps the physics velocity untouched and 0 replaces it by the
            // spring; for example rotMult 0.25 gives a quarter of the live spin plus three
            // quarters of the spring.
            Vector3 w = rb.angularVelocity * rotMult + springSpin * (1f - rotMult);
            Vector3 v = rb.velocity * posMult + springVelocity * (1f - posMult);

            // MaxAngularSpeed is in degrees per second while Rigidbody.angularVelocity is in
            // radians per second, hence the Deg2Rad conversion at every cap.
            rb.angularVelocity = BufferMath.ClampMagnitude(w, _s.MaxAngularSpeed * Mathf.Deg2Rad);
            rb.velocity = BufferMath.ClampMagnitude(v, _s.MaxLinearSpeed);
        }

        public static void SetSettings(BufferSettings s)
        {
            _s = s;
            if (!s.Enabled)
            {
                // Turning the damper off drops every window, the foregrip
                // smoothing, and hands the stabilizer scripts back.
                Windows.Clear();
                Smoothing.Clear();
                // Stabilizers are restored after both dictionaries are cleared; restore works from
                // the Suppressed table, which clearing Windows does not touch.
                RestoreAllStabilizers();
            }
        }

        public static bool TriggerOnHandBack { get { return _s.Enabled && _s.OnHandBack; } }
        public static bool TriggerOnBoltClose { get { return _s.Enabled && _s.OnBoltClose; } }
        public static bool TriggerOnRegrab { get { return _s.Enabled && _s.OnRegrab; } }
        public static bool ReleaseOnFire { get { return _s.Enabled && _s.ReleaseOnFire; } }

        /// <summary>True only if the gun, or its alternate grip, sits in a hand
        /// other than the given one.</summary>
        public static bool HeldByOtherHand(FVRPhysicalObject obj, FVRViveHand hand)
        {
            if (obj == null || hand == null) return false;

            // A null hand on the gun counts as not held by another hand, so a loose gun never
            // qualifies as a re-grab.
            if (obj.m_hand != null && obj.m_hand != hand) return true;
            if (obj.AltGrip != null && obj.AltGrip.m_hand != null && obj.AltGrip.m_hand != hand) return true;

            return false;
        }

        /// <summary>
        /// Switches off the stabilization flags of quickbolt scripts on the gun
        /// for the life of the window, remembering them for restore.
        /// </summary>
        private static void TakeOverStabilizers(FVRPhysicalObject obj, int id)
        {
            if (!_s.TakeOverScripts) return;
            // Any snapshot left from an earlier window on the same id is restored first; otherwise
            // the flags would read as already off and the true values would be lost.
            RestoreStabilizers(id);

            List<StabSnapshot> snaps = null;
            try
            {
                MonoBehaviour[] all = obj.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    MonoBehaviour c = all[i];
                    if (c == null) continue;
                    string typeName = c.GetType().Name;
                    // Components count as bolt scripts when the type name contains "quickbolt", or
                    // contains both "qb" and "bolt", ignoring case.
                    bool isBolt = typeName.IndexOf("quickbolt", StringComparison.OrdinalIgnoreCase) >= 0
                        || (typeName.IndexOf("qb", StringComparison.OrdinalIgnoreCase) >= 0
                            && typeName.IndexOf("bolt", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (!isBolt) continue;
                    FieldInfo[] fs = c.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    for (int f = 0; f < fs.Length; f++)
                    {
                        FieldInfo fi = fs[f];
                        // Only bool instance fields whose name contains "stabiliz" are touched;
                        // other field types are left alone.
                        if (fi.FieldType != typeof(bool)) continue;
                        if (fi.Name.IndexOf("stabiliz", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        bool was = (bool)fi.GetValue(c);
                        // Only flags that were true get recorded, so a restore only ever sets
                        // fields back to true and never turns on something that was off.
                        if (!was) continue; // already off; nothing to do
                        fi.SetValue(c, false);
                        if (snaps == null) snaps = new List<StabSnapshot>();
                        StabSnapshot snap = new StabSnapshot();
                        snap.Comp = c; snap.Field = fi; snap.Was = was;
                        snaps.Add(snap);
                        if (_s.Debug)
                        {
                            CalmDownQuickbolt.Logger.LogInfo("[CDQB] took over stabilization from "
                                + typeName + "." + fi.Name + " on " + obj.name);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (_s.Debug)
                {
                    CalmDownQuickbolt.Logger.LogWarning("[CDQB] stabilizer take-over skipped: " + e.Message);
                }
            }
            if (snaps != null) Suppressed[id] = snaps;
        }

        private static void RestoreStabilizers(int id)
        {
            List<StabSnapshot> snaps;
            if (!Suppressed.TryGetValue(id, out snaps)) return;
            // The entry is removed before restoring, so a second call for the same id does
            // nothing.
            Suppressed.Remove(id);
            for (int i = 0; i < snaps.Count; i++)
            {
                try
                {
                    if (snaps[i].Comp != null)
                    {
                        // A destroyed Unity component compares equal to null, so snapshots of
                        // components that have died are skipped.
                        snaps[i].Field.SetValue(snaps[i].Comp, snaps[i].Was);
                    }
                }
                catch (Exception) { /* component may have died */ }
            }
        }

        private static void RestoreAllStabilizers()
        {
            if (Suppressed.Count == 0) return;
            // The keys are copied first because RestoreStabilizers removes entries from Suppressed
            // while this loop runs.
            List<int> keys = new List<int>(Suppressed.Keys);
            for (int k = 0; k < keys.Count; k++) RestoreStabilizers(keys[k]);
        }

        private static void Close(int id)
        {
            Windows.Remove(id);
            RestoreStabilizers(id);
        }

        // ---------------------------------------------------------------------
        // Foregrip smoothing
        // ---------------------------------------------------------------------
        // Absorbs the snap when a held weapon gets its foregrip grabbed.
        // Detection: a prefix on FVRAlternateGrip.BeginInteraction hands us the
        // grip's primary object. Any weapon, any grip - nothing to configure
        // per gun.
        //
        // The smoothing itself: during a window, the weapon's angular and
        // linear velocity are scaled down and capped, fading back to full
        // over the last RampOut seconds.
        private sealed class SmoothState
        {
            public float StartTime;
            public FVRViveHand Hand; // the hand regripping
        }

        /// <summary>Number of weapons with an open foregrip smoothing window.</summary>
        public static int SmoothingActive
        {
            get { return Smoothing.Count; }
        }

        /// <summary>
        /// Called from QuickboltForegripSmoothPatch.Prefix on
        /// FVRAlternateGrip.BeginInteraction. Starts a window that smooths
        /// the weapon's angular/linear velocity over the user's settle time.
        /// </summary>
        public static void StartForegripSmooth(FVRPhysicalObject obj, FVRViveHand hand)
        {
            if (obj == null || hand == null) return;
            if (!_s.Enabled) return;
            // A ForegripSmooth of about 1 means full follow, which would be a no-op, and a zero
            // window could never run.
            if (_s.ForegripSmooth >= 0.999f || _s.Window <= 0f) return;
            if (!obj.IsHeld) return;
            Rigidbody rb = obj.RootRigidbody;
            if (rb == null || rb.isKinematic) return;
            // A window only starts while the grabbing hand holds its trigger; SmoothTick ends it
            // as soon as that trigger lets go.
            if (!hand.Input.TriggerPressed) return;
            int id = obj.GetInstanceID();
            SmoothState s = new SmoothState();
            s.Hand = hand;
            // Real time is used, so time scale changes do not stretch or shrink the smoothing
            // window.
            s.StartTime = Time.realtimeSinceStartup;
            // Grabbing again restarts the window by overwriting the earlier state for this weapon.
            Smoothing[id] = s;
            if (_s.Debug)
            {
                CalmDownQuickbolt.Logger.LogInfo("[CDQB] foregrip settle on " + obj.name
                    + ": " + _s.Window.ToString("F2") + "s at "
                    + _s.ForegripSmooth.ToString("F2") + "x follow, fading over the last "
                    + _s.RampOut.ToString("F2") + "s");
            }
        }

        /// <summary>
        /// Active-smoothing pass. Called from Damp() when no cycle window is open.
        /// </summary>
        private static bool SmoothTick(FVRPhysicalObject obj)
        {
            if (Smoothing.Count == 0) return false;
            int id = obj.GetInstanceID();
            SmoothState s;
            if (!Smoothing.TryGetValue(id, out s)) return false;

            float now = Time.realtimeSinceStartup;
            float elapsed = now - s.StartTime;
            // Expiry is checked first so a finished window is dropped even when the hand or
            // rigidbody is also gone.
            if (elapsed >= _s.Window)
            {
                Smoothing.Remove(id);
                if (_s.Debug)
                {
                    CalmDownQuickbolt.Logger.LogInfo("[CDQB] foregrip settle over on " + obj.name
                        + " after " + elapsed.ToString("F2") + "s");
                }
                return false;
            }
            // If the regripping hand let go of its trigger or the gun is no
            // longer held, drop the window early so we don't keep slowing an
            // aim that has moved on.
            if (s.Hand == null || !s.Hand.Input.TriggerPressed || !obj.IsHeld)
            {
                Smoothing.Remove(id);
                if (_s.Debug)
                {
                    CalmDownQuickbolt.Logger.LogInfo("[CDQB] foregrip settle released on " + obj.name
                        + " after " + elapsed.ToString("F2") + "s");
                }
                return false;
            }
            Rigidbody rb = obj.RootRigidbody;
            if (rb == null || rb.isKinematic)
            {
                Smoothing.Remove(id);
                return false;
            }
            // The multiplier fades out over the end of the window so the hand
            // back to normal physics is seamless.
            float follow = BufferMath.Clamp01(_s.ForegripSmooth);
            // The strength given is 1 - follow; for example ForegripSmooth 0.3 gives a strength of
            // 0.7 at the start of the window, fading over RampOut.
            float smooth = BufferMath.Multiplier(elapsed, _s.Window, _s.RampOut, 1f - follow);
            rb.angularVelocity = BufferMath.ClampMagnitude(
                rb.angularVelocity * smooth, _s.MaxAngularSpeed * Mathf.Deg2Rad);
            rb.velocity = BufferMath.ClampMagnitude(
                rb.velocity * smooth, _s.MaxLinearSpeed);
            return true;
        }

        private static void PurgeSmoothing(float now)
        {
            if (Smoothing.Count == 0) return;
            List<int> stale = null;
            foreach (KeyValuePair<int, SmoothState> kv in Smoothing)
            {
                // Windows that no frame ticked are dropped once their time has run out, so the
                // dictionary cannot grow with weapons that are never damped again.
                if (now - kv.Value.StartTime >= _s.Window)
                {
                    if (stale == null) stale = new List<int>();
                    stale.Add(kv.Key);
                }
            }
            if (stale == null) return;
            for (int i = 0; i < stale.Count; i++) Smoothing.Remove(stale[i]);
        }

        public static void Engage(FVRPhysicalObject obj, FVRViveHand hand, string reason)
        {
            if (obj == null) return;
            if (!_s.Enabled || _s.Window <= 0f) return;
            // With both strengths at zero a window would hold nothing, so none is opened.
            if (_s.RotStrength <= 0f && _s.PosStrength <= 0f) return;
            if (!obj.IsHeld) return;

            Rigidbody rb = obj.RootRigidbody;
            if (rb == null || rb.isKinematic) return;

            int id = obj.GetInstanceID();
            CycleWindow w;
            if (!Windows.TryGetValue(id, out w))
            {
                w = new CycleWindow();
                Windows[id] = w;
            }

            // Restart the clock rather than extending it. Repeated hand-backs
            // should not be able to hold us in "still damping" forever.
            w.Elapsed = 0f;
            w.HeldTime = 0f;
            w.Duration = _s.Window;
            w.RampOut = _s.RampOut;
            w.RotStrength = BufferMath.Clamp01(_s.RotStrength);
            w.PosStrength = BufferMath.Clamp01(_s.PosStrength);
            w.InTail = false;
            // LastTouched is set on Engage as well, so PurgeStale gives a fresh window its full 6
            // seconds even before the first Damp.
            w.LastTouched = Time.realtimeSinceStartup;
            w.FlatDrift = 0f;
            w.PeakDrift = 0f;
            w.FinalDrift = 0f;
            w.HeadMovedAngle = 0f;
            w.GunPeakAngular = 0f;
            w.Ready = false;
            w.Reason = reason;
            w.EndReason = "window over";

            // Without an explicit hand, the hand currently on the gun is used for the pose
            // reference.
            FVRViveHand weaponHand = hand != null ? hand : obj.m_hand;
            // The takeover runs before CaptureRefs so that the snapshot count logged below belongs
            // to this window.
            TakeOverStabilizers(obj, id);
            CaptureRefs(w, obj, weaponHand);

            if (_s.Debug)
            {
                int nSup = 0;
                List<StabSnapshot> snaps;
                if (Suppressed.TryGetValue(id, out snaps)) nSup = snaps.Count;
                CalmDownQuickbolt.Logger.LogInfo(
                    "[CDQB] buffer start on " + obj.name + " (" + reason + "): "
                    + w.Duration.ToString("F2") + "s hold rot="
                    + w.RotStrength.ToString("F2") + " pos="
                    + w.PosStrength.ToString("F2") + " gate="
                    + (_s.UseTriggerHold ? "support trigger" : "off")
                    + (nSup > 0 ? " tookOver=" + nSup : string.Empty));
            }
        }

        private static void CaptureRefs(CycleWindow w, FVRPhysicalObject obj, FVRViveHand hand)
        {
            w.HasLatch = false;
            w.Weapon = null;
            w.Supports.Clear();

            if (GM.CurrentPlayerBody == null) return;
            Transform body = GM.CurrentPlayerBody.transform;

            // The latch is stored in body space, so walking or turning the player body carries the
            // target along with it rather than pinning the gun in the world.
            w.LatchPosLocal = body.InverseTransformPoint(obj.transform.position);
            w.LatchRotLocal = Quaternion.Inverse(body.rotation) * obj.transform.rotation;
            w.HasLatch = true;
            w.HeadRotAtStart = GM.CurrentPlayerBody.Head != null
                ? GM.CurrentPlayerBody.Head.rotation
                : body.rotation;

            // Hand poses are tracked through PoseOverride; without it there is
            // nothing to measure.
            if (hand == null || hand.PoseOverride == null) return;

            w.Weapon = MakeTrack(hand, body);
            // The off hand is tried even without an alt grip, since a weapon's
            // own hand is rejected.
            AddSupport(w, ResolveSupportHand(obj, hand), hand, body);

            // Ready stays false when the body or the weapon hand pose is missing; Damp then closes
            // the window on its first pass.
            w.Ready = true;
        }

        private static FVRViveHand ResolveSupportHand(FVRPhysicalObject obj, FVRViveHand weaponHand)
        {
            if (obj.AltGrip != null && obj.AltGrip.m_hand != null)
            {
                // When the alternate grip is in the weapon hand itself, that hand comes back and
                // AddSupport rejects it.
                return obj.AltGrip.m_hand != weaponHand ? obj.AltGrip.m_hand : weaponHand;
            }
            if (weaponHand != null && weaponHand.OtherHand != null && weaponHand.OtherHand != weaponHand)
            {
                return weaponHand.OtherHand;
            }
            return null;
        }

        private static void AddSupport(CycleWindow w, FVRViveHand candidate, FVRViveHand weaponHand, Transform body)
        {
            if (candidate == null || candidate == weaponHand || candidate.PoseOverride == null) return;
            for (int i = 0; i < w.Supports.Count; i++)
            {
                if (w.Supports[i].Hand == candidate) return;
            }
            w.Supports.Add(MakeTrack(candidate, body));
        }

        private static HandTrack MakeTrack(FVRViveHand hand, Transform body)
        {
            HandTrack t = new HandTrack();
            t.Hand = hand;
            t.RefPosLocal = body.InverseTransformPoint(hand.PoseOverride.position);
            t.RefRotLocal = Quaternion.Inverse(body.rotation) * hand.PoseOverride.rotation;
            t.LastPosLocal = t.RefPosLocal;
            t.LastRotLocal = t.RefRotLocal;
            return t;
        }

        /// <summary>Hard release, for anything the player did on purpose.</summary>
        public static void ReleaseNow(FVRPhysicalObject obj, string reason)
        {
            if (obj == null) return;
            int id = obj.GetInstanceID();
            CycleWindow w;
            if (!Windows.TryGetValue(id, out w)) return;

            Close(id);
            if (_s.Debug) LogSummary(obj, w, reason);
        }

        /// <summary>
        /// Drops windows that nothing has damped recently, for the case where a
        /// weapon is yanked from the world rather than from a hand.
        /// </summary>
        public static void PurgeStale(float now)
        {
            PurgeSmoothing(now);
            if (Windows.Count == 0) return;
            List<int> stale = null;
            foreach (KeyValuePair<int, CycleWindow> kv in Windows)
            {
                // Six seconds with no Damp on a window counts as abandoned; closing it also
                // restores the stabilizer flags it took over.
                if (now - kv.Value.LastTouched > 6f)
                {
                    if (stale == null) stale = new List<int>();
                    stale.Add(kv.Key);
                }
            }
            if (stale == null) return;
            for (int i = 0; i < stale.Count; i++) Close(stale[i]);
        }

        /// <summary>
        /// Per-frame damping pass, called from the FU and FVRFixedUpdate postfixes.
        ///
        /// During a cycle window the gun's velocity is blended toward the hold
        /// springs; afterwards it is only capped at MaxAngularSpeed and
        /// MaxLinearSpeed until it has caught up or the tail cap runs out.
        /// </summary>
        public static void Damp(FVRPhysicalObject obj)
        {
            int id = obj.GetInstanceID();
            CycleWindow w;
            if (!Windows.TryGetValue(id, out w))
            {
                // No active cycle window: only the foregrip smoothing may apply.
                SmoothTick(obj);
                return;
            }

            // Turning the window length down to zero while a window is open ends that window on
            // the next frame.
            if (!_s.Enabled || _s.Window <= 0f) { Close(id); return; }

            Rigidbody rb = obj.RootRigidbody;
            FVRViveHand hand = obj.m_hand;

            if (!obj.IsHeld || hand == null || rb == null || rb.isKinematic)
            {
                Close(id);
                if (_s.Debug) LogSummary(obj, w, "no longer held");
                return;
            }
            if (GM.CurrentPlayerBody == null || !w.HasLatch || !w.Ready)
            {
                Close(id);
                return;
            }

            w.LastTouched = Time.realtimeSinceStartup;
            // Damp can run twice per physics step, once from each postfix, so Elapsed can advance
            // by two fixedDeltaTime steps per step.
            float dt = Time.fixedDeltaTime;
            w.Elapsed += dt;

            Transform body = GM.CurrentPlayerBody.transform;
            Vector3 targetPos = body.TransformPoint(w.LatchPosLocal);
            Quaternion targetRot = body.rotation * w.LatchRotLocal;
            FVRViveHand supportHand = ResolveSupportHand(obj, hand);

            MeasureHands(w, hand, body, dt);
            w.FinalDrift = Quaternion.Angle(obj.transform.rotation, targetRot);
            if (w.FinalDrift > w.PeakDrift) w.PeakDrift = w.FinalDrift;
            float gunAngular = rb.angularVelocity.magnitude * Mathf.Rad2Deg;
            if (gunAngular > w.GunPeakAngular) w.GunPeakAngular = gunAngular;

            // flatEnd marks the end of full-strength hold; for example a Duration of 0.6 and
            // RampOut of 0.2 gives 0.4, and FlatDrift stops updating after that point.
            float flatEnd = w.Duration - Mathf.Max(w.RampOut, 0f);
            if (w.Elapsed <= flatEnd) w.FlatDrift = w.FinalDrift;

            bool gateUsed = _s.UseTriggerHold && supportHand != null;
            // True while the support trigger is pressed or when there is no support hand; false
            // means the player let go.
            bool gateHeld = supportHand == null || supportHand.Input.TriggerPressed;

            if (gateUsed && !gateHeld && w.Elapsed < w.Duration)
            {
                w.EndReason = "support trigger released after " + w.HeldTime.ToString("F2") + "s";
                // Letting go of the support trigger early jumps straight to the tail instead of
                // easing out over RampOut.
                w.Elapsed = w.Duration; // fall into the tail below
            }

            // Eased toward zero through the last RampOut seconds.
            float rotMult = BufferMath.Multiplier(w.Elapsed, w.Duration, w.RampOut, w.RotStrength);
            float posMult = BufferMath.Multiplier(w.Elapsed, w.Duration, w.RampOut, w.PosStrength);

            // Time spent here counts as HeldTime, which is reported when the trigger lets go
            // early.
            if (BufferMath.HoldActive(gateUsed, gateHeld, w.Elapsed, w.Duration))
            {
                w.HeldTime += dt;
                ApplyHold(obj, rb, targetPos, targetRot, rotMult, posMult);
                return;
            }

            // ---- Tail: hand the body back over gradually -------------------
            w.InTail = true;
            rb.angularVelocity = BufferMath.ClampMagnitude(rb.angularVelocity, _s.MaxAngularSpeed * Mathf.Deg2Rad);
            rb.velocity = BufferMath.ClampMagnitude(rb.velocity, _s.MaxLinearSpeed);

            // A TailCapExitAngle of zero or less makes the tail close on its first frame.
            bool caughtUp = _s.TailCapExitAngle <= 0f || w.FinalDrift <= _s.TailCapExitAngle;
            // The tail lasts at most TailCapSeconds past Duration; negative values count as zero.
            bool capReached = w.Elapsed >= w.Duration + Mathf.Max(_s.TailCapSeconds, 0f);

            if (caughtUp || capReached)
            {
                Close(id);
                if (_s.Debug) LogSummary(obj, w, w.EndReason + ", " + (caughtUp ? "caught up" : "tail cap over"));
            }
        }

        private static void MeasureHands(CycleWindow w, FVRViveHand weaponHand, Transform body, float dt)
        {
            if (w.Weapon != null && w.Weapon.Hand == weaponHand)
            {
                MeasureTrack(w.Weapon, body, dt);
            }

            // The loop runs backwards so that RemoveAt does not skip the next entry.
            for (int i = w.Supports.Count - 1; i >= 0; i--)
            {
                HandTrack t = w.Supports[i];
                FVRViveHand h = t.Hand;
                // A hand that is gone or has no pose can no longer be measured,
                // so it is dropped from tracking.
                if (h == null || h.PoseOverride == null)
                {
                    w.Supports.RemoveAt(i);
                    continue;
                }
                MeasureTrack(t, body, dt);
            }

            if (GM.CurrentPlayerBody.Head != null)
            {
                float a = Quaternion.Angle(GM.CurrentPlayerBody.Head.rotation, w.HeadRotAtStart);
                if (a > w.HeadMovedAngle) w.HeadMovedAngle = a;
            }
        }

        private static void MeasureTrack(HandTrack t, Transform body, float dt)
        {
            Vector3 pos = body.InverseTransformPoint(t.Hand.PoseOverride.position);
            Quaternion rot = Quaternion.Inverse(body.rotation) * t.Hand.PoseOverride.rotation;

            t.MovedDist = Vector3.Distance(pos, t.RefPosLocal);
            t.MovedAngle = Quaternion.Angle(rot, t.RefRotLocal);

            // Speed and Angular are per second; for example a 0.01 m step at a 0.02 s fixed step
            // is 0.5 m/s.
            if (dt > 0f)
            {
                t.Speed = Vector3.Distance(pos, t.LastPosLocal) / dt;
                t.Angular = Quaternion.Angle(rot, t.LastRotLocal) / dt;
            }
            t.LastPosLocal = pos;
            t.LastRotLocal = rot;

            if (t.Speed > t.PeakSpeed) t.PeakSpeed = t.Speed;
            if (t.Angular > t.PeakAngular) t.PeakAngular = t.Angular;
        }

        private static void LogSummary(FVRPhysicalObject obj, CycleWindow w, string endReason)
        {
            CalmDownQuickbolt.Logger.LogInfo(
                "[CDQB] buffer " + w.Duration.ToString("F2") + "s on " + obj.name
                + " (" + w.Reason + ") -> " + endReason + " | "
                + "drift flat/peak/final " + w.FlatDrift.ToString("F1") + "/"
                + w.PeakDrift.ToString("F1") + "/"
                + w.FinalDrift.ToString("F1") + "deg | "
                + "rifle max " + w.GunPeakAngular.ToString("F0") + "deg/s | "
                + Describe(w.Weapon, "weapon hand") + " | "
                + DescribeSupport(w) + " | "
                + "head " + w.HeadMovedAngle.ToString("F0") + "deg");
        }

        private static string Describe(HandTrack t, string label)
        {
            if (t == null) return label + " -";
            return label + " " + t.MovedDist.ToString("F2") + "m/"
                + t.MovedAngle.ToString("F0") + "deg peak "
                + t.PeakSpeed.ToString("F1") + "m/s "
                + t.PeakAngular.ToString("F0") + "deg/s";
        }

        private static string DescribeSupport(CycleWindow w)
        {
            if (w.Supports.Count == 0) return "support hand -";
            // Only the first support track is reported, even if more were added.
            HandTrack t = w.Supports[0];
            return "support hand " + t.MovedDist.ToString("F2") + "m/"
                + t.MovedAngle.ToString("F0") + "deg peak "
                + t.PeakSpeed.ToString("F1") + "m/s "
                + t.PeakAngular.ToString("F0") + "deg/s";
        }

        // ---- springs ------------------------------------------------------
        // These return target velocities; ApplyHold decides how much of each
        // one actually lands on the rigidbody.

        private static Vector3 AngularSpring(Quaternion current, Quaternion target, float kp, float maxSpeed)
        {
            Quaternion delta = target * Quaternion.Inverse(current);
            float angle;
            Vector3 axis;
            delta.ToAngleAxis(out angle, out axis);
            // ToAngleAxis returns 0 to 360 degrees; wrapping above 180 takes the shorter way, with
            // the axis reversed by a negative angle.
            if (angle > 180f) angle -= 360f;
            if (angle == 0f) return Vector3.zero;
            // The result is in radians per second, matching Rigidbody.angularVelocity; for example
            // a 10 degree error times 14 gives about 2.44 rad/s before the cap.
            Vector3 springSpin = axis * (angle * Mathf.Deg2Rad) * kp;
            return BufferMath.ClampMagnitude(springSpin, maxSpeed);
        }

        private static Vector3 LinearSpring(Vector3 current, Vector3 target, float kp, float maxSpeed)
        {
            // For example a 0.05 m error times 12 asks for 0.6 m/s, which is then capped at
            // MaxLinearSpeed.
            return BufferMath.ClampMagnitude((target - current) * kp, maxSpeed);
        }

        // ---- state --------------------------------------------------------
        // Foregrip smoothing windows, keyed by instance id.
        private static readonly Dictionary<int, SmoothState> Smoothing
            = new Dictionary<int, SmoothState>();

        // The scripts that were fighting us, switched off for the life of each window.
        private sealed class StabSnapshot
        {
            public MonoBehaviour Comp;
            public FieldInfo Field;
            public bool Was;
        }

        private static readonly Dictionary<int, List<StabSnapshot>> Suppressed
            = new Dictionary<int, List<StabSnapshot>>();

    }
}
