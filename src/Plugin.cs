/*
 * Runs the add-on inside the game. On start it binds the Chinese-labelled settings, applies the
 * Harmony patches from Patches, subscribes to scene loads and removes English-keyed config rows.
 * Each frame it watches the hotkey and flips the shared Effect flag. The patches read that flag on
 * the next haggle and consume it once a discount is really applied. OnGUI hands drawing to Hud on
 * every GUI event, and OnDestroy undoes the subscription, the flag, the HUD resources and the
 * patches in turn.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OneGuaranteedHaggle
{
    [BepInPlugin(Guid, PluginName, Version)]
    // Ties this plugin to the game process, so it does not load into other software.
    [BepInProcess("REPO.exe")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so the patch count in Awake and UnpatchSelf in OnDestroy
        /// cover only this plugin's patches.
        /// </summary>
        public const string Guid = "com.belvelin.oneguaranteedhaggle";
        public const string PluginName = "One Guaranteed Haggle";
        public const string Version = "1.0.0";

        // Chinese section names are the exact row labels shown by BepInEx ConfigurationManager.
        internal const string SectionGeneral = "通用";
        internal const string SectionEffect = "效果";

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// These are static so Patches, Hud and Lang can read settings without a reference to this
        /// object. They stay null until Awake binds them, which is why Lang and Hud test for null
        /// before reading.
        /// </summary>
        internal static ConfigEntry<KeyCode> ToggleKey;
        internal static ConfigEntry<bool> ShowHud;
        internal static ConfigEntry<string> Language;
        internal static ConfigEntry<bool> ResetOnSceneChange;

        /// <summary>
        /// Range 0-100. Patches.RollSuccess reads it on every roll, so a change applies to the next
        /// haggle without a restart.
        /// </summary>
        internal static ConfigEntry<int> SuccessChance;
        /// <summary>
        /// Min and max may be saved in either order. DiscountMath and Lang swap them when min is
        /// larger, so a saved 50/30 acts as 30-50.
        /// </summary>
        internal static ConfigEntry<int> FinalPricePercentMin;
        internal static ConfigEntry<int> FinalPricePercentMax;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            ToggleKey = Config.Bind(
                SectionGeneral,
                "快捷键",
                KeyCode.F5,
                new ConfigDescription("启用或取消效果的热键。默认 F5。"));
            ShowHud = Config.Bind(
                SectionGeneral,
                "显示屏幕提示",
                true,
                new ConfigDescription("等待生效时是否在屏幕左侧显示状态提示。"));
            Language = Config.Bind(
                SectionGeneral,
                "界面语言",
                // Automatic follows the game's language. Non-Chinese languages show English.
                Lang.LabelAuto,
                new ConfigDescription("提示文字使用的语言。“自动”跟随游戏语言；游戏语言不是中文时显示英文。",
                    new AcceptableValueList<string>(Lang.LabelAuto, Lang.LabelEnglish, Lang.LabelChinese)));
            ResetOnSceneChange = Config.Bind(
                SectionGeneral,
                "切换场景时自动取消",
                true,
                new ConfigDescription("加载新场景时自动取消等待中的效果，避免带到下一关。"));

            SuccessChance = Config.Bind(
                SectionEffect,
                "讲价成功率",
                100,
                new ConfigDescription(
                    "讲价时触发成功的概率（%），100 表示必定成功。原版为固定 1/3。",
                    new AcceptableValueRange<int>(0, 100)));
            FinalPricePercentMin = Config.Bind(
                SectionEffect,
                "折后价格下限",
                30,
                new ConfigDescription(
                    "讲价成功后最少支付原价的百分之多少：30 表示支付原价 30%。原版结果区间为 30-50。实际数值在上下限之间随机。",
                    new AcceptableValueRange<int>(0, 100)));
            FinalPricePercentMax = Config.Bind(
                SectionEffect,
                "折后价格上限",
                50,
                new ConfigDescription(
                    "讲价成功后最多支付原价的百分之多少：50 表示支付原价 50%。原版结果区间为 30-50。实际数值在上下限之间随机。",
                    new AcceptableValueRange<int>(0, 100)));

            _harmony = new Harmony(Guid);
            try
            {
                // Validate logs every game member that cannot be found, without stopping at the
                // first one.
                Patches.Validate();
                _harmony.PatchAll(typeof(Patches));
                // The three patch methods target two game methods, because the discount prefix and
                // postfix share ValueDiscount. That is why the expected count is 2.
                var patched = _harmony.GetPatchedMethods().Count();
                if (patched != 2)
                {
                    Log.LogWarning(
                        $"Expected 2 patches, but {patched} were applied. The game may have been updated.");
                }
                else
                {
                    Log.LogInfo($"Patches applied: {patched}/2.");
                }
            }
            catch (Exception e)
            {
                Log.LogError("Patching failed. The game may have been updated: " + e);
            }

            // Lets an armed effect be cancelled on level change. The matching unsubscribe is in
            // OnDestroy.
            SceneManager.sceneLoaded += OnSceneLoaded;
            // Drops the English-keyed rows so that only the Chinese-labelled settings remain in
            // the file.
            RemoveObsoleteEntries();
            Log.LogInfo(
                $"One Guaranteed Haggle {Version} loaded. chance={SuccessChance.Value}%, " +
                $"finalPrice={FinalPricePercentMin.Value}%-{FinalPricePercentMax.Value}%, " +
                $"minRemoval=${DiscountMath.MinRemovedK}K (vanilla), language={Language.Value}");
        }

        /// <summary>
        /// Each listed key may exist as a bound entry or as an orphan, which is a row BepInEx read
        /// from the file that nothing bound. Both kinds are removed. The file is saved once, and
        /// only if something changed. A failure on one key is swallowed so the remaining keys are
        /// still tried.
        /// </summary>
        private void RemoveObsoleteEntries()
        {
            // Rows of section and key pairs; GetLength(0) gives the row count, 9.
            var obsolete = new[,]
            {
                { "General", "ToggleKey" },
                { "General", "ShowHud" },
                { "General", "Language" },
                { "General", "ResetOnSceneChange" },
                { "General", "ResetKey" },
                { "General", "ResetToDefaults" },
                { "Effect", "SuccessChance" },
                { "Effect", "FinalPricePercentMin" },
                { "Effect", "FinalPricePercentMax" }
            };

            var changed = false;
            var orphaned = GetOrphanedEntries();
            for (var i = 0; i < obsolete.GetLength(0); i++)
            {
                try
                {
                    var definition = new ConfigDefinition(obsolete[i, 0], obsolete[i, 1]);
                    if (Config.ContainsKey(definition))
                    {
                        Config.Remove(definition);
                        changed = true;
                    }
                    if (orphaned != null && orphaned.Contains(definition))
                    {
                        orphaned.Remove(definition);
                        changed = true;
                    }
                }
                catch
                {
                }
            }

            if (changed)
            {
                Config.Save();
                Log.LogInfo("Removed obsolete English config entries left by an earlier build.");
            }
        }

        /// <summary>
        /// Reads OrphanedEntries through reflection over public and non-public members. When the
        /// property is absent or unreadable it returns null, and only bound entries get removed.
        /// </summary>
        private System.Collections.IDictionary GetOrphanedEntries()
        {
            try
            {
                var property = typeof(ConfigFile).GetProperty(
                    "OrphanedEntries",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (property == null) return null;
                return property.GetValue(Config, null) as System.Collections.IDictionary;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Runs every frame. The whole body is wrapped, so an exception from the host check or the
        /// HUD is only logged as a warning.
        /// </summary>
        private void Update()
        {
            try
            {
                // KeyCode.None turns the hotkey off. GetKeyDown fires once per press, so holding
                // the key does not keep toggling.
                if (ToggleKey.Value == KeyCode.None || !Input.GetKeyDown(ToggleKey.Value)) return;

                // Only the host or a single player may arm the effect, which matches the same
                // check in both patches. Anyone else just gets a toast.
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    Hud.Toast(Lang.HostOnly);
                    return;
                }

                if (Effect.Armed)
                {
                    Effect.Disarm();
                    Hud.Toast(Lang.Cancelled);
                    Log.LogInfo("Effect cancelled by hotkey.");
                }
                else
                {
                    Effect.Arm();
                    // Stops an earlier toast from reappearing if the effect is disarmed before
                    // that toast's deadline.
                    Hud.ClearToast();
                    Log.LogInfo("Effect armed; waiting for the next shopkeeper negotiation.");
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Update failed: " + e);
            }
        }

        private void OnGUI()
        {
            // Called for every GUI event; Hud.Draw itself ignores everything except Repaint.
            Hud.Draw();
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Acts only when the setting is on and the effect is armed, so ordinary scene loads
            // log nothing.
            if (!ResetOnSceneChange.Value || !Effect.Armed) return;
            Effect.Disarm();
            Hud.ClearToast();
            Log.LogInfo($"Effect cancelled because a new scene loaded: {scene.name}");
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            // Clears the static flag, which would otherwise outlive this object.
            Effect.Disarm();
            Hud.Dispose();
            // Null when Awake never reached the Harmony constructor.
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }
}
