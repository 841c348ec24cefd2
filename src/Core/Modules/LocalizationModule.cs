/*
 * Loads English and Russian token tables from the plugin folder or from resources embedded in the
 * assembly, keeps them as fallbacks and writes them into the game's Language objects. Initialize
 * hooks the folder-collection and language-change events before doing the first load. On every
 * language change both tables are read again and written into the newly current language, with
 * Russian overriding English only when Russian is active. Every Language or Languages directory
 * under the BepInEx plugin path is also offered to the game as a language root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using ItemRoulette;
using RoR2;
using SimpleJSON;
using UnityEngine;

namespace ItemRoulette.Core.Modules
{
    public sealed class LocalizationModule : IModModule
    {
        /// <summary>
        /// Path of the plugin assembly; its directory is the base for the Language subfolder lookup
        /// and the root ItemRoulette.json lookup.
        /// </summary>
        private readonly string _pluginAssemblyLocation;

        public LocalizationModule(string pluginAssemblyLocation)
        {
            _pluginAssemblyLocation = pluginAssemblyLocation;
        }

        public string Name => "Localization";
        public int Priority => 110; // Highest priority so all other modules can use tokens

        public void Initialize()
        {
            // 1. Register language root folders early so the game discovers them on startup
            Language.collectLanguageRootFolders += RegisterLanguageFolders;
            
            // 2. Subscribe to language changes to dynamically update tokens if the user switches language
            Language.onCurrentLanguageChanged += OnCurrentLanguageChanged;

            // 3. Initial load and fallback injection
            EnsureTokensLoadedAndInjected();
        }

        public void Cleanup()
        {
            // Only the handlers are removed; tokens already written into Language objects and the
            // registered fallbacks stay in place.
            Language.collectLanguageRootFolders -= RegisterLanguageFolders;
            Language.onCurrentLanguageChanged -= OnCurrentLanguageChanged;
        }

        private void OnCurrentLanguageChanged()
        {
            // Both files are read again on each switch, so edited JSON takes effect here, but the
            // fallbacks set at startup are not refreshed.
            try
            {
                var enTokens = LoadTokensForLanguage("en");
                var ruTokens = LoadTokensForLanguage("ru");
                InjectIntoCurrentLanguage(enTokens, ruTokens);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ItemRoulette] Failed to update tokens on language change: {ex.Message}");
            }
        }

        private void EnsureTokensLoadedAndInjected()
        {
            try
            {
                var enTokens = LoadTokensForLanguage("en");
                var ruTokens = LoadTokensForLanguage("ru");

                // Store fallbacks so Localization.Get works even without Language assets
                Localization.SetFallbackTokens("en", enTokens);
                Localization.SetFallbackTokens("ru", ruTokens);

                // Attempt direct injection into active Language instances if available
                if (Language.english != null)
                {
                    foreach (var kvp in enTokens)
                    {
                        Language.english.SetStringByToken(kvp.Key, kvp.Value);
                    }
                }

                // Russian tokens are written into the ru Language only when it exists; a null
                // lookup simply skips this step.
                var ruLang = Language.FindLanguageByName("ru");
                if (ruLang != null)
                {
                    foreach (var kvp in ruTokens)
                    {
                        ruLang.SetStringByToken(kvp.Key, kvp.Value);
                    }
                }

                // Inject into the current active language
                InjectIntoCurrentLanguage(enTokens, ruTokens);
                
                // The counts come from the loaded tables, so 0 means neither a file nor an
                // embedded resource supplied usable strings for that language.
                Debug.Log($"[ItemRoulette] Localization ready: {enTokens.Count} EN and {ruTokens.Count} RU tokens registered.");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ItemRoulette] Failed to ensure localization tokens: {ex.Message}");
            }
        }

        /// <summary>
        /// Example: with Russian active, a key in both tables ends with the Russian text, while a
        /// key found only in the English table keeps its English text. With no current language,
        /// nothing is written.
        /// </summary>
        private void InjectIntoCurrentLanguage(Dictionary<string, string> enTokens, Dictionary<string, string> ruTokens)
        {
            var current = Language.currentLanguage;
            if (current == null) return;

            // Inject English tokens as baseline
            foreach (var kvp in enTokens)
            {
                current.SetStringByToken(kvp.Key, kvp.Value);
            }

            // If current language is Russian, inject Russian tokens to override English
            if (Localization.IsRussian)
            {
                foreach (var kvp in ruTokens)
                {
                    current.SetStringByToken(kvp.Key, kvp.Value);
                }
            }
        }

        /// <summary>
        /// Looks up one language's JSON in this order for "ru":
        /// pluginDir/Language/ru/ItemRoulette.json, then pluginDir/ItemRoulette.json, then the
        /// embedded resource ItemRoulette.Language.ru.ItemRoulette.json. For "en" the root file is
        /// skipped. Returns an empty table when nothing is found, and on any error returns whatever
        /// entries were added before it.
        /// </summary>
        private Dictionary<string, string> LoadTokensForLanguage(string langCode)
        {
            // Keys are case-insensitive, so two JSON keys that differ only in case collapse into
            // one entry and the later value wins.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string jsonContent = null;

            try
            {
                // 1. Try loading from local plugin folder on disk (highest priority for flexibility)
                var pluginDir = Path.GetDirectoryName(_pluginAssemblyLocation);
                // When the assembly path has no directory, the disk lookup is skipped and only the
                // embedded resource is tried.
                if (!string.IsNullOrEmpty(pluginDir))
                {
                    // Try language subfolder first: Language/ru/ItemRoulette.json
                    var subfolderPath = Path.Combine(pluginDir, "Language", langCode, "ItemRoulette.json");
                    if (File.Exists(subfolderPath))
                    {
                        jsonContent = File.ReadAllText(subfolderPath);
                    }
                    else
                    {
                        // Fallback: look for ItemRoulette.json in the root of the plugin folder
                        // For backwards compatibility, the root file is treated as Russian
                        var rootPath = Path.Combine(pluginDir, "ItemRoulette.json");
                        if (File.Exists(rootPath) && langCode.Equals("ru", StringComparison.OrdinalIgnoreCase))
                        {
                            jsonContent = File.ReadAllText(rootPath);
                        }
                    }
                }

                // 2. Fallback to embedded resources in assembly
                if (string.IsNullOrEmpty(jsonContent))
                {
                    var asm = typeof(LocalizationModule).Assembly;
                    var resourceName = $"ItemRoulette.Language.{langCode}.ItemRoulette.json";
                    using (var stream = asm.GetManifestResourceStream(resourceName))
                    {
                        // GetManifestResourceStream returns null for a missing resource name,
                        // which leaves the table empty rather than throwing.
                        if (stream != null)
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                jsonContent = reader.ReadToEnd();
                            }
                        }
                    }
                }

                // 3. Parse JSON content
                if (!string.IsNullOrEmpty(jsonContent))
                {
                    var node = JSON.Parse(jsonContent);
                    // Only the keys of the top-level "strings" object are read; other top-level
                    // fields are ignored, and JSON without that object gives an empty table.
                    if (node != null && node["strings"] != null)
                    {
                        var layout = node["strings"];
                        foreach (var key in layout.Keys)
                        {
                            dict[key] = layout[key].Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ItemRoulette] Error parsing {langCode} language tokens: {ex.Message}");
            }

            return dict;
        }

        /// <summary>
        /// Adds the plugin's own Language folder, then every directory named Language or Languages
        /// (case-insensitive) anywhere under the BepInEx plugin path. Contains stops an identical
        /// path from being added twice, which matters because the recursive scan can find the
        /// plugin's own folder again.
        /// </summary>
        private void RegisterLanguageFolders(List<string> folders)
        {
            try
            {
                var pluginDir = Path.GetDirectoryName(_pluginAssemblyLocation);
                if (!string.IsNullOrEmpty(pluginDir))
                {
                    var langDir = Path.Combine(pluginDir, "Language");
                    if (Directory.Exists(langDir) && !folders.Contains(langDir))
                    {
                        folders.Add(langDir);
                    }
                }

                // Also scan the core BepInEx plugin folder path
                var pluginPath = Paths.PluginPath;
                if (Directory.Exists(pluginPath))
                {
                    // The enumeration is lazy and recursive, so an access error partway through
                    // lands in the catch with only the folders found so far added.
                    var dirs = Directory.EnumerateDirectories(pluginPath, "*", SearchOption.AllDirectories);
                    foreach (var d in dirs)
                    {
                        var name = Path.GetFileName(d);
                        if (name.Equals("Language", StringComparison.OrdinalIgnoreCase) || 
                            name.Equals("Languages", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!folders.Contains(d)) folders.Add(d);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ItemRoulette] Failed to register language root folders: {ex.Message}");
            }
        }
    }
}
