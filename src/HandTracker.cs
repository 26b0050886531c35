/*
 * Defines two mutable data holders with no logic of their own. HandTrack keeps one hand's
 * reference and last pose plus movement, speed and peak figures; CycleWindow gathers a single
 * hold's timing, strengths, latched target pose, the list of support-hand tracks, one weapon
 * track, drift figures and two reason strings.
 */
using FistVR;
using System.Collections.Generic;
using UnityEngine;

namespace Dravirix
{
    // ---------------------------------------------------------------------
    // 数据类本体
    // ---------------------------------------------------------------------

    internal sealed class HandTrack
    {
        public FVRViveHand Hand;
        public Vector3 RefPosLocal;
        public Quaternion RefRotLocal;
        public Vector3 LastPosLocal;
        public Quaternion LastRotLocal;
        public float MovedDist;
        public float MovedAngle;
        public float Speed;
        public float Angular;
        public float PeakSpeed;
        public float PeakAngular;
    }

    internal sealed class CycleWindow
    {
        public float Elapsed;
        public float HeldTime;
        public float Duration;
        public float RampOut;
        public float RotStrength;
        public float PosStrength;
        public float LastTouched;
        public bool InTail;

        // 锁定目标
        public Vector3 LatchPosLocal;
        public Quaternion LatchRotLocal;
        public Quaternion HeadRotAtStart;

        // 支撑手
        public readonly List<HandTrack> Supports = new List<HandTrack>();

        public HandTrack Weapon;

        public float FlatDrift;
        public float PeakDrift;
        public float FinalDrift;
        public float HeadMovedAngle;
        public float GunPeakAngular;

        public bool HasLatch;
        public bool Ready;
        public string Reason;
        public string EndReason;
    }
}
