/*
 * One test per job, then the rules the jobs rest on. Each test loads the plugin from a fresh
 * settings file as the host example does, drives frames and the shop through the stand-ins, and
 * unloads it. The tests of one class run one at a time, as the plugin's static state and the
 * Harmony patches are process-wide.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using OneGuaranteedHaggle;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using Xunit;

namespace OneGuaranteedHaggle.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// The file the tests seed before loading and read back afterwards; the load test finds the
        /// plugin's saved rows here.
        /// </summary>
        private static readonly string ConfigPath =
            Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", Plugin.Guid + ".cfg");

        // The plugin on its GameObject, created as BepInEx does, with the console captured.
        private sealed class Loaded : IDisposable
        {
            /// <summary>
            /// Kept so Dispose can put the real console back.
            /// </summary>
            private readonly TextWriter _console = Console.Out;
            private readonly StringWriter _output = new StringWriter();
            internal readonly GameObject Manager = new GameObject("BepInEx_Manager");
            /// <summary>
            /// On a GameObject of its own, so SendMessage on Manager never reaches the shopkeeper.
            /// </summary>
            internal readonly ShopKeeper ShopKeeper = new GameObject("ShopKeeper").AddComponent<ShopKeeper>();

            /// <summary>
            /// The file is written and the console captured before AddComponent, because the plugin
            /// reads its settings in its constructor and logs in Awake. The default "" overwrites
            /// the previous test's saved file, so every setting falls back to its default.
            /// </summary>
            internal Loaded(string settings = "")
            {
                // On a first run nothing has created the folder yet; ConfigFile creates it only
                // when it saves.
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, settings);
                Console.SetOut(_output);
                Manager.AddComponent<Plugin>();
            }

            // What was printed since the last call.
            internal string Take()
            {
                var text = _output.ToString();
                // Clearing makes each call return only new output, so Frame's result is that
                // frame's prints alone.
                _output.GetStringBuilder().Clear();
                return text;
            }

            // One frame as the host runs it: Update, then OnGUI for Layout and Repaint.
            internal string Frame(KeyCode key = KeyCode.None)
            {
                Input.KeyDownThisFrame = key;
                Manager.SendMessage("Update");
                // Cleared before OnGUI, so only Update sees the press, as in the host.
                Input.KeyDownThisFrame = KeyCode.None;
                foreach (var type in new[] { EventType.Layout, EventType.Repaint })
                {
                    // A fresh event for each call; the HUD tests rely on drawing happening only
                    // for Repaint.
                    Event.current = new Event { type = type };
                    Manager.SendMessage("OnGUI");
                }
                return Take();
            }

            // The player shows an item; on a yes the game cuts it with the vanilla share.
            internal bool Show(int value, out ItemAttributes attributes)
            {
                // A new item each time, so no earlier reaction component is carried over.
                var item = new GameObject("Item");
                attributes = item.AddComponent<ItemAttributes>();
                attributes.value = value;
                ShopKeeper.itemReactObject = item.AddComponent<PhysGrabObject>();
                var verdict = ShopKeeper.ItemVerdictPositiveGet();
                // A fixed half share; with a 40 % price configured, a 100 item still ends at 40,
                // so the plugin's setting decides the result, not this argument.
                if (verdict) attributes.ValueDiscount(0.5f, 5);
                return verdict;
            }

            public void Dispose()
            {
                // Unloads the plugin as the host's unload does; in the unload test the second
                // Destroy finds no components and calls nothing.
                UnityEngine.Object.Destroy(Manager);
                SemiFunc.IsClient = false;
                LocalizationSettings.SelectedLocale = null;
                Console.SetOut(_console);
            }
        }

        [Fact]
        public void Load_BindsSettingsPatchesAndDropsEnglishRows()
        {
            // An English [General] row beside a Chinese one: the Chinese chance of 40 is kept,
            // while ToggleKey's F6 is dropped, not carried over.
            using var plugin = new Loaded("[General]\nToggleKey = F6\n\n[效果]\n讲价成功率 = 40\n");
            var log = plugin.Take();

            Assert.Contains("Patches applied: 2/2.", log);
            Assert.Contains("Removed obsolete English config entries", log);
            Assert.Contains("chance=40%, finalPrice=30%-50%", log);
            var file = File.ReadAllText(ConfigPath);
            // F5 here shows the hotkey stayed at its default.
            foreach (var row in new[]
            {
                "[通用]", "快捷键 = F5", "显示屏幕提示 = True", "界面语言 = 自动", "切换场景时自动取消 = True",
                "[效果]", "讲价成功率 = 40", "折后价格下限 = 30", "折后价格上限 = 50"
            })
            {
                Assert.Contains(row, file);
            }
            Assert.DoesNotContain("ToggleKey", file);
        }

        [Fact]
        public void Hotkey_ArmsCancelsAndRefusesClients()
        {
            using var plugin = new Loaded();

            // The first press arms, the second cancels and shows a toast.
            plugin.Frame(KeyCode.F5);
            Assert.True(Effect.Armed);
            Assert.Contains("\"Cancelled\"", plugin.Frame(KeyCode.F5));
            Assert.False(Effect.Armed);

            // As a client the press only shows a refusal and never arms.
            SemiFunc.IsClient = true;
            Assert.Contains("\"Host only - the room host must arm this effect\"", plugin.Frame(KeyCode.F5));
            Assert.False(Effect.Armed);
        }

        [Fact]
        public void Hud_ShowsArmedPanelThenToastFor2_4Seconds()
        {
            using var plugin = new Loaded();

            var armed = plugin.Frame(KeyCode.F5);
            Assert.Contains("\"ONE GUARANTEED HAGGLE\"", armed);
            Assert.Contains("\"ARMED - next haggle cannot fail\"", armed);
            Assert.Contains("\"F5 to cancel · 30% - 50% of original\"", armed);

            Assert.Contains("\"Cancelled\"", plugin.Frame(KeyCode.F5));
            // Time.unscaledTime runs on a real stopwatch, so the test must really wait past the
            // 2.4 s toast; afterwards nothing is drawn or logged.
            Thread.Sleep(2500);
            Assert.Equal("", plugin.Frame());
        }

        [Fact]
        public void Hud_DrawsOnRepaintOnlyAndOnlyWhileShown()
        {
            using var plugin = new Loaded();

            // Five labels a text (four shadows and the text) for three texts: once, for Repaint.
            var frame = plugin.Frame(KeyCode.F5);
            // Split yields one more piece than there are matches, hence the minus one; drawing on
            // Layout as well would give 30.
            Assert.Equal(15, frame.Split("GUI.Label").Length - 1);

            // Still armed, yet nothing is printed once the HUD is switched off.
            Plugin.ShowHud.Value = false;
            Assert.Equal("", plugin.Frame());
        }

        [Fact]
        public void Language_AutomaticFollowsGameLocale()
        {
            using var plugin = new Loaded();
            plugin.Frame(KeyCode.F5);

            // The frame after the locale changes already draws in Chinese.
            LocalizationSettings.SelectedLocale = Locale.CreateLocale("zh-Hans");
            var chinese = plugin.Frame();
            // The title style is rebuilt for Chinese, with its larger size and Chinese fonts.
            Assert.Contains("13px Microsoft YaHei UI \"本次砍价必成功\"", chinese);
            Assert.Contains("\"等待生效 · 本次讲价将成功\"", chinese);
            Assert.Contains("\"F5 取消 · 原价的 30% - 50%\"", chinese);

            LocalizationSettings.SelectedLocale = Locale.CreateLocale("en");
            Assert.Contains("12px Segoe UI \"ONE GUARANTEED HAGGLE\"", plugin.Frame());
        }

        [Fact]
        public void Language_ExplicitSettingWinsThenGameLocaleThenOs()
        {
            using var plugin = new Loaded("[通用]\n界面语言 = 中文\n");
            LocalizationSettings.SelectedLocale = Locale.CreateLocale("en");
            // The explicit 中文 setting beats an English game locale.
            Assert.Equal(LangCode.Chinese, Lang.Current);
            Plugin.Language.Value = "zh-TW";
            Assert.Equal(LangCode.Chinese, Lang.Current);
            // EN wins even over a zh-CN locale.
            Plugin.Language.Value = "EN";
            LocalizationSettings.SelectedLocale = Locale.CreateLocale("zh-CN");
            Assert.Equal(LangCode.English, Lang.Current);

            // Blank or unknown settings act as automatic: the game's locale, else the OS language.
            Plugin.Language.Value = " ";
            Assert.Equal(LangCode.Chinese, Lang.Current);
            Plugin.Language.Value = "Deutsch";
            LocalizationSettings.SelectedLocale = null;
            // The UI culture is thread state, so it is restored in finally even when an assertion
            // fails.
            var culture = CultureInfo.CurrentUICulture;
            try
            {
                CultureInfo.CurrentUICulture = new CultureInfo("zh-CN");
                Assert.Equal(LangCode.Chinese, Lang.Current);
                CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
                Assert.Equal(LangCode.English, Lang.Current);
            }
            finally
            {
                CultureInfo.CurrentUICulture = culture;
            }
        }

        [Fact]
        public void Verdict_ArmedHostSucceedsRecordsShowingAndStaysArmed()
        {
            using var plugin = new Loaded();
            plugin.Frame(KeyCode.F5);

            var item = new GameObject("Item");
            item.AddComponent<ItemAttributes>().value = 100;
            plugin.ShopKeeper.itemReactObject = item.AddComponent<PhysGrabObject>();

            // The vanilla roll alone says yes one time in three, so a yes on every run shows the
            // armed plugin decides; the reaction is still recorded as a first, accepted showing.
            Assert.True(plugin.ShopKeeper.ItemVerdictPositiveGet());
            var reaction = item.GetComponent<ShopKeeperItemReaction>();
            Assert.Equal(1, reaction.timesShown);
            Assert.False(reaction.refused);
            // The verdict alone does not consume the effect; the discount does.
            Assert.True(Effect.Armed);
        }

        [Fact]
        public void Verdict_ZeroChanceOrInvalidTargetSaysNoAndStaysArmed()
        {
            // A chance of 0 makes the armed roll always fail.
            using var plugin = new Loaded("[效果]\n讲价成功率 = 0\n");
            plugin.Frame(KeyCode.F5);

            Assert.False(plugin.Show(100, out _));
            Assert.True(plugin.ShopKeeper.itemReactObject.gameObject.GetComponent<ShopKeeperItemReaction>().refused);
            Assert.Contains("failed the configured success roll; effect stays armed", plugin.Take());

            Plugin.SuccessChance.Value = 100;
            // A value of 0 fails the shopkeeper's target check, so no reaction is recorded, even
            // at a chance of 100.
            Assert.False(plugin.Show(0, out _));
            Assert.Null(plugin.ShopKeeper.itemReactObject.gameObject.GetComponent<ShopKeeperItemReaction>());
            Assert.True(Effect.Armed);
        }

        [Fact]
        public void Discount_PicksConfiguredPriceAndConsumesEffect()
        {
            // Equal bounds fix the final price at exactly 40 % of the original.
            using var plugin = new Loaded("[效果]\n折后价格下限 = 40\n折后价格上限 = 40\n");
            plugin.Frame(KeyCode.F5);

            Assert.True(plugin.Show(100, out var attributes));
            Assert.Equal(40, attributes.value);
            Assert.False(Effect.Armed);
            // Values are in thousands, so 40 is logged as $40000.
            Assert.Contains("Discount applied. Remaining item value: $40000. Effect consumed.", plugin.Take());
            Assert.Contains("\"Discount applied\"", plugin.Frame());
        }

        [Fact]
        public void DiscountMath_RoundsUpWholeThousandsWithFloorAndWholeValue()
        {
            int Remaining(int value, int percent)
            {
                var attributes = new GameObject("Item").AddComponent<ItemAttributes>();
                attributes.value = value;
                // The minimum passed here is 0, so the at-least-5 results below come from
                // GetDiscountFraction, not from ValueDiscount's floor; no Loaded is created, so no
                // plugin patch acts.
                attributes.ValueDiscount(DiscountMath.GetDiscountFraction(value, percent), 0);
                return attributes.value;
            }

            // Keeping 40 % of 20: ValueDiscount removes 12 and leaves 8.
            Assert.Equal(8, Remaining(20, 40));
            // 25 × 0.56 removes 14, not 15.
            Assert.Equal(11, Remaining(25, 44));
            // At least 5 is removed, and never more than the value.
            Assert.Equal(3, Remaining(8, 50));
            // A value of 4 is below the 5 to remove, so the cap at the whole value leaves 0.
            Assert.Equal(0, Remaining(4, 30));
        }

        [Fact]
        public void DiscountMath_SwappedRangeActsInOrder()
        {
            using var plugin = new Loaded("[效果]\n折后价格下限 = 50\n折后价格上限 = 30\n");
            // Read from the swapped settings; both ends are allowed.
            var percent = DiscountMath.NextPricePercent();
            Assert.InRange(percent, 30, 50);
            Assert.Contains("\"F5 to cancel · 30% - 50% of original\"", plugin.Frame(KeyCode.F5));
        }

        [Fact]
        public void ObsoleteRows_BoundOrOrphanedAreRemoved()
        {
            // The English row is read as an orphan and removed at load without being bound.
            using var plugin = new Loaded("[Effect]\nSuccessChance = 40\n");
            Assert.DoesNotContain("SuccessChance", File.ReadAllText(ConfigPath));

            // A row that something bound under its English key goes as well.
            var config = (ConfigFile)typeof(Plugin).GetProperty("Config", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(Plugin.Instance);
            // Bind saves at once, so the row is in the file before the removal runs.
            config.Bind("General", "ShowHud", true, new ConfigDescription("old"));
            typeof(Plugin).GetMethod("RemoveObsoleteEntries", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Plugin.Instance, null);
            Assert.False(config.ContainsKey(new ConfigDefinition("General", "ShowHud")));
            // ConfigFile.Remove does not save, so the row's absence from the file shows the
            // removal step saves afterwards.
            Assert.DoesNotContain("ShowHud", File.ReadAllText(ConfigPath));
        }

        [Fact]
        public void SceneLoad_CancelsArmedEffectOnlyWhenSet()
        {
            using var plugin = new Loaded();
            plugin.Frame(KeyCode.F5);

            SceneManager.LoadScene("Level - Shop");
            Assert.False(Effect.Armed);
            Assert.Contains("Effect cancelled because a new scene loaded: Level - Shop", plugin.Take());

            // The handler reads the setting on each load, so changing it while loaded takes
            // effect.
            Plugin.ResetOnSceneChange.Value = false;
            plugin.Frame(KeyCode.F5);
            SceneManager.LoadScene("Level - Arena");
            Assert.True(Effect.Armed);
        }

        [Fact]
        public void Unload_RemovesPatchesAndDisarms()
        {
            using var plugin = new Loaded();
            plugin.Frame(KeyCode.F5);

            UnityEngine.Object.Destroy(plugin.Manager);
            Assert.False(Effect.Armed);
            // The patches were made under the plugin's GUID as the Harmony id.
            Assert.False(Harmony.HasAnyPatches(Plugin.Guid));

            // The scene handler is gone too: arming by hand, a scene load no longer cancels.
            Effect.Arm();
            SceneManager.LoadScene("Level - Shop");
            Assert.True(Effect.Armed);
            // Dispose cannot disarm once the plugin is gone, so the test clears the static flag
            // itself for later tests.
            Effect.Disarm();
        }
    }
}
