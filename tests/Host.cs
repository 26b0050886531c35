using System;
using System.IO;
using Dravirix;
using FistVR;
using UnityEngine;
using Xunit;

// Harmony patches and the plugin's windows are process-wide: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dravirix.Tests
{
    /// <summary>The host's part, as the example does it: the plugin is loaded once for the whole run.</summary>
    internal static class Host
    {
        public static readonly string CfgPath = Path.GetFullPath("BepInEx/config/Dravirix.CalmDownQuickbolt.cfg");
        public static readonly StringWriter Log = new StringWriter();
        public static readonly string LoadLog;
        public static readonly CalmDownQuickbolt Plugin;

        static Host()
        {
            if (File.Exists(CfgPath)) File.Delete(CfgPath);
            Console.SetOut(Log);
            Time.fixedDeltaTime = 1f / 90f;
            Plugin = new GameObject("BepInEx_Manager").AddComponent<CalmDownQuickbolt>();
            LoadLog = Log.ToString();
            FVRPlayerBody body = new GameObject("PlayerBody").AddComponent<FVRPlayerBody>();
            body.Head = new GameObject("Head").transform;
            GM.CurrentPlayerBody = body;
        }

        /// <summary>Drops every window and sets back the settings that tests change.</summary>
        public static void Reset()
        {
            Plugin.configEnabled.Value = false;
            Frame(0f, KeyCode.None);
            Plugin.configEnabled.Value = true;
            Plugin.configRotationStrength.Value = 0.95f;
            Plugin.configPositionStrength.Value = 0.9f;
            Plugin.configTriggerOnHandBack.Value = true;
            Plugin.configTriggerOnBoltClose.Value = false;
            Plugin.configDebugLog.Value = true;
            Plugin.configToggleKey.Value = "F10";
            Frame(0f, KeyCode.None);
            Time.realtimeSinceStartup += 10f;
            Log.GetStringBuilder().Clear();
        }

        /// <summary>One engine frame: the key that went down, the frame time, the plugin's Update.</summary>
        public static void Frame(float unscaledDeltaTime, KeyCode key)
        {
            Time.unscaledDeltaTime = unscaledDeltaTime;
            Input.KeyDownThisFrame = key;
            Plugin.SendMessage("Update");
            Input.KeyDownThisFrame = KeyCode.None;
        }
    }

    /// <summary>A bolt-action rifle held in the right hand, its foregrip in the left with the trigger down.</summary>
    internal sealed class Rig
    {
        public readonly FVRViveHand Right = MakeHand("RightHand");
        public readonly FVRViveHand Left = MakeHand("LeftHand");
        public readonly BoltActionRifle Rifle = new GameObject("Rifle").AddComponent<BoltActionRifle>();
        public readonly BoltActionRifle_Handle Handle = new GameObject("BoltHandle").AddComponent<BoltActionRifle_Handle>();
        public readonly FVRAlternateGrip Grip = new GameObject("Foregrip").AddComponent<FVRAlternateGrip>();

        public Rig()
        {
            Right.OtherHand = Left;
            Left.OtherHand = Right;
            Rifle.RootRigidbody = Rifle.gameObject.AddComponent<Rigidbody>();
            Handle.Rifle = Rifle;
            Handle.transform.parent = Rifle.transform;
            Grip.PrimaryObject = Rifle;
            Grip.transform.parent = Rifle.transform;
            Rifle.AltGrip = Grip;
            Rifle.BeginInteraction(Right);
            Grip.BeginInteraction(Left);
            Left.Input.TriggerPressed = true;
        }

        /// <summary>The quickbolt: the right hand works the bolt, swings off and is handed back.</summary>
        public void HandBack(float swing)
        {
            Right.CurrentInteractable = Handle;
            Handle.m_hand = Right;
            Swing(swing);
            Right.ForceSetInteractable(Rifle);
        }

        public void Swing(float degrees)
        {
            Right.transform.rotation = Quaternion.AngleAxis(degrees, new Vector3(0f, 1f, 0f));
        }

        /// <summary>One physics step; returns the rifle's turn speed in deg/s.</summary>
        public float Step()
        {
            Rifle.FVRFixedUpdate();
            return Rifle.RootRigidbody.angularVelocity.magnitude * Mathf.Rad2Deg;
        }

        /// <summary>Runs physics steps until no window is open; returns how many ran.</summary>
        public int RunOut()
        {
            int steps = 0;
            while (PostCycleBuffer.ActiveWindows > 0 && steps < 1000)
            {
                Step();
                steps++;
            }
            return steps;
        }

        /// <summary>A child object of the rifle, for the scripts that a gun mod puts on it.</summary>
        public GameObject AddChild()
        {
            GameObject child = new GameObject("BoltScripts");
            child.transform.parent = Rifle.transform;
            return child;
        }

        private static FVRViveHand MakeHand(string name)
        {
            FVRViveHand hand = new GameObject(name).AddComponent<FVRViveHand>();
            hand.PoseOverride = hand.transform;
            return hand;
        }
    }
}
