/*
 * Holds a plain snapshot of the plugin's settings and a static set of side-effect-free helpers.
 * BufferSettings.FromConfig copies every config entry's current value into the struct in one pass,
 * so callers work with fixed numbers rather than live entries. BufferMath turns elapsed time,
 * duration, ramp and strength into a follow factor and its complement, decides whether a hold
 * window is still running, caps scalar and vector speeds, detects a changed file stamp and
 * classifies type names as bolt-like.
 */
using BepInEx.Logging;
using System;
using UnityEngine;

namespace Dravirix
{
    // 配置解析快照
    internal struct BufferSettings
    {
        public bool Enabled;
        public float Window;
        public float RampOut;
        public float RotStrength;
        public float PosStrength;

        public bool OnHandBack;
        public bool OnBoltClose;
        public bool OnRegrab;
        public bool TakeOverScripts;

        public float ForegripSmooth;
        public bool UseTriggerHold;
        public bool ReleaseOnFire;

        public float MaxAngularSpeed;
        public float MaxLinearSpeed;
        public float TailCapSeconds;
        public float TailCapExitAngle;

        public bool Debug;

        /// <summary>
        /// Values are copied unclamped. With a null plugin every field keeps its default, so
        /// Enabled is false and all numbers are 0. If reading an entry throws, the fields assigned
        /// before it keep their values, the rest stay default, and a warning is logged instead of
        /// rethrowing.
        /// </summary>
        public static BufferSettings FromConfig(CalmDownQuickbolt p)
        {
            BufferSettings s = new BufferSettings();
            if (p == null) return s;
            try
            {
                s.Enabled = p.configEnabled.Value;
                s.Window = p.configWindowSeconds.Value;
                s.RampOut = p.configRampOutSeconds.Value;
                s.RotStrength = p.configRotationStrength.Value;
                s.PosStrength = p.configPositionStrength.Value;

                s.OnHandBack = p.configTriggerOnHandBack.Value;
                s.OnBoltClose = p.configTriggerOnBoltClose.Value;
                s.OnRegrab = p.configTriggerOnRegrab.Value;
                s.TakeOverScripts = p.configTakeOverScripts.Value;

                s.ForegripSmooth = p.configForegripSmooth.Value;
                s.UseTriggerHold = p.configGateUseTriggerHold.Value;
                s.ReleaseOnFire = p.configReleaseOnFire.Value;

                s.MaxAngularSpeed = p.configMaxAngularSpeed.Value;
                s.MaxLinearSpeed = p.configMaxLinearSpeed.Value;
                s.TailCapSeconds = p.configTailCapSeconds.Value;
                s.TailCapExitAngle = p.configTailCapExitAngle.Value;

                s.Debug = p.configDebugLog.Value;
            }
            catch (Exception ex)
            {
                CalmDownQuickbolt.Logger.LogWarning("[CDQB] settings snapshot failed, using defaults: " + ex.Message);
            }
            return s;
        }
    }

    // ---------------------------------------------------------------------
    // 纯函数中心
    // ---------------------------------------------------------------------
    internal static class BufferMath
    {
        /// <summary>
        /// A NaN input fails both comparisons and comes back as NaN.
        /// </summary>
        public static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }

        /// <summary>
        /// Cubic 3x² − 2x³ on the clamped input: 0 gives 0, 0.5 gives 0.5 and 1 gives 1, with zero
        /// slope at both ends so the fade starts and stops gently.
        /// </summary>
        public static float SmoothStep01(float x)
        {
            x = Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        //   持续时间 (duration) 是整个保持过程
        //   强度 (strength)       控制倍率
        //   ramp                  结束前的渐变
        // 不锁定的时候倍率返回 1f
        public static float Multiplier(float elapsed, float duration, float rampOut, float strength)
        {
            if (duration <= 0f) return 1f;
            strength = Clamp01(strength);
            if (strength <= 0f) return 1f;
            if (elapsed < 0f) elapsed = 0f;
            if (elapsed >= duration) return 1f;

            float ramp = rampOut;
            if (ramp < 0f) ramp = 0f;
            // Ramp is capped at duration so flatEnd never goes negative. A ramp equal to the
            // duration starts fading from the first tick.
            if (ramp > duration) ramp = duration;
            // With duration 1.3, ramp 0.7 and strength 0.95, flatEnd is 0.6. At 0.3 s the result
            // is 0.05, at 0.95 s blend is 0.5 and the result is 0.525, and from 1.3 s on it is 1.
            float flatEnd = duration - ramp;

            float blend = 0f;
            // With a ramp of 0, blend stays 0, so the factor sits at 1 − strength for the whole
            // window and jumps straight to 1 once elapsed reaches duration.
            if (ramp > 0f && elapsed > flatEnd)
            {
                blend = SmoothStep01((elapsed - flatEnd) / ramp);
            }
            return 1f - strength * (1f - blend);
        }

        /// <summary>
        /// Share of the motion that is held: with strength 0.95 it is 0.95 on the flat part, falls
        /// to 0 through the ramp, and is 0 outside the window.
        /// </summary>
        public static float HoldWeight(float elapsed, float duration, float rampOut, float strength)
        {
            return 1f - Multiplier(elapsed, duration, rampOut, strength);
        }

        public static bool HoldActive(bool gateUsed, bool gateHeld, float elapsed, float duration)
        {
            if (duration <= 0f) return false;
            if (elapsed >= duration) return false;
            // The gate only matters when it is in use, and a held gate never extends the hold past
            // duration.
            if (gateUsed && !gateHeld) return false;
            return true;
        }

        // 夹紧 0=关闭
        public static float ClampMagnitude(float value, float max)
        {
            // Symmetric cap: with max 300, 500 becomes 300 and −500 becomes −300.
            if (max <= 0f) return value;
            if (value > max) return max;
            if (value < -max) return -max;
            return value;
        }

        public static Vector3 ClampMagnitude(Vector3 v, float max)
        {
            if (max <= 0f) return v;
            float mag = v.magnitude;
            // Vectors at or under the cap, or of near-zero length, come back as they are, which
            // also keeps max / mag from dividing by almost nothing. Otherwise direction is kept:
            // (3, 4, 0) with max 1 becomes (0.6, 0.8, 0).
            if (mag <= max || mag <= 1e-6f) return v;
            return v * (max / mag);
        }

        public static bool StampIsNew(long previous, long current)
        {
            // A negative previous stamp means none has been recorded yet, so the first sighting is
            // never new; after that any difference counts, even an older time.
            if (previous < 0L) return false;
            return current != previous;
        }

        public static bool IsBoltLike(string typeName)
        {
            if (string.IsNullOrEmpty(typeName)) return false;
            // The suffix checks are case-sensitive and run first, so "BoltActionRifle" is rejected
            // while "BoltActionRifle_Handle" passes on the case-insensitive "Bolt" search.
            if (typeName.EndsWith("Weapon") || typeName.EndsWith("Rifle")
                || typeName.EndsWith("Receiver")) return false;
            if (typeName.IndexOf("Bolt", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return typeName.IndexOf("RailTater", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
