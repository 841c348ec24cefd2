// Stand-in for the game's string tables (RoR2.Language): one token dictionary per language
// ("en" and "ru" exist), the current language, and a GetLocalizedStringByToken that runs its hooks.
using System;
using System.Collections.Generic;

namespace RoR2
{
    public class Language
    {
        private static readonly Dictionary<string, Language> _languages = new Dictionary<string, Language>(StringComparer.OrdinalIgnoreCase);
        private static bool _foldersCollected;
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

        public readonly string name;
        public static event Action<List<string>> collectLanguageRootFolders;
        public static event Action onCurrentLanguageChanged;
        /// <summary>The folders the last collectLanguageRootFolders pass gathered (for the host).</summary>
        public static readonly List<string> rootFolders = new List<string>();

        static Language()
        {
            StandIn.World.OnReset += () =>
            {
                _languages.Clear();
                currentLanguage = null;
                collectLanguageRootFolders = null;
                onCurrentLanguageChanged = null;
                rootFolders.Clear();
                _foldersCollected = false;
            };
        }

        private Language(string name) { this.name = name; }

        private static Language Get(string name)
        {
            if (_languages.Count == 0) foreach (var n in new[] { "en", "ru" }) _languages[n] = new Language(n);
            if (!_languages.TryGetValue(name, out var lang)) _languages[name] = lang = new Language(name);
            return lang;
        }

        private static Language _current;
        public static Language english => Get("en");
        public static Language currentLanguage { get => _current ?? english; private set => _current = value; }
        public static string currentLanguageName => currentLanguage.name;

        public static Language FindLanguageByName(string languageName) => english != null && _languages.TryGetValue(languageName, out var l) ? l : null;

        public static string GetString(string token) => currentLanguage.GetLocalizedStringByToken(token);

        public static string GetStringFormatted(string token, params object[] args)
        {
            string format = GetString(token);
            try { return string.Format(format, args); } catch (FormatException) { return format; }
        }

        public bool TokenIsRegistered(string token) => token != null && _strings.ContainsKey(token);
        public void SetStringByToken(string token, string value) => _strings[token] = value;

        public string GetLocalizedStringByToken(string token) =>
            On.RoR2.Language.Chain_GetLocalizedStringByToken(static (self, t) => self.Lookup(t))(this, token);

        private string Lookup(string token)
        {
            if (token == null) return "";
            if (_strings.TryGetValue(token, out var s)) return s;
            return this != english && english._strings.TryGetValue(token, out s) ? s : token;
        }

        /// <summary>Stand-in start-up: asks the plug-ins for their language folders, once per world.</summary>
        internal static void CollectRootFolders()
        {
            if (_foldersCollected) return;
            _foldersCollected = true;
            var folders = new List<string>();
            collectLanguageRootFolders?.Invoke(folders);
            // The folders are only recorded and no language files are read from them, whereas the
            // game loads the language files it finds in each folder.
            rootFolders.AddRange(folders);
        }

        /// <summary>Stand-in of the settings menu's language switch.</summary>
        internal static void SetCurrentLanguage(string languageName)
        {
            currentLanguage = Get(languageName);
            onCurrentLanguageChanged?.Invoke();
        }
    }
}
