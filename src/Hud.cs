/*
 * Draws a small bottom-left status panel with Unity's immediate-mode GUI. The panel shows while
 * the effect is armed, or as a short toast after the effect is cancelled, applied or refused. Draw
 * works only on Repaint and creates its texture, font and styles lazily, rebuilding them when the
 * display language changes. Toast and ClearToast set a message and an unscaled-time deadline that
 * Draw checks, and Dispose destroys the Unity objects created here.
 */
using UnityEngine;

namespace OneGuaranteedHaggle
{
    // Small HUD that draws while the effect is armed or a toast is showing.
    internal static class Hud
    {
        /// <summary>
        /// Layout sizes in GUI pixels. BlockHeight fits the title, status and hint rows;
        /// ToastHeight fits only the title and status rows.
        /// </summary>
        private const float Margin = 16f;
        private const float TextIndent = 22f;
        private const float TitleIndent = 14f;
        private const float BarWidth = 3f;
        private const float BlockHeight = 62f;
        private const float ToastHeight = 46f;

        private static Texture2D _white;
        private static Font _font;
        /// <summary>
        /// Records which language the current font and styles were built for, so EnsureResources
        /// can detect a switch.
        /// </summary>
        private static LangCode _fontLang = LangCode.English;
        private static GUIStyle _titleStyle;
        private static GUIStyle _statusStyle;
        private static GUIStyle _hintStyle;
        private static GUIStyle _titleShadow;
        private static GUIStyle _statusShadow;
        private static GUIStyle _hintShadow;
        /// <summary>
        /// Shown only while Time.unscaledTime is below _toastUntil; null means no toast.
        /// </summary>
        private static string _toast;
        private static float _toastUntil;

        internal static void Toast(string message, float seconds = 2.4f)
        {
            if (string.IsNullOrEmpty(message)) return;
            _toast = message;
            // Unscaled time keeps the countdown running while the game's time scale is zero, and
            // every toast lasts at least half a second. A new call replaces any showing toast and
            // restarts its timer.
            _toastUntil = Time.unscaledTime + Mathf.Max(0.5f, seconds);
        }

        internal static void ClearToast()
        {
            _toast = null;
            _toastUntil = 0f;
        }

        internal static void Draw()
        {
            // ShowHud is null before Awake binds it, and that counts as off.
            if (Plugin.ShowHud == null || !Plugin.ShowHud.Value) return;

            var current = Event.current;
            // OnGUI also runs for layout and input events. Drawing only on Repaint avoids
            // repeating the panel several times per frame.
            if (current == null || current.type != EventType.Repaint) return;

            var armed = Effect.Armed;
            var hasToast = !string.IsNullOrEmpty(_toast) && Time.unscaledTime < _toastUntil;
            // The armed panel takes priority over a toast, so a toast appears only after the
            // effect is disarmed.
            if (!armed && !hasToast) return;

            EnsureResources();
            if (_white == null || _titleStyle == null) return;

            // A lower depth draws on top of other OnGUI output.
            GUI.depth = -1000;

            // left is 38 px, and right serves as the width of the text rows. Example, a 1920×1080
            // screen while armed: right = 1920 − 38 − 16 = 1866 and top = 1080 − 16 − 62 = 1002.
            var left = BarWidth + 35f;
            var right = Screen.width - left - Margin;
            var blockHeight = armed ? BlockHeight : ToastHeight;
            var top = Screen.height - Margin - blockHeight;

            // Accent rail on the left, with a coloured mark beside the title.
            Tint(new Color(1f, 1f, 1f, 0.70f));
            GUI.DrawTexture(new Rect(18f, top + 1f, BarWidth, blockHeight - 2f), _white);
            Tint(armed
                ? new Color(0.80f, 0.26f, 0.21f, 1f)
                : new Color(0.95f, 0.66f, 0.28f, 1f));
            GUI.DrawTexture(new Rect(left, top + 5f, 6f, 6f), _white);

            // Title with a hairline running to the right.
            var titleWidth = _titleStyle.CalcSize(new GUIContent(Lang.Title)).x;
            Outlined(new Rect(left + TitleIndent, top, right - TitleIndent, 15f), Lang.Title, _titleStyle, _titleShadow);
            // The hairline starts 11 px after the measured title and runs at most 78 px, stopping
            // at the screen margin. It is skipped when 14 px or less would remain.
            var ruleStart = left + TitleIndent + titleWidth + 11f;
            var ruleEnd = Mathf.Min(ruleStart + 78f, Screen.width - Margin);
            if (ruleEnd > ruleStart + TitleIndent)
            {
                Tint(new Color(1f, 1f, 1f, 0.32f));
                GUI.DrawTexture(new Rect(ruleStart, top + 7f, ruleEnd - ruleStart, 1f), _white);
            }

            if (armed)
            {
                Outlined(new Rect(left, top + 18f, right, 26f), Lang.ArmedStatus, _statusStyle, _statusShadow);
                // The hint row sits at top + 46, just below the status row, and reuses Margin as
                // its 16 px height.
                Outlined(new Rect(left, top + ToastHeight, right, Margin), Lang.HintLine, _hintStyle, _hintShadow);
            }
            else
            {
                Outlined(new Rect(left, top + 18f, right, 26f), _toast, _statusStyle, _statusShadow);
            }

            // GUI.color is global, so it is reset to keep later GUI code from being tinted.
            Tint(Color.white);
        }

