using System;
using System.Collections.Generic;
using ItemRoulette.Configuration;
using RoR2;

namespace ItemRoulette.Core
{
    /// <summary>
    /// Простая локализация для ItemRoulette.
    /// </summary>
    public static class Localization
    {
        private static readonly Dictionary<string, string> _fallbackTokensRu =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, string> _fallbackTokensEn =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static void SetFallbackTokens(string lang, Dictionary<string, string> tokens)
        {
            if (tokens == null) return;
            var target = (lang != null && lang.StartsWith("ru", StringComparison.OrdinalIgnoreCase))
                ? _fallbackTokensRu
                : _fallbackTokensEn;
            lock (target)
            {
                foreach (var kvp in tokens)
                {
                    target[kvp.Key] = kvp.Value;
                }
            }
        }
        public static bool IsRussian
        {
            get
            {
                // Ручная настройка переопределяет авто-детекцию RoR2.Language.
                var mode = ModConfig.LanguageSetting != null ? ModConfig.LanguageSetting.Value : ModLanguage.Auto;
                if (mode == ModLanguage.Russian)
                    return true;
                if (mode == ModLanguage.English)
                    return false;

                // Иначе — берём язык из RoR2.
                try
                {
                    var name = RoR2.Language.currentLanguageName;
                    if (string.IsNullOrEmpty(name))
                        return false;
                    // RoR2 использует "ru", "en", и так далее.
                    return name.StartsWith("ru", StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Получить строку по токену. Если токен не найден — вернуть сам токен.
        /// </summary>
        public static string Get(string token)
        {
            if (string.IsNullOrEmpty(token))
                return string.Empty;

            // Сначала — token в RoR2.Language
            try
            {
                var lang = RoR2.Language.currentLanguage;
                if (lang != null && lang.TokenIsRegistered(token))
                    return RoR2.Language.GetString(token);
            }
            catch { }

            // Фоллбэк: наш локальный словарь.
            string local;
            
            if(IsRussian)
            {
                if (_fallbackTokensRu.TryGetValue(token, out local) && !string.IsNullOrEmpty(local))
                    return local;
            }

            if (_fallbackTokensEn.TryGetValue(token, out local) && !string.IsNullOrEmpty(local))
                return local;


            // В самом крайнем случае — возвращаем сам токен, чтобы было видно,
            // что его не подхватил ни RoR2.Language, ни наш фоллбэк.
            return token;
        }

        /// <summary>
        /// Получить строку по токену с фоллбэком, зависящим от языка.
        /// Сначала проверяется RoR2.Language, затем наш локальный словарь по токену,
        /// и только потом — переданные фоллбэки на RU/EN.
        /// </summary>
        public static string Get(string token, string fallbackRu, string fallbackEn)
        {
            if (string.IsNullOrEmpty(token))
                return IsRussian ? fallbackRu : fallbackEn;

            // 1) Сначала пробуем RoR2.Language
            try
            {
                var lang = RoR2.Language.currentLanguage;
                if (lang != null && lang.TokenIsRegistered(token))
                    return RoR2.Language.GetString(token);
            }
            catch { }

            // 2) Затем — наш локальный словарь
            string local;
            if ((IsRussian ? _fallbackTokensRu : _fallbackTokensEn)
                    .TryGetValue(token, out local) && !string.IsNullOrEmpty(local))
            {
                return local;
            }

            // 3) В крайнем случае — переданные фоллбэки (для UI и диагностических
            //    сообщений, где обычно приходит готовая RU/EN строка).
            return IsRussian ? fallbackRu : fallbackEn;
        }

        /// <summary>
        /// Двухаргументный вариант.
        /// </summary>
        public static string Get(string ru, string en)
        {
            // If the first argument is a token (starts with ITEMROULETTE_), use it via the 3-arg version so it never returns the raw token unless missing.
            if (!string.IsNullOrEmpty(ru) && ru.StartsWith("ITEMROULETTE_"))
                return Get(ru, ru, en);

            return IsRussian ? ru : en;
        }
        /// <summary>
        /// Получить форматированную строку по токену, аналогично RoR2.Language.GetStringFormatted.
        /// </summary>
        public static string Format(string token, params object[] args)
        {
            if (string.IsNullOrEmpty(token))
                return string.Empty;

            // 1) Пробуем форматировать через RoR2.Language
            try
            {
                var lang = RoR2.Language.currentLanguage;
                if (lang != null && lang.TokenIsRegistered(token))
                    return RoR2.Language.GetStringFormatted(token, args);
            }
            catch { }

            // 2) Фоллбэк: берём строку через Get(token) и форматируем через string.Format
            var fallback = Get(token);
            try
            {
                return string.Format(fallback, args);
            }
            catch
            {
                return fallback;
            }
        }
        public static string FormatToken(string token, params object[] args)
        {
            return Format(token, args);
        }
        /// <summary>
        /// Форматированная строка по токену на указанном языке (ru, иначе en, иначе сам токен).
        /// </summary>
        public static string FormatForLang(string lang, string token, params object[] args)
        {
            string text;
            bool ru = lang != null && lang.StartsWith("ru", StringComparison.OrdinalIgnoreCase);
            if (!(ru && _fallbackTokensRu.TryGetValue(token, out text)) && !_fallbackTokensEn.TryGetValue(token, out text))
                text = token;
            try
            {
                return string.Format(text, args);
            }
            catch
            {
                return text;
            }
        }
        /// <summary>
        /// Форматированная строка с форматом для каждой локали
        /// </summary>
        public static string Format(string ru, string en, params object[] args)
        {
            var fmt = !String.IsNullOrEmpty(ru) && ru.StartsWith("ITEMROULETTE_") ? Get(ru, en, en) : (IsRussian ? ru : en);
            try
            {
                return string.Format(fmt, args);
            }
            catch
            {
                return fmt;
            }
        }
    }
}
