/*
 * Loads as a BepInEx plugin for h3vr.exe that binds its settings, installs Harmony patch groups
 * and keeps PostCycleBuffer supplied with a BufferSettings snapshot. Awake binds all entries
 * first, then sets up the hotkey and change hooks, applies the patches and pushes the first
 * snapshot. Afterwards new snapshots arrive by three routes that all end in RefreshSettings inside
 * Update: a SettingChanged flag, the hotkey flipping Enabled, and a once-per-second check of the
 * config file's write time that reloads it from disk. The same one-second tick also calls
 * PostCycleBuffer.PurgeStale with the real-time clock.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Dravirix
{
    [BepInPlugin(Id, "CalmDownQuickbolt", "1.2.0")]
    [BepInProcess("h3vr.exe")]
    public class CalmDownQuickbolt : BaseUnityPlugin
    {
        // -------- 基本信息 --------
        public const string Id = "Dravirix.CalmDownQuickbolt";
        /// <summary>
        /// Assigned in Awake; null before the plugin has loaded.
        /// </summary>
        public static CalmDownQuickbolt Instance { get; private set; }

        /// <summary>
        /// Hides the inherited instance Logger with a static one so static code such as
        /// BufferSettings.FromConfig can log; it is null until Awake runs.
        /// </summary>
        internal static new ManualLogSource Logger { get; private set; }

        public static string Name
        {
            get { return "CalmDownQuickbolt"; }
        }

        /// <summary>
        /// Same text as the BepInPlugin attribute, but the two are separate literals, so changing
        /// one leaves the other as it was.
        /// </summary>
        public static string Version
        {
            get { return "1.2.0"; }
        }

        // -------- 配置项 --------
        public ConfigEntry<bool> configEnabled;
        /// <summary>
        /// All entries are public because BufferSettings.FromConfig reads them directly; none is
        /// bound with a value range, so any number the user enters is passed through.
        /// </summary>
        public ConfigEntry<float> configWindowSeconds;
        public ConfigEntry<float> configRotationStrength;
        public ConfigEntry<float> configPositionStrength;
        public ConfigEntry<float> configRampOutSeconds;

        /// <summary>
        /// The two speed caps use 0 to mean no limit, which BufferMath.ClampMagnitude honours by
        /// returning its input for any max of 0 or below.
        /// </summary>
        public ConfigEntry<float> configMaxAngularSpeed;
        public ConfigEntry<float> configMaxLinearSpeed;
        public ConfigEntry<float> configTailCapSeconds;
        public ConfigEntry<float> configTailCapExitAngle;

        public ConfigEntry<bool> configTriggerOnHandBack;
        public ConfigEntry<bool> configTriggerOnBoltClose;
        public ConfigEntry<bool> configGateUseTriggerHold;
        public ConfigEntry<bool> configReleaseOnFire;

        public ConfigEntry<bool> configTriggerOnRegrab;
        public ConfigEntry<bool> configTakeOverScripts;
        public ConfigEntry<float> configForegripSmooth;

        public ConfigEntry<bool> configDebugLog;
        public ConfigEntry<string> configToggleKey;

        /// <summary>
        /// Unscaled seconds since the last poll tick; reset to 0 each time it reaches
        /// POLL_INTERVAL.
        /// </summary>
        private float m_pollTimer;
        /// <summary>
        /// Set by every SettingChanged handler and consumed once in Update, so several changes in
        /// one frame cause a single refresh.
        /// </summary>
        private bool m_applyPending;
        /// <summary>
        /// -1 marks that no write time has been seen; BufferMath.StampIsNew treats a negative
        /// previous stamp as not new, so the first poll only records the time.
        /// </summary>
        private long m_cfgFileStamp = -1L;
        /// <summary>
        /// Replaced by ApplyToggleKey in Awake; KeyCode.None switches the hotkey off.
        /// </summary>
        private KeyCode m_toggleKey = KeyCode.F10;

        private const float POLL_INTERVAL = 1f;
        /// <summary>
        /// Returned by ConfigFileStamp when the path is empty, the file is absent or the query
        /// throws; Update never stores or compares it.
        /// </summary>
        private const long STAMP_MISSING = 0L;

        // -------- 生命周期 --------
        private void Awake()
        {
            // Instance and Logger are set before anything else because ApplyToggleKey, PatchGroup
            // and the settings snapshot all log through the static Logger.
            Instance = this;
            Logger = base.Logger;

            // Config.Bind returns the value already in the config file when the entry is present,
            // otherwise the default given here.
            configEnabled = Config.Bind("General", "Enabled", true,
                "Master switch. F10 also toggles it live.");
            configWindowSeconds = Config.Bind("General", "WindowSeconds", 1.3f,
                "How long the aim is held, in seconds.");
            configRotationStrength = Config.Bind("General", "RotationStrength", 0.95f,
                "0..1. How much of the rifle's rotation is held (0 = vanilla).");
            configPositionStrength = Config.Bind("General", "PositionStrength", 0.9f,
                "0..1. How much of the rifle's position is held.");
            configRampOutSeconds = Config.Bind("General", "RampOutSeconds", 0.7f,
                "Fade back to vanilla over the last N seconds of the window.");

            configMaxAngularSpeed = Config.Bind("General", "MaxAngularSpeed", 300f,
                "Turn speed cap while holding, deg/s. 0 = no limit.");
            configMaxLinearSpeed = Config.Bind("General", "MaxLinearSpeed", 1.2f,
                "Move speed cap while holding, m/s. 0 = no limit.");
            configTailCapSeconds = Config.Bind("General", "TailCapSeconds", 0.5f,
                "How long the speed cap may outlast the window. 0 = off.");
            configTailCapExitAngle = Config.Bind("General", "TailCapExitAngle", 2f,
                "The cap lets go early once the rifle is this close (deg) to your hand.");

            configTriggerOnHandBack = Config.Bind("Quickbolt", "TriggerOnHandBack", true,
                "Start when a bolt cycle hands your hand back to the rifle.");
            configTriggerOnBoltClose = Config.Bind("Quickbolt", "TriggerOnBoltClose", false,
                "Also start when the bolt closes without a hand-over.");
            configGateUseTriggerHold = Config.Bind("Gate", "UseTriggerHold", true,
                "Only hold while the support hand's trigger is held; let go and it releases at once.");
            configReleaseOnFire = Config.Bind("Gate", "ReleaseOnFire", true,
                "Firing releases at once, so the recoil is never held back.");

            configTriggerOnRegrab = Config.Bind("StraightPull", "Regrab", true,
                "Start when you re-grip a rifle that is already in your hands (straight-pull support).");
            configTakeOverScripts = Config.Bind("StraightPull", "TakeOverScripts", true,
                "Switch off a gun mod's own quickbolt stabiliser while our hold runs (it overwrites ours).");
            configForegripSmooth = Config.Bind("StraightPull", "ForegripSmooth", 0.03f,
                "Grabbing the foregrip with its trigger held: how much follow survives per tick while it settles. 1 = off.");

            configDebugLog = Config.Bind("Debug", "DebugLog", false,
                "One log line per hold with the drift and why it ended.");
            configToggleKey = Config.Bind("Debug", "ToggleKey", "F10",
                "Key that toggles the mod (Unity KeyCode name). Empty = none.");

            // The key is parsed before the change hooks exist, so this first parse does not set
            // m_applyPending.
            ApplyToggleKey();
            HookSettingChanged();

            ApplyPatches();

            // The first snapshot is pushed only after every patch group has been tried; later
            // snapshots come from Update.
            RefreshSettings();
            Logger.LogMessage("CalmDownQuickbolt ready. Sent from " + Id + " " + Version);
        }

        private void HookSettingChanged()
        {
            // Enabled must take effect without a restart, that is the whole point
            // of a quick A/B toggle
            configEnabled.SettingChanged += OnSettingChanged;
            // Every entry, including ToggleKey and DebugLog, shares one handler; Update re-parses
            // the key and rebuilds the whole snapshot whatever changed.
            configWindowSeconds.SettingChanged += OnSettingChanged;
            configRotationStrength.SettingChanged += OnSettingChanged;
            configPositionStrength.SettingChanged += OnSettingChanged;
            configRampOutSeconds.SettingChanged += OnSettingChanged;
            configMaxAngularSpeed.SettingChanged += OnSettingChanged;
            configMaxLinearSpeed.SettingChanged += OnSettingChanged;
            configTailCapSeconds.SettingChanged += OnSettingChanged;
            configTailCapExitAngle.SettingChanged += OnSettingChanged;
            configTriggerOnHandBack.SettingChanged += OnSettingChanged;
            configTriggerOnBoltClose.SettingChanged += OnSettingChanged;
            configGateUseTriggerHold.SettingChanged += OnSettingChanged;
            configReleaseOnFire.SettingChanged += OnSettingChanged;
            configTriggerOnRegrab.SettingChanged += OnSettingChanged;
            configTakeOverScripts.SettingChanged += OnSettingChanged;
            configForegripSmooth.SettingChanged += OnSettingChanged;
            configDebugLog.SettingChanged += OnSettingChanged;
            configToggleKey.SettingChanged += OnSettingChanged;
        }

        /// <summary>
        /// Only raises a flag. Writing configEnabled.Value from the hotkey fires this too, so that
        /// toggle reaches PostCycleBuffer on the following frame.
        /// </summary>
        private void OnSettingChanged(object sender, EventArgs e)
        {
            m_applyPending = true;
        }

        private void ApplyPatches()
        {
            // 当 FU 补丁挂了的时候回退到 FVRPhysicalObject.FVRFixedUpdate 使用，防止 FU 在游戏中不存在的可能性
            // PatchGroup 返回的结果不是只看 PatchAll 是否抛错，还要再 Harmony 状态里确认这个补丁组真的获得了补丁信息 (VerifyPatch)
            int fu = PatchGroup(typeof(QuickboltBufferPatch_Fu),
                AccessTools.Method(typeof(FistVR.FVRPhysicalObject), "FU"));
            // Only a thrown exception counts as PATCH_FAILED; a group that patched but could not
            // be verified returns PATCH_UNVERIFIED and gets no fallback. The results of the other
            // groups are not checked.
            if (fu == PATCH_FAILED)
            {
                Logger.LogWarning("[CDQB] FVRPhysicalObject.FU could not be patched, "
                    + "falling back to FVRPhysicalObject.FVRFixedUpdate");
                PatchGroup(typeof(QuickboltBufferPatch_FixedUpdate),
                    AccessTools.Method(typeof(FistVR.FVRPhysicalObject), "FVRFixedUpdate"));
            }

            // The targets passed here only feed VerifyPatch; what Harmony actually patches comes
            // from the attributes on the patch class.
            PatchGroup(typeof(QuickboltBufferPatch_HandBack),
                AccessTools.Method(typeof(FistVR.FVRViveHand), "ForceSetInteractable",
                    new[] { typeof(FistVR.FVRInteractiveObject) }));

            // Two targets, so this group counts as verified only if both carry a patch owned by
            // Id.
            PatchGroup(typeof(QuickboltBufferPatch_BoltClose),
                AccessTools.Method(typeof(FistVR.BoltActionRifle_Handle), "UpdateInteraction",
                    new[] { typeof(FistVR.FVRViveHand) }),
                AccessTools.Method(typeof(FistVR.BoltActionRifle_Handle), "DriveBolt",
                    new[] { typeof(float) }));

            PatchGroup(typeof(QuickboltBufferPatch_Fire),
                AccessTools.Method(typeof(FistVR.FVRFireArm), "Fire",
                    new[] { typeof(FistVR.FVRFireArmChamber), typeof(Transform),
                        typeof(bool), typeof(float), typeof(float) }));

            PatchGroup(typeof(QuickboltForegripSmoothPatch),
                AccessTools.Method(typeof(FistVR.FVRAlternateGrip), "BeginInteraction",
                    new[] { typeof(FistVR.FVRViveHand) }));

            PatchGroup(typeof(QuickboltBufferPatch_Regrab),
                AccessTools.Method(typeof(FistVR.FVRFireArm), "BeginInteraction",
                    new[] { typeof(FistVR.FVRViveHand) }));
        }

        // ---- 辅助 ----
        private const int PATCH_FAILED = 0;
        private const int PATCH_OK = 1;
        private const int PATCH_UNVERIFIED = 2;   // PatchAll 没事，但在 Harmony 里查不到这组补丁

        /// <summary>
        /// Each call builds a Harmony instance with the same Id, so all groups share one owner
        /// name, which VerifyPatch looks for. A failure in one group is caught and logged without
        /// stopping later groups. With no targets the loop does not run and the result is PATCH_OK.
        /// </summary>
        private int PatchGroup(Type patchClass, params MethodInfo[] targets)
        {
            try
            {
                new Harmony(Id).CreateClassProcessor(patchClass).Patch();
                Logger.LogInfo("[CDQB] patch group applied: " + patchClass.Name);

                bool verified = true;
                for (int i = 0; i < targets.Length; i++)
                {
                    if (!VerifyPatch(targets[i])) verified = false;
                }
                return verified ? PATCH_OK : PATCH_UNVERIFIED;
            }
            catch (Exception ex)
            {
                Logger.LogError("[CDQB] patch group FAILED: " + patchClass.Name
                    + " -> " + ex.Message);
                return PATCH_FAILED;
            }
        }

        /// <summary>
        /// A null target means AccessTools found no such method and counts as unverified. Only
        /// prefixes and postfixes are searched, and only entries whose owner is Id count, so
        /// patches other Harmony users placed on the same method are ignored.
        /// </summary>
        private bool VerifyPatch(MethodInfo target)
        {
            if (target == null)
            {
                Logger.LogError("[CDQB] patch verify FAILED: target method not found "
                    + "in this game build");
                return false;
            }
            string name = target.DeclaringType.Name + "." + target.Name;
            Patches info = Harmony.GetPatchInfo(target);
            bool owned = false;
            if (info != null)
            {
                if (info.Prefixes != null)
                {
                    for (int i = 0; i < info.Prefixes.Count; i++)
                    {
                        if (info.Prefixes[i].owner == Id) owned = true;
                    }
                }
                if (!owned && info.Postfixes != null)
                {
                    for (int i = 0; i < info.Postfixes.Count; i++)
                    {
                        if (info.Postfixes[i].owner == Id) owned = true;
                    }
                }
            }
            if (owned)
                Logger.LogInfo("[CDQB] patch verified in Harmony: " + name);
            else
                Logger.LogError("[CDQB] patch NOT verifiable in Harmony: " + name
                    + " (this group is inert)");
            return owned;
        }

        // -------- 配置 --------
        private void RefreshSettings()
        {
            // The snapshot is rebuilt from the entries' current values on every call.
            PostCycleBuffer.SetSettings(BufferSettings.FromConfig(this));

            // The log reads the entries directly rather than the snapshot, so it shows the raw
            // values as entered.
            if (configDebugLog.Value)
            {
                Logger.LogInfo(string.Format(
                    "[CDQB] settings: enabled={0} window={1:F2}s "
                    + "hold rot/pos={2:F2}/{3:F2} ramp={4:F2}s "
                    + "caps={5:F0}deg/s {6:F2}m/s tail={7:F2}s "
                    + "handback={8} boltclose={9} "
                    + "gate={10} releaseOnFire={11} "
                    + "regrab={12} takeOver={13} "
                    + "foregripSmooth={14:F2}x",
                    configEnabled.Value, configWindowSeconds.Value,
                    configRotationStrength.Value, configPositionStrength.Value,
                    configRampOutSeconds.Value,
                    configMaxAngularSpeed.Value, configMaxLinearSpeed.Value,
                    configTailCapSeconds.Value,
                    configTriggerOnHandBack.Value, configTriggerOnBoltClose.Value,
                    configGateUseTriggerHold.Value, configReleaseOnFire.Value,
                    configTriggerOnRegrab.Value, configTakeOverScripts.Value,
                    configForegripSmooth.Value));
            }
        }

        private void ApplyToggleKey()
        {
            string keyName = configToggleKey.Value;
            // Reset to None first so an empty name, or one that fails to parse, leaves the hotkey
            // off rather than keeping the previous key.
            m_toggleKey = KeyCode.None;
            if (string.IsNullOrEmpty(keyName)) return;
            try
            {
                // Parsing trims and ignores case, so " f10 " gives KeyCode.F10.
                m_toggleKey = (KeyCode)Enum.Parse(typeof(KeyCode), keyName.Trim(), true);
            }
            catch (Exception)
            {
                Logger.LogWarning("[CDQB] ToggleKey '" + keyName + "' 不是合法的 Unity KeyCode 名字，热键已关闭。");
                m_toggleKey = KeyCode.None;
            }
        }

        /// <summary>
        /// Returns the file's last write time in UTC ticks, or STAMP_MISSING when there is nothing
        /// to read.
        /// </summary>
        private long ConfigFileStamp()
        {
            try
            {
                string path = Config.ConfigFilePath;
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return STAMP_MISSING;
                return File.GetLastWriteTimeUtc(path).Ticks;
            }
            catch (Exception)
            {
                return STAMP_MISSING;
            }
        }

        // ---------------------------------------------------------------------
        // 运行期
        // ---------------------------------------------------------------------
        private void Update()
        {
            // A pending change is applied before the hotkey check, so the key tested below is
            // already the newly parsed one.
            if (m_applyPending)
            {
                m_applyPending = false;
                ApplyToggleKey();
                RefreshSettings();
            }

            if (m_toggleKey != KeyCode.None && Input.GetKeyDown(m_toggleKey))
            {
                // Assigning Value raises SettingChanged, so the snapshot follows on the next frame
                // through m_applyPending rather than here.
                configEnabled.Value = !configEnabled.Value;
                m_cfgFileStamp = ConfigFileStamp();   // 流程自己改的算不上外部改动
                Logger.LogMessage(string.Format("[CDQB] hotkey {0}: Enabled = {1}",
                    m_toggleKey, configEnabled.Value));
            }

            // Unscaled time keeps the poll running while Time.timeScale is 0.
            m_pollTimer += Time.unscaledDeltaTime;
            if (m_pollTimer < POLL_INTERVAL) return;
            // Reset to 0 rather than reduced by the interval, so any overshoot is dropped and
            // ticks are at least a second apart.
            m_pollTimer = 0f;

            PostCycleBuffer.PurgeStale(Time.realtimeSinceStartup);

            // 配置文件监听（1 秒轮询一次，不用 FileSystemWatcher）
            // 首次见到文件时只记时间戳，不触发重载
            long stamp = ConfigFileStamp();
            // Example: the first poll sees m_cfgFileStamp at -1, StampIsNew returns false and the
            // else branch only records the time; a later save changes the ticks and triggers a
            // reload. A missing file leaves the recorded stamp untouched.
            if (stamp != STAMP_MISSING && BufferMath.StampIsNew(m_cfgFileStamp, stamp))
            {
                // The stamp is stored before Reload, so a reload that throws is not retried every
                // second until the file changes again.
                m_cfgFileStamp = stamp;
                try
                {
                    Config.Reload();
                    ApplyToggleKey();
                    RefreshSettings();
                    Logger.LogInfo("[CDQB] config file changed on disk, reloaded.");
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("[CDQB] config hot reload failed: " + ex.Message);
                }
            }
            else if (stamp != STAMP_MISSING)
            {
                // An unchanged stamp, or the first one seen, is simply recorded.
                m_cfgFileStamp = stamp;
            }
        }
    }
}