        internal static void Dispose()
        {
            DestroyTexture(ref _white);
            DestroyFont();
            _titleStyle = null;
            _statusStyle = null;
            _hintStyle = null;
            _titleShadow = null;
            _statusShadow = null;
            _hintShadow = null;
            ClearToast();
        }

        /// <summary>
        /// The 1×1 white texture is tinted through GUI.color for every rail, mark and rule.
        /// HideAndDontSave hides it and keeps it out of unused-asset unloading. Apply with
        /// makeNoLongerReadable drops its CPU-side copy.
        /// </summary>
        private static void EnsureResources()
        {
            if (_white == null)
            {
                _white = new Texture2D(1, 1, TextureFormat.RGBA32, false)
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                _white.SetPixel(0, 0, Color.white);
                _white.Apply(false, true);
            }

            var language = Lang.Current;
            // Styles are built on first use and rebuilt only when Lang.Current changes, because
            // the list of font families depends on the language.
            if (_titleStyle != null && _fontLang == language) return;

            _fontLang = language;
            DestroyFont();
            try
            {
                // If the OS font cannot be created, _font stays null and MakeStyle keeps the
                // skin's default font.
                _font = Font.CreateDynamicFontFromOSFont(Lang.FontFamilies, 16);
            }
            catch
            {
                _font = null;
            }

            var titleSize = language == LangCode.Chinese ? 13 : 12;
            _titleStyle = MakeStyle(titleSize, FontStyle.Bold, new Color(0.94f, 0.96f, 0.93f, 1f));
            _statusStyle = MakeStyle(20, FontStyle.Bold, new Color(0.94f, 0.96f, 0.93f, 1f));
            _hintStyle = MakeStyle(12, FontStyle.Normal, new Color(0.88f, 0.91f, 0.88f, 0.97f));

            // Shadow styles use the same sizes as their text styles, so the outline lines up with
            // the glyphs.
            _titleShadow = MakeStyle(titleSize, FontStyle.Bold, new Color(0f, 0f, 0f, 0.78f));
            _statusShadow = MakeStyle(20, FontStyle.Bold, new Color(0f, 0f, 0f, 0.82f));
            _hintShadow = MakeStyle(12, FontStyle.Normal, new Color(0f, 0f, 0f, 0.82f));
        }

        private static void Tint(Color color)
        {
            GUI.color = color;
        }

        // Draws the text four times at one-pixel offsets in the shadow style, then once in its own style.
        private static void Outlined(Rect rect, string text, GUIStyle style, GUIStyle shadow)
        {
            if (string.IsNullOrEmpty(text)) return;

            // Forces white while drawing so the last Tint does not colour the text, then restores
            // the caller's colour.
            var previous = GUI.color;
            GUI.color = Color.white;

            GUI.Label(new Rect(rect.x - 1f, rect.y, rect.width, rect.height), text, shadow);
            GUI.Label(new Rect(rect.x + 1f, rect.y, rect.width, rect.height), text, shadow);
            GUI.Label(new Rect(rect.x, rect.y - 1f, rect.width, rect.height), text, shadow);
            GUI.Label(new Rect(rect.x, rect.y + 1f, rect.width, rect.height), text, shadow);

            GUI.Label(rect, text, style);
            GUI.color = previous;
        }

        private static void DestroyFont()
        {
            if (_font != null)
            {
                Object.Destroy(_font);
                _font = null;
            }
        }

        private static GUIStyle MakeStyle(int size, FontStyle fontStyle, Color color)
        {
            // GUI.skin is readable only inside OnGUI, which is where EnsureResources runs.
            // Overflow clipping and no word wrap let long text run past its rect.
            var style = new GUIStyle(GUI.skin != null ? GUI.skin.label : new GUIStyle())
            {
                fontSize = size,
                fontStyle = fontStyle,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = false,
                richText = false,
                clipping = TextClipping.Overflow
            };
            style.normal.textColor = color;
            if (_font != null) style.font = _font;
            return style;
        }

        private static void DestroyTexture(ref Texture2D texture)
        {
            if (texture != null)
            {
                Object.Destroy(texture);
                texture = null;
            }
        }
    }
}
