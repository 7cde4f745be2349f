/*
 * Picks Chinese or English text for the UI and holds the companion's display name. Mode is
 * normalized to "zh", "en" or "auto". In "auto" mode, the game's current language decides, and
 * Chinese is used if that language cannot be read. T picks one of two strings. F formats the
 * chosen template and returns the bare template if formatting throws.
 */
namespace PeakCompanion.UI
{
    public static class Loc
    {
        public static string CompanionName
        {
            // Null becomes an empty string and surrounding spaces are trimmed, so a blank input
            // makes Name fall back to the localized default.
            get => _companionName; set => _companionName = (value ?? string.Empty).Trim();
        }

        public static string Name => string.IsNullOrWhiteSpace(_companionName)
            ? T("小伴", "Companion")
            : _companionName;

        public static string NameUpper => Name.ToUpperInvariant();
        private static string _overrideMode = "auto";

        public static string Mode
        {
            get => _overrideMode;
            set
            {
                string m = (value ?? "auto").Trim().ToLowerInvariant();
                // Input is trimmed and lowercased first, so " ZH " becomes "zh", while anything
                // else, such as "fr", becomes "auto".
                if (m != "zh" && m != "en") m = "auto";
                _overrideMode = m;
            }
        }
        private static string _companionName = string.Empty;

        public static bool IsChinese
        {
            get
            {
                if (_overrideMode == "zh") return true;
                if (_overrideMode == "en") return false;
                // Auto mode reads the game language on every access, so an in-game language switch
                // takes effect without resetting Mode.
                return DetectGameLanguageIsChinese();
            }
        }

        public static string T(string zh, string en)
        {
            return IsChinese ? zh : en;
        }

        public static string F(string zhFmt, string enFmt, params object[] args)
        {
            string fmt = IsChinese ? zhFmt : enFmt;
            // A template such as "{1}" with only one argument throws FormatException; the
            // unformatted template is shown rather than failing.
            try { return string.Format(fmt, args); }
            catch { return fmt; }
        }

        private static bool DetectGameLanguageIsChinese()
        {
            try
            {
                LocalizedText.Language l = LocalizedText.CURRENT_LANGUAGE;
                return l == LocalizedText.Language.SimplifiedChinese
                    || l == LocalizedText.Language.TraditionalChinese;
            }
            catch
            {
                // 无法读取游戏语言时（如游戏自身本地化尚未就绪）→ 退回中文
                return true;
            }
        }
    }
}
