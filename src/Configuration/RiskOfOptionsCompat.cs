/*
 * Builds this mod's settings page in Risk of Options, but only when that plugin is present. Init
 * checks the BepInEx chainloader for the plugin's GUID and only then calls RegisterOptions.
 * RegisterOptions sets a description token and, if an icon.png sits beside the assembly, a mod
 * icon. It then wraps ModConfig entries in checkbox, slider, integer slider, choice, key-bind and
 * text-field options with explicit bounds and display formats. Every option passes through
 * AddOption, which adds it with its name and description tokens and names its category the first
 * time that category appears, tracking seen categories in one static set. Failures while loading
 * the icon or registering options are logged as warnings instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RoR2;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using UnityEngine;
using Sprite = UnityEngine.Sprite;

namespace ItemRoulette.Configuration
{
    /// <summary>
    /// Soft dependency integration with Risk of Options (RiskOfOptions).
    /// All references to RiskOfOptions types are isolated here and only
    /// resolved at runtime via the RegisterOptions() helper method.
    /// The assembly will load fine even without the mod — the call is skipped.
    /// </summary>
    public static class RiskOfOptionsCompat
    {
        /// <summary>
        /// GUID of the Risk of Options plugin itself, used as the key looked up in the
        /// chainloader's table. It is not this mod's identity; AddOption passes that separately as
        /// its own string literal.
        /// </summary>
        public const string PluginGuid = "com.rune580.riskofoptions";

        /// <summary>
        /// Expression-bodied, so Chainloader.PluginInfos is read again on every access and the
        /// answer reflects whatever the BepInEx chainloader has recorded at that moment. If Init
        /// runs before the table holds Risk of Options, this returns false and Init does nothing.
        /// </summary>
        public static bool IsLoaded => Chainloader.PluginInfos.ContainsKey(PluginGuid);

        /// <summary>
        /// Category values that have already been given a name token. It is static and nothing
        /// clears it, so within one process each Category gets SetCategoryNameToken at most once.
        /// That call comes from whichever AddOption call reaches the Category first with a
        /// non-empty token.
        /// </summary>
        private static readonly HashSet<string> _registeredCategories = new HashSet<string>();

        /// <summary>
        /// Entry point for the integration. Its own body names no RiskOfOptions type; the check
        /// below decides whether the method that does use those types is ever called.
        /// </summary>
        public static void Init()
        {
            // Without Risk of Options in the chainloader table, return before RegisterOptions is
            // touched. That method is then never compiled, so its RiskOfOptions references are
            // never resolved.
            if (!IsLoaded) return;
            // Runs the whole registration on every call to Init. A second call would add each
            // option again, while _registeredCategories, already filled, would skip every category
            // name token.
            RegisterOptions();
        }

        /// <summary>
        /// NoInlining keeps this body from being merged into Init. The runtime resolves the types a
        /// method uses when that method is compiled. Keeping the RiskOfOptions calls in a separate,
        /// non-inlined method therefore confines that resolution to the moment Init actually calls
        /// it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RegisterOptions()
        {
            // One try block covers every registration step. An exception from any AddOption call
            // stops all the calls after it and is logged once by the handler at the end; options
            // added before the failure are not removed.
            try
            {
                // Tell RiskOfOptions that the mod description is a language token so
                // it resolves per the player's Language setting just like all other tokens.
                ModSettingsManager.SetModDescriptionToken("ITEMROULETTE_MOD_DESC");

                // Set the mod icon — load from the plugin folder (next to the DLL)
                try
                {
                    // Finds the folder of the assembly that contains this code. GetDirectoryName
                    // can return null, for instance for a root path. The fallback to an empty
                    // string makes Path.Combine yield the bare "icon.png", which File.Exists then
                    // resolves against the process's current working directory.
                    string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                    // The icon must have exactly this file name and sit in that folder. A
                    // different name or location simply means no icon is set, and no warning is
                    // logged.
                    string iconPath = Path.Combine(dllDir, "icon.png");
                    // A missing file is not treated as an error: the block ends and SetModIcon is
                    // never called.
                    if (File.Exists(iconPath))
                    {
                        // Reads the whole file into memory. An I/O error here is caught by the
                        // inner handler below, so only the icon is lost and option registration
                        // still goes ahead.
                        byte[] bytes = File.ReadAllBytes(iconPath);
                        // The 256 by 256 size is only a starting allocation, because
                        // ImageConversion.LoadImage replaces the texture's size and pixels with
                        // those of the decoded image. The final false turns off mipmaps for this
                        // texture.
                        var tex = new Texture2D(256, 256, TextureFormat.RGBA32, false);
                        // LoadImage decodes PNG or JPEG bytes and returns false when they cannot
                        // be decoded. In that case no sprite is created and the texture is left
                        // unused.
                        if (ImageConversion.LoadImage(tex, bytes))
                        {
                            // The rectangle is read from the texture after loading, so the sprite
                            // always covers the whole decoded image. For example, a 128 by 128
                            // file gives Rect(0, 0, 128, 128), not the 256 by 256 set at
                            // construction. The pivot (0.5, 0.5) places the sprite's origin at its
                            // centre.
                            Sprite icon = Sprite.Create(tex,
                                new Rect(0, 0, tex.width, tex.height),
                                new Vector2(0.5f, 0.5f));
                            // Reached only after a successful decode, so an unreadable icon.png
                            // leads to no SetModIcon call at all.
                            ModSettingsManager.SetModIcon(icon);
                        }
                    }
                }
                catch (Exception e)
                {
                    // This inner handler keeps icon trouble away from the outer catch. Otherwise a
                    // bad icon would jump straight there and skip every option registration that
                    // follows.
                    Debug.LogWarning($"[ItemRoulette] Failed to load RiskOfOptions icon: {e}");
                }

                // Utility
                AddOption(new ChoiceOption(ModConfig.LanguageSetting),
                    "ITEMROULETTE_CONFIG_LANGUAGE_NAME",
                    "ITEMROULETTE_CONFIG_LANGUAGE_DESC",
                    "ITEMROULETTE_CAT_00A");
                // From here on, each call follows one pattern: wrap a ModConfig entry in the
                // option type that fits its value, then pass its NAME and DESC tokens and its
                // group's category token. The tokens go to Risk of Options unchanged; nothing in
                // this file checks that they exist in a language file.
                AddOption(new CheckBoxOption(ModConfig.PauseGameWhileOpen),
                    "ITEMROULETTE_CONFIG_PAUSEGAMEWHILEOPEN_NAME",
                    "ITEMROULETTE_CONFIG_PAUSEGAMEWHILEOPEN_DESC",
                    "ITEMROULETTE_CAT_00A");
                // SliderConfig min and max limit the slider to 1–10. FormatString is a .NET
                // composite format followed by a literal suffix: "{0:0.0}s" shows one decimal
                // place and then appends s, so 2.46 displays as "2.5s". Nothing in this file
                // clamps the stored value, so an out-of-range number placed in the config file
                // some other way is not corrected here.
                AddOption(new SliderOption(ModConfig.SpinDuration, new SliderConfig
                    {
                        min = 1f,
                        max = 10f,
                        FormatString = "{0:0.0}s"
                    }),
                    "ITEMROULETTE_CONFIG_SPINDURATION_NAME",
                    "ITEMROULETTE_CONFIG_SPINDURATION_DESC",
                    "ITEMROULETTE_CAT_00A");
                // The lower bound is 0.5 rather than 0, so the slider offers no zero setting. It
                // uses the same one-decimal seconds label; at its minimum it reads "0.5s".
                AddOption(new SliderOption(ModConfig.PostSpinDisplayDuration, new SliderConfig
                    {
                        min = 0.5f,
                        max = 5f,
                        FormatString = "{0:0.0}s"
                    }),
                    "ITEMROULETTE_CONFIG_POSTSPINDISPLAYDURATION_NAME",
                    "ITEMROULETTE_CONFIG_POSTSPINDISPLAYDURATION_DESC",
                    "ITEMROULETTE_CAT_00A");
                // This 0.2–3 second range is shared with the next slider. "{0:0.0}" only rounds
                // the label, so a stored 0.27 is shown as "0.3s" while the entry keeps 0.27.
                AddOption(new SliderOption(ModConfig.AutoSpinHoldDuration, new SliderConfig
                    {
                        min = 0.2f,
                        max = 3f,
                        FormatString = "{0:0.0}s"
                    }),
                    "ITEMROULETTE_CONFIG_AUTOSPINHOLDDURATION_NAME",
                    "ITEMROULETTE_CONFIG_AUTOSPINHOLDDURATION_DESC",
                    "ITEMROULETTE_CAT_00A");
                // Same bounds and format as the hold-duration slider above, but bound to a
                // separate entry, so the two values are stored and changed independently.
                AddOption(new SliderOption(ModConfig.AutoSpinDelay, new SliderConfig
                    {
                        min = 0.2f,
                        max = 3f,
                        FormatString = "{0:0.0}s"
                    }),
                    "ITEMROULETTE_CONFIG_AUTOSPINDELAY_NAME",
                    "ITEMROULETTE_CONFIG_AUTOSPINDELAY_DESC",
                    "ITEMROULETTE_CAT_00A");
                // CheckBoxOption shows a bool entry as a toggle; checked stores true and unchecked
                // stores false.
                AddOption(new CheckBoxOption(ModConfig.ShowChanceWidgetInUI),
                    "ITEMROULETTE_CONFIG_SHOWCHANCEWIDGETINUI_NAME",
                    "ITEMROULETTE_CONFIG_SHOWCHANCEWIDGETINUI_DESC",
                    "ITEMROULETTE_CAT_00A");
                // Last option passed the Utility token "ITEMROULETTE_CAT_00A". That token names a
                // category only if its Category had not been seen when the language choice, the
                // first call in this group, was added.
                AddOption(new CheckBoxOption(ModConfig.EnableItemDescriptionAdditions),
                    "ITEMROULETTE_CONFIG_ENABLEITEMDESCRIPTIONADDITIONS_NAME",
                    "ITEMROULETTE_CONFIG_ENABLEITEMDESCRIPTIONADDITIONS_DESC",
                    "ITEMROULETTE_CAT_00A");

                // Keybinds
                AddOption(new KeyBindOption(ModConfig.Hotkey),
                    "ITEMROULETTE_CONFIG_HOTKEY_NAME",
                    "ITEMROULETTE_CONFIG_HOTKEY_DESC",
                    "ITEMROULETTE_CAT_00B");
                // KeyBindOption wraps a key-binding entry. The Keybinds group passes
                // "ITEMROULETTE_CAT_00B"; if its Category is new, the main hotkey call just above
                // is the one that names it.
                AddOption(new KeyBindOption(ModConfig.VoidSpinHotkey),
                    "ITEMROULETTE_CONFIG_VOIDSPINHOTKEY_NAME",
                    "ITEMROULETTE_CONFIG_VOIDSPINHOTKEY_DESC",
                    "ITEMROULETTE_CAT_00B");
                // Each hotkey is a separate entry. Nothing here stops two entries from holding the
                // same key, so the menu accepts duplicate bindings.
                AddOption(new KeyBindOption(ModConfig.AutoSpinHotkey),
                    "ITEMROULETTE_CONFIG_AUTOSPINHOTKEY_NAME",
                    "ITEMROULETTE_CONFIG_AUTOSPINHOTKEY_DESC",
                    "ITEMROULETTE_CAT_00B");
                AddOption(new KeyBindOption(ModConfig.VoidRerollHotkey),
                    "ITEMROULETTE_CONFIG_VOIDREROLLHOTKEY_NAME",
                    "ITEMROULETTE_CONFIG_VOIDREROLLHOTKEY_DESC",
                    "ITEMROULETTE_CAT_00B");
                // Only the binding is registered here. The EnableAdminPanel toggle is added much
                // later under "ITEMROULETTE_CAT_05A", so the two settings appear in different
                // groups.
                AddOption(new KeyBindOption(ModConfig.AdminMenuHotkey),
                    "ITEMROULETTE_CONFIG_ADMINMENUHOTKEY_NAME",
                    "ITEMROULETTE_CONFIG_ADMINMENUHOTKEY_DESC",
                    "ITEMROULETTE_CAT_00B");
                AddOption(new KeyBindOption(ModConfig.CasinoToggleHotkey),
                    "ITEMROULETTE_CONFIG_CASINOTOGGLEHOTKEY_NAME",
                    "ITEMROULETTE_CONFIG_CASINOTOGGLEHOTKEY_DESC",
                    "ITEMROULETTE_CAT_00B");
                // Final Keybinds entry. The Modifiers group that follows switches to
                // "ITEMROULETTE_CAT_01".
                AddOption(new KeyBindOption(ModConfig.NotificationJournalHotkey),
                    "ITEMROULETTE_CONFIG_NOTIFICATIONJOURNALHOTKEY_NAME",
                    "ITEMROULETTE_CONFIG_NOTIFICATIONJOURNALHOTKEY_DESC",
                    "ITEMROULETTE_CAT_00B");

                // Modifiers
                AddOption(new CheckBoxOption(ModConfig.DisableChestSpawns),
                    "ITEMROULETTE_CONFIG_DISABLECHESTSPAWNS_NAME",
                    "ITEMROULETTE_CONFIG_DISABLECHESTSPAWNS_DESC",
                    "ITEMROULETTE_CAT_01");
                // The Modifiers group is made up only of bool toggles, all passing
                // "ITEMROULETTE_CAT_01". The chest-spawn toggle just above was the first call with
                // that token.
                AddOption(new CheckBoxOption(ModConfig.DisableChestDrops),
                    "ITEMROULETTE_CONFIG_DISABLECHESTDROPS_NAME",
                    "ITEMROULETTE_CONFIG_DISABLECHESTDROPS_DESC",
                    "ITEMROULETTE_CAT_01");
                AddOption(new CheckBoxOption(ModConfig.DisableBossDrops),
                    "ITEMROULETTE_CONFIG_DISABLEBOSSDROPS_NAME",
                    "ITEMROULETTE_CONFIG_DISABLEBOSSDROPS_DESC",
                    "ITEMROULETTE_CAT_01");
                // Registered like its neighbours; ordering within the group has no effect on
                // category naming unless an earlier call in the group failed and skipped the rest.
                AddOption(new CheckBoxOption(ModConfig.DisableChanceShrines),
                    "ITEMROULETTE_CONFIG_DISABLECHANCESHRINES_NAME",
                    "ITEMROULETTE_CONFIG_DISABLECHANCESHRINES_DESC",
                    "ITEMROULETTE_CAT_01");
                AddOption(new CheckBoxOption(ModConfig.DisablePrinters),
                    "ITEMROULETTE_CONFIG_DISABLEPRINTERS_NAME",
                    "ITEMROULETTE_CONFIG_DISABLEPRINTERS_DESC",
                    "ITEMROULETTE_CAT_01");
                // Printers and fabricators are separate entries, so each can be switched without
                // the other.
                AddOption(new CheckBoxOption(ModConfig.DisableFabricators),
                    "ITEMROULETTE_CONFIG_DISABLEFABRICATORS_NAME",
                    "ITEMROULETTE_CONFIG_DISABLEFABRICATORS_DESC",
                    "ITEMROULETTE_CAT_01");
                AddOption(new CheckBoxOption(ModConfig.DisableMultishops),
                    "ITEMROULETTE_CONFIG_DISABLEMULTISHOPS_NAME",
                    "ITEMROULETTE_CONFIG_DISABLEMULTISHOPS_DESC",
                    "ITEMROULETTE_CAT_01");
                // The equipment chest and equipment multishop toggles are separate from the item
                // chest and multishop toggles above them.
                AddOption(new CheckBoxOption(ModConfig.DisableEquipmentChests),
                    "ITEMROULETTE_CONFIG_DISABLEEQUIPMENTCHESTS_NAME",
                    "ITEMROULETTE_CONFIG_DISABLEEQUIPMENTCHESTS_DESC",
                    "ITEMROULETTE_CAT_01");
                AddOption(new CheckBoxOption(ModConfig.DisableEquipmentMultishops),
                    "ITEMROULETTE_CONFIG_DISABLEEQUIPMENTMULTISHOPS_NAME",
                    "ITEMROULETTE_CONFIG_DISABLEEQUIPMENTMULTISHOPS_DESC",
                    "ITEMROULETTE_CAT_01");
                // Unlike the Disable toggles before it, this entry's name begins with Enable. The
                // checkbox just mirrors the bool in both cases, so checked always stores true.
                AddOption(new CheckBoxOption(ModConfig.EnableVoidChests),
                    "ITEMROULETTE_CONFIG_ENABLEVOIDCHESTS_NAME",
                    "ITEMROULETTE_CONFIG_ENABLEVOIDCHESTS_DESC",
                    "ITEMROULETTE_CAT_01");
                // Closes the Modifiers group; the Tuning groups that follow use tokens beginning
                // "ITEMROULETTE_CAT_02".
                AddOption(new CheckBoxOption(ModConfig.EnableLunarChests),
                    "ITEMROULETTE_CONFIG_ENABLELUNARCHESTS_NAME",
                    "ITEMROULETTE_CONFIG_ENABLELUNARCHESTS_DESC",
                    "ITEMROULETTE_CAT_01");

                // Tuning
                // Cost Scaling
                AddOption(new IntSliderOption(ModConfig.BaseCost, new IntSliderConfig
                    {
                        min = 5,
                        max = 200
                    }),
                    "ITEMROULETTE_CONFIG_BASECOST_NAME",
                    "ITEMROULETTE_CONFIG_BASECOST_DESC",
                    "ITEMROULETTE_CAT_02A");
                // The base-cost integer slider just above (5–200) was the first call passing
                // "ITEMROULETTE_CAT_02A". ChoiceOption builds its selection from the ConfigEntry
                // it is given; this call supplies no list of choices.
                AddOption(new ChoiceOption(ModConfig.CostScalingMode),
                    "ITEMROULETTE_CONFIG_COSTSCALINGMODE_NAME",
                    "ITEMROULETTE_CONFIG_COSTSCALINGMODE_DESC",
                    "ITEMROULETTE_CAT_02A");
                // 0–100 with "{0:0}%". The percent sign sits outside the braces, so it is literal
                // text and the value is not multiplied by 100; 12.6 displays as "13%".
                AddOption(new SliderOption(ModConfig.RollCostIncreasePercent, new SliderConfig
                    {
                        min = 0f,
                        max = 100f,
                        FormatString = "{0:0}%"
                    }),
                    "ITEMROULETTE_CONFIG_ROLLCOSTINCREASEPERCENT_NAME",
                    "ITEMROULETTE_CONFIG_ROLLCOSTINCREASEPERCENT_DESC",
                    "ITEMROULETTE_CAT_02A");
                // The time-scaling toggle and the multiplier slider after it are separate entries.
                // Nothing here greys out the slider when the toggle is off.
                AddOption(new CheckBoxOption(ModConfig.ScaleWithTime),
                    "ITEMROULETTE_CONFIG_SCALEWITHTIME_NAME",
                    "ITEMROULETTE_CONFIG_SCALEWITHTIME_DESC",
                    "ITEMROULETTE_CAT_02A");
                // 0 to 3 with "{0:0.0}x", so 1.24 displays as "1.2x". The bottom of the range
                // allows exactly 0.
                AddOption(new SliderOption(ModConfig.TimeCostScalingMultiplier, new SliderConfig
                    {
                        min = 0f,
                        max = 3f,
                        FormatString = "{0:0.0}x"
                    }),
                    "ITEMROULETTE_CONFIG_TIMECOSTSCALINGMULTIPLIER_NAME",
                    "ITEMROULETTE_CONFIG_TIMECOSTSCALINGMULTIPLIER_DESC",
                    "ITEMROULETTE_CAT_02A");
                // The stage-scaling toggle is paired by position with the percent slider that
                // follows; no code links the two.
                AddOption(new CheckBoxOption(ModConfig.ScaleWithStage),
                    "ITEMROULETTE_CONFIG_SCALEWITHSTAGE_NAME",
                    "ITEMROULETTE_CONFIG_SCALEWITHSTAGE_DESC",
                    "ITEMROULETTE_CAT_02A");
                // Same 0–100 literal-percent layout as the roll-cost increase slider, but a
                // separate entry with its own stored value.
                AddOption(new SliderOption(ModConfig.StageCostIncreasePercent, new SliderConfig
                    {
                        min = 0f,
                        max = 100f,
                        FormatString = "{0:0}%"
                    }),
                    "ITEMROULETTE_CONFIG_STAGECOSTINCREASEPERCENT_NAME",
                    "ITEMROULETTE_CONFIG_STAGECOSTINCREASEPERCENT_DESC",
                    "ITEMROULETTE_CAT_02A");
                // Bounded from 1.0 up to 2.0, so the slider cannot offer a value below 1.0. The
                // label has two decimals with a literal x, so 1.153 reads "1.15x".
                AddOption(new SliderOption(ModConfig.ExponentialCostMultiplier, new SliderConfig
                    {
                        min = 1.0f,
                        max = 2.0f,
                        FormatString = "{0:0.00}x"
                    }),
                    "ITEMROULETTE_CONFIG_EXPONENTIALCOSTMULTIPLIER_NAME",
                    "ITEMROULETTE_CONFIG_EXPONENTIALCOSTMULTIPLIER_DESC",
                    "ITEMROULETTE_CAT_02A");
                // IntSliderConfig bounds whole numbers, here 1 to 50. No FormatString is set in
                // this config, so the label is the bare integer.
                AddOption(new IntSliderOption(ModConfig.LinearCostIncrement, new IntSliderConfig
                    {
                        min = 1,
                        max = 50
                    }),
                    "ITEMROULETTE_CONFIG_LINEARCOSTINCREMENT_NAME",
                    "ITEMROULETTE_CONFIG_LINEARCOSTINCREMENT_DESC",
                    "ITEMROULETTE_CAT_02A");
                // Last call with "ITEMROULETTE_CAT_02A". If all ten Cost Scaling calls share one
                // Category, only the first of them named it.
                AddOption(new CheckBoxOption(ModConfig.ResetCostOnNewStage),
                    "ITEMROULETTE_CONFIG_RESETCOSTONNEWSTAGE_NAME",
                    "ITEMROULETTE_CONFIG_RESETCOSTONNEWSTAGE_DESC",
                    "ITEMROULETTE_CAT_02A");

                // Free Roll Rules
                AddOption(new IntSliderOption(ModConfig.FreeRollsPerStageBase, new IntSliderConfig
                    {
                        min = 0,
                        max = 10
                    }),
                    "ITEMROULETTE_CONFIG_FREEROLLSPERSTAGEBASE_NAME",
                    "ITEMROULETTE_CONFIG_FREEROLLSPERSTAGEBASE_DESC",
                    "ITEMROULETTE_CAT_02B");
                // The Free Roll Rules group starts with the per-stage slider just above, which
                // passes "ITEMROULETTE_CAT_02B". This slider also runs 0–10, and 0 is a valid
                // setting.
                AddOption(new IntSliderOption(ModConfig.FreeRollsOnTeleporterCharged, new IntSliderConfig
                    {
                        min = 0,
                        max = 10
                    }),
                    "ITEMROULETTE_CONFIG_FREEROLLSONTELEPORTERCHARGED_NAME",
                    "ITEMROULETTE_CONFIG_FREEROLLSONTELEPORTERCHARGED_DESC",
                    "ITEMROULETTE_CAT_02B");
                // Another 0–10 integer slider. The minimum of 0 lets the menu set this grant to
                // zero.
                AddOption(new IntSliderOption(ModConfig.FreeRollsPerSaleStar, new IntSliderConfig
                    {
                        min = 0,
                        max = 10
                    }),
                    "ITEMROULETTE_CONFIG_FREEROLLSPERSALESTAR_NAME",
                    "ITEMROULETTE_CONFIG_FREEROLLSPERSALESTAR_DESC",
                    "ITEMROULETTE_CAT_02B");
                // This toggle and the duplicate-spins toggle after it are plain bool entries
                // registered side by side; neither call refers to the other.
                AddOption(new CheckBoxOption(ModConfig.EnableSaleStarRework),
                    "ITEMROULETTE_CONFIG_ENABLESALESTARREWORK_NAME",
                    "ITEMROULETTE_CONFIG_ENABLESALESTARREWORK_DESC",
                    "ITEMROULETTE_CAT_02B");
                AddOption(new CheckBoxOption(ModConfig.SaleStarDuplicateChestSpins),
                    "ITEMROULETTE_CONFIG_SALESTARDUPLICATECHESTSPINS_NAME",
                    "ITEMROULETTE_CONFIG_SALESTARDUPLICATECHESTSPINS_DESC",
                    "ITEMROULETTE_CAT_02B");
                // The base spin count starts at 1, while the per-stack slider that follows starts
                // at 0, so the menu cannot set this base to zero.
                AddOption(new IntSliderOption(ModConfig.SaleStarBossRewardSpinsBase, new IntSliderConfig
                    {
                        min = 1,
                        max = 10
                    }),
                    "ITEMROULETTE_CONFIG_SALESTARBOSSREWARDSPINSBASE_NAME",
                    "ITEMROULETTE_CONFIG_SALESTARBOSSREWARDSPINSBASE_DESC",
                    "ITEMROULETTE_CAT_02B");
                // Per-stack amount from 0 to 10. At 0 the value does not change with stack count,
                // whatever formula reads it.
                AddOption(new IntSliderOption(ModConfig.SaleStarBossRewardSpinsPerStack, new IntSliderConfig
                    {
                        min = 0,
                        max = 10
                    }),
                    "ITEMROULETTE_CONFIG_SALESTARBOSSREWARDSPINSPERSTACK_NAME",
                    "ITEMROULETTE_CONFIG_SALESTARBOSSREWARDSPINSPERSTACK_DESC",
                    "ITEMROULETTE_CAT_02B");
                // A second ChoiceOption in this group. As with the others, its options come
                // entirely from the wrapped ConfigEntry.
                AddOption(new ChoiceOption(ModConfig.SaleStarBossTriggerTimingSetting),
                    "ITEMROULETTE_CONFIG_SALESTARBOSSTRIGGERTIMING_NAME",
                    "ITEMROULETTE_CONFIG_SALESTARBOSSTRIGGERTIMING_DESC",
                    "ITEMROULETTE_CAT_02B");
                AddOption(new CheckBoxOption(ModConfig.SaleStarQualityBossGrantsQualitySpins),
                    "ITEMROULETTE_CONFIG_SALESTARQUALITYBOSS_NAME",
                    "ITEMROULETTE_CONFIG_SALESTARQUALITYBOSS_DESC",
                    "ITEMROULETTE_CAT_02B");
                // This toggle and the one just above are independent entries; either can be set
                // without the other.
                AddOption(new CheckBoxOption(ModConfig.SaleStarQualityGuaranteesMinimumTier),
                    "ITEMROULETTE_CONFIG_SALESTARQUALITYMINTIER_NAME",
                    "ITEMROULETTE_CONFIG_SALESTARQUALITYMINTIER_DESC",
                    "ITEMROULETTE_CAT_02B");
                // 0–10 integer slider placed after the sale-star settings but still under
                // "ITEMROULETTE_CAT_02B".
                AddOption(new IntSliderOption(ModConfig.FreeRollsPerMountainShrine, new IntSliderConfig
                    {
                        min = 0,
                        max = 10
                    }),
                    "ITEMROULETTE_CONFIG_FREEROLLSPERMOUNTAINSHRINE_NAME",
                    "ITEMROULETTE_CONFIG_FREEROLLSPERMOUNTAINSHRINE_DESC",
                    "ITEMROULETTE_CAT_02B");
                // Bool companion to the shrine slider above. It is stored separately, so turning
                // it on does not change that slider's value.
                AddOption(new CheckBoxOption(ModConfig.MountainShrineGrantsBossRolls),
                    "ITEMROULETTE_CONFIG_MOUNTAINSHRINEBOSSROLLS_NAME",
                    "ITEMROULETTE_CONFIG_MOUNTAINSHRINEBOSSROLLS_DESC",
                    "ITEMROULETTE_CAT_02B");

                // Boss Rewards
                AddOption(new SliderOption(ModConfig.BossRewardWeightUncommon, new SliderConfig
                    {
                        min = 0f,
                        max = 100f,
                        FormatString = "{0:0}%"
                    }),
                    "ITEMROULETTE_CONFIG_BOSSREWARDWEIGHTUNCOMMON_NAME",
                    "ITEMROULETTE_CONFIG_BOSSREWARDWEIGHTUNCOMMON_DESC",
                    "ITEMROULETTE_CAT_02B");
                // Boss Rewards reuses the Free Roll Rules token "ITEMROULETTE_CAT_02B". If these
                // options share that group's Category, the token was already set by the first Free
                // Roll Rules call and these calls only add options. If their Category differs, the
                // first Boss Rewards slider names it with the same token.
                AddOption(new SliderOption(ModConfig.BossRewardWeightLegendary, new SliderConfig
                    {
                        min = 0f,
                        max = 100f,
                        FormatString = "{0:0}%"
                    }),
                    "ITEMROULETTE_CONFIG_BOSSREWARDWEIGHTLEGENDARY_NAME",
                    "ITEMROULETTE_CONFIG_BOSSREWARDWEIGHTLEGENDARY_DESC",
                    "ITEMROULETTE_CAT_02B");
                // The three boss-reward weights each run 0–100 independently. Nothing here makes
                // them add up to 100, so the menu allows, for example, 60, 60 and 60 together.
                AddOption(new SliderOption(ModConfig.BossRewardWeightBoss, new SliderConfig
                    {
                        min = 0f,
                        max = 100f,
                        FormatString = "{0:0}%"
                    }),
                    "ITEMROULETTE_CONFIG_BOSSREWARDWEIGHTBOSS_NAME",
                    "ITEMROULETTE_CONFIG_BOSSREWARDWEIGHTBOSS_DESC",
                    "ITEMROULETTE_CAT_02B");

                // Other Fixes - Chance Doll Support
                AddOption(new CheckBoxOption(ModConfig.EnableChanceDollSupport),
                    "ITEMROULETTE_CONFIG_ENABLECHANCEDOLLSUPPORT_NAME",
                    "ITEMROULETTE_CONFIG_ENABLECHANCEDOLLSUPPORT_DESC",
                    "ITEMROULETTE_CAT_02C");
                // Chance doll settings pass "ITEMROULETTE_CAT_02C"; the support toggle just above
                // was the first call with it. This slider stops at 50, and "{0:0}%" prints the
                // stored number as is, so 7.5 shows as "8%".
                AddOption(new SliderOption(ModConfig.ChanceDollBaseChancePercent, new SliderConfig
                    {
                        min = 0f,
                        max = 50f,
                        FormatString = "{0:0}%"
                    }),
                    "ITEMROULETTE_CONFIG_CHANCEDOLLBASECHANCEPERCENT_NAME",
                    "ITEMROULETTE_CONFIG_CHANCEDOLLBASECHANCEPERCENT_DESC",
                    "ITEMROULETTE_CAT_02C");
                // Same 0–50 bounds and literal-percent label as the base chance, stored as a
                // separate entry.
                AddOption(new SliderOption(ModConfig.ChanceDollStackChancePercent, new SliderConfig
                    {
                        min = 0f,
                        max = 50f,
                        FormatString = "{0:0}%"
                    }),
                    "ITEMROULETTE_CONFIG_CHANCEDOLLSTACKCHANCEPERCENT_NAME",
                    "ITEMROULETTE_CONFIG_CHANCEDOLLSTACKCHANCEPERCENT_DESC",
                    "ITEMROULETTE_CAT_02C");
                // The Longstanding Solitude settings share the chance doll token
                // "ITEMROULETTE_CAT_02C" and are not given a token of their own.
                AddOption(new CheckBoxOption(ModConfig.EnableLongstandingSolitudeMechanic),
                    "ITEMROULETTE_CONFIG_ENABLESOLITUDEMECHANIC_NAME",
                    "ITEMROULETTE_CONFIG_ENABLESOLITUDEMECHANIC_DESC",
                    "ITEMROULETTE_CAT_02C");
                // Base free rolls from 0 to 10; the per-stack slider after it has the same bounds.
                AddOption(new IntSliderOption(ModConfig.LongstandingSolitudeFreeRollsBase, new IntSliderConfig
                    {
                        min = 0,
                        max = 10
                    }),
                    "ITEMROULETTE_CONFIG_SOLITUDEBASE_NAME",
                    "ITEMROULETTE_CONFIG_SOLITUDEBASE_DESC",
                    "ITEMROULETTE_CAT_02C");
                // At 0 per stack, only the base value above remains.
                AddOption(new IntSliderOption(ModConfig.LongstandingSolitudeFreeRollsPerStack, new IntSliderConfig
                    {
                        min = 0,
                        max = 10
                    }),
                    "ITEMROULETTE_CONFIG_SOLITUDEPERSTACK_NAME",
                    "ITEMROULETTE_CONFIG_SOLITUDEPERSTACK_DESC",
                    "ITEMROULETTE_CAT_02C");
                // "+x{0:0.00}" puts the literal text "+x" before the number, so 0.5 displays as
                // "+x0.50". The slider runs 0 to 2.
                AddOption(new SliderOption(ModConfig.LongstandingSolitudeRarityMultiplierBase, new SliderConfig
                    {
                        min = 0f,
                        max = 2f,
                        FormatString = "+x{0:0.00}"
                    }),
                    "ITEMROULETTE_CONFIG_SOLITUDEMULTBASE_NAME",
                    "ITEMROULETTE_CONFIG_SOLITUDEMULTBASE_DESC",
                    "ITEMROULETTE_CAT_02C");
                // Same prefix format as the base multiplier, but capped at 1 instead of 2.
                AddOption(new SliderOption(ModConfig.LongstandingSolitudeRarityMultiplierPerStack, new SliderConfig
                    {
                        min = 0f,
                        max = 1f,
                        FormatString = "+x{0:0.00}"
                    }),
                    "ITEMROULETTE_CONFIG_SOLITUDEMULTPERSTACK_NAME",
                    "ITEMROULETTE_CONFIG_SOLITUDEMULTPERSTACK_DESC",
                    "ITEMROULETTE_CAT_02C");
                // Closes the "ITEMROULETTE_CAT_02C" options with a plain bool toggle.
                AddOption(new CheckBoxOption(ModConfig.LongstandingSolitudeRewardAllPlayers),
                    "ITEMROULETTE_CONFIG_SOLITUDEREWARDALL_NAME",
                    "ITEMROULETTE_CONFIG_SOLITUDEREWARDALL_DESC",
                    "ITEMROULETTE_CAT_02C");

                // Chest Scope
                AddOption(new CheckBoxOption(ModConfig.GoldChestRewardAllPlayers),
                    "ITEMROULETTE_CONFIG_GOLDCHESTREWARDALLPLAYERS_NAME",
                    "ITEMROULETTE_CONFIG_GOLDCHESTREWARDALLPLAYERS_DESC",
                    "ITEMROULETTE_CAT_02D");
                // Chest Scope toggles all pass "ITEMROULETTE_CAT_02D"; the gold chest toggle just
                // above was first. Each chest kind has its own bool entry.
                AddOption(new CheckBoxOption(ModConfig.PreplacedChestRewardAllPlayers),
                    "ITEMROULETTE_CONFIG_PREPLACEDCHESTREWARDALLPLAYERS_NAME",
                    "ITEMROULETTE_CONFIG_PREPLACEDCHESTREWARDALLPLAYERS_DESC",
                    "ITEMROULETTE_CAT_02D");
                // Registered like the other Chest Scope toggles; its value is stored apart from
                // the chest entries around it.
                AddOption(new CheckBoxOption(ModConfig.SecretBossRewardAllPlayers),
                    "ITEMROULETTE_CONFIG_SECRETBOSSREWARDALLPLAYERS_NAME",
                    "ITEMROULETTE_CONFIG_SECRETBOSSREWARDALLPLAYERS_DESC",
                    "ITEMROULETTE_CAT_02D");
                // The equipment chest scope toggle here is separate from the equipment chest spawn
                // toggle in Modifiers; they are different entries.
                AddOption(new CheckBoxOption(ModConfig.EquipmentChestRewardAllPlayers),
                    "ITEMROULETTE_CONFIG_EQUIPMENTCHESTREWARDALLPLAYERS_NAME",
                    "ITEMROULETTE_CONFIG_EQUIPMENTCHESTREWARDALLPLAYERS_DESC",
                    "ITEMROULETTE_CAT_02D");
                // Final "ITEMROULETTE_CAT_02D" call.
                AddOption(new CheckBoxOption(ModConfig.LunarChestRewardAllPlayers),
                    "ITEMROULETTE_CONFIG_LUNARCHESTREWARDALLPLAYERS_NAME",
                    "ITEMROULETTE_CONFIG_LUNARCHESTREWARDALLPLAYERS_DESC",
                    "ITEMROULETTE_CAT_02D");

                // Void Decline
                AddOption(new CheckBoxOption(ModConfig.EnableVoidCorruptChoice),
                    "ITEMROULETTE_CONFIG_ENABLEVOIDCORRUPTCHOICE_NAME",
                    "ITEMROULETTE_CONFIG_ENABLEVOIDCORRUPTCHOICE_DESC",
                    "ITEMROULETTE_CAT_02E");
                // The Void Decline group passes "ITEMROULETTE_CAT_02E"; the corrupt-choice toggle
                // just above was first. This ChoiceOption wraps the cost-type entry. The coin and
                // health sliders that follow are registered whatever choice is selected.
                AddOption(new ChoiceOption(ModConfig.VoidDeclineCostType),
                    "ITEMROULETTE_CONFIG_VOIDDECLINECOSTMODE_NAME",
                    "ITEMROULETTE_CONFIG_VOIDDECLINECOSTMODE_DESC",
                    "ITEMROULETTE_CAT_02E");
                // Integer coin cost from 0 to 50. At 0 the stored cost is zero.
                AddOption(new IntSliderOption(ModConfig.VoidDeclineLunarCoinsCost, new IntSliderConfig
                    {
                        min = 0,
                        max = 50
                    }),
                    "ITEMROULETTE_CONFIG_VOIDDECLINELUNARCOINSCOST_NAME",
                    "ITEMROULETTE_CONFIG_VOIDDECLINELUNARCOINSCOST_DESC",
                    "ITEMROULETTE_CAT_02E");
                // 5 to 90 with a literal percent sign, so 5 is the smallest value the slider
                // allows.
                AddOption(new SliderOption(ModConfig.VoidDeclineMaxHealthPenaltyPercent, new SliderConfig
                    {
                        min = 5f,
                        max = 90f,
                        FormatString = "{0:0}%"
                    }),
                    "ITEMROULETTE_CONFIG_VOIDDECLINEMAXHEALTHPENALTYPERCENT_NAME",
                    "ITEMROULETTE_CONFIG_VOIDDECLINEMAXHEALTHPENALTYPERCENT_DESC",
                    "ITEMROULETTE_CAT_02E");
                // Cap from 30 to 95. The percent slider above can go up to 90, so the menu allows
                // a percent higher than the cap, for example 80 against 40; nothing here compares
                // the two.
                AddOption(new SliderOption(ModConfig.VoidDeclineMaxHealthPenaltyCap, new SliderConfig
                    {
                        min = 30f,
                        max = 95f,
                        FormatString = "{0:0}%"
                    }),
                    "ITEMROULETTE_CONFIG_VOIDDECLINEMAXHEALTHPENALTYCAP_NAME",
                    "ITEMROULETTE_CONFIG_VOIDDECLINEMAXHEALTHPENALTYCAP_DESC",
                    "ITEMROULETTE_CAT_02E");
                // The reroll toggle also passes "ITEMROULETTE_CAT_02E" and shares that group with
                // the decline settings.
                AddOption(new CheckBoxOption(ModConfig.EnableVoidReroll),
                    "ITEMROULETTE_CONFIG_ENABLEVOIDREROLL_NAME",
                    "ITEMROULETTE_CONFIG_ENABLEVOIDREROLL_DESC",
                    "ITEMROULETTE_CAT_02E");
                // Reroll coin cost has a lower ceiling (20) than the decline coin cost slider
                // above (50).
                AddOption(new IntSliderOption(ModConfig.VoidRerollLunarCoinsCost, new IntSliderConfig
                    {
                        min = 0,
                        max = 20
                    }),
                    "ITEMROULETTE_CONFIG_VOIDREROLLLUNARCOINSCOST_NAME",
                    "ITEMROULETTE_CONFIG_VOIDREROLLLUNARCOINSCOST_DESC",
                    "ITEMROULETTE_CAT_02E");
                // 1 to 10, so the menu cannot set this per-item limit to zero.
                AddOption(new IntSliderOption(ModConfig.VoidRerollMaxPerItem, new IntSliderConfig
                    {
                        min = 1,
                        max = 10
                    }),
                    "ITEMROULETTE_CONFIG_VOIDREROLLMAXPERITEM_NAME",
                    "ITEMROULETTE_CONFIG_VOIDREROLLMAXPERITEM_DESC",
                    "ITEMROULETTE_CAT_02E");

                // Equipment Drop Choice
                AddOption(new CheckBoxOption(ModConfig.EnableEquipmentDropChoice),
                    "ITEMROULETTE_CONFIG_ENABLEEQUIPMENTDROPCHOICE_NAME",
                    "ITEMROULETTE_CONFIG_ENABLEEQUIPMENTDROPCHOICE_DESC",
                    "ITEMROULETTE_CAT_02E");

                // Items
                // Tier Weights
                AddOption(new SliderOption(ModConfig.WeightCommon, new SliderConfig
                    {
                        min = 0f,
                        max = 100f,
                        FormatString = "{0:0}"
                    }),
                    "ITEMROULETTE_CONFIG_WEIGHTCOMMON_NAME",
                    "ITEMROULETTE_CONFIG_WEIGHTCOMMON_DESC",
                    "ITEMROULETTE_CAT_03A");
                // The Items tier weights pass "ITEMROULETTE_CAT_03A", starting with the Common
                // weight just above. "{0:0}" has no unit and shows whole numbers, so 33.4 reads
                // "33". Common and Uncommon go up to 100.
                AddOption(new SliderOption(ModConfig.WeightUncommon, new SliderConfig
                    {
                        min = 0f,
                        max = 100f,
                        FormatString = "{0:0}"
                    }),
                    "ITEMROULETTE_CONFIG_WEIGHTUNCOMMON_NAME",
                    "ITEMROULETTE_CONFIG_WEIGHTUNCOMMON_DESC",
                    "ITEMROULETTE_CAT_03A");
                // Legendary's ceiling is 50, half that of Common and Uncommon. The weights are
                // independent and need not sum to any total.
                AddOption(new SliderOption(ModConfig.WeightLegendary, new SliderConfig
                    {
                        min = 0f,
                        max = 50f,
                        FormatString = "{0:0}"
                    }),
                    "ITEMROULETTE_CONFIG_WEIGHTLEGENDARY_NAME",
                    "ITEMROULETTE_CONFIG_WEIGHTLEGENDARY_DESC",
                    "ITEMROULETTE_CAT_03A");
                // Boss weight also stops at 50.
                AddOption(new SliderOption(ModConfig.WeightBoss, new SliderConfig
                    {
                        min = 0f,
                        max = 50f,
                        FormatString = "{0:0}"
                    }),
                    "ITEMROULETTE_CONFIG_WEIGHTBOSS_NAME",
                    "ITEMROULETTE_CONFIG_WEIGHTBOSS_DESC",
                    "ITEMROULETTE_CAT_03A");
                // The include toggle and the weight after it are separate entries. Both are
                // registered regardless of the toggle's value.
                AddOption(new CheckBoxOption(ModConfig.IncludeLunar),
                    "ITEMROULETTE_CONFIG_INCLUDELUNAR_NAME",
                    "ITEMROULETTE_CONFIG_INCLUDELUNAR_DESC",
                    "ITEMROULETTE_CAT_03A");
                // Lunar weight from 0 to 50 with whole-number display.
                AddOption(new SliderOption(ModConfig.WeightLunar, new SliderConfig
                    {
                        min = 0f,
                        max = 50f,
                        FormatString = "{0:0}"
                    }),
                    "ITEMROULETTE_CONFIG_WEIGHTLUNAR_NAME",
                    "ITEMROULETTE_CONFIG_WEIGHTLUNAR_DESC",
                    "ITEMROULETTE_CAT_03A");
                // The Void include toggle follows the same pattern as the Lunar one: a bool first,
                // then its weight slider.
                AddOption(new CheckBoxOption(ModConfig.IncludeVoid),
                    "ITEMROULETTE_CONFIG_INCLUDEVOID_NAME",
                    "ITEMROULETTE_CONFIG_INCLUDEVOID_DESC",
                    "ITEMROULETTE_CAT_03A");
                // Last "ITEMROULETTE_CAT_03A" option.
                AddOption(new SliderOption(ModConfig.WeightVoid, new SliderConfig
                    {
                        min = 0f,
                        max = 50f,
                        FormatString = "{0:0}"
                    }),
                    "ITEMROULETTE_CONFIG_WEIGHTVOID_NAME",
                    "ITEMROULETTE_CONFIG_WEIGHTVOID_DESC",
                    "ITEMROULETTE_CAT_03A");

                // Equipment Rules
                AddOption(new CheckBoxOption(ModConfig.IncludeLunarEquipment),
                    "ITEMROULETTE_CONFIG_INCLUDELUNAREQUIPMENT_NAME",
                    "ITEMROULETTE_CONFIG_INCLUDELUNAREQUIPMENT_DESC",
                    "ITEMROULETTE_CAT_03B");
                // StringInputFieldOption edits a string entry as free text. Nothing in this file
                // parses or checks the blacklist text; it is the only Equipment Rules option
                // besides the toggle above, both under "ITEMROULETTE_CAT_03B".
                AddOption(new StringInputFieldOption(ModConfig.LunarCustomBlacklist),
                    "ITEMROULETTE_CONFIG_LUNARCUSTOMBLACKLIST_NAME",
                    "ITEMROULETTE_CONFIG_LUNARCUSTOMBLACKLIST_DESC",
                    "ITEMROULETTE_CAT_03B");

                // Blacklist
                // Voidtouched
                AddOption(new CheckBoxOption(ModConfig.AllowShapedGlass),
                    "ITEMROULETTE_CONFIG_ALLOWSHAPEDGLASS_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWSHAPEDGLASS_DESC",
                    "ITEMROULETTE_CAT_03C");
                // The Voidtouched allow list passes "ITEMROULETTE_CAT_03C"; the shaped glass
                // toggle just above was the first call with it. Each Allow toggle below is its own
                // bool entry.
                AddOption(new CheckBoxOption(ModConfig.AllowBrittleCrown),
                    "ITEMROULETTE_CONFIG_ALLOWBRITTLECROWN_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWBRITTLECROWN_DESC",
                    "ITEMROULETTE_CAT_03C");
                AddOption(new CheckBoxOption(ModConfig.AllowTranscendence),
                    "ITEMROULETTE_CONFIG_ALLOWTRANSCENDENCE_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWTRANSCENDENCE_DESC",
                    "ITEMROULETTE_CAT_03C");
                AddOption(new CheckBoxOption(ModConfig.AllowCorpsebloom),
                    "ITEMROULETTE_CONFIG_ALLOWCORPSEBLOOM_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWCORPSEBLOOM_DESC",
                    "ITEMROULETTE_CAT_03C");
                // Another independent Allow toggle. Adding one more item means adding its entry
                // plus a matching call with NAME and DESC tokens in this same form.
                AddOption(new CheckBoxOption(ModConfig.AllowGestureOfTheDrowned),
                    "ITEMROULETTE_CONFIG_ALLOWGESTUREOFTHEDROWNED_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWGESTUREOFTHEDROWNED_DESC",
                    "ITEMROULETTE_CAT_03C");
                AddOption(new CheckBoxOption(ModConfig.AllowBeadsOfFealty),
                    "ITEMROULETTE_CONFIG_ALLOWBEADSOFFEALTY_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWBEADSOFFEALTY_DESC",
                    "ITEMROULETTE_CAT_03C");
                AddOption(new CheckBoxOption(ModConfig.AllowFocusedConvergence),
                    "ITEMROULETTE_CONFIG_ALLOWFOCUSEDCONVERGENCE_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWFOCUSEDCONVERGENCE_DESC",
                    "ITEMROULETTE_CAT_03C");
                AddOption(new CheckBoxOption(ModConfig.AllowDefiantGouge),
                    "ITEMROULETTE_CONFIG_ALLOWDEFIANTGOUGE_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWDEFIANTGOUGE_DESC",
                    "ITEMROULETTE_CAT_03C");
                AddOption(new CheckBoxOption(ModConfig.AllowMercurialRachis),
                    "ITEMROULETTE_CONFIG_ALLOWMERCURIALRACHIS_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWMERCURIALRACHIS_DESC",
                    "ITEMROULETTE_CAT_03C");
                // Allow toggles do not interact here; enabling one leaves the others unchanged.
                AddOption(new CheckBoxOption(ModConfig.AllowPurity),
                    "ITEMROULETTE_CONFIG_ALLOWPURITY_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWPURITY_DESC",
                    "ITEMROULETTE_CAT_03C");
                AddOption(new CheckBoxOption(ModConfig.AllowVisionsOfHeresy),
                    "ITEMROULETTE_CONFIG_ALLOWVISIONSOFHERESY_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWVISIONSOFHERESY_DESC",
                    "ITEMROULETTE_CAT_03C");
                AddOption(new CheckBoxOption(ModConfig.AllowHooksOfHeresy),
                    "ITEMROULETTE_CONFIG_ALLOWHOOKSOFHERESY_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWHOOKSOFHERESY_DESC",
                    "ITEMROULETTE_CAT_03C");
                AddOption(new CheckBoxOption(ModConfig.AllowStridesOfHeresy),
                    "ITEMROULETTE_CONFIG_ALLOWSTRIDESOFHERESY_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWSTRIDESOFHERESY_DESC",
                    "ITEMROULETTE_CAT_03C");
                AddOption(new CheckBoxOption(ModConfig.AllowEssenceOfHeresy),
                    "ITEMROULETTE_CONFIG_ALLOWESSENCEOFHERESY_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWESSENCEOFHERESY_DESC",
                    "ITEMROULETTE_CAT_03C");
                // Still under "ITEMROULETTE_CAT_03C"; the per-item pattern continues unchanged.
                AddOption(new CheckBoxOption(ModConfig.AllowEulogyZero),
                    "ITEMROULETTE_CONFIG_ALLOWEULOGYZERO_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEULOGYZERO_DESC",
                    "ITEMROULETTE_CAT_03C");
                AddOption(new CheckBoxOption(ModConfig.AllowEgocentrism),
                    "ITEMROULETTE_CONFIG_ALLOWEGOCENTRISM_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEGOCENTRISM_DESC",
                    "ITEMROULETTE_CAT_03C");
                AddOption(new CheckBoxOption(ModConfig.AllowStoneFluxPauldron),
                    "ITEMROULETTE_CONFIG_ALLOWSTONEFLUXPAULDRON_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWSTONEFLUXPAULDRON_DESC",
                    "ITEMROULETTE_CAT_03C");
                AddOption(new CheckBoxOption(ModConfig.AllowLightFluxPauldron),
                    "ITEMROULETTE_CONFIG_ALLOWLIGHTFLUXPAULDRON_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWLIGHTFLUXPAULDRON_DESC",
                    "ITEMROULETTE_CAT_03C");
                AddOption(new CheckBoxOption(ModConfig.AllowLongstandingSolitude),
                    "ITEMROULETTE_CONFIG_ALLOWLONGSTANDINGSOLITUDE_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWLONGSTANDINGSOLITUDE_DESC",
                    "ITEMROULETTE_CAT_03C");
                // Final "ITEMROULETTE_CAT_03C" call.
                AddOption(new CheckBoxOption(ModConfig.AllowNeutroniumWeight),
                    "ITEMROULETTE_CONFIG_ALLOWNEUTRONIUMWEIGHT_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWNEUTRONIUMWEIGHT_DESC",
                    "ITEMROULETTE_CAT_03C");

                // Other Items
                AddOption(new CheckBoxOption(ModConfig.AllowSpinelTonic),
                    "ITEMROULETTE_CONFIG_ALLOWSPINELTONIC_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWSPINELTONIC_DESC",
                    "ITEMROULETTE_CAT_03D");
                // Other Items toggles pass "ITEMROULETTE_CAT_03D"; the spinel tonic toggle just
                // above was first.
                AddOption(new CheckBoxOption(ModConfig.AllowGlowingMeteorite),
                    "ITEMROULETTE_CONFIG_ALLOWGLOWINGMETEORITE_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWGLOWINGMETEORITE_DESC",
                    "ITEMROULETTE_CAT_03D");
                AddOption(new CheckBoxOption(ModConfig.AllowHelfireTincture),
                    "ITEMROULETTE_CONFIG_ALLOWHELFIRETINCTURE_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWHELFIRETINCTURE_DESC",
                    "ITEMROULETTE_CAT_03D");
                AddOption(new CheckBoxOption(ModConfig.AllowEffigyOfGrief),
                    "ITEMROULETTE_CONFIG_ALLOWEFFIGYOFGRIEF_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEFFIGYOFGRIEF_DESC",
                    "ITEMROULETTE_CAT_03D");
                // Final "ITEMROULETTE_CAT_03D" call.
                AddOption(new CheckBoxOption(ModConfig.AllowTotemOfSacrifice),
                    "ITEMROULETTE_CONFIG_ALLOWTOTEMOFSACRIFICE_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWTOTEMOFSACRIFICE_DESC",
                    "ITEMROULETTE_CAT_03D");

                // Aspects & Artifacts
                // Vanilla Aspects
                AddOption(new CheckBoxOption(ModConfig.IncludeVanillaAspectsInRoulette),
                    "ITEMROULETTE_CONFIG_INCLUDEVANILLAASPECTSINROULETTE_NAME",
                    "ITEMROULETTE_CONFIG_INCLUDEVANILLAASPECTSINROULETTE_DESC",
                    "ITEMROULETTE_CAT_03E");
                // Vanilla aspect settings pass "ITEMROULETTE_CAT_03E"; the include toggle just
                // above was first. The pool mode is a ChoiceOption whose choices come from the
                // entry.
                AddOption(new ChoiceOption(ModConfig.VanillaAspectsPoolModeSetting),
                    "ITEMROULETTE_CONFIG_VANILLAASPECTSPOOLMODE_NAME",
                    "ITEMROULETTE_CONFIG_VANILLAASPECTSPOOLMODE_DESC",
                    "ITEMROULETTE_CAT_03E");
                // 0 to 10 with one decimal and no unit, so 2.46 reads "2.5".
                AddOption(new SliderOption(ModConfig.WeightVanillaAspects, new SliderConfig
                    {
                        min = 0f,
                        max = 10f,
                        FormatString = "{0:0.0}"
                    }),
                    "ITEMROULETTE_CONFIG_WEIGHTVANILLAASPECTS_NAME",
                    "ITEMROULETTE_CONFIG_WEIGHTVANILLAASPECTS_DESC",
                    "ITEMROULETTE_CAT_03E");
                AddOption(new CheckBoxOption(ModConfig.IncludeAspectsInEquipmentPool),
                    "ITEMROULETTE_CONFIG_INCLUDEASPECTSINEQUIPMENTPOOL_NAME",
                    "ITEMROULETTE_CONFIG_INCLUDEASPECTSINEQUIPMENTPOOL_DESC",
                    "ITEMROULETTE_CAT_03E");
                // 0–50 with "{0:0.0}%", so 12.34 shows as "12.3%". As elsewhere, the percent sign
                // is literal and the value is not scaled.
                AddOption(new SliderOption(ModConfig.AspectDropRateInEquipmentPool, new SliderConfig
                    {
                        min = 0f,
                        max = 50f,
                        FormatString = "{0:0.0}%"
                    }),
                    "ITEMROULETTE_CONFIG_ASPECTDROPRATEINEQUIPMENTPOOL_NAME",
                    "ITEMROULETTE_CONFIG_ASPECTDROPRATEINEQUIPMENTPOOL_DESC",
                    "ITEMROULETTE_CAT_03E");
                // Per-aspect Allow toggles follow, each a separate bool entry under
                // "ITEMROULETTE_CAT_03E".
                AddOption(new CheckBoxOption(ModConfig.AllowAspectFire),
                    "ITEMROULETTE_CONFIG_ALLOWASPECTFIRE_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWASPECTFIRE_DESC",
                    "ITEMROULETTE_CAT_03E");
                AddOption(new CheckBoxOption(ModConfig.AllowAspectLightning),
                    "ITEMROULETTE_CONFIG_ALLOWASPECTLIGHTNING_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWASPECTLIGHTNING_DESC",
                    "ITEMROULETTE_CAT_03E");
                AddOption(new CheckBoxOption(ModConfig.AllowAspectIce),
                    "ITEMROULETTE_CONFIG_ALLOWASPECTICE_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWASPECTICE_DESC",
                    "ITEMROULETTE_CAT_03E");
                AddOption(new CheckBoxOption(ModConfig.AllowAspectMalachite),
                    "ITEMROULETTE_CONFIG_ALLOWASPECTMALACHITE_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWASPECTMALACHITE_DESC",
                    "ITEMROULETTE_CAT_03E");
                // Independent of the other aspect toggles around it.
                AddOption(new CheckBoxOption(ModConfig.AllowAspectCelestine),
                    "ITEMROULETTE_CONFIG_ALLOWASPECTCELESTINE_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWASPECTCELESTINE_DESC",
                    "ITEMROULETTE_CAT_03E");
                AddOption(new CheckBoxOption(ModConfig.AllowAspectMending),
                    "ITEMROULETTE_CONFIG_ALLOWASPECTMENDING_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWASPECTMENDING_DESC",
                    "ITEMROULETTE_CAT_03E");
                AddOption(new CheckBoxOption(ModConfig.AllowAspectPerfected),
                    "ITEMROULETTE_CONFIG_ALLOWASPECTPERFECTED_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWASPECTPERFECTED_DESC",
                    "ITEMROULETTE_CAT_03E");
                // Last of the per-aspect toggles before the free-text blacklist.
                AddOption(new CheckBoxOption(ModConfig.AllowAspectVoid),
                    "ITEMROULETTE_CONFIG_ALLOWASPECTVOID_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWASPECTVOID_DESC",
                    "ITEMROULETTE_CAT_03E");
                // The vanilla aspect blacklist is a free-text entry; like the lunar one, its
                // content is not checked here.
                AddOption(new StringInputFieldOption(ModConfig.VanillaAspectsCustomBlacklist),
                    "ITEMROULETTE_CONFIG_VANILLAASPECTSCUSTOMBLACKLIST_NAME",
                    "ITEMROULETTE_CONFIG_VANILLAASPECTSCUSTOMBLACKLIST_DESC",
                    "ITEMROULETTE_CAT_03E");

                // Zet Aspects
                AddOption(new CheckBoxOption(ModConfig.EnableZetAspectsIntegration),
                    "ITEMROULETTE_CONFIG_ENABLEZETASPECTSINTEGRATION_NAME",
                    "ITEMROULETTE_CONFIG_ENABLEZETASPECTSINTEGRATION_DESC",
                    "ITEMROULETTE_CAT_04");
                // The Zet aspect group passes "ITEMROULETTE_CAT_04"; the integration toggle just
                // above was first. This include toggle is registered regardless of that
                // integration toggle's value.
                AddOption(new CheckBoxOption(ModConfig.IncludeZetAspectsInPool),
                    "ITEMROULETTE_CONFIG_INCLUDEZETASPECTSINPOOL_NAME",
                    "ITEMROULETTE_CONFIG_INCLUDEZETASPECTSINPOOL_DESC",
                    "ITEMROULETTE_CAT_04");
                // A ChoiceOption for the Zet pool mode, separate from the vanilla pool mode entry.
                AddOption(new ChoiceOption(ModConfig.ZetAspectsPoolModeSetting),
                    "ITEMROULETTE_CONFIG_ZETASPECTSPOOLMODE_NAME",
                    "ITEMROULETTE_CONFIG_ZETASPECTSPOOLMODE_DESC",
                    "ITEMROULETTE_CAT_04");
                // Same 0–10 one-decimal bounds as the vanilla aspect weight, but a distinct entry.
                AddOption(new SliderOption(ModConfig.WeightZetAspects, new SliderConfig
                    {
                        min = 0f,
                        max = 10f,
                        FormatString = "{0:0.0}"
                    }),
                    "ITEMROULETTE_CONFIG_WEIGHTZETASPECTS_NAME",
                    "ITEMROULETTE_CONFIG_WEIGHTZETASPECTS_DESC",
                    "ITEMROULETTE_CAT_04");
                // Free-text blacklist for Zet aspects, held apart from the vanilla aspect
                // blacklist.
                AddOption(new StringInputFieldOption(ModConfig.ZetAspectsCustomBlacklist),
                    "ITEMROULETTE_CONFIG_ZETASPECTSCUSTOMBLACKLIST_NAME",
                    "ITEMROULETTE_CONFIG_ZETASPECTSCUSTOMBLACKLIST_DESC",
                    "ITEMROULETTE_CAT_04");
                // The void and lunar aspect toggles here are separate from the vanilla
                // AllowAspectVoid toggle.
                AddOption(new CheckBoxOption(ModConfig.ZetAspectsAllowVoidAspect),
                    "ITEMROULETTE_CONFIG_ZETASPECTSALLOWVOIDASPECT_NAME",
                    "ITEMROULETTE_CONFIG_ZETASPECTSALLOWVOIDASPECT_DESC",
                    "ITEMROULETTE_CAT_04");
                AddOption(new CheckBoxOption(ModConfig.ZetAspectsAllowLunarAspect),
                    "ITEMROULETTE_CONFIG_ZETASPECTSALLOWLUNARASPECT_NAME",
                    "ITEMROULETTE_CONFIG_ZETASPECTSALLOWLUNARASPECT_DESC",
                    "ITEMROULETTE_CAT_04");
                // Last Zet-named option; the Aspect Quality options after it still pass
                // "ITEMROULETTE_CAT_04".
                AddOption(new CheckBoxOption(ModConfig.ZetAspectsDuplicateExistingOnChaos),
                    "ITEMROULETTE_CONFIG_ZETASPECTSDUPLICATEEXISTINGONCHAOS_NAME",
                    "ITEMROULETTE_CONFIG_ZETASPECTSDUPLICATEEXISTINGONCHAOS_DESC",
                    "ITEMROULETTE_CAT_04");

                // Aspect Quality
                AddOption(new CheckBoxOption(ModConfig.EnableQualityIntegration),
                    "ITEMROULETTE_CONFIG_ENABLEQUALITYINTEGRATION_NAME",
                    "ITEMROULETTE_CONFIG_ENABLEQUALITYINTEGRATION_DESC",
                    "ITEMROULETTE_CAT_04");
                // 0 to 5 with a literal x, so 2.34 reads "2.3x". A value of 0 is allowed.
                AddOption(new SliderOption(ModConfig.QualityRollChanceMultiplier, new SliderConfig
                    {
                        min = 0f,
                        max = 5f,
                        FormatString = "{0:0.0}x"
                    }),
                    "ITEMROULETTE_CONFIG_QUALITYROLLCHANCEMULTIPLIER_NAME",
                    "ITEMROULETTE_CONFIG_QUALITYROLLCHANCEMULTIPLIER_DESC",
                    "ITEMROULETTE_CAT_04");
                // Aspect Quality shares "ITEMROULETTE_CAT_04" with the Zet settings. Under a
                // Category the Zet calls already marked, no new name token is set.
                AddOption(new CheckBoxOption(ModConfig.AllowQualityChestSpawns),
                    "ITEMROULETTE_CONFIG_ALLOWQUALITYCHESTSPAWNS_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWQUALITYCHESTSPAWNS_DESC",
                    "ITEMROULETTE_CAT_04");
                // Separate from the other chest-reward toggles in Chest Scope.
                AddOption(new CheckBoxOption(ModConfig.QualityChestRewardAllPlayers),
                    "ITEMROULETTE_CONFIG_QUALITYCHESTREWARDALLPLAYERS_NAME",
                    "ITEMROULETTE_CONFIG_QUALITYCHESTREWARDALLPLAYERS_DESC",
                    "ITEMROULETTE_CAT_04");

                // Chaos Influence
                AddOption(new CheckBoxOption(ModConfig.EnableChaosQualityInfluence),
                    "ITEMROULETTE_CONFIG_ENABLECHAOSQUALITYINFLUENCE_NAME",
                    "ITEMROULETTE_CONFIG_ENABLECHAOSQUALITYINFLUENCE_DESC",
                    "ITEMROULETTE_CAT_04");
                // Bounded 0 to 0.5 with "{0:0.00}%". The literal percent does not scale the value,
                // so the maximum shows as "0.50%" and 0.125 shows as "0.13%".
                AddOption(new SliderOption(ModConfig.ChaosQualityInfluenceFactor, new SliderConfig
                    {
                        min = 0f,
                        max = 0.5f,
                        FormatString = "{0:0.00}%"
                    }),
                    "ITEMROULETTE_CONFIG_CHAOSQUALITYINFLUENCEFACTOR_NAME",
                    "ITEMROULETTE_CONFIG_CHAOSQUALITYINFLUENCEFACTOR_DESC",
                    "ITEMROULETTE_CAT_04");

                // Chaos Outcomes
                AddOption(new CheckBoxOption(ModConfig.EnableChaosSystem),
                    "ITEMROULETTE_CONFIG_ENABLECHAOSSYSTEM_NAME",
                    "ITEMROULETTE_CONFIG_ENABLECHAOSSYSTEM_DESC",
                    "ITEMROULETTE_CAT_05A");
                // Chaos Outcomes passes "ITEMROULETTE_CAT_05A"; the master toggle just above was
                // first. The good-event and bad-event chances each run 0–100 independently.
                AddOption(new SliderOption(ModConfig.BaseGoodEventChance, new SliderConfig
                    {
                        min = 0f,
                        max = 100f,
                        FormatString = "{0:0}%"
                    }),
                    "ITEMROULETTE_CONFIG_BASEGOODEVENTCHANCE_NAME",
                    "ITEMROULETTE_CONFIG_BASEGOODEVENTCHANCE_DESC",
                    "ITEMROULETTE_CAT_05A");
                // Together with the good-event chance above, the total can exceed 100, for example
                // 70 and 50; nothing here caps the sum.
                AddOption(new SliderOption(ModConfig.BaseBadEventChance, new SliderConfig
                    {
                        min = 0f,
                        max = 100f,
                        FormatString = "{0:0}%"
                    }),
                    "ITEMROULETTE_CONFIG_BASEBADEVENTCHANCE_NAME",
                    "ITEMROULETTE_CONFIG_BASEBADEVENTCHANCE_DESC",
                    "ITEMROULETTE_CAT_05A");
                // Per-item chance from 0 to 25 percent, shown with the literal percent sign.
                AddOption(new SliderOption(ModConfig.LunarVoidChancePerItem, new SliderConfig
                    {
                        min = 0f,
                        max = 25f,
                        FormatString = "{0:0}%"
                    }),
                    "ITEMROULETTE_CONFIG_LUNARVOIDCHANCEPERITEM_NAME",
                    "ITEMROULETTE_CONFIG_LUNARVOIDCHANCEPERITEM_DESC",
                    "ITEMROULETTE_CAT_05A");
                // Cap from 0 to 100, set independently of the per-item value above.
                AddOption(new SliderOption(ModConfig.MaxLunarVoidBonusCap, new SliderConfig
                    {
                        min = 0f,
                        max = 100f,
                        FormatString = "{0:0}%"
                    }),
                    "ITEMROULETTE_CONFIG_MAXLUNARVOIDBONUSCAP_NAME",
                    "ITEMROULETTE_CONFIG_MAXLUNARVOIDBONUSCAP_DESC",
                    "ITEMROULETTE_CAT_05A");
                // Per-item bonus from 0 to 25, in the same format as the lunar and void per-item
                // slider.
                AddOption(new SliderOption(ModConfig.CloverBonusPerItem, new SliderConfig
                    {
                        min = 0f,
                        max = 25f,
                        FormatString = "{0:0}%"
                    }),
                    "ITEMROULETTE_CONFIG_CLOVERBONUSPERITEM_NAME",
                    "ITEMROULETTE_CONFIG_CLOVERBONUSPERITEM_DESC",
                    "ITEMROULETTE_CAT_05A");
                // Per-item penalty with the same 0–25 range as the bonus above.
                AddOption(new SliderOption(ModConfig.PurityPenaltyPerItem, new SliderConfig
                    {
                        min = 0f,
                        max = 25f,
                        FormatString = "{0:0}%"
                    }),
                    "ITEMROULETTE_CONFIG_PURITYPENALTYPERITEM_NAME",
                    "ITEMROULETTE_CONFIG_PURITYPENALTYPERITEM_DESC",
                    "ITEMROULETTE_CAT_05A");
                // Only negative values or zero: −30 to 0 with one decimal, so −12.34 reads
                // "-12.3".
                AddOption(new SliderOption(ModConfig.LowGravityValue, new SliderConfig
                    {
                        min = -30f,
                        max = 0f,
                        FormatString = "{0:0.0}"
                    }),
                    "ITEMROULETTE_CONFIG_LOWGRAVITYVALUE_NAME",
                    "ITEMROULETTE_CONFIG_LOWGRAVITYVALUE_DESC",
                    "ITEMROULETTE_CAT_05A");
                // 1.0 to 3.0, so this boost never drops below 1.0x; 1.5 reads "1.50x".
                AddOption(new SliderOption(ModConfig.TierOddsBoostMultiplier, new SliderConfig
                    {
                        min = 1.0f,
                        max = 3.0f,
                        FormatString = "{0:0.00}x"
                    }),
                    "ITEMROULETTE_CONFIG_TIERODDSBOOSTMULTIPLIER_NAME",
                    "ITEMROULETTE_CONFIG_TIERODDSBOOSTMULTIPLIER_DESC",
                    "ITEMROULETTE_CAT_05A");
                // 0.1 to 1.0, so this multiplier stays at or below 1.0x and above zero; 0.25 reads
                // "0.25x".
                AddOption(new SliderOption(ModConfig.TierOddsPenaltyMultiplier, new SliderConfig
                    {
                        min = 0.1f,
                        max = 1.0f,
                        FormatString = "{0:0.00}x"
                    }),
                    "ITEMROULETTE_CONFIG_TIERODDSPENALTYMULTIPLIER_NAME",
                    "ITEMROULETTE_CONFIG_TIERODDSPENALTYMULTIPLIER_DESC",
                    "ITEMROULETTE_CAT_05A");
                // Placed in Chaos Outcomes under "ITEMROULETTE_CAT_05A", apart from the admin
                // hotkey in Keybinds.
                AddOption(new CheckBoxOption(ModConfig.EnableAdminPanel),
                    "ITEMROULETTE_CONFIG_ENABLEADMINPANEL_NAME",
                    "ITEMROULETTE_CONFIG_ENABLEADMINPANEL_DESC",
                    "ITEMROULETTE_CAT_05A");

                // Good Events
                AddOption(new CheckBoxOption(ModConfig.AllowEventDoubleItem),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTDOUBLEITEM_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTDOUBLEITEM_DESC",
                    "ITEMROULETTE_CAT_05B");
                // Good Events toggles pass "ITEMROULETTE_CAT_05B"; the double-item toggle just
                // above was first. Each event has its own bool.
                AddOption(new CheckBoxOption(ModConfig.AllowEventTemporaryDuplicates),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTTEMPORARYDUPLICATES_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTTEMPORARYDUPLICATES_DESC",
                    "ITEMROULETTE_CAT_05B");
                AddOption(new CheckBoxOption(ModConfig.AllowEventSpectralDuplicates),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTSPECTRALDUPLICATES_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTSPECTRALDUPLICATES_DESC",
                    "ITEMROULETTE_CAT_05B");
                AddOption(new CheckBoxOption(ModConfig.AllowEventQualityCashback),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTQUALITYCASHBACK_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTQUALITYCASHBACK_DESC",
                    "ITEMROULETTE_CAT_05B");
                AddOption(new CheckBoxOption(ModConfig.AllowEventDoubleGold),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTDOUBLEGOLD_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTDOUBLEGOLD_DESC",
                    "ITEMROULETTE_CAT_05B");
                // Independent of the other good-event toggles.
                AddOption(new CheckBoxOption(ModConfig.AllowEventNextStageFreeRolls),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTNEXTSTAGEFREEROLLS_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTNEXTSTAGEFREEROLLS_DESC",
                    "ITEMROULETTE_CAT_05B");
                AddOption(new CheckBoxOption(ModConfig.AllowEventKillEnemies30),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTKILLENEMIES30_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTKILLENEMIES30_DESC",
                    "ITEMROULETTE_CAT_05B");
                AddOption(new CheckBoxOption(ModConfig.AllowEventAllyMirror),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTALLYMIRROR_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTALLYMIRROR_DESC",
                    "ITEMROULETTE_CAT_05B");
                AddOption(new CheckBoxOption(ModConfig.AllowEventHeal50Percent),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTHEAL50PERCENT_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTHEAL50PERCENT_DESC",
                    "ITEMROULETTE_CAT_05B");
                // Like the other event toggles, this bool is only registered here; nothing in this
                // file reads its value.
                AddOption(new CheckBoxOption(ModConfig.AllowEventFriendlyClone),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTFRIENDLYCLONE_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTFRIENDLYCLONE_DESC",
                    "ITEMROULETTE_CAT_05B");
                AddOption(new CheckBoxOption(ModConfig.AllowEventElementalAspectDrop),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTELEMENTALASPECTDROP_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTELEMENTALASPECTDROP_DESC",
                    "ITEMROULETTE_CAT_05B");
                AddOption(new CheckBoxOption(ModConfig.AllowEventTierOddsBoost),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTTIERODDSBOOST_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTTIERODDSBOOST_DESC",
                    "ITEMROULETTE_CAT_05B");
                AddOption(new CheckBoxOption(ModConfig.AllowEventAlliedDroneSquad),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTALLIEDDRONESQUAD_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTALLIEDDRONESQUAD_DESC",
                    "ITEMROULETTE_CAT_05B");
                // Last "ITEMROULETTE_CAT_05B" call.
                AddOption(new CheckBoxOption(ModConfig.AllowEventForgeAnomaly),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTFORGEANOMALY_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTFORGEANOMALY_DESC",
                    "ITEMROULETTE_CAT_05B");

                // Bad Events
                AddOption(new CheckBoxOption(ModConfig.AllowEventLoseGold30),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTLOSEGOLD30_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTLOSEGOLD30_DESC",
                    "ITEMROULETTE_CAT_05C");
                // Bad Events pass "ITEMROULETTE_CAT_05C"; the lose-gold toggle just above was
                // first.
                AddOption(new CheckBoxOption(ModConfig.AllowEventCostIncrease10),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTCOSTINCREASE10_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTCOSTINCREASE10_DESC",
                    "ITEMROULETTE_CAT_05C");
                AddOption(new CheckBoxOption(ModConfig.AllowEventRandomLunarOrVoid),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTRANDOMLUNARORVOID_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTRANDOMLUNARORVOID_DESC",
                    "ITEMROULETTE_CAT_05C");
                AddOption(new CheckBoxOption(ModConfig.AllowEventTierDownSacrifice),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTTIERDOWNSACRIFICE_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTTIERDOWNSACRIFICE_DESC",
                    "ITEMROULETTE_CAT_05C");
                AddOption(new CheckBoxOption(ModConfig.AllowEventNextSpinFiftyFifty),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTNEXTSPINFIFTYFIFTY_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTNEXTSPINFIFTYFIFTY_DESC",
                    "ITEMROULETTE_CAT_05C");
                // Another independent bad-event toggle.
                AddOption(new CheckBoxOption(ModConfig.AllowEventHallowedCurse),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTHALLOWEDCURSE_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTHALLOWEDCURSE_DESC",
                    "ITEMROULETTE_CAT_05C");
                AddOption(new CheckBoxOption(ModConfig.AllowEventDamageHp30),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTDAMAGEHP30_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTDAMAGEHP30_DESC",
                    "ITEMROULETTE_CAT_05C");
                AddOption(new CheckBoxOption(ModConfig.AllowEventConvertHpToBarrier),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTCONVERTHPTOBARRIER_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTCONVERTHPTOBARRIER_DESC",
                    "ITEMROULETTE_CAT_05C");
                AddOption(new CheckBoxOption(ModConfig.AllowEventEnemyItemMimic),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTENEMYITEMMIMIC_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTENEMYITEMMIMIC_DESC",
                    "ITEMROULETTE_CAT_05C");
                AddOption(new CheckBoxOption(ModConfig.AllowEventEvilClone),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTEVILCLONE_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTEVILCLONE_DESC",
                    "ITEMROULETTE_CAT_05C");
                // Separate from the per-artifact Allow toggles in the Artifacts group.
                AddOption(new CheckBoxOption(ModConfig.AllowEventRandomStageArtifact),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTRANDOMSTAGEARTIFACT_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTRANDOMSTAGEARTIFACT_DESC",
                    "ITEMROULETTE_CAT_05C");
                AddOption(new CheckBoxOption(ModConfig.AllowEventCombatShrineX2),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTCOMBATSHRINEX2_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTCOMBATSHRINEX2_DESC",
                    "ITEMROULETTE_CAT_05C");
                AddOption(new CheckBoxOption(ModConfig.AllowEventLowGravityMoonX2),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTLOWGRAVITYMOONX2_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTLOWGRAVITYMOONX2_DESC",
                    "ITEMROULETTE_CAT_05C");
                AddOption(new CheckBoxOption(ModConfig.AllowEventTierOddsPenalty),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTTIERODDSPENALTY_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTTIERODDSPENALTY_DESC",
                    "ITEMROULETTE_CAT_05C");
                // The hostile drone toggle is followed by the drone tuning sliders, all under
                // "ITEMROULETTE_CAT_05C".
                AddOption(new CheckBoxOption(ModConfig.AllowEventHostileDroneSquad),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTHOSTILEDRONESQUAD_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTHOSTILEDRONESQUAD_DESC",
                    "ITEMROULETTE_CAT_05C");
                // 0.01 to 2, so the menu cannot set this multiplier to zero; 0.01 reads "0.01x".
                AddOption(new SliderOption(ModConfig.HostileDroneDamageMultiplier, new SliderConfig
                    {
                        min = 0.01f,
                        max = 2f,
                        FormatString = "{0:0.00}x"
                    }),
                    "ITEMROULETTE_CONFIG_HOSTILEDRONEDAMAGEMULTIPLIER_NAME",
                    "ITEMROULETTE_CONFIG_HOSTILEDRONEDAMAGEMULTIPLIER_DESC",
                    "ITEMROULETTE_CAT_05C");
                // Same 0.01–2 range as the damage multiplier, stored separately.
                AddOption(new SliderOption(ModConfig.HostileDroneHealthMultiplier, new SliderConfig
                    {
                        min = 0.01f,
                        max = 2f,
                        FormatString = "{0:0.00}x"
                    }),
                    "ITEMROULETTE_CONFIG_HOSTILEDRONEHEALTHMULTIPLIER_NAME",
                    "ITEMROULETTE_CONFIG_HOSTILEDRONEHEALTHMULTIPLIER_DESC",
                    "ITEMROULETTE_CAT_05C");
                // 5 to 50 with one decimal and a literal m, so 12.34 reads "12.3m".
                AddOption(new SliderOption(ModConfig.HostileDroneSpawnDistance, new SliderConfig
                    {
                        min = 5f,
                        max = 50f,
                        FormatString = "{0:0.0}m"
                    }),
                    "ITEMROULETTE_CONFIG_HOSTILEDRONESPAWNDISTANCE_NAME",
                    "ITEMROULETTE_CONFIG_HOSTILEDRONESPAWNDISTANCE_DESC",
                    "ITEMROULETTE_CAT_05C");
                // 0 to 30 seconds; 0 is allowed.
                AddOption(new SliderOption(ModConfig.HostileDroneStunDuration, new SliderConfig
                    {
                        min = 0f,
                        max = 30f,
                        FormatString = "{0:0.0}s"
                    }),
                    "ITEMROULETTE_CONFIG_HOSTILEDRONESTUNDURATION_NAME",
                    "ITEMROULETTE_CONFIG_HOSTILEDRONESTUNDURATION_DESC",
                    "ITEMROULETTE_CAT_05C");
                // Drone counts are integer sliders from 0 to 10, and each drone kind has its own
                // entry.
                AddOption(new IntSliderOption(ModConfig.HostileDroneGunnerCount, new IntSliderConfig
                    {
                        min = 0,
                        max = 10
                    }),
                    "ITEMROULETTE_CONFIG_HOSTILEDRONEGUNNERCOUNT_NAME",
                    "ITEMROULETTE_CONFIG_HOSTILEDRONEGUNNERCOUNT_DESC",
                    "ITEMROULETTE_CAT_05C");
                AddOption(new IntSliderOption(ModConfig.HostileDroneFlameCount, new IntSliderConfig
                    {
                        min = 0,
                        max = 10
                    }),
                    "ITEMROULETTE_CONFIG_HOSTILEDRONEFLAMECOUNT_NAME",
                    "ITEMROULETTE_CONFIG_HOSTILEDRONEFLAMECOUNT_DESC",
                    "ITEMROULETTE_CAT_05C");
                AddOption(new IntSliderOption(ModConfig.HostileDroneMissileCount, new IntSliderConfig
                    {
                        min = 0,
                        max = 10
                    }),
                    "ITEMROULETTE_CONFIG_HOSTILEDRONEMISSILECOUNT_NAME",
                    "ITEMROULETTE_CONFIG_HOSTILEDRONEMISSILECOUNT_DESC",
                    "ITEMROULETTE_CAT_05C");
                // This one stops at 5, unlike the other counts, which go to 10. With all four
                // counts at 0 the total is zero.
                AddOption(new IntSliderOption(ModConfig.HostileDroneMegaCount, new IntSliderConfig
                    {
                        min = 0,
                        max = 5
                    }),
                    "ITEMROULETTE_CONFIG_HOSTILEDRONEMEGACOUNT_NAME",
                    "ITEMROULETTE_CONFIG_HOSTILEDRONEMEGACOUNT_DESC",
                    "ITEMROULETTE_CAT_05C");
                // The lifetime toggle and its seconds slider are separate entries.
                AddOption(new CheckBoxOption(ModConfig.EnableHostileDroneLifetime),
                    "ITEMROULETTE_CONFIG_ENABLEHOSTILEDRONELIFETIME_NAME",
                    "ITEMROULETTE_CONFIG_ENABLEHOSTILEDRONELIFETIME_DESC",
                    "ITEMROULETTE_CAT_05C");
                // 5 to 300 seconds with one decimal, so the slider offers no lifetime below 5.
                AddOption(new SliderOption(ModConfig.HostileDroneLifetimeSeconds, new SliderConfig
                    {
                        min = 5f,
                        max = 300f,
                        FormatString = "{0:0.0}s"
                    }),
                    "ITEMROULETTE_CONFIG_HOSTILEDRONELIFETIMESECONDS_NAME",
                    "ITEMROULETTE_CONFIG_HOSTILEDRONELIFETIMESECONDS_DESC",
                    "ITEMROULETTE_CAT_05C");
                // Last Bad Events option.
                AddOption(new CheckBoxOption(ModConfig.AllowEventVoidCorrosion),
                    "ITEMROULETTE_CONFIG_ALLOWEVENTVOIDCORROSION_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWEVENTVOIDCORROSION_DESC",
                    "ITEMROULETTE_CAT_05C");

                // Artifacts
                AddOption(new CheckBoxOption(ModConfig.AllowArtifactSpite),
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTSPITE_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTSPITE_DESC",
                    "ITEMROULETTE_CAT_05D");
                // The Artifacts group passes "ITEMROULETTE_CAT_05D"; the Spite toggle just above
                // was first. Each artifact has its own bool.
                AddOption(new CheckBoxOption(ModConfig.AllowArtifactWarfare),
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTWARFARE_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTWARFARE_DESC",
                    "ITEMROULETTE_CAT_05D");
                AddOption(new CheckBoxOption(ModConfig.AllowArtifactHonor),
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTHONOR_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTHONOR_DESC",
                    "ITEMROULETTE_CAT_05D");
                AddOption(new CheckBoxOption(ModConfig.AllowArtifactChaos),
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTCHAOS_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTCHAOS_DESC",
                    "ITEMROULETTE_CAT_05D");
                AddOption(new CheckBoxOption(ModConfig.AllowArtifactDissonance),
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTDISSONANCE_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTDISSONANCE_DESC",
                    "ITEMROULETTE_CAT_05D");
                AddOption(new CheckBoxOption(ModConfig.AllowArtifactKin),
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTKIN_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTKIN_DESC",
                    "ITEMROULETTE_CAT_05D");
                // Independent of the other artifact toggles.
                AddOption(new CheckBoxOption(ModConfig.AllowArtifactSwarms),
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTSWARMS_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTSWARMS_DESC",
                    "ITEMROULETTE_CAT_05D");
                AddOption(new CheckBoxOption(ModConfig.AllowArtifactFrailty),
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTFRAILTY_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTFRAILTY_DESC",
                    "ITEMROULETTE_CAT_05D");
                AddOption(new CheckBoxOption(ModConfig.AllowArtifactSoul),
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTSOUL_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTSOUL_DESC",
                    "ITEMROULETTE_CAT_05D");
                AddOption(new CheckBoxOption(ModConfig.AllowArtifactGlass),
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTGLASS_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTGLASS_DESC",
                    "ITEMROULETTE_CAT_05D");
                AddOption(new CheckBoxOption(ModConfig.AllowArtifactEvolution),
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTEVOLUTION_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTEVOLUTION_DESC",
                    "ITEMROULETTE_CAT_05D");
                AddOption(new CheckBoxOption(ModConfig.AllowArtifactVengeance),
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTVENGEANCE_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTVENGEANCE_DESC",
                    "ITEMROULETTE_CAT_05D");
                AddOption(new CheckBoxOption(ModConfig.AllowArtifactMetamorphosis),
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTMETAMORPHOSIS_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTMETAMORPHOSIS_DESC",
                    "ITEMROULETTE_CAT_05D");
                // Still one toggle per artifact under the same token.
                AddOption(new CheckBoxOption(ModConfig.AllowArtifactEnigma),
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTENIGMA_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTENIGMA_DESC",
                    "ITEMROULETTE_CAT_05D");
                AddOption(new CheckBoxOption(ModConfig.AllowArtifactSacrifice),
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTSACRIFICE_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTSACRIFICE_DESC",
                    "ITEMROULETTE_CAT_05D");
                AddOption(new CheckBoxOption(ModConfig.AllowArtifactCommand),
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTCOMMAND_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTCOMMAND_DESC",
                    "ITEMROULETTE_CAT_05D");
                AddOption(new CheckBoxOption(ModConfig.AllowArtifactDeath),
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTDEATH_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTDEATH_DESC",
                    "ITEMROULETTE_CAT_05D");
                AddOption(new CheckBoxOption(ModConfig.AllowArtifactDevotion),
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTDEVOTION_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTDEVOTION_DESC",
                    "ITEMROULETTE_CAT_05D");
                AddOption(new CheckBoxOption(ModConfig.AllowArtifactDelusion),
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTDELUSION_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTDELUSION_DESC",
                    "ITEMROULETTE_CAT_05D");
                AddOption(new CheckBoxOption(ModConfig.AllowArtifactRebirth),
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTREBIRTH_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWARTIFACTREBIRTH_DESC",
                    "ITEMROULETTE_CAT_05D");
                // A single toggle covering modded artifacts as a whole, unlike the named toggles
                // above it.
                AddOption(new CheckBoxOption(ModConfig.AllowModdedArtifacts),
                    "ITEMROULETTE_CONFIG_ALLOWMODDEDARTIFACTS_NAME",
                    "ITEMROULETTE_CONFIG_ALLOWMODDEDARTIFACTS_DESC",
                    "ITEMROULETTE_CAT_05D");
                // Free-text artifact blacklist; its content is not parsed here.
                AddOption(new StringInputFieldOption(ModConfig.ArtifactCustomBlacklist),
                    "ITEMROULETTE_CONFIG_ARTIFACTCUSTOMBLACKLIST_NAME",
                    "ITEMROULETTE_CONFIG_ARTIFACTCUSTOMBLACKLIST_DESC",
                    "ITEMROULETTE_CAT_05D");

                // Casino Mode
                AddOption(new CheckBoxOption(ModConfig.EnableCasinoRoulette),
                    "ITEMROULETTE_CONFIG_ENABLECASINOROULETTE_NAME",
                    "ITEMROULETTE_CONFIG_ENABLECASINOROULETTE_DESC",
                    "ITEMROULETTE_CAT_06");
                // The Casino group passes "ITEMROULETTE_CAT_06"; the roulette toggle just above
                // was first.
                AddOption(new CheckBoxOption(ModConfig.EnableLifeBet),
                    "ITEMROULETTE_CONFIG_ENABLELIFEBET_NAME",
                    "ITEMROULETTE_CONFIG_ENABLELIFEBET_DESC",
                    "ITEMROULETTE_CAT_06");
                // Integer cost from 5 to 100; this is the last option registered.
                AddOption(new IntSliderOption(ModConfig.LifeBetLevelStageBaseCost, new IntSliderConfig
                    {
                        min = 5,
                        max = 100
                    }),
                    "ITEMROULETTE_CONFIG_LIFEBETLEVELSTAGEBASECOST_NAME",
                    "ITEMROULETTE_CONFIG_LIFEBETLEVELSTAGEBASECOST_DESC",
                    "ITEMROULETTE_CAT_06");
            }
            catch (Exception ex)
            {
                // Reached when any registration step throws. The warning includes the exception
                // text, and nothing is rethrown, so startup continues with whatever options were
                // already added.
                Debug.LogWarning($"[ItemRoulette] Failed to register RiskOfOptions: {ex}");
            }
        }

        // Registers one option with name/description tokens and, the first time
        // its category is seen, assigns the category's name token.
        private static void AddOption(BaseOption option, string nameToken, string descToken, string catToken)
        {
            // Adds the option under the fixed GUID and display name given here, along with the two
            // tokens. The same GUID literal goes to SetCategoryNameToken below, so both calls
            // refer to one mod entry.
            ModSettingsManager.AddOption(option, "com.user.itemroulette", "ItemRoulette", nameToken, descToken);

            // HashSet.Add returns false for a Category already present, so only the first option
            // in each Category triggers the name-token call. The key is option.Category, not
            // catToken, so groups that pass different tokens but share a Category keep the first
            // token. An empty or null catToken short-circuits before Add, leaving the Category
            // unmarked so a later call can still name it.
            if (!string.IsNullOrEmpty(catToken) && _registeredCategories.Add(option.Category))
            {
                // For example, the base-cost slider is the first call passing
                // "ITEMROULETTE_CAT_02A", so it sets that label. The nine Cost Scaling calls after
                // it skip this step wherever they share its Category.
                ModSettingsManager.SetCategoryNameToken("com.user.itemroulette", option, catToken);
            }
        }
    }
}
