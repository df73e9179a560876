/*
 * Decides the display language and supplies every on-screen string in English or Chinese. Current
 * is recomputed on each read. An explicit setting wins; otherwise the game's selected Unity
 * Localization locale decides, then the operating system language. The status texts read the live
 * settings, so the HUD shows a changed chance, price range or hotkey on the next repaint.
 */
using System;
using UnityEngine;

namespace OneGuaranteedHaggle
{
    /// <summary>
    /// Only two display languages exist, and every other language maps to English.
    /// </summary>
    internal enum LangCode
    {
        English,
        Chinese
    }

    // Plugin text. "Auto" follows the game's localization; other values force a language.
    internal static class Lang
    {
        internal const string LabelAuto = "自动";
        internal const string LabelEnglish = "English";
        internal const string LabelChinese = "中文";

        internal static string Title => Current == LangCode.Chinese
            ? "本次砍价必成功"
            : "ONE GUARANTEED HAGGLE";

        internal static LangCode Current
        {
            get
            {
                LangCode explicitLang;
                // Plugin.Language is null before Awake binds it, which leads to the automatic
                // choice.
                if (TryParseExplicit(Plugin.Language != null ? Plugin.Language.Value : null, out explicitLang))
                {
                    return explicitLang;
                }

                // Automatic: prefer the game's localization, then the system language.
                try
                {
                    var locale = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale;
                    var code = locale == null ? null : locale.Identifier.Code;
                    // A code such as zh-Hans or zh-TW counts as Chinese through its zh prefix. Any
                    // other non-empty code gives English.
                    if (!string.IsNullOrEmpty(code)) return IsChineseCode(code) ? LangCode.Chinese : LangCode.English;
                }
                catch
                {
                    // Localization may be unavailable early in startup; fall through.
                }
                return FromSystemLanguage(Application.systemLanguage);
            }
        }

        /// <summary>
        /// Font.CreateDynamicFontFromOSFont tries these names in order, and Arial ends both lists.
        /// </summary>
        internal static string[] FontFamilies =>
            Current == LangCode.Chinese
                ? new[] { "Microsoft YaHei UI", "Microsoft YaHei", "Noto Sans CJK SC", "SimHei", "Arial" }
                : new[] { "Segoe UI", "Arial" };

        internal static string ArmedStatus
        {
            get
            {
                var percent = Plugin.SuccessChance != null ? Plugin.SuccessChance.Value : 100;
                // At 100 or more the text promises success. Below that it shows the percentage,
                // matching RollSuccess.
                return percent >= 100
                    ? Pick("ARMED - next haggle cannot fail", "等待生效 · 本次讲价将成功")
                    : Pick($"ARMED - {percent}% success chance", $"等待生效 · 成功率 {percent}%");
            }
        }

        internal static string HintLine
        {
            get
            {
                var key = Plugin.ToggleKey != null ? Plugin.ToggleKey.Value.ToString() : "F5";
                var priceText = PriceText;
                return Current == LangCode.Chinese
                    ? $"{key} 取消 · {priceText}"
                    : $"{key} to cancel · {priceText}";
            }
        }

        internal static string PriceText
        {
            get
            {
                // Same clamping and swap as DiscountMath.NextPricePercent, so a saved 50/30
                // displays as 30% - 50%. The defaults 30 and 50 cover the time before Awake.
                var min = Math.Max(0, Math.Min(100, Plugin.FinalPricePercentMin != null ? Plugin.FinalPricePercentMin.Value : 30));
                var max = Math.Max(0, Math.Min(100, Plugin.FinalPricePercentMax != null ? Plugin.FinalPricePercentMax.Value : 50));
                if (min > max)
                {
                    var swap = min;
                    min = max;
                    max = swap;
                }

                var range = min == max ? $"{min}%" : $"{min}% - {max}%";
                return Current == LangCode.Chinese ? $"原价的 {range}" : $"{range} of original";
            }
        }

        internal static string HostOnly
        {
            get { return Pick("Host only - the room host must arm this effect", "只有房主可以启用这个效果"); }
        }

        internal static string Cancelled
        {
            get { return Pick("Cancelled", "已取消"); }
        }

        internal static string Applied
        {
            get { return Pick("Discount applied", "折扣已生效"); }
        }

        private static string Pick(string en, string zh)
        {
            return Current == LangCode.Chinese ? zh : en;
        }

        /// <summary>
        /// Accepts the three setting labels case-insensitively, plus zh-prefixed codes and en. An
        /// empty, blank or automatic value returns false, so Current falls back to automatic
        /// detection.
        /// </summary>
        private static bool TryParseExplicit(string value, out LangCode result)
        {
            result = LangCode.English;
            if (string.IsNullOrEmpty(value)) return false;
            var trimmed = value.Trim();
            if (trimmed.Length == 0 ||
                trimmed.Equals(LabelAuto, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (trimmed.Equals(LabelChinese, StringComparison.OrdinalIgnoreCase) || IsChineseCode(trimmed))
            {
                result = LangCode.Chinese;
                return true;
            }
            if (trimmed.Equals(LabelEnglish, StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("en", StringComparison.OrdinalIgnoreCase))
            {
                result = LangCode.English;
                return true;
            }
            // Unknown explicit setting behaves automatically rather than picking a language by accident.
            return false;
        }

        /// <summary>
        /// Matches zh, zh-CN, zh-Hans and similar codes by prefix, and matches the Chinese setting
        /// label exactly.
        /// </summary>
        private static bool IsChineseCode(string code)
        {
            return code.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                || code.Equals(LabelChinese, StringComparison.Ordinal);
        }

        private static LangCode FromSystemLanguage(SystemLanguage language)
        {
            // Any of Unity's three Chinese SystemLanguage values gives Chinese.
            if (language == SystemLanguage.Chinese ||
                language == SystemLanguage.ChineseSimplified ||
                language == SystemLanguage.ChineseTraditional)
            {
                return LangCode.Chinese;
            }
            return LangCode.English;
        }
    }
}
