// The host's part: what the loader and the game do around the plugin. It loads the plugin, builds a
// player with a bolt-action rifle held in both hands, runs one quickbolt and the physics steps after
// it, and prints the rifle's turn speed and its angle off the hand every tenth of a second.
using System;
using Dravirix;
using FistVR;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        Time.fixedDeltaTime = 1f / 90f;
        // The loader adds the plugin to its game object; Awake binds the settings and patches.
        CalmDownQuickbolt plugin = new GameObject("BepInEx_Manager").AddComponent<CalmDownQuickbolt>();
        plugin.configDebugLog.Value = true;
        plugin.SendMessage("Update");

        FVRPlayerBody body = new GameObject("PlayerBody").AddComponent<FVRPlayerBody>();
        body.Head = new GameObject("Head").transform;
        GM.CurrentPlayerBody = body;
        FVRViveHand right = MakeHand("RightHand");
        FVRViveHand left = MakeHand("LeftHand");
        right.OtherHand = left;
        left.OtherHand = right;

        BoltActionRifle rifle = new GameObject("BoltActionRifle").AddComponent<BoltActionRifle>();
        rifle.RootRigidbody = rifle.gameObject.AddComponent<Rigidbody>();
        BoltActionRifle_Handle handle = new GameObject("BoltHandle").AddComponent<BoltActionRifle_Handle>();
        handle.Rifle = rifle;
        handle.transform.parent = rifle.transform;
        FVRAlternateGrip grip = new GameObject("Foregrip").AddComponent<FVRAlternateGrip>();
        grip.PrimaryObject = rifle;
        grip.transform.parent = rifle.transform;
        rifle.AltGrip = grip;
        rifle.BeginInteraction(right);
        grip.BeginInteraction(left);
        left.Input.TriggerPressed = true;

        // The quickbolt: the right hand works the bolt, swings off the aim and is handed back.
        right.CurrentInteractable = handle;
        handle.m_hand = right;
        const float swing = 30f;
        right.transform.rotation = Quaternion.AngleAxis(swing, new Vector3(0f, 1f, 0f));
        right.ForceSetInteractable(rifle);

        // The hand comes back to the aim over 1.5 s; the physics steps run for two.
        float dt = Time.fixedDeltaTime;
        int steps = (int)(2f / dt);
        for (int i = 1; i <= steps; i++)
        {
            float t = i * dt;
            right.transform.rotation = Quaternion.AngleAxis(swing * Math.Max(0f, 1f - t / 1.5f), new Vector3(0f, 1f, 0f));
            rifle.FVRFixedUpdate();
            Rigidbody rb = rifle.RootRigidbody;
            rifle.transform.position = rifle.transform.position + rb.velocity * dt;
            float turn = rb.angularVelocity.magnitude;
            if (turn > 0f)
            {
                rifle.transform.rotation = Quaternion.AngleAxis(turn * dt * Mathf.Rad2Deg,
                    rb.angularVelocity * (1f / turn)) * rifle.transform.rotation;
            }
            Time.unscaledDeltaTime = dt;
            Time.realtimeSinceStartup = t;
            plugin.SendMessage("Update");
            if (i % 9 == 0)
            {
                Console.WriteLine(string.Format("t={0:F1}s rifle turn {1,5:F0} deg/s, off the hand {2,4:F1} deg",
                    t, turn * Mathf.Rad2Deg, Quaternion.Angle(rifle.transform.rotation, right.PoseOverride.rotation)));
            }
        }
    }

    private static FVRViveHand MakeHand(string name)
    {
        FVRViveHand hand = new GameObject(name).AddComponent<FVRViveHand>();
        hand.PoseOverride = hand.transform;
        return hand;
    }
}
