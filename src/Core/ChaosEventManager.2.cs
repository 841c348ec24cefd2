/*
 * Defines, picks and carries out the roulette's chaos events, which are random good or bad side
 * effects attached to a spin. A static constructor fills a table of event templates.
 * CalculateChances turns config values and the player's inventory into good, neutral and bad
 * percentages, and RollEvent draws one enabled event from them. ExecuteEvent runs only on the
 * server: it clones the template, applies the effect through the helper methods below, rewrites
 * the clone's description with what actually happened, stores it as the last result for that type
 * and broadcasts a colored line. Effects that need the server are packed into tagged strings when
 * run elsewhere, and ProcessLocalAction handles those tags on the server after its own checks.
 * State is static: the template table, the last-result table and per-player values kept in
 * RouletteManager.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using HG;
using ItemRoulette.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ItemRoulette.Core
{
    public static class ChaosEventManager
    {
        /// <summary>
        /// RGBA components in the 0–1 range. ColorGood and ColorBad are copied into each template's
        /// Color field according to its polarity, while the broadcast line in ExecuteEvent picks
        /// its own hex colors from Polarity instead of these.
        /// </summary>
        public static readonly Color ColorGood = new Color(0.30f, 0.90f, 0.45f, 1f);
        public static readonly Color ColorBad = new Color(0.95f, 0.28f, 0.35f, 1f);
        public static readonly Color ColorNeutral = new Color(0.70f, 0.72f, 0.80f, 1f);

        /// <summary>
        /// Holds one template per event type. The static constructor fills it once, and afterwards
        /// this class only reads it. GetDefinition hands out the stored instance itself, which is
        /// why ExecuteEvent works on a Clone before editing Description.
        /// </summary>
        private static readonly Dictionary<ChaosEventType, ChaosEventDefinition> _definitions = new Dictionary<ChaosEventType, ChaosEventDefinition>();
        /// <summary>
        /// Holds the most recent executed copy of each event type, with the description rewritten
        /// to name the actual item, amount or artifact. Each execution of a type replaces its entry
        /// and nothing here removes entries, so GetDisplayDefinition shows the last outcome until
        /// the same type runs again.
        /// </summary>
        private static readonly Dictionary<ChaosEventType, ChaosEventDefinition> _lastResults = new Dictionary<ChaosEventType, ChaosEventDefinition>();

        /// <summary>
        /// Queues the pickup popup for a master. It acts only when NetworkHelper reports that
        /// master as local to this process, so remote players get nothing from this call. The
        /// optional isRental flag is passed into the UniquePickup unchanged.
        /// </summary>
        public static void PushLocalPickupNotification(CharacterMaster master, PickupIndex pickupIndex, bool isRental = false)
        {
            // A null master or PickupIndex.none means there is nothing to show. PickupIndex.none
            // can arrive here when FindPickupIndex found no pickup for an item.
            if (master == null || pickupIndex == PickupIndex.none)
            {
                return;
            }

            // Exceptions from the notification queue are swallowed. Every caller in this class
            // invokes this right after the inventory change has already happened, so a popup
            // failure must not abort the event.
            try
            {
                if (NetworkHelper.IsLocalMaster(master))
                {
                    CharacterMasterNotificationQueue.PushPickupNotification(master, new UniquePickup { pickupIndex = pickupIndex, isRental = isRental });
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs once, before the first use of any static member, so every public method can rely on
        /// _definitions being complete.
        /// </summary>
        static ChaosEventManager()
        {
            RegisterDefinitions();
        }

        /// <summary>
        /// Builds one template per event type. Each entry's Type must equal its dictionary key.
        /// Polarity decides both the broadcast color and the FORTUNE/CALAMITY label in
        /// ExecuteEvent. The Description here is only the fallback text, since many cases in
        /// ExecuteEvent overwrite it on the clone. A new event type also needs a config flag in
        /// HasAnyGoodEventsEnabled or HasAnyBadEventsEnabled, an entry in the matching list in
        /// RollEvent and a case in ExecuteEvent.
        /// </summary>
        private static void RegisterDefinitions()
        {
            // ExecuteEvent replaces this text with the name of the item actually duplicated,
            // whenever GetValidTargetItem yields one.
            _definitions[ChaosEventType.DoubleItem] = new ChaosEventDefinition
            {
                Type = ChaosEventType.DoubleItem,
                Polarity = ChaosPolarity.Good,
                TitleRu = "Удвоение предмета",
                TitleEn = "Item Duplication",
                DescriptionRu = "Получена вторая копия выигранного предмета!",
                DescriptionEn = "Received a duplicate copy of the won item!",
                Color = ColorGood,
                SoundName = "Play_UI_coin_collect"
            };

            // The +10 copies and 60 seconds in this text repeat the literal arguments passed to
            // GrantTemporaryItems in ExecuteEvent, so changing one without the other makes the
            // text wrong.
            _definitions[ChaosEventType.TemporaryDuplicates] = new ChaosEventDefinition
            {
                Type = ChaosEventType.TemporaryDuplicates,
                Polarity = ChaosPolarity.Good,
                TitleRu = "Временный арсенал",
                TitleEn = "Temporary Arsenal",
                DescriptionRu = "Получено +10 временных копий предмета на 60 секунд!",
                DescriptionEn = "Granted +10 temporary copies of the item for 60 seconds!",
                Color = ColorGood,
                SoundName = "Play_UI_coin_collect"
            };

            // The +5 here matches the count passed to GrantSpectralItems in ExecuteEvent.
            _definitions[ChaosEventType.SpectralDuplicates] = new ChaosEventDefinition
            {
                Type = ChaosEventType.SpectralDuplicates,
                Polarity = ChaosPolarity.Good,
                TitleRu = "Спектральный резонанс",
                TitleEn = "Spectral Resonance",
                DescriptionRu = "Получено +5 спектральных копий предмета до конца этапа!",
                DescriptionEn = "Granted +5 spectral copies of the item until the end of the stage!",
                Color = ColorGood,
                SoundName = "Play_UI_coin_collect"
            };

            // ExecuteEvent computes the real refund as the roll cost times a tier multiplier
            // between 2 and 8, and it rewrites the description with that amount.
            _definitions[ChaosEventType.QualityCashback] = new ChaosEventDefinition
            {
                Type = ChaosEventType.QualityCashback,
                Polarity = ChaosPolarity.Good,
                TitleRu = "Кэшбэк по качеству",
                TitleEn = "Rarity Cashback",
                DescriptionRu = "Возврат стоимости крутки с бонусом за редкость!",
                DescriptionEn = "Spin cost refunded with a bonus based on item rarity!",
                Color = ColorGood,
                SoundName = "Play_UI_coin_collect"
            };

            // ExecuteEvent grants the master's current money once more, so the balance is doubled
            // as it stands at execution time.
            _definitions[ChaosEventType.DoubleGold] = new ChaosEventDefinition
            {
                Type = ChaosEventType.DoubleGold,
                Polarity = ChaosPolarity.Good,
                TitleRu = "Золотой джекпот",
                TitleEn = "Gold Jackpot",
                DescriptionRu = "Баланс золота увеличен в 2 раза!",
                DescriptionEn = "Current gold balance doubled!",
                Color = ColorGood,
                SoundName = "Play_UI_coin_collect"
            };

            // The +3 matches the amount added to PendingFreeRollsNextStage in ExecuteEvent, both
            // on the server state and on the local RouletteManager.
            _definitions[ChaosEventType.NextStageFreeRolls] = new ChaosEventDefinition
            {
                Type = ChaosEventType.NextStageFreeRolls,
                Polarity = ChaosPolarity.Good,
                TitleRu = "Аванс фортуны",
                TitleEn = "Fortune Advance",
                DescriptionRu = "+3 бесплатные крутки рулетки на следующем этапе!",
                DescriptionEn = "+3 free roulette spins on the next stage!",
                Color = ColorGood,
                SoundName = "Play_UI_coin_collect"
            };

            // The 30% matches the 0.30f fraction passed to KillMapMonstersPercent. That method
            // rounds the kill count up and skips bosses.
            _definitions[ChaosEventType.KillEnemies30] = new ChaosEventDefinition
            {
                Type = ChaosEventType.KillEnemies30,
                Polarity = ChaosPolarity.Good,
                TitleRu = "Орбитальная зачистка",
                TitleEn = "Orbital Sweep",
                DescriptionRu = "30% монстров на карте мгновенно уничтожено!",
                DescriptionEn = "30% of monsters on the map instantly destroyed!",
                Color = ColorGood,
                SoundName = "Play_UI_coin_collect"
            };

            _definitions[ChaosEventType.AllyMirror] = new ChaosEventDefinition
            {
                Type = ChaosEventType.AllyMirror,
                Polarity = ChaosPolarity.Good,
                TitleRu = "Братская щедрость",
                TitleEn = "Ally Mirror",
                DescriptionRu = "Скопирован предмет того же тира у напарника!",
                DescriptionEn = "Copied a matching-tier item from an ally's inventory!",
                Color = ColorGood,
                SoundName = "Play_UI_coin_collect"
            };

            // Matches the 0.50f fraction that ExecuteEvent gives to HealFraction.
            _definitions[ChaosEventType.Heal50Percent] = new ChaosEventDefinition
            {
                Type = ChaosEventType.Heal50Percent,
                Polarity = ChaosPolarity.Good,
                TitleRu = "Благодать исцеления",
                TitleEn = "Healing Grace",
                DescriptionRu = "Восстановлено 50% максимального здоровья!",
                DescriptionEn = "Restored 50% of maximum health!",
                Color = ColorGood,
                SoundName = "Play_UI_coin_collect"
            };

            _definitions[ChaosEventType.FriendlyClone] = new ChaosEventDefinition
            {
                Type = ChaosEventType.FriendlyClone,
                Polarity = ChaosPolarity.Good,
                TitleRu = "Фантомный соратник",
                TitleEn = "Phantom Ally",
                DescriptionRu = "Призван дружественный клон-доппельгангер!",
                DescriptionEn = "Summoned a friendly doppelganger clone!",
                Color = ColorGood,
                SoundName = "Play_UI_coin_collect"
            };

            _definitions[ChaosEventType.ElementalAspectDrop] = new ChaosEventDefinition
            {
                Type = ChaosEventType.ElementalAspectDrop,
                Polarity = ChaosPolarity.Good,
                TitleRu = "Элементальная сфера",
                TitleEn = "Elemental Aspect",
                DescriptionRu = "Получен аспект элитного монстра (активка)!",
                DescriptionEn = "Acquired an elite monster aspect equipment!",
                Color = ColorGood,
                SoundName = "Play_UI_coin_collect"
            };

            _definitions[ChaosEventType.TierOddsBoost] = new ChaosEventDefinition
            {
                Type = ChaosEventType.TierOddsBoost,
                Polarity = ChaosPolarity.Good,
                TitleRu = "Благословение редкости",
                TitleEn = "Rarity Blessing",
                DescriptionRu = "Шансы выпадения зелёных, красных и босс-вещей повышены до конца этапа!",
                DescriptionEn = "Uncommon, Legendary, and Boss item odds boosted until stage end!",
                Color = ColorGood,
                SoundName = "Play_UI_coin_collect"
            };

            _definitions[ChaosEventType.AlliedDroneSquad] = new ChaosEventDefinition
            {
                Type = ChaosEventType.AlliedDroneSquad,
                Polarity = ChaosPolarity.Good,
                TitleRu = "Дроны поддержки",
                TitleEn = "Support Drones",
                DescriptionRu = "Призван отряд союзных дронов для поддержки в бою!",
                DescriptionEn = "Summoned a squad of allied combat support drones!",
                Color = ColorGood,
                SoundName = "Play_UI_coin_collect"
            };

            // Bad Events
            _definitions[ChaosEventType.LoseGold30] = new ChaosEventDefinition
            {
                Type = ChaosEventType.LoseGold30,
                Polarity = ChaosPolarity.Bad,
                TitleRu = "Карманник",
                TitleEn = "Pickpocket",
                DescriptionRu = "Потеряно 30% золота из запасов!",
                DescriptionEn = "Lost 30% of current gold!",
                Color = ColorBad,
                SoundName = "Play_heretic_laugh"
            };

            // The +10% matches the 0.10f that ExecuteEvent adds to ChaosCostPenaltyMultiplier, so
            // repeated hits stack additively.
            _definitions[ChaosEventType.CostIncrease10] = new ChaosEventDefinition
            {
                Type = ChaosEventType.CostIncrease10,
                Polarity = ChaosPolarity.Bad,
                TitleRu = "Налог на азарт",
                TitleEn = "Gambling Tax",
                DescriptionRu = "Стоимость прокрутки повышена на +10%!",
                DescriptionEn = "Spin cost increased by +10%!",
                Color = ColorBad,
                SoundName = "Play_heretic_laugh"
            };

            // No item is given on the server for this event. ExecuteEvent only sends an
            // EnforceLunarVoidSpin message to the player through
            // TriggerMandatoryLunarVoidSpinServer.
            _definitions[ChaosEventType.RandomLunarOrVoid] = new ChaosEventDefinition
            {
                Type = ChaosEventType.RandomLunarOrVoid,
                Polarity = ChaosPolarity.Bad,
                TitleRu = "Аномальная мутация",
                TitleEn = "Anomalous Mutation",
                DescriptionRu = "Запущена обязательная фиолетово-синяя крутка!",
                DescriptionEn = "Triggered mandatory Void/Lunar roulette spin!",
                Color = ColorBad,
                SoundName = "Play_heretic_laugh"
            };

            _definitions[ChaosEventType.TierDownSacrifice] = new ChaosEventDefinition
            {
                Type = ChaosEventType.TierDownSacrifice,
                Polarity = ChaosPolarity.Bad,
                TitleRu = "Нисходящая жертва",
                TitleEn = "Tier-Down Sacrifice",
                DescriptionRu = "Потерян предмет на тир ниже выигранного!",
                DescriptionEn = "Sacrificed an item one tier below the won item!",
                Color = ColorBad,
                SoundName = "Play_heretic_laugh"
            };

            // ExecuteEvent sets a FiftyFiftyActive flag. CalculateChances has a fiftyFiftyActive
            // argument that yields 50% good and 50% bad when both sides have events enabled.
            _definitions[ChaosEventType.NextSpinFiftyFifty] = new ChaosEventDefinition
            {
                Type = ChaosEventType.NextSpinFiftyFifty,
                Polarity = ChaosPolarity.Bad,
                TitleRu = "Русская рулетка",
                TitleEn = "Russian Roulette",
                DescriptionRu = "Следующий спин будет 50% Удача / 50% Бедствие!",
                DescriptionEn = "Next spin odds forced to 50% Fortune / 50% Calamity!",
                Color = ColorBad,
                SoundName = "Play_heretic_laugh"
            };

            _definitions[ChaosEventType.HallowedCurse] = new ChaosEventDefinition
            {
                Type = ChaosEventType.HallowedCurse,
                Polarity = ChaosPolarity.Bad,
                TitleRu = "Проклятие Н'Куханы",
                TitleEn = "N'kuhana's Curse",
                DescriptionRu = "Получен предмет-проклятие!",
                DescriptionEn = "Inflicted with a cursed detrimental item!",
                Color = ColorBad,
                SoundName = "Play_heretic_laugh"
            };

            _definitions[ChaosEventType.DamageHp30] = new ChaosEventDefinition
            {
                Type = ChaosEventType.DamageHp30,
                Polarity = ChaosPolarity.Bad,
                TitleRu = "Ранение",
                TitleEn = "Sudden Wound",
                DescriptionRu = "Получен внезапный урон на 30% здоровья!",
                DescriptionEn = "Suffered sudden damage equal to 30% max health!",
                Color = ColorBad,
                SoundName = "Play_heretic_laugh"
            };

            // ExecuteEvent moves all health above 1 into barrier, capped at fullBarrier.
            _definitions[ChaosEventType.ConvertHpToBarrier] = new ChaosEventDefinition
            {
                Type = ChaosEventType.ConvertHpToBarrier,
                Polarity = ChaosPolarity.Bad,
                TitleRu = "Хрупкий барьер",
                TitleEn = "Fragile Barrier",
                DescriptionRu = "Здоровье снижено до 1 и обращено в тающий барьер!",
                DescriptionEn = "Health reduced to 1 and converted into a decaying barrier!",
                Color = ColorBad,
                SoundName = "Play_heretic_laugh"
            };

            // ExecuteEvent flips a coin for each item type. On success it gives one monster half
            // of that stack (at least 1), and it never removes anything from the player.
            _definitions[ChaosEventType.EnemyItemMimic] = new ChaosEventDefinition
            {
                Type = ChaosEventType.EnemyItemMimic,
                Polarity = ChaosPolarity.Bad,
                TitleRu = "Утечка арсенала",
                TitleEn = "Arsenal Leak",
                DescriptionRu = "Элитный монстр на карте поглотил 50% ваших предметов!",
                DescriptionEn = "An elite monster has absorbed 50% of your items!",
                Color = ColorBad,
                SoundName = "Play_heretic_laugh"
            };

            _definitions[ChaosEventType.EvilClone] = new ChaosEventDefinition
            {
                Type = ChaosEventType.EvilClone,
                Polarity = ChaosPolarity.Bad,
                TitleRu = "Теневой двойник",
                TitleEn = "Shadow Doppelganger",
                DescriptionRu = "Призван враждебный клон с вашим снаряжением!",
                DescriptionEn = "Summoned a hostile clone equipped with your loadout!",
                Color = ColorBad,
                SoundName = "Play_heretic_laugh"
            };

            _definitions[ChaosEventType.RandomStageArtifact] = new ChaosEventDefinition
            {
                Type = ChaosEventType.RandomStageArtifact,
                Polarity = ChaosPolarity.Bad,
                TitleRu = "Проклятие Артефакта",
                TitleEn = "Artifact Trial",
                DescriptionRu = "На текущий этап активирован случайный дебаф-артефакт!",
                DescriptionEn = "A random trial artifact has been activated for this stage!",
                Color = ColorBad,
                SoundName = "Play_heretic_laugh"
            };

            _definitions[ChaosEventType.CombatShrineX2] = new ChaosEventDefinition
            {
                Type = ChaosEventType.CombatShrineX2,
                Polarity = ChaosPolarity.Bad,
                TitleRu = "Алтарь битвы x2",
                TitleEn = "Combat Shrine x2",
                DescriptionRu = "Призвано двойное испытание монстров Алтаря Битвы (x2)!",
                DescriptionEn = "Summoned a double Combat Shrine monster challenge (x2)!",
                Color = ColorBad,
                SoundName = "Play_heretic_laugh"
            };

            _definitions[ChaosEventType.LowGravityMoonX2] = new ChaosEventDefinition
            {
                Type = ChaosEventType.LowGravityMoonX2,
                Polarity = ChaosPolarity.Bad,
                TitleRu = "Лунная гравитация x2",
                TitleEn = "Lunar Low Gravity x2",
                DescriptionRu = "Гравитация на текущем этапе снижена в 2 раза сильнее, чем на Луне (невесомость)!",
                DescriptionEn = "Stage gravity drastically lowered beyond Moon levels (near zero-g)!",
                Color = ColorBad,
                SoundName = "Play_heretic_laugh"
            };

            _definitions[ChaosEventType.TierOddsPenalty] = new ChaosEventDefinition
            {
                Type = ChaosEventType.TierOddsPenalty,
                Polarity = ChaosPolarity.Bad,
                TitleRu = "Проклятие ширпотреба",
                TitleEn = "Commoner's Curse",
                DescriptionRu = "Шансы выпадения зелёных, красных и босс-вещей понижены до конца этапа!",
                DescriptionEn = "Uncommon, Legendary, and Boss item odds penalized until stage end!",
                Color = ColorBad,
                SoundName = "Play_heretic_laugh"
            };

            _definitions[ChaosEventType.HostileDroneSquad] = new ChaosEventDefinition
            {
                Type = ChaosEventType.HostileDroneSquad,
                Polarity = ChaosPolarity.Bad,
                TitleRu = "Враждебные дроны",
                TitleEn = "Hostile Drones",
                DescriptionRu = "Призван отряд враждебных боевых дронов, атакующих вас!",
                DescriptionEn = "Summoned a squadron of rogue combat drones to hunt you down!",
                Color = ColorBad,
                SoundName = "Play_heretic_laugh"
            };


            // Quality (ForgeAnomaly & VoidCorrosion)
            _definitions[ChaosEventType.ForgeAnomaly] = new ChaosEventDefinition
            {
                Type = ChaosEventType.ForgeAnomaly,
                Polarity = ChaosPolarity.Good,
                TitleRu = "Кузнечная аномалия",
                TitleEn = "Forge Anomaly",
                DescriptionRu = "Перековывает предмет в инвентаре, повышая его качество на +1 ступень!",
                DescriptionEn = "Reforges an inventory item, upgrading its quality tier by +1!",
                Color = ColorGood,
                SoundName = "Play_ui_item_drop"
            };

            // This entry and ForgeAnomaly are considered only while
            // Compat.QualityCompat.IsQualityLoaded is true, both in the Has...Enabled checks and
            // in RollEvent. Their templates exist even when they cannot be rolled.
            _definitions[ChaosEventType.VoidCorrosion] = new ChaosEventDefinition
            {
                Type = ChaosEventType.VoidCorrosion,
                Polarity = ChaosPolarity.Bad,
                TitleRu = "Коррозия пустоты",
                TitleEn = "Void Corrosion",
                DescriptionRu = "Энергия Пустоты разъедает качество одного из ваших артефактов!",
                DescriptionEn = "Void corruption degrades the quality tier of an item in your inventory!",
                Color = ColorBad,
                SoundName = "Play_nullifier_attack1_spawn"
            };
        }

        /// <summary>
        /// Returns the last executed copy of the type when one exists, so callers see the concrete
        /// outcome (item name, gold amount) instead of the generic text. Otherwise it falls back to
        /// the template. It returns null for a type without a template, such as
        /// ChaosEventType.None.
        /// </summary>
        public static ChaosEventDefinition? GetDisplayDefinition(ChaosEventType type)
        {
            if (_lastResults.TryGetValue(type, out var result))
            {
                return result;
            }
            return GetDefinition(type);
        }

        /// <summary>
        /// A plain lookup that returns the shared template or null. Callers must not modify the
        /// result, because it is the single instance that every later execution clones.
        /// </summary>
        public static ChaosEventDefinition? GetDefinition(ChaosEventType type)
        {
            if (_definitions.TryGetValue(type, out var def))
            {
                return def;
            }
            return null;
        }

        /// <summary>
        /// Leaves the per-type on/off decision to ModConfig.IsChaosEventAllowed. RollEvent and the
        /// Has...Enabled checks read the individual config entries directly instead.
        /// </summary>
        public static bool IsEventAllowed(ChaosEventType type)
        {
            return ModConfig.IsChaosEventAllowed(type);
        }

        /// <summary>
        /// True when at least one good event could be rolled. This list of flags must stay in step
        /// with the good list built in RollEvent. Otherwise CalculateChances could give good events
        /// a share while RollEvent finds none and returns None. ForgeAnomaly counts only while the
        /// Quality layer is loaded.
        /// </summary>
        public static bool HasAnyGoodEventsEnabled()
        {
            return ModConfig.AllowEventDoubleItem.Value ||
                   ModConfig.AllowEventTemporaryDuplicates.Value ||
                   ModConfig.AllowEventSpectralDuplicates.Value ||
                   ModConfig.AllowEventQualityCashback.Value ||
                   ModConfig.AllowEventDoubleGold.Value ||
                   ModConfig.AllowEventNextStageFreeRolls.Value ||
                   ModConfig.AllowEventKillEnemies30.Value ||
                   ModConfig.AllowEventAllyMirror.Value ||
                   ModConfig.AllowEventHeal50Percent.Value ||
                   ModConfig.AllowEventFriendlyClone.Value ||
                   ModConfig.AllowEventElementalAspectDrop.Value ||
                   ModConfig.AllowEventTierOddsBoost.Value ||
                   ModConfig.AllowEventAlliedDroneSquad.Value ||
                   (Compat.QualityCompat.IsQualityLoaded && ModConfig.AllowEventForgeAnomaly.Value);
        }

        /// <summary>
        /// The bad-side counterpart of HasAnyGoodEventsEnabled. It must likewise match the bad list
        /// in RollEvent, and VoidCorrosion counts only while the Quality layer is loaded.
        /// </summary>
        public static bool HasAnyBadEventsEnabled()
        {
            return ModConfig.AllowEventLoseGold30.Value ||
                   ModConfig.AllowEventCostIncrease10.Value ||
                   ModConfig.AllowEventRandomLunarOrVoid.Value ||
                   ModConfig.AllowEventTierDownSacrifice.Value ||
                   ModConfig.AllowEventNextSpinFiftyFifty.Value ||
                   ModConfig.AllowEventHallowedCurse.Value ||
                   ModConfig.AllowEventDamageHp30.Value ||
                   ModConfig.AllowEventConvertHpToBarrier.Value ||
                   ModConfig.AllowEventEnemyItemMimic.Value ||
                   ModConfig.AllowEventEvilClone.Value ||
                   ModConfig.AllowEventRandomStageArtifact.Value ||
                   ModConfig.AllowEventCombatShrineX2.Value ||
                   ModConfig.AllowEventLowGravityMoonX2.Value ||
                   ModConfig.AllowEventTierOddsPenalty.Value ||
                   ModConfig.AllowEventHostileDroneSquad.Value ||
                   (Compat.QualityCompat.IsQualityLoaded && ModConfig.AllowEventVoidCorrosion.Value);
        }

        /// <summary>
        /// Produces the good, neutral and bad percentages that RollEvent compares a 0–100 roll
        /// against. Normally each side's chance is its config base chance plus a shared Lunar/Void
        /// bonus. Clover stacks are then added on the good side and LunarBadLuck stacks on the bad
        /// side, and the remainder goes to neutral. A forced fifty-fifty overrides all of that.
        /// </summary>
        public static ChaosChances CalculateChances(CharacterMaster master, bool fiftyFiftyActive = false)
        {
            // With the system off, or no inventory to inspect, the result is 100% neutral, which
            // RollEvent turns into ChaosEventType.None.
            if (!ModConfig.IsChaosSystemActive || master == null || master.inventory == null)
            {
                return new ChaosChances(0f, 100f, 0f);
            }

            bool hasGood = HasAnyGoodEventsEnabled();
            bool hasBad = HasAnyBadEventsEnabled();

            // The forced split ignores items and config chances. When only one side has events
            // enabled, that side gets 100%, so the spin still produces an event instead of falling
            // into neutral.
            if (fiftyFiftyActive)
            {
                if (!hasGood && !hasBad)
                {
                    return new ChaosChances(0f, 100f, 0f);
                }
                if (!hasGood)
                {
                    return new ChaosChances(0f, 0f, 100f);
                }
                if (!hasBad)
                {
                    return new ChaosChances(100f, 0f, 0f);
                }
                return new ChaosChances(50f, 0f, 50f);
            }

            // Neither side can produce an event, so the whole range is neutral.
            if (!hasGood && !hasBad)
            {
                return new ChaosChances(0f, 100f, 0f);
            }

            // Count Lunar / Void items
            int lunarVoidCount = 0;
            // Each Clover stack raises the good chance, and each LunarBadLuck stack (counted in
            // purityCount) raises the bad chance, each by its own per-item config value.
            int cloverCount = 0;
            int purityCount = 0;

            // The inventory reads are wrapped in a try block. If one throws, the counts gathered
            // so far are kept and the chances are computed from them rather than failing.
            try
            {
                cloverCount = master.inventory.GetItemCountEffective(RoR2Content.Items.Clover.itemIndex);
                purityCount = master.inventory.GetItemCountEffective(RoR2Content.Items.LunarBadLuck.itemIndex);
                
                // Sums the effective stack counts of every Lunar item and every Void tier (1, 2, 3
                // and boss) the master has acquired. For example, 2 Lunar stacks and 1 VoidTier2
                // stack give a lunarVoidCount of 3.
                foreach (ItemIndex idx in master.inventory.itemAcquisitionOrder)
                {
                    ItemDef? def = ItemCatalog.GetItemDef(idx);
                    if (def == null) continue;
                    
                    int count = master.inventory.GetItemCountEffective(idx);
                    if (count > 0)
                    {
                        if (def.tier == ItemTier.Lunar) lunarVoidCount += count;
                        else if (def.tier == ItemTier.VoidTier1 || def.tier == ItemTier.VoidTier2 || def.tier == ItemTier.VoidTier3 || def.tier == ItemTier.VoidBoss) lunarVoidCount += count;
                    }
                }
            }
            catch { }

            // The Lunar/Void bonus is added to both sides and is capped. With a per-item value of
            // 2 and a cap of 10, 3 stacks give 6, while 7 stacks would give 14 and are cut to 10.
            float passiveBonus = Mathf.Min(ModConfig.MaxLunarVoidBonusCap.Value, lunarVoidCount * ModConfig.LunarVoidChancePerItem.Value);

            // A side with no enabled events gets 0 whatever its bonuses. Example: a base good
            // chance of 10, a passive bonus of 6 and 2 Clovers at 5 each give 26. A base bad
            // chance of 10 with the same bonus and no LunarBadLuck gives 16.
            float goodChance = hasGood ? (ModConfig.BaseGoodEventChance.Value + passiveBonus + (cloverCount * ModConfig.CloverBonusPerItem.Value)) : 0f;
            float badChance = hasBad ? (ModConfig.BaseBadEventChance.Value + passiveBonus + (purityCount * ModConfig.PurityPenaltyPerItem.Value)) : 0f;

            // Negative config values could push a chance below zero. Clamping keeps both shares
            // non-negative, so the cumulative bands in RollEvent stay in order.
            goodChance = Mathf.Max(0f, goodChance);
            badChance = Mathf.Max(0f, badChance);

            // When the two sides together reach 100 or more, they are scaled to sum to exactly 100
            // and neutral becomes 0. Example: good 70 and bad 50 make 120, so good becomes 58.33
            // and bad becomes 41.67.
            if (goodChance + badChance >= 100f)
            {
                float total = goodChance + badChance;
                goodChance = (goodChance / total) * 100f;
                badChance = (badChance / total) * 100f;
                return new ChaosChances(goodChance, 0f, badChance);
            }

            // Neutral takes whatever is left, so 26 good and 16 bad leave 58.
            float neutralPercent = 100f - (goodChance + badChance);

            return new ChaosChances(goodChance, neutralPercent, badChance);
        }

        /// <summary>
        /// Draws one event from the percentages. A roll in [0, 100) below GoodPercent picks a good
        /// event, a roll below GoodPercent + BadPercent picks a bad one, and anything higher yields
        /// None. With 26/58/16, a roll of 30 lands in the bad band (26 to 42) and a roll of 50 is
        /// neutral. A supplied Xoroshiro128Plus drives both the band roll and the event pick;
        /// without one, UnityEngine.Random is used.
        /// </summary>
        public static ChaosEventType RollEvent(ChaosChances chances, Xoroshiro128Plus? rng = null)
        {
            if (!ModConfig.IsChaosSystemActive)
            {
                return ChaosEventType.None;
            }

            // Only the good and bad percentages are read here. The neutral share is never
            // consulted, so neutral is whatever lies above good plus bad.
            float roll = rng != null ? rng.RangeFloat(0f, 100f) : UnityEngine.Random.Range(0f, 100f);

            if (roll < chances.GoodPercent)
            {
                // The candidates are rebuilt from the current config on every roll, and each
                // enabled event has equal weight. These flags and the Quality guard must match
                // HasAnyGoodEventsEnabled.
                List<ChaosEventType> goodEvents = new List<ChaosEventType>();
                if (ModConfig.AllowEventDoubleItem.Value) goodEvents.Add(ChaosEventType.DoubleItem);
                if (ModConfig.AllowEventTemporaryDuplicates.Value) goodEvents.Add(ChaosEventType.TemporaryDuplicates);
                if (ModConfig.AllowEventSpectralDuplicates.Value) goodEvents.Add(ChaosEventType.SpectralDuplicates);
                if (ModConfig.AllowEventQualityCashback.Value) goodEvents.Add(ChaosEventType.QualityCashback);
                if (ModConfig.AllowEventDoubleGold.Value) goodEvents.Add(ChaosEventType.DoubleGold);
                if (ModConfig.AllowEventNextStageFreeRolls.Value) goodEvents.Add(ChaosEventType.NextStageFreeRolls);
                if (ModConfig.AllowEventKillEnemies30.Value) goodEvents.Add(ChaosEventType.KillEnemies30);
                if (ModConfig.AllowEventAllyMirror.Value) goodEvents.Add(ChaosEventType.AllyMirror);
                if (ModConfig.AllowEventHeal50Percent.Value) goodEvents.Add(ChaosEventType.Heal50Percent);
                if (ModConfig.AllowEventFriendlyClone.Value) goodEvents.Add(ChaosEventType.FriendlyClone);
                if (ModConfig.AllowEventElementalAspectDrop.Value) goodEvents.Add(ChaosEventType.ElementalAspectDrop);
                if (ModConfig.AllowEventTierOddsBoost.Value) goodEvents.Add(ChaosEventType.TierOddsBoost);
                if (ModConfig.AllowEventAlliedDroneSquad.Value) goodEvents.Add(ChaosEventType.AlliedDroneSquad);
                if (Compat.QualityCompat.IsQualityLoaded && ModConfig.AllowEventForgeAnomaly.Value) goodEvents.Add(ChaosEventType.ForgeAnomaly);

                // When no good event is enabled, the roll yields None instead of moving on to the
                // bad band.
                if (goodEvents.Count == 0) return ChaosEventType.None;
                // RangeInt and the integer overload of Random.Range both exclude the upper bound,
                // so idx is always a valid index into the list.
                int idx = rng != null ? rng.RangeInt(0, goodEvents.Count) : UnityEngine.Random.Range(0, goodEvents.Count);
                return goodEvents[idx];
            }
            else if (roll < (chances.GoodPercent + chances.BadPercent))
            {
                // Bad candidates are built the same way with equal weights, and these flags must
                // match HasAnyBadEventsEnabled.
                List<ChaosEventType> badEvents = new List<ChaosEventType>();
                if (ModConfig.AllowEventLoseGold30.Value) badEvents.Add(ChaosEventType.LoseGold30);
                if (ModConfig.AllowEventCostIncrease10.Value) badEvents.Add(ChaosEventType.CostIncrease10);
                if (ModConfig.AllowEventRandomLunarOrVoid.Value) badEvents.Add(ChaosEventType.RandomLunarOrVoid);
                if (ModConfig.AllowEventTierDownSacrifice.Value) badEvents.Add(ChaosEventType.TierDownSacrifice);
                if (ModConfig.AllowEventNextSpinFiftyFifty.Value) badEvents.Add(ChaosEventType.NextSpinFiftyFifty);
                if (ModConfig.AllowEventHallowedCurse.Value) badEvents.Add(ChaosEventType.HallowedCurse);
                if (ModConfig.AllowEventDamageHp30.Value) badEvents.Add(ChaosEventType.DamageHp30);
                if (ModConfig.AllowEventConvertHpToBarrier.Value) badEvents.Add(ChaosEventType.ConvertHpToBarrier);
                if (ModConfig.AllowEventEnemyItemMimic.Value) badEvents.Add(ChaosEventType.EnemyItemMimic);
                if (ModConfig.AllowEventEvilClone.Value) badEvents.Add(ChaosEventType.EvilClone);
                if (ModConfig.AllowEventRandomStageArtifact.Value) badEvents.Add(ChaosEventType.RandomStageArtifact);
                if (ModConfig.AllowEventCombatShrineX2.Value) badEvents.Add(ChaosEventType.CombatShrineX2);
                if (ModConfig.AllowEventLowGravityMoonX2.Value) badEvents.Add(ChaosEventType.LowGravityMoonX2);
                if (ModConfig.AllowEventTierOddsPenalty.Value) badEvents.Add(ChaosEventType.TierOddsPenalty);
                if (ModConfig.AllowEventHostileDroneSquad.Value) badEvents.Add(ChaosEventType.HostileDroneSquad);
                if (Compat.QualityCompat.IsQualityLoaded && ModConfig.AllowEventVoidCorrosion.Value) badEvents.Add(ChaosEventType.VoidCorrosion);

                if (badEvents.Count == 0) return ChaosEventType.None;
                int idx = rng != null ? rng.RangeInt(0, badEvents.Count) : UnityEngine.Random.Range(0, badEvents.Count);
                return badEvents[idx];
            }

            // A roll at or above GoodPercent + BadPercent is the neutral outcome.
            return ChaosEventType.None;
        }

        /// <summary>
        /// Applies a rolled event to a master on the server. The template is cloned and stored in
        /// _lastResults before the effect runs. Each case may then rewrite the clone's Description
        /// with the concrete outcome. Afterwards a colored line with the title and description is
        /// broadcast under the player's display name. wonItem supplies the item and tier the spin
        /// produced, and currentRollCost is the price used by QualityCashback.
        /// </summary>
        public static void ExecuteEvent(CharacterMaster master, ChaosEventType eventType, RouletteItemEntry wonItem, int currentRollCost)
        {
            // Every effect changes server-owned game state, so any process that is not the server
            // does nothing here.
            if (!NetworkServer.active)
            {
                return;
            }

            if (!ModConfig.IsChaosSystemActive || master == null || eventType == ChaosEventType.None)
            {
                return;
            }

            // A type without a template, None included, ends here without any broadcast.
            var originalDef = GetDefinition(eventType);
            if (originalDef == null)
            {
                return;
            }

            // The clone is registered before the switch runs. If an effect throws,
            // GetDisplayDefinition still returns this copy with whatever description it held at
            // that point.
            var clonedDef = originalDef.Clone();
            _lastResults[eventType] = clonedDef;

            // Effect failures are logged and swallowed so the broadcast below still runs.
            try
            {
                switch (eventType)
                {
                    case ChaosEventType.DoubleItem:
                        {
                            // GetValidTargetItem falls back through several sources down to a
                            // fixed item. The None check covers the case where even the last of
                            // them has no index.
                            ItemIndex targetItem = GetValidTargetItem(master, wonItem);
                            if (targetItem != ItemIndex.None)
                            {
                                master.inventory.GiveItemPermanent(targetItem, 1);
                                PushLocalPickupNotification(master, PickupCatalog.FindPickupIndex(targetItem));
                                string itemName = GetItemName(targetItem);
                                clonedDef.Description = $"Получена вторая копия: <b>{itemName}</b>!";
                            }
                            break;
                        }
                    case ChaosEventType.TemporaryDuplicates:
                        {
                            ItemIndex targetItem = GetValidTargetItem(master, wonItem);
                            if (targetItem != ItemIndex.None)
                            {
                                // Adds 10 temporary stacks for 60 seconds through RouletteManager.
                                // These numbers must match the template text.
                                RouletteManager.Instance.GrantTemporaryItems(master, targetItem, 10, 60.0f);
                                string itemName = GetItemName(targetItem);
                                clonedDef.Description = $"Получено +10 временных копий: <b>{itemName}</b> (на 60 сек)!";
                            }
                            break;
                        }
                    case ChaosEventType.SpectralDuplicates:
                        {
                            ItemIndex targetItem = GetValidTargetItem(master, wonItem);
                            if (targetItem != ItemIndex.None)
                            {
                                RouletteManager.Instance.GrantSpectralItems(master, targetItem, 5);
                                string itemName = GetItemName(targetItem);
                                clonedDef.Description = $"Получено +5 спектральных копий: <b>{itemName}</b> (до конца этапа)!";
                            }
                            break;
                        }
                    case ChaosEventType.QualityCashback:
                        {
                            // Refund multipliers by won tier: Common 2, Uncommon 4, Legendary 6,
                            // Boss and both aspect tiers 8, Equipment 3, QualityEquipment 4. Any
                            // other tier gets 2.
                            int multiplier;
                            switch (wonItem.TierType)
                            {
                                case RouletteTierType.Common: multiplier = 2; break;
                                case RouletteTierType.Uncommon: multiplier = 4; break;
                                case RouletteTierType.Legendary: multiplier = 6; break;
                                case RouletteTierType.Boss: multiplier = 8; break;
                                case RouletteTierType.ZetAspects: multiplier = 8; break;
                                case RouletteTierType.VanillaAspect: multiplier = 8; break;
                                case RouletteTierType.Equipment: multiplier = 3; break;
                                case RouletteTierType.QualityEquipment: multiplier = 4; break;
                                default: multiplier = 2; break;
                            }

                            // Example: a roll cost of 45 on a Legendary win gives 45 × 6 = 270
                            // gold.
                            uint refund = (uint)(currentRollCost * multiplier);
                            master.GiveMoney(refund);
                            clonedDef.Description = $"Возврат ${refund} (x{multiplier} за {wonItem.TierLabel})!";
                            break;
                        }
                    case ChaosEventType.DoubleGold:
                        {
                            // Reading the balance first and then giving the same amount doubles
                            // it, so 150 becomes 300 and a balance of 0 stays 0.
                            uint currentMoney = master.money;
                            master.GiveMoney(currentMoney);
                            clonedDef.Description = $"Баланс золота удвоен (+${currentMoney})!";
                            break;
                        }
                    case ChaosEventType.NextStageFreeRolls:
                        {
                            // The per-player server state is what the server acts on. When this
                            // master belongs to the local process, the RouletteManager instance
                            // fields are raised too, so that local copy matches. CostIncrease10
                            // and NextSpinFiftyFifty follow the same pattern.
                            var state = RouletteManager.GetServerState(master);
                            state.PendingFreeRollsNextStage += 3;
                            if (NetworkHelper.IsLocalMaster(master))
                            {
                                RouletteManager.Instance.PendingFreeRollsNextStage += 3;
                            }
                            break;
                        }
                    case ChaosEventType.KillEnemies30:
                        {
                            // Kills 30% of the living non-boss monsters, rounded up.
                            KillMapMonstersPercent(master, 0.30f);
                            break;
                        }
                    case ChaosEventType.AllyMirror:
                        {
                            // Returns the copied item's name, with quality and ally name where
                            // known. An empty string means nothing was granted, and it selects the
                            // generic description below.
                            string copiedItem = MirrorAllyItem(master, wonItem.TierType);
                            if (!string.IsNullOrEmpty(copiedItem))
                            {
                                clonedDef.Description = $"Скопирован предмет: <b>{copiedItem}</b>!";
                            }
                            else
                            {
                                clonedDef.Description = "Скопирован предмет того же тира у напарника!";
                            }
                            break;
                        }
                    case ChaosEventType.Heal50Percent:
                        {
                            var body = master.GetBody();
                            if (body != null && body.healthComponent != null)
                            {
                                // Heals half of the body's maximum health through HealFraction. A
                                // master without a body gets nothing, but the event is still
                                // announced.
                                body.healthComponent.HealFraction(0.50f, default);
                            }
                            break;
                        }
                    case ChaosEventType.FriendlyClone:
                        {
                            // Spawns a copy of the player's character on the player team, carrying
                            // a copy of the player's items.
                            SpawnDoppelganger(master, TeamIndex.Player);
                            break;
                        }
                    case ChaosEventType.ElementalAspectDrop:
                        {
                            string aspectName = ExecuteElementalAspect(master);
                            if (!string.IsNullOrEmpty(aspectName))
                            {
                                clonedDef.Description = aspectName;
                            }
                            break;
                        }
                    case ChaosEventType.TierOddsBoost:
                        {
                            string boostDesc = ExecuteTierOddsBoost(master);
                            if (!string.IsNullOrEmpty(boostDesc))
                            {
                                clonedDef.Description = boostDesc;
                            }
                            break;
                        }
                    case ChaosEventType.ForgeAnomaly:
                        {
                            // The Quality layer picks and upgrades the item, then reports its name
                            // and new tier. The tier's color is converted to an RGB hex string for
                            // the rich-text color tag.
                            if (Compat.QualityCompat.UpgradeItemQualityInInventory(master, out string itemName, out Compat.QualityTierCompat newTier))
                            {
                                string tierName = Compat.QualityCompat.GetQualityName(newTier);
                                string tierHex = ColorUtility.ToHtmlStringRGB(Compat.QualityCompat.GetQualityColor(newTier));
                                clonedDef.Description = Localization.Format("Предмет <b>{0}</b> перекован до уровня <color=#{1}><b>{2}</b></color>!", "Item <b>{0}</b> reforged to <color=#{1}><b>{2}</b></color> quality!", itemName, tierHex, tierName);
                            }
                            else
                            {
                                clonedDef.Description = Localization.Get("Кузнечная аномалия не нашла предметов для улучшения качества в инвентаре.", "Forge Anomaly found no eligible items to upgrade in inventory.");
                            }
                            break;
                        }
                    case ChaosEventType.AlliedDroneSquad:
                        {
                            string summonDesc = ExecuteAlliedDrones(master);
                            if (!string.IsNullOrEmpty(summonDesc))
                            {
                                clonedDef.Description = summonDesc;
                            }
                            break;
                        }
                    // Bad Events
                    case ChaosEventType.LoseGold30:
                        {
                            // The cast to uint truncates: a balance of 99 loses 29 (99 × 0.30 =
                            // 29.7) and keeps 70. Because lost never exceeds the balance, the
                            // unsigned subtraction cannot wrap.
                            uint lost = (uint)(master.money * 0.30f);
                            master.money -= lost;
                            clonedDef.Description = $"Потеряно ${lost} (30% баланса)!";
                            break;
                        }
                    case ChaosEventType.CostIncrease10:
                        {
                            var state = RouletteManager.GetServerState(master);
                            // Each hit adds 0.10 to the cost penalty, so two hits give +0.20
                            // rather than compounding.
                            state.ChaosCostPenaltyMultiplier += 0.10f;
                            if (NetworkHelper.IsLocalMaster(master))
                            {
                                RouletteManager.Instance.ChaosCostPenaltyMultiplier += 0.10f;
                            }
                            break;
                        }
                    case ChaosEventType.RandomLunarOrVoid:
                        {
                            // Only a message of kind EnforceLunarVoidSpin is sent to this master
                            // here. The description is fixed text because no outcome is known at
                            // this point.
                            TriggerMandatoryLunarVoidSpinServer(master);
                            clonedDef.Description = Localization.Get("Запущена обязательная фиолетово-синяя крутка!", "Triggered mandatory Void/Lunar roulette spin!");
                            break;
                        }
                    case ChaosEventType.TierDownSacrifice:
                        {
                            // Removes one removable stack from the tier below the won tier. When
                            // the player has no such item, nothing is lost and the description
                            // says so.
                            string sacrificedItem = SacrificeTierDownItem(master, wonItem.TierType);
                            if (!string.IsNullOrEmpty(sacrificedItem))
                            {
                                clonedDef.Description = $"Потерян предмет: <color=#FF6666><b>{sacrificedItem}</b></color>!";
                            }
                            else
                            {
                                clonedDef.Description = "Нет предметов подходящего тира для пожертвования!";
                            }
                            break;
                        }
                    case ChaosEventType.NextSpinFiftyFifty:
                        {
                            var state = RouletteManager.GetServerState(master);
                            // This is a flag, not a count, so several hits before the next spin
                            // still give a single forced split.
                            state.FiftyFiftyActive = true;
                            if (NetworkHelper.IsLocalMaster(master))
                            {
                                RouletteManager.Instance.FiftyFiftyActive = true;
                            }
                            break;
                        }
                    case ChaosEventType.HallowedCurse:
                        {
                            string curseItem = GrantHallowedOrCurseItem(master);
                            if (!string.IsNullOrEmpty(curseItem))
                            {
                                clonedDef.Description = $"Получено проклятие: <color=#FF4444><b>{curseItem}</b></color>!";
                            }
                            else
                            {
                                clonedDef.Description = "Получен предмет-проклятие!";
                            }
                            break;
                        }
                    case ChaosEventType.DamageHp30:
                        {
                            var body = master.GetBody();
                            if (body != null && body.healthComponent != null)
                            {
                                HealthComponent health = body.healthComponent;
                                // Dead bodies and bodies already at or below 1 combined health are
                                // skipped, so this event can never finish off the player.
                                if (health.alive && health.combinedHealth > 1.0f)
                                {
                                    float maxDamageAllowed = Mathf.Max(0f, health.combinedHealth - 1.0f);
                                    // The damage is 30% of the current combined health (health
                                    // plus shield and barrier), limited so at least 1 remains.
                                    // Example: 200 combined gives min(60, 199) = 60, and 1.2
                                    // combined gives min(0.36, 0.2) = 0.2. NonLethal is set as a
                                    // further guard against death.
                                    float targetDamage = Mathf.Min(health.combinedHealth * 0.30f, maxDamageAllowed);
                                    
                                    if (targetDamage > 0f)
                                    {
                                        health.TakeDamage(new DamageInfo
                                        {
                                            damage = targetDamage,
                                            position = body.corePosition,
                                            damageType = DamageType.NonLethal
                                        });
                                    }
                                }
                            }
                            break;
                        }
                    case ChaosEventType.ConvertHpToBarrier:
                        {
                            var body = master.GetBody();
                            if (body != null && body.healthComponent != null)
                            {
                                float currentHp = body.healthComponent.health;
                                // Example: with 120 health, 0 barrier and a fullBarrier of 100,
                                // health becomes 1 and barrier becomes min(100, 119) = 100, so the
                                // 19 above fullBarrier is lost. At 1 health or less nothing
                                // changes.
                                if (currentHp > 1.0f)
                                {
                                    float stolenHp = currentHp - 1.0f;
                                    body.healthComponent.health = 1.0f;
                                    body.healthComponent.barrier = Mathf.Min(body.healthComponent.fullBarrier, body.healthComponent.barrier + stolenHp);
                                }
                            }
                            break;
                        }
                    case ChaosEventType.EnemyItemMimic:
                        {
                            // Items are copied, not moved, so the player's stacks stay as they
                            // were.
                            MimicItemsToEnemy(master);
                            break;
                        }
                    case ChaosEventType.EvilClone:
                        {
                            // The hostile counterpart of FriendlyClone: the same spawn and item
                            // copy, but on the monster team.
                            SpawnDoppelganger(master, TeamIndex.Monster);
                            break;
                        }
                    case ChaosEventType.RandomStageArtifact:
                        {
                            string artifactName = ExecuteRandomStageArtifact(master);
                            if (!string.IsNullOrEmpty(artifactName))
                            {
                                clonedDef.Description = artifactName;
                            }
                            break;
                        }
                    case ChaosEventType.CombatShrineX2:
                        {
                            string shrineDesc = ExecuteCombatShrineX2(master);
                            if (!string.IsNullOrEmpty(shrineDesc))
                            {
                                clonedDef.Description = shrineDesc;
                            }
                            break;
                        }
                    case ChaosEventType.LowGravityMoonX2:
                        {
                            string moonDesc = ExecuteLowGravityMoonX2(master);
                            if (!string.IsNullOrEmpty(moonDesc))
                            {
                                clonedDef.Description = moonDesc;
                            }
                            break;
                        }
                    case ChaosEventType.TierOddsPenalty:
                        {
                            string penaltyDesc = ExecuteTierOddsPenalty(master);
                            if (!string.IsNullOrEmpty(penaltyDesc))
                            {
                                clonedDef.Description = penaltyDesc;
                            }
                            break;
                        }
                    case ChaosEventType.HostileDroneSquad:
                        {
                            string droneDesc = ExecuteHostileDrones(master);
                            if (!string.IsNullOrEmpty(droneDesc))
                            {
                                clonedDef.Description = droneDesc;
                            }
                            break;
                        }
                    case ChaosEventType.VoidCorrosion:
                        {
                            if (Compat.QualityCompat.DowngradeItemQualityInInventory(master, out string itemName, out Compat.QualityTierCompat oldTier, out Compat.QualityTierCompat newTier))
                            {
                                string newTierName = newTier == Compat.QualityTierCompat.None ? Localization.Get("Базовое (без качества)", "Base (No Quality)") : Compat.QualityCompat.GetQualityName(newTier);
                                string oldTierName = Compat.QualityCompat.GetQualityName(oldTier);
                                clonedDef.Description = Localization.Format("Предмет <color=#FF6666><b>{0}</b></color> подвергся порче: {1} -> {2}!", "Item <color=#FF6666><b>{0}</b></color> corrupted: {1} -> {2}!", itemName, oldTierName, newTierName);
                            }
                            else
                            {
                                clonedDef.Description = Localization.Get("Коррозия пустоты не нашла качественных предметов в инвентаре и рассеялась!", "Void Corrosion found no high-quality items in inventory and dissipated!");
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged rather than rethrown, so one broken effect does not stop
                // the announcement below.
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception executing Chaos event {eventType}: {ex}");
            }

            // Announcement failures are swallowed because the effect has already been applied.
            try
            {
                // Good events get a green rich-text color and bad events a red one, and the
                // bracketed label shows the polarity. The player's display name is passed
                // separately to ServerEvents.Broadcast.
                string color = clonedDef.Polarity == ChaosPolarity.Good ? "#4ADE80" : "#F87171";
                string polarityLabel = clonedDef.Polarity == ChaosPolarity.Good ? Localization.Get("УДАЧА", "FORTUNE") : Localization.Get("БЕДСТВИЕ", "CALAMITY");
                string rouletteLabel = Localization.Get("Рулетка", "Roulette");
                string displayName = PlayerUtil.GetMasterDisplayName(master);
                ServerEvents.Broadcast($"<color={color}>[{rouletteLabel} | {polarityLabel}] <b>{clonedDef.Title}</b>: {clonedDef.Description}</color>", displayName);
            }
            catch { }
        }

        /// <summary>
        /// Picks killCount distinct monsters at random from the living, non-boss members of the
        /// monster team. Each one is killed through Suicide, with the given master's body object
        /// (null when it has no body) passed as the killer.
        /// </summary>
        private static void KillMapMonstersPercent(CharacterMaster attacker, float percent)
        {
            ReadOnlyCollection<TeamComponent> monsters = TeamComponent.GetTeamMembers(TeamIndex.Monster);
            List<HealthComponent> eligible = new List<HealthComponent>();

            foreach (TeamComponent tc in monsters)
            {
                if (tc == null || tc.body == null || tc.body.healthComponent == null) continue;
                if (!tc.body.healthComponent.alive) continue;
                // Bodies flagged as bosses are excluded, so this event never removes them.
                if (tc.body.isBoss) continue;

                eligible.Add(tc.body.healthComponent);
            }

            // Ceiling rounding means any non-empty list loses at least one monster. For example, 7
            // eligible × 0.30 = 2.1 gives 3, 1 eligible gives 1, and 0 gives 0.
            int killCount = Mathf.CeilToInt(eligible.Count * percent);
            GameObject attackerObj = attacker.GetBodyObject();

            for (int i = 0; i < killCount && eligible.Count > 0; i++)
            {
                int index = UnityEngine.Random.Range(0, eligible.Count);
                // Removing the chosen entry after each kill keeps the same monster from being
                // picked twice.
                eligible[index].Suicide(attackerObj, attackerObj, DamageType.Generic);
                eligible.RemoveAt(index);
            }
        }

        /// <summary>
        /// Decides which item the duplicate events give. It first tries the won item, if it is a
        /// visible item with a tier. Next comes a random visible, tiered item the player holds at
        /// least one of, then an item from a fresh ItemPoolHelper roll, and lastly Syringe. Hidden
        /// and NoTier items are rejected at every step.
        /// </summary>
        private static ItemIndex GetValidTargetItem(CharacterMaster master, RouletteItemEntry wonItem)
        {
            if (wonItem?.PickupDef != null && wonItem.PickupDef.itemIndex != ItemIndex.None)
            {
                ItemDef? def = ItemCatalog.GetItemDef(wonItem.PickupDef.itemIndex);
                if (def != null && !def.hidden && def.tier != ItemTier.NoTier)
                {
                    return wonItem.PickupDef.itemIndex;
                }
            }

            // An equipment win has no itemIndex, so it reaches this fallback and duplicates
            // something from the inventory instead.
            if (master != null && master.inventory != null)
            {
                List<ItemIndex> acquiredItems = new List<ItemIndex>();
                foreach (ItemIndex idx in master.inventory.itemAcquisitionOrder)
                {
                    ItemDef? def = ItemCatalog.GetItemDef(idx);
                    if (def == null || def.hidden || def.tier == ItemTier.NoTier)
                    {
                        continue;
                    }
                    if (master.inventory.GetItemCountEffective(idx) > 0)
                    {
                        acquiredItems.Add(idx);
                    }
                }

                if (acquiredItems.Count > 0)
                {
                    return acquiredItems[UnityEngine.Random.Range(0, acquiredItems.Count)];
                }
            }

            // This asks ItemPoolHelper for a roll given only the master, and the result is checked
            // against the same visibility and tier rules.
            var fallbackEntry = ItemPoolHelper.RollRandomEntry(null, null, null, master);
            if (fallbackEntry?.PickupDef != null && fallbackEntry.PickupDef.itemIndex != ItemIndex.None)
            {
                ItemDef? def = ItemCatalog.GetItemDef(fallbackEntry.PickupDef.itemIndex);
                if (def != null && !def.hidden && def.tier != ItemTier.NoTier)
                {
                    return fallbackEntry.PickupDef.itemIndex;
                }
            }
            
            // The last resort when every earlier source fails.
            return RoR2Content.Items.Syringe.itemIndex;
        }

        /// <summary>
        /// Builds a readable item name for broadcast text. It tries the localized name token, then
        /// the internal name, then a generic word, and it never throws.
        /// </summary>
        public static string GetItemName(ItemIndex itemIndex)
        {
            if (itemIndex == ItemIndex.None) return Localization.Get("Неизвестный предмет", "Unknown Item");
            try
            {
                ItemDef? def = ItemCatalog.GetItemDef(itemIndex);
                if (def != null)
                {
                    if (!string.IsNullOrEmpty(def.nameToken))
                    {
                        string localized = Language.GetString(def.nameToken);
                        // When Language.GetString returns the token itself, no translation exists,
                        // so that result is not used.
                        if (!string.IsNullOrEmpty(localized) && localized != def.nameToken)
                        {
                            // Strips inline <sprite ...> tags from the localized name, so "<sprite
                            // name=x> Name" becomes "Name".
                            return System.Text.RegularExpressions.Regex.Replace(localized, "<sprite\\b[^>]*>", "").Trim();
                        }
                    }
                    // An internal name starting with ITEM_ reads like an untranslated token, so it
                    // is skipped in favor of the generic fallback.
                    if (!string.IsNullOrEmpty(def.name) && !def.name.StartsWith("ITEM_", StringComparison.OrdinalIgnoreCase))
                    {
                        return def.name;
                    }
                }
                return Localization.Get("Предмет", "Item");
            }
            catch { return Localization.Get("Предмет", "Item"); }
        }

        /// <summary>
        /// Gives the player a copy of an item from the won tier. One other player is picked at
        /// random; if that ally holds matching items, one of them is copied and its name is
        /// returned with its quality tier and the ally's name. With no ally, or when the chosen
        /// ally has nothing of that tier, a random item from the tier's pool is given instead,
        /// without trying other allies. An empty string comes back only when both paths fail.
        /// </summary>
        private static string MirrorAllyItem(CharacterMaster master, RouletteTierType tier)
        {
            List<CharacterMaster> allies = new List<CharacterMaster>();
            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
            {
                // Excludes the caller's own master and any master without an inventory.
                if (pcmc != null && pcmc.master != null && pcmc.master != master && pcmc.master.inventory != null)
                {
                    allies.Add(pcmc.master);
                }
            }

            ItemIndex chosenItem = ItemIndex.None;
            string allyName = "";
            if (allies.Count > 0)
            {
                CharacterMaster targetAlly = allies[UnityEngine.Random.Range(0, allies.Count)];
                List<ItemIndex> acquired = new List<ItemIndex>();
                foreach (ItemIndex idx in targetAlly.inventory.itemAcquisitionOrder)
                {
                    ItemDef? def = ItemCatalog.GetItemDef(idx);
                    // The ally's items are only read, never removed. Candidates come from
                    // acquisition order with no stack-count check.
                    if (def == null || def.hidden || def.tier == ItemTier.NoTier) continue;
                    if (MatchesTier(def.tier, tier))
                    {
                        acquired.Add(idx);
                    }
                }
                if (acquired.Count > 0)
                {
                    chosenItem = acquired[UnityEngine.Random.Range(0, acquired.Count)];
                    CharacterBody allyBody = targetAlly.GetBody();
                    // This stays empty when the ally has no body, which drops the "from" part of
                    // the returned text.
                    allyName = allyBody != null ? allyBody.GetUserName() : "";
                }
            }

            if (chosenItem != ItemIndex.None)
            {
                master.inventory.GiveItemPermanent(chosenItem, 1);
                PushLocalPickupNotification(master, PickupCatalog.FindPickupIndex(chosenItem));
                string name = GetItemName(chosenItem);
                // The quality suffix is added only when the Quality layer is loaded and the item's
                // tier is not None, giving text like "Name [Tier]".
                if (Compat.QualityCompat.IsQualityLoaded)
                {
                    Compat.QualityTierCompat q = Compat.QualityCompat.GetQualityTier(chosenItem);
                    if (q != Compat.QualityTierCompat.None)
                    {
                        name += " [" + Compat.QualityCompat.GetQualityName(q) + "]";
                    }
                }
                // Formats the result as "name (from ally)" when the ally's name is known.
                return string.IsNullOrEmpty(allyName) ? name : Localization.Format("{0} (у {1})", "{0} (from {1})", name, allyName);
            }

            // The pool fallback returns only the item name, with no quality suffix or ally name.
            List<PickupIndex>? list = ItemPoolHelper.GetListForTier(tier);
            if (list != null && list.Count > 0)
            {
                PickupIndex randomPickup = list[UnityEngine.Random.Range(0, list.Count)];
                PickupDef? pickupDef = PickupCatalog.GetPickupDef(randomPickup);
                if (pickupDef != null)
                {
                    master.inventory.GiveItemPermanent(pickupDef.itemIndex, 1);
                    PushLocalPickupNotification(master, randomPickup);
                    return GetItemName(pickupDef.itemIndex);
                }
            }
            return "";
        }

        /// <summary>
        /// Maps a roulette tier to the item tiers that count as the same tier for AllyMirror. Both
        /// aspect tiers accept Boss or Tier3 items, and Void accepts all four Void tiers. Unlisted
        /// tiers, such as Equipment, fall back to Tier1.
        /// </summary>
        private static bool MatchesTier(ItemTier itemTier, RouletteTierType tierType)
        {
            switch (tierType)
            {
                case RouletteTierType.Common: return itemTier == ItemTier.Tier1;
                case RouletteTierType.Uncommon: return itemTier == ItemTier.Tier2;
                case RouletteTierType.Legendary: return itemTier == ItemTier.Tier3;
                case RouletteTierType.Boss: return itemTier == ItemTier.Boss;
                case RouletteTierType.ZetAspects: return itemTier == ItemTier.Boss || itemTier == ItemTier.Tier3;
                case RouletteTierType.VanillaAspect: return itemTier == ItemTier.Boss || itemTier == ItemTier.Tier3;
                case RouletteTierType.Lunar: return itemTier == ItemTier.Lunar;
                case RouletteTierType.Void: return itemTier == ItemTier.VoidTier1 || itemTier == ItemTier.VoidTier2 || itemTier == ItemTier.VoidTier3 || itemTier == ItemTier.VoidBoss;
                default: return itemTier == ItemTier.Tier1;
            }
        }

        /// <summary>
        /// Sends the EnforceLunarVoidSpin message to the given master through
        /// ServerEvents.SendToTarget. A null master, or a process that is not the server, sends
        /// nothing.
        /// </summary>
        public static void TriggerMandatoryLunarVoidSpinServer(CharacterMaster master)
        {
            if (master == null || !NetworkServer.active)
            {
                return;
            }

            // The message kind is sent as the enum's int value.
            var eventMsg = new ClientEventMessage
            {
                kind = (int)ClientEventMessageKind.EnforceLunarVoidSpin
            };

            ServerEvents.SendToTarget(master, eventMsg);
        }

        /// <summary>
        /// Gives one random Void or Lunar item, with even odds between the two pools. When the Void
        /// pool was chosen but is missing or empty, the Lunar pool is used. Returns the item's
        /// name, or an empty string if no pool yields a pickup.
        /// </summary>
        private static string GrantRandomLunarOrVoid(CharacterMaster master)
        {
            List<PickupIndex>? drawPool;
            if (UnityEngine.Random.value > 0.5f)
            {
                drawPool = ItemPoolHelper.GetListForTier(RouletteTierType.Void);
            }
            else
            {
                drawPool = ItemPoolHelper.GetListForTier(RouletteTierType.Lunar);
            }

            if (drawPool == null || drawPool.Count == 0)
            {
                drawPool = ItemPoolHelper.GetListForTier(RouletteTierType.Lunar);
            }

            if (drawPool != null && drawPool.Count > 0)
            {
                PickupIndex randomPickup = drawPool[UnityEngine.Random.Range(0, drawPool.Count)];
                PickupDef? pickupDef = PickupCatalog.GetPickupDef(randomPickup);
                if (pickupDef != null)
                {
                    master.inventory.GiveItemPermanent(pickupDef.itemIndex, 1);
                    PushLocalPickupNotification(master, randomPickup);
                    return GetItemName(pickupDef.itemIndex);
                }
            }
            return "";
        }

        /// <summary>
        /// Removes one permanent stack of a random item from the tier below the won one. Legendary,
        /// Boss and both aspect tiers map to Tier2; everything else, including Common, Uncommon and
        /// Equipment, maps to Tier1. Returns the lost item's name or an empty string.
        /// </summary>
        private static string SacrificeTierDownItem(CharacterMaster master, RouletteTierType wonTier)
        {
            ItemTier targetTierDown = ItemTier.Tier1;
            switch (wonTier)
            {
                case RouletteTierType.Legendary: targetTierDown = ItemTier.Tier2; break;
                case RouletteTierType.Boss: targetTierDown = ItemTier.Tier2; break;
                case RouletteTierType.ZetAspects: targetTierDown = ItemTier.Tier2; break;
                case RouletteTierType.VanillaAspect: targetTierDown = ItemTier.Tier2; break;
                case RouletteTierType.Uncommon: targetTierDown = ItemTier.Tier1; break;
                default: targetTierDown = ItemTier.Tier1; break;
            }

            List<ItemIndex> validItems = new List<ItemIndex>();
            foreach (ItemIndex idx in master.inventory.itemAcquisitionOrder)
            {
                ItemDef? def = ItemCatalog.GetItemDef(idx);
                // Only visible items with canRemove set are eligible. Entries in acquisition order
                // whose effective count is 0 are skipped.
                if (def != null && !def.hidden && def.canRemove && def.tier == targetTierDown && master.inventory.GetItemCountEffective(idx) > 0)
                {
                    validItems.Add(idx);
                }
            }

            if (validItems.Count > 0)
            {
                ItemIndex chosenItem = validItems[UnityEngine.Random.Range(0, validItems.Count)];
                // Only one stack is removed, even when the player holds several.
                master.inventory.RemoveItemPermanent(chosenItem, 1);
                return GetItemName(chosenItem);
            }

            return "";
        }

        /// <summary>
        /// Gives one curse-type item. Candidate sources are tried in order, stopping at the first
        /// that yields anything: the run's hex-tier drop list, every FoundationTier item in the
        /// catalog, a fixed set of DLC4 item definitions, a list of internal names looked up in the
        /// catalog, and finally a few Lunar items. Returns the granted item's name or an empty
        /// string.
        /// </summary>
        private static string GrantHallowedOrCurseItem(CharacterMaster master)
        {
            List<ItemIndex> candidates = new List<ItemIndex>();

            if (Run.instance != null && Run.instance.availableHexTierDropList != null && Run.instance.availableHexTierDropList.Count > 0)
            {
                foreach (PickupIndex pIdx in Run.instance.availableHexTierDropList)
                {
                    PickupDef? def = PickupCatalog.GetPickupDef(pIdx);
                    // Only item pickups are kept, and duplicates are skipped so each item has
                    // equal weight in the final random pick.
                    if (def != null && def.itemIndex != ItemIndex.None && !candidates.Contains(def.itemIndex))
                    {
                        candidates.Add(def.itemIndex);
                    }
                }
            }

            // A catalog-wide scan used when the run's hex list is missing or empty.
            if (candidates.Count == 0)
            {
                ReadOnlyArray<ItemDef> allDefs = ItemCatalog.allItemDefs;
                if (allDefs.Length > 0)
                {
                    allDefs = ItemCatalog.allItemDefs;
                    foreach (ItemDef def in allDefs)
                    {
                        if (def != null && def.tier == ItemTier.FoundationTier && def.itemIndex != ItemIndex.None && !candidates.Contains(def.itemIndex))
                        {
                            candidates.Add(def.itemIndex);
                        }
                    }
                }
            }

            if (candidates.Count == 0)
            {
                // Any exception while reading these content fields leaves candidates as it was,
                // and the next fallback runs.
                try
                {
                    ItemDef[] dlc4Curses = new ItemDef[]
                    {
                        RoR2.DLC4Content.Items.HexCurse,
                        RoR2.DLC4Content.Items.RoamingItemDisable,
                        RoR2.DLC4Content.Items.SlipperyGround,
                        RoR2.DLC4Content.Items.IncreasedDifficulty,
                        RoR2.DLC4Content.Items.RandomDebuffOnInteract,
                        RoR2.DLC4Content.Items.Blindness,
                        RoR2.DLC4Content.Items.WeakAssHamstring,
                        RoR2.DLC4Content.Items.OutOfTPRadius,
                        RoR2.DLC4Content.Items.HexMountain,
                        RoR2.DLC4Content.Items.LowerHealing,
                        RoR2.DLC4Content.Items.HexHaunting,
                        RoR2.DLC4Content.Items.Mimicry,
                        RoR2.DLC4Content.Items.BarrierEnemiesOnKill,
                        RoR2.DLC4Content.Items.ShareItemsWithEnemies
                    };

                    foreach (ItemDef def in dlc4Curses)
                    {
                        if (def != null && def.itemIndex != ItemIndex.None && !candidates.Contains(def.itemIndex))
                        {
                            candidates.Add(def.itemIndex);
                        }
                    }
                }
                catch { }
            }

            if (candidates.Count == 0)
            {
                // ItemCatalog.FindItemIndex returns None for names that are not in the catalog, so
                // such entries are simply ignored.
                string[] fallbackNames = new string[]
                {
                    "HexCurse",
                    "RoamingItemDisable",
                    "SlipperyGround",
                    "IncreasedDifficulty",
                    "RandomDebuffOnInteract",
                    "RandomDebuffOnSuccessfulRoll",
                    "Blindness",
                    "WeakAssHamstring",
                    "OutOfTPRadius",
                    "HexMountain",
                    "LowerHealing",
                    "HexHaunting",
                    "Mimicry",
                    "BarrierEnemiesOnKill",
                    "BarrierEnemies",
                    "ShareItemsWithEnemies",
                    "ShareItems"
                };
                foreach (string name in fallbackNames)
                {
                    ItemIndex idx = ItemCatalog.FindItemIndex(name);
                    if (idx != ItemIndex.None && !candidates.Contains(idx))
                    {
                        candidates.Add(idx);
                    }
                }
            }

            if (candidates.Count == 0)
            {
                // The final fallback list; unlike the earlier steps it adds resolved indexes
                // without a duplicate check.
                string[] fallbackLunars = new string[]
                {
                    "LunarBadLuck",
                    "LunarDagger",
                    "LunarSun",
                    "LunarTrinket",
                    "TonicAffliction"
                };
                foreach (string name in fallbackLunars)
                {
                    ItemIndex idx = ItemCatalog.FindItemIndex(name);
                    if (idx != ItemIndex.None)
                    {
                        candidates.Add(idx);
                    }
                }
            }

            if (candidates.Count > 0)
            {
                // Gives one permanent stack of a uniformly chosen candidate and queues the local
                // pickup popup.
                ItemIndex chosen = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                master.inventory.GiveItemPermanent(chosen, 1);
                PushLocalPickupNotification(master, PickupCatalog.FindPickupIndex(chosen));
                return GetItemName(chosen);
            }

            return "";
        }

        /// <summary>
        /// Chooses one monster-team body: the first living elite found, or else the first living
        /// monster seen. For each visible, tiered item in the player's acquisition order it flips a
        /// coin. On success the monster gets max(1, count / 2) stacks, so 5 stacks give 2 and 1
        /// stack gives 1. Nothing happens without a monster that has a master and inventory.
        /// </summary>
        private static void MimicItemsToEnemy(CharacterMaster playerMaster)
        {
            ReadOnlyCollection<TeamComponent> monsters = TeamComponent.GetTeamMembers(TeamIndex.Monster);
            CharacterBody? targetEnemy = null;

            foreach (TeamComponent tc in monsters)
            {
                if (tc == null || tc.body == null || !tc.body.healthComponent.alive) continue;
                // An elite ends the search at once. Otherwise the first living non-elite stays as
                // the fallback while the loop keeps looking for an elite.
                if (tc.body.isElite)
                {
                    targetEnemy = tc.body;
                    break;
                }
                if (targetEnemy == null)
                {
                    targetEnemy = tc.body;
                }
            }

            if (targetEnemy != null && targetEnemy.master != null && targetEnemy.master.inventory != null)
            {
                foreach (ItemIndex idx in playerMaster.inventory.itemAcquisitionOrder)
                {
                    ItemDef? def = ItemCatalog.GetItemDef(idx);
                    if (def == null || def.hidden || def.tier == ItemTier.NoTier) continue;

                    // Each item type gets its own independent 50% chance, so on average half of
                    // the types are copied.
                    if (UnityEngine.Random.value < 0.50f)
                    {
                        // Integer division rounds down, and the minimum of 1 means a single stack
                        // is still copied.
                        int count = Mathf.Max(1, playerMaster.inventory.GetItemCountEffective(idx) / 2);
                        targetEnemy.master.inventory.GiveItemPermanent(idx, count);
                    }
                }
            }
        }

        /// <summary>
        /// Spawns one AI-controlled copy of the summoner's character on the given team, 3 units
        /// ahead of and 0.5 above the body's center, and copies the summoner's whole inventory into
        /// it. On the player team it is tied to the summoner as a minion. On the monster team it
        /// receives the InvadingDoppelganger item. It needs the server and a body, and exceptions
        /// are logged.
        /// </summary>
        private static void SpawnDoppelganger(CharacterMaster summoner, TeamIndex team)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            CharacterBody? summonerBody = summoner.GetBody();
            if (summonerBody == null)
            {
                return;
            }

            try
            {
                // The first choice is the AI master registered for the summoner's body.
                GameObject? masterPrefab = MasterCatalog.GetMasterPrefab(MasterCatalog.FindAiMasterIndexForBody(summonerBody.bodyIndex));
                if (masterPrefab == null)
                {
                    string rawName = summoner.gameObject.name.Replace("(Clone)", "").Trim();
                    // The fallbacks, in order: the summoner's own master name without the
                    // "(Clone)" suffix, the same name plus "MonsterMaster", and finally
                    // CommandoMonsterMaster, so a clone still spawns for bodies without a known AI
                    // master.
                    masterPrefab = MasterCatalog.FindMasterPrefab(rawName) ?? MasterCatalog.FindMasterPrefab(rawName + "MonsterMaster") ?? MasterCatalog.FindMasterPrefab("CommandoMonsterMaster");
                }

                if (masterPrefab != null)
                {
                    Vector3 spawnPos = summonerBody.corePosition + (summonerBody.transform.forward * 3.0f) + (Vector3.up * 0.5f);

                    // ignoreTeamMemberLimit lets the clone spawn even when its team is at the
                    // member limit. useAmbientLevel gives it the run's ambient level.
                    MasterSummon masterSummon = new MasterSummon
                    {
                        masterPrefab = masterPrefab,
                        position = spawnPos,
                        rotation = summonerBody.transform.rotation,
                        summonerBodyObject = summonerBody.gameObject,
                        teamIndexOverride = team,
                        ignoreTeamMemberLimit = true,
                        useAmbientLevel = true
                    };

                    CharacterMaster? summonedMaster = masterSummon.Perform();
                    if (summonedMaster != null)
                    {
                        if (summonedMaster.inventory != null && summoner.inventory != null)
                        {
                            // Items are copied after the spawn, so the clone gets every item the
                            // player holds at that moment.
                            summonedMaster.inventory.CopyItemsFrom(summoner.inventory);
                        }

                        // The owner, the AI owner and every AI's leader are all pointed at the
                        // summoner, so the clone counts as their minion and follows their body.
                        if (team == TeamIndex.Player)
                        {
                            // Make it a friendly pet/clone
                            if (summonedMaster.minionOwnership != null)
                            {
                                summonedMaster.minionOwnership.SetOwner(summoner);
                            }
                            var ownership = summonedMaster.gameObject.GetComponent<RoR2.CharacterAI.AIOwnership>();
                            if (ownership != null)
                            {
                                ownership.ownerMaster = summoner;
                            }
                            
                            // AI Leaders
                            foreach (var ai in summonedMaster.gameObject.GetComponents<RoR2.CharacterAI.BaseAI>())
                            {
                                if (ai != null && ai.leader != null)
                                {
                                    ai.leader.gameObject = summonerBody.gameObject;
                                }
                            }
                            
                            // Enable MinionLeash
                                if (summonedMaster.inventory != null && RoR2.RoR2Content.Items.MinionLeash != null)
                                {
                                    // MinionLeash is the item the game uses to keep minions from
                                    // straying far from their owner.
                                    summonedMaster.inventory.GiveItemPermanent(RoR2.RoR2Content.Items.MinionLeash.itemIndex, 1);
                                }
                            
                            CharacterBody? summonedBody = summonedMaster.GetBody();
                            if (summonedBody != null)
                            {
                                // The subtitle is a hard-coded Russian prefix followed by the
                                // summoner's user name, or a Russian fallback word when the body
                                // is missing.
                                summonedBody.subtitleNameToken = "Спутник " + (summoner.GetBody()?.GetUserName() ?? "игрока");
                            }
                        }
                        else
                        {
                            // InvadingDoppelganger is the item the game itself gives to hostile
                            // doppelgangers.
                            if (summonedMaster.inventory != null && RoR2.RoR2Content.Items.InvadingDoppelganger != null)
                            {
                                summonedMaster.inventory.GiveItemPermanent(RoR2.RoR2Content.Items.InvadingDoppelganger.itemIndex, 1);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception spawning clone: {ex}");
            }
        }

        /// <summary>
        /// Decides whether an artifact may be chosen by RandomStageArtifact. The custom blacklist
        /// is checked first and overrides every config flag. After that, the first matching name
        /// rule returns its own config flag. Artifacts that match no rule use AllowModdedArtifacts.
        /// Chaos (FriendlyFire) also needs isCoop. Null is never allowed.
        /// </summary>
        public static bool IsArtifactAllowed(ArtifactDef? def, bool isCoop)
        {
            if (def == null) return false;

            string cachedName = def.cachedName ?? "";
            // The token is upper-cased once so that the Contains checks below can use upper-case
            // literals.
            string nameToken = (def.nameToken ?? "").ToUpperInvariant();

            string blacklistStr = ModConfig.ArtifactCustomBlacklist.Value;
            if (!string.IsNullOrWhiteSpace(blacklistStr))
            {
                // Entries are split on commas or semicolons, trimmed, and matched as
                // case-insensitive substrings of the cached name or the token. For example,
                // "Glass; swarm" blocks both Glass and Swarms, because "swarm" is contained in
                // "Swarms".
                string[] blacklistItems = blacklistStr.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string item in blacklistItems)
                {
                    string trimmed = item.Trim();
                    if (!string.IsNullOrEmpty(trimmed))
                    {
                        if (cachedName.IndexOf(trimmed, StringComparison.OrdinalIgnoreCase) >= 0 || 
                            nameToken.IndexOf(trimmed, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return false;
                        }
                    }
                }
            }

            // The rules below are tested in this order and the first match returns. A token
            // containing several keywords is therefore governed by the earliest rule that matches.
            if (cachedName.Equals("Bomb", StringComparison.OrdinalIgnoreCase) || 
                nameToken.Contains("BOMB") || nameToken.Contains("SPITE"))
            {
                return ModConfig.AllowArtifactSpite.Value;
            }
            if (cachedName.IndexOf("Warfare", StringComparison.OrdinalIgnoreCase) >= 0 || 
                cachedName.IndexOf("ArtifactOfWar", StringComparison.OrdinalIgnoreCase) >= 0 || 
                cachedName.Equals("War", StringComparison.OrdinalIgnoreCase) ||
                nameToken.Contains("WARFARE") ||
                nameToken.Contains("ARTIFACT_WAR_") ||
                nameToken.EndsWith("_WAR_NAME") ||
                nameToken.EndsWith("_WARFARE_NAME"))
            {
                return ModConfig.AllowArtifactWarfare.Value;
            }
            if (cachedName.Equals("EliteOnly", StringComparison.OrdinalIgnoreCase) || 
                nameToken.Contains("ELITEONLY") || nameToken.Contains("HONOR"))
            {
                return ModConfig.AllowArtifactHonor.Value;
            }
            if (cachedName.Equals("FriendlyFire", StringComparison.OrdinalIgnoreCase) || 
                nameToken.Contains("FRIENDLYFIRE") || nameToken.Contains("CHAOS"))
            {
                // Chaos needs more than one player in addition to its own config flag.
                return isCoop && ModConfig.AllowArtifactChaos.Value;
            }
            if (cachedName.Equals("MixEnemy", StringComparison.OrdinalIgnoreCase) || 
                nameToken.Contains("MIXENEMY") || nameToken.Contains("DISSONANCE"))
            {
                return ModConfig.AllowArtifactDissonance.Value;
            }
            if (cachedName.Equals("SingleMonsterType", StringComparison.OrdinalIgnoreCase) || 
                nameToken.Contains("SINGLEMONSTERTYPE") || nameToken.Contains("KIN"))
            {
                return ModConfig.AllowArtifactKin.Value;
            }
            if (cachedName.Equals("Swarms", StringComparison.OrdinalIgnoreCase) || 
                nameToken.Contains("SWARMS"))
            {
                return ModConfig.AllowArtifactSwarms.Value;
            }
            if (cachedName.Equals("WeakAssKnees", StringComparison.OrdinalIgnoreCase) || 
                nameToken.Contains("WEAKASSKNEES") || nameToken.Contains("FRAILTY"))
            {
                return ModConfig.AllowArtifactFrailty.Value;
            }
            if (cachedName.Equals("WispOnDeath", StringComparison.OrdinalIgnoreCase) || 
                nameToken.Contains("WISPONDEATH") || nameToken.Contains("SOUL"))
            {
                return ModConfig.AllowArtifactSoul.Value;
            }
            if (cachedName.Equals("Glass", StringComparison.OrdinalIgnoreCase) || 
                nameToken.Contains("GLASS"))
            {
                return ModConfig.AllowArtifactGlass.Value;
            }
            if (cachedName.Equals("MonsterTeamGainsItems", StringComparison.OrdinalIgnoreCase) || 
                nameToken.Contains("MONSTERTEAMGAINSITEMS") || nameToken.Contains("EVOLUTION"))
            {
                return ModConfig.AllowArtifactEvolution.Value;
            }
            if (cachedName.Equals("ShadowClone", StringComparison.OrdinalIgnoreCase) || 
                nameToken.Contains("SHADOWCLONE") || nameToken.Contains("VENGEANCE"))
            {
                return ModConfig.AllowArtifactVengeance.Value;
            }
            if (cachedName.Equals("RandomSurvivorOnRespawn", StringComparison.OrdinalIgnoreCase) || 
                nameToken.Contains("RANDOMSURVIVORONRESPAWN") || nameToken.Contains("METAMORPHOSIS"))
            {
                return ModConfig.AllowArtifactMetamorphosis.Value;
            }
            if (cachedName.Equals("Enigma", StringComparison.OrdinalIgnoreCase) || 
                nameToken.Contains("ENIGMA"))
            {
                return ModConfig.AllowArtifactEnigma.Value;
            }
            if (cachedName.Equals("Sacrifice", StringComparison.OrdinalIgnoreCase) || 
                nameToken.Contains("SACRIFICE"))
            {
                return ModConfig.AllowArtifactSacrifice.Value;
            }
            if (cachedName.Equals("Command", StringComparison.OrdinalIgnoreCase) || 
                nameToken.Contains("COMMAND"))
            {
                return ModConfig.AllowArtifactCommand.Value;
            }
            if (cachedName.Equals("TeamDeath", StringComparison.OrdinalIgnoreCase) || 
                nameToken.Contains("TEAMDEATH") || nameToken.Contains("DEATH"))
            {
                return ModConfig.AllowArtifactDeath.Value;
            }
            if (cachedName.Equals("Devotion", StringComparison.OrdinalIgnoreCase) || 
                nameToken.Contains("DEVOTION"))
            {
                return ModConfig.AllowArtifactDevotion.Value;
            }
            if (cachedName.Equals("Delusion", StringComparison.OrdinalIgnoreCase) || 
                nameToken.Contains("DELUSION"))
            {
                return ModConfig.AllowArtifactDelusion.Value;
            }
            if (cachedName.Equals("Rebirth", StringComparison.OrdinalIgnoreCase) || 
                nameToken.Contains("REBIRTH"))
            {
                return ModConfig.AllowArtifactRebirth.Value;
            }

            // Any artifact that no rule above matched is treated as modded.
            return ModConfig.AllowModdedArtifacts.Value;
        }

        /// <summary>
        /// Enables one random allowed artifact that is not already active. The pool comes from the
        /// artifact catalog, or from a fixed list when the catalog reports zero artifacts, and is
        /// then filtered to artifacts not yet enabled. The choice is recorded in
        /// RouletteManager.StageTemporaryArtifacts, and the description names it. Exceptions are
        /// logged and a generic description is returned.
        /// </summary>
        private static string ExecuteRandomStageArtifact(CharacterMaster master)
        {
            try
            {
                // The game counts as co-op when the application is in multiplayer or more than one
                // network user exists. Only then can Chaos (FriendlyFire) enter the pool.
                bool isCoop = RoR2Application.isInMultiPlayer || (NetworkUser.readOnlyInstancesList != null && NetworkUser.readOnlyInstancesList.Count > 1);

                List<ArtifactDef> pool = new List<ArtifactDef>();

                // A local helper that skips nulls, duplicates and artifacts rejected by
                // IsArtifactAllowed.
                void AddIfValid(ArtifactDef? def)
                {
                    if (def != null && !pool.Contains(def) && IsArtifactAllowed(def, isCoop))
                    {
                        pool.Add(def);
                    }
                }

                if (ArtifactCatalog.artifactCount > 0)
                {
                    for (int i = 0; i < ArtifactCatalog.artifactCount; i++)
                    {
                        ArtifactDef def = ArtifactCatalog.GetArtifactDef((ArtifactIndex)i);
                        if (def != null)
                        {
                            AddIfValid(def);
                        }
                    }
                }
                else
                {
                    // The fixed fallback set. FindWarArtifact returns null whenever the catalog
                    // count is zero, and AddIfValid ignores null entries.
                    AddIfValid(ResolveArtifact(RoR2Content.Artifacts.Bomb, "Bomb"));
                    AddIfValid(FindWarArtifact());
                    AddIfValid(ResolveArtifact(RoR2Content.Artifacts.EliteOnly, "EliteOnly"));
                    if (isCoop)
                    {
                        AddIfValid(ResolveArtifact(RoR2Content.Artifacts.FriendlyFire, "FriendlyFire"));
                    }
                    AddIfValid(ResolveArtifact(RoR2Content.Artifacts.MixEnemy, "MixEnemy"));
                    AddIfValid(ResolveArtifact(RoR2Content.Artifacts.SingleMonsterType, "SingleMonsterType"));
                    AddIfValid(ResolveArtifact(RoR2Content.Artifacts.Swarms, "Swarms"));
                    AddIfValid(ResolveArtifact(RoR2Content.Artifacts.WeakAssKnees, "WeakAssKnees"));
                    AddIfValid(ResolveArtifact(RoR2Content.Artifacts.WispOnDeath, "WispOnDeath"));
                }

                // Without a RunArtifactManager nothing can be checked as already enabled, so the
                // whole pool stays available.
                List<ArtifactDef> available = new List<ArtifactDef>();
                if (RunArtifactManager.instance != null)
                {
                    foreach (var artifact in pool)
                    {
                        if (!RunArtifactManager.instance.IsArtifactEnabled(artifact))
                        {
                            available.Add(artifact);
                        }
                    }
                }
                else
                {
                    available.AddRange(pool);
                }

                ArtifactDef? chosen = null;
                if (available.Count > 0)
                {
                    chosen = available[UnityEngine.Random.Range(0, available.Count)];
                }

                // Every allowed artifact is already on, so nothing is enabled and this message
                // becomes the description.
                if (chosen == null)
                {
                    return Localization.Get("Все возможные артефакты испытания уже активны на этом этапе!", "All available trial artifacts are already active on this stage!");
                }

                // On the server the artifact is turned on directly. In both branches its index is
                // added to StageTemporaryArtifacts. Elsewhere, a tag is broadcast instead, and
                // ProcessLocalAction on the server checks IsArtifactAllowed again before enabling
                // it.
                if (NetworkServer.active)
                {
                    if (RunArtifactManager.instance != null)
                    {
                        RunArtifactManager.instance.SetArtifactEnabledServer(chosen, true);
                    }

                    RouletteManager.Instance.StageTemporaryArtifacts.Add(chosen.artifactIndex);
                }
                else
                {
                    RouletteManager.Instance.StageTemporaryArtifacts.Add(chosen.artifactIndex);
                    ServerEvents.Broadcast($"[ItemRoulette:EnableStageArtifact:{(int)chosen.artifactIndex}]");
                }

                string artifactName = GetArtifactName(chosen);
                return Localization.Format("На текущий этап активирован дебаф: <color=#FFAA00><b>«{0}»</b></color>!", "Trial artifact debuff activated for this stage: <color=#FFAA00><b>«{0}»</b></color>!", artifactName);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception in ExecuteRandomStageArtifact: {ex}");
            }
            // Reached only after an exception.
            return Localization.Get("Активирован случайный артефакт на этап!", "Activated a random stage artifact!");
        }

        /// <summary>
        /// Searches the catalog for an artifact whose cached name or name token matches the
        /// War/Warfare patterns also used in IsArtifactAllowed. Returns the first match or null.
        /// Swarms is skipped before any pattern test, so it is never returned.
        /// </summary>
        private static ArtifactDef? FindWarArtifact()
        {
            if (ArtifactCatalog.artifactCount <= 0)
            {
                return null;
            }

            for (int i = 0; i < ArtifactCatalog.artifactCount; i++)
            {
                ArtifactDef def = ArtifactCatalog.GetArtifactDef((ArtifactIndex)i);
                if (def == null) continue;

                string cached = def.cachedName ?? "";
                if (cached.Equals("Swarms", StringComparison.OrdinalIgnoreCase)) continue;

                if (cached.IndexOf("Warfare", StringComparison.OrdinalIgnoreCase) >= 0 || 
                    cached.IndexOf("ArtifactOfWar", StringComparison.OrdinalIgnoreCase) >= 0 || 
                    cached.Equals("War", StringComparison.OrdinalIgnoreCase) ||
                    cached.IndexOf("ArtifactWar", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return def;
                }

                if (!string.IsNullOrEmpty(def.nameToken))
                {
                    string token = def.nameToken.ToUpperInvariant();
                    if (token.Contains("WARFARE") || 
                        token.Contains("ARTIFACT_WAR_") ||
                        token.EndsWith("_WAR_NAME") ||
                        token.EndsWith("_WARFARE_NAME"))
                    {
                        return def;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the content field when it is set. Otherwise it looks the name up in
        /// ArtifactCatalog, and lookup exceptions give null.
        /// </summary>
        private static ArtifactDef? ResolveArtifact(ArtifactDef? primary, string fallbackName)
        {
            if (primary != null)
            {
                return primary;
            }

            if (!string.IsNullOrEmpty(fallbackName))
            {
                try
                {
                    return ArtifactCatalog.FindArtifactDef(fallbackName);
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Returns the localized name when a translation exists; getting the token itself back
        /// means none does. Otherwise it uses the cached name, and failing that a generic word. It
        /// never throws.
        /// </summary>
        public static string GetArtifactName(ArtifactDef? artifactDef)
        {
            if (artifactDef == null)
            {
                return Localization.Get("Артефакт", "Artifact");
            }

            try
            {
                if (!string.IsNullOrEmpty(artifactDef.nameToken))
                {
                    string localized = Language.GetString(artifactDef.nameToken);
                    if (!string.IsNullOrEmpty(localized) && localized != artifactDef.nameToken)
                    {
                        return localized;
                    }
                }

                if (!string.IsNullOrEmpty(artifactDef.cachedName))
                {
                    return artifactDef.cachedName;
                }

                return Localization.Get("Артефакт", "Artifact");
            }
            catch
            {
                return Localization.Get("Артефакт", "Artifact");
            }
        }

        /// <summary>
        /// Starts two combat-shrine monster waves against a player. Off the server it only
        /// broadcasts a tag with the master's network id, and ProcessLocalAction on the server
        /// later calls this method again. On the server it finds an Interactor (the master's body,
        /// or the first player body that has one) and derives a credit budget from difficulty. It
        /// then triggers the two waves, either 0.75 s apart through a coroutine or both at once
        /// when no RoR2Application instance exists.
        /// </summary>
        public static string ExecuteCombatShrineX2(CharacterMaster master)
        {
            if (!NetworkServer.active)
            {
                ServerEvents.Broadcast($"[ItemRoulette:TriggerCombatShrineX2:{master.netId}]");
                return Localization.Get("Активирован Алтарь битвы х2!", "Activated Combat Shrine x2!");
            }

            try
            {
                CharacterBody? body = master != null ? master.GetBody() : null;
                Interactor? interactor = body != null ? body.GetComponent<Interactor>() : null;

                // When the given master has no body with an Interactor, the first player whose
                // body has one is used instead, and body switches to that player's body.
                if (interactor == null)
                {
                    foreach (var pcmc in PlayerCharacterMasterController.instances)
                    {
                        if (pcmc != null && pcmc.master != null)
                        {
                            CharacterBody? otherBody = pcmc.master.GetBody();
                            if (otherBody != null)
                            {
                                Interactor? otherInteractor = otherBody.GetComponent<Interactor>();
                                if (otherInteractor != null)
                                {
                                    interactor = otherInteractor;
                                    body = otherBody;
                                    break;
                                }
                            }
                        }
                    }
                }

                // The credit multiplier is the larger of the run's difficulty coefficient (at
                // least 1) and the stage's entry coefficient. Example: a run coefficient of 2.4
                // and an entry coefficient of 3.0 give 3.0, so monsterCredit is 300.
                float cred = RoR2.Run.instance != null ? Mathf.Max(1f, RoR2.Run.instance.difficultyCoefficient) : 1f;
                if (RoR2.Stage.instance != null && RoR2.Stage.instance.entryDifficultyCoefficient > cred)
                {
                    cred = RoR2.Stage.instance.entryDifficultyCoefficient;
                }

                float monsterCredit = 100f * cred;

                // Combat shrines already in the scene are reused: the first one drives the first
                // wave and the second drives the second. With fewer shrines, the missing waves go
                // through a CombatDirector.
                RoR2.ShrineCombatBehavior[] physicalShrines = UnityEngine.Object.FindObjectsOfType<RoR2.ShrineCombatBehavior>();
                if (RoR2.RoR2Application.instance != null)
                {
                    // The coroutine is hosted on RoR2Application's behaviour, since this static
                    // class has none of its own. Without an instance, both waves start immediately
                    // below.
                    RoR2.RoR2Application.instance.StartCoroutine(SpawnCombatShrineWavesCoroutine(interactor, monsterCredit, physicalShrines));
                }
                else
                {
                    RoR2.ShrineCombatBehavior shrine1 = physicalShrines != null && physicalShrines.Length > 0 ? physicalShrines[0] : null;
                    RoR2.ShrineCombatBehavior shrine2 = physicalShrines != null && physicalShrines.Length > 1 ? physicalShrines[1] : null;
                    TriggerSingleShrineWave(interactor, monsterCredit, shrine1);
                    TriggerSingleShrineWave(interactor, monsterCredit, shrine2);
                }

                return Localization.Get("Призвано двойное испытание монстров: <b>Алтарь битвы x2</b>!", "Summoned a double-wave monster challenge: <b>Combat Shrine x2</b>!");
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception in ExecuteCombatShrineX2: {ex}");
            }

            return Localization.Get("Призван Алтарь битвы x2!", "Summoned Combat Shrine x2!");
        }

        /// <summary>
        /// Triggers the first wave, waits 0.75 seconds of scaled game time, then triggers the
        /// second. Each wave uses the shrine at index 0 or 1 when one exists.
        /// </summary>
        private static System.Collections.IEnumerator SpawnCombatShrineWavesCoroutine(Interactor interactor, float monsterCredit, RoR2.ShrineCombatBehavior[] physicalShrines)
        {
            RoR2.ShrineCombatBehavior shrine1 = physicalShrines != null && physicalShrines.Length > 0 ? physicalShrines[0] : null;
            TriggerSingleShrineWave(interactor, monsterCredit, shrine1);

            yield return new UnityEngine.WaitForSeconds(0.75f);

            RoR2.ShrineCombatBehavior shrine2 = physicalShrines != null && physicalShrines.Length > 1 ? physicalShrines[1] : null;
            TriggerSingleShrineWave(interactor, monsterCredit, shrine2);
        }

        /// <summary>
        /// Runs one wave. With both a physical shrine and an interactor, the shrine gets another
        /// stack through AddShrineStack. Otherwise the first active CombatDirector, or the first
        /// listed one if none is active, selects a monster card for the credit. With an interactor
        /// it then performs a shrine activation; with none it starts a manual wave with no delay.
        /// Errors are logged.
        /// </summary>
        private static void TriggerSingleShrineWave(Interactor interactor, float monsterCredit, RoR2.ShrineCombatBehavior physicalShrine)
        {
            try
            {
                if (physicalShrine != null && interactor != null)
                {
                    physicalShrine.AddShrineStack(interactor);
                    return;
                }

                RoR2.CombatDirector bestDir = null;
                if (RoR2.CombatDirector.instancesList != null && RoR2.CombatDirector.instancesList.Count > 0)
                {
                    foreach (var dir in RoR2.CombatDirector.instancesList)
                    {
                        if (dir != null && dir.isActiveAndEnabled)
                        {
                            bestDir = dir;
                            break;
                        }
                    }
                    if (bestDir == null)
                    {
                        bestDir = RoR2.CombatDirector.instancesList[0];
                    }
                }

                if (bestDir != null)
                {
                    RoR2.DirectorCard chosenCard = bestDir.SelectMonsterCardForCombatShrine(monsterCredit);
                    if (interactor != null)
                    {
                        bestDir.CombatShrineActivation(interactor, monsterCredit, chosenCard);
                    }
                    else
                    {
                        bestDir.StartManualMonsterWave(monsterCredit, chosenCard, 0.0f);
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception in TriggerSingleShrineWave: {ex}");
            }
        }

        /// <summary>
        /// Collects the equipment indexes of elite aspects. It takes every elite in EliteCatalog
        /// whose equipment has a passive buff, then six base-game aspects, then two DLC1 aspects. A
        /// HashSet drops duplicates while the list keeps first-seen order. The catalog and DLC1
        /// reads are each wrapped, so a failure in either leaves the rest of the list intact.
        /// </summary>
        public static List<RoR2.EquipmentIndex> GetAvailableEliteAspects()
        {
            List<RoR2.EquipmentIndex> aspects = new List<RoR2.EquipmentIndex>();
            HashSet<RoR2.EquipmentIndex> added = new HashSet<RoR2.EquipmentIndex>();

            try
            {
                if (EliteCatalog.eliteList != null)
                {
                    foreach (var eliteIndex in EliteCatalog.eliteList)
                    {
                        var eliteDef = EliteCatalog.GetEliteDef(eliteIndex);
                        if (eliteDef != null && eliteDef.eliteEquipmentDef != null)
                        {
                            var eqDef = eliteDef.eliteEquipmentDef;
                            // Requiring a passiveBuffDef keeps only equipment that carries an
                            // elite buff.
                            if (eqDef.passiveBuffDef != null && eqDef.equipmentIndex != RoR2.EquipmentIndex.None)
                            {
                                if (added.Add(eqDef.equipmentIndex))
                                {
                                    aspects.Add(eqDef.equipmentIndex);
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            RoR2.EquipmentIndex[] vanillaAspects = new RoR2.EquipmentIndex[]
            {
                RoR2.RoR2Content.Equipment.AffixRed.equipmentIndex,
                RoR2.RoR2Content.Equipment.AffixBlue.equipmentIndex,
                RoR2.RoR2Content.Equipment.AffixWhite.equipmentIndex,
                RoR2.RoR2Content.Equipment.AffixPoison.equipmentIndex,
                RoR2.RoR2Content.Equipment.AffixHaunted.equipmentIndex,
                RoR2.RoR2Content.Equipment.AffixLunar.equipmentIndex
            };

            foreach (var idx in vanillaAspects)
            {
                // Indexes that are None or were already collected from the catalog are skipped.
                if (idx != RoR2.EquipmentIndex.None && added.Add(idx))
                {
                    aspects.Add(idx);
                }
            }

            try
            {
                if (RoR2.DLC1Content.Equipment.EliteEarthEquipment != null && added.Add(RoR2.DLC1Content.Equipment.EliteEarthEquipment.equipmentIndex))
                {
                    aspects.Add(RoR2.DLC1Content.Equipment.EliteEarthEquipment.equipmentIndex);
                }
                if (RoR2.DLC1Content.Equipment.EliteVoidEquipment != null && added.Add(RoR2.DLC1Content.Equipment.EliteVoidEquipment.equipmentIndex))
                {
                    aspects.Add(RoR2.DLC1Content.Equipment.EliteVoidEquipment.equipmentIndex);
                }
            }
            catch { }

            return aspects;
        }

        /// <summary>
        /// Grants an elite aspect and returns the description. With the ZetAspects integration
        /// active and aspect items available, it picks an aspect item, preferring one the player
        /// already owns when the duplicate option is on. Otherwise it picks aspect equipment from
        /// GetAvailableEliteAspects. The grant runs directly on the server; elsewhere it is sent as
        /// a tagged broadcast, which ProcessLocalAction checks and carries out.
        /// </summary>
        public static string ExecuteElementalAspect(CharacterMaster master)
        {
            if (master == null)
            {
                return "Получен элементальный аспект!";
            }

            if (Compat.ZetAspectsCompat.IsZetAspectsLoaded && ModConfig.EnableZetAspectsIntegration.Value)
            {
                List<RoR2.ItemIndex> zetAspectItems = Compat.ZetAspectsCompat.GetAspectItemIndexes();
                if (zetAspectItems != null && zetAspectItems.Count > 0)
                {
                    RoR2.ItemIndex chosenItem = RoR2.ItemIndex.None;
                    // When duplicating is enabled and the player owns any aspect items, only those
                    // are candidates. If they own none, the next step picks from all aspect items.
                    if (ModConfig.ZetAspectsDuplicateExistingOnChaos.Value && master != null && master.inventory != null)
                    {
                        List<RoR2.ItemIndex> existingAspects = new List<RoR2.ItemIndex>();
                        foreach (var itemIdx in zetAspectItems)
                        {
                            if (master.inventory.GetItemCountEffective(itemIdx) > 0)
                            {
                                existingAspects.Add(itemIdx);
                            }
                        }
                        if (existingAspects.Count > 0)
                        {
                            chosenItem = existingAspects[UnityEngine.Random.Range(0, existingAspects.Count)];
                        }
                    }

                    if (chosenItem == RoR2.ItemIndex.None)
                    {
                        chosenItem = zetAspectItems[UnityEngine.Random.Range(0, zetAspectItems.Count)];
                    }

                    RoR2.ItemDef itemDef = RoR2.ItemCatalog.GetItemDef(chosenItem);
                    // This name is the raw Language result, without sprite-tag stripping, and the
                    // fallback when the item definition is missing is Russian only.
                    string itemName = itemDef != null ? RoR2.Language.GetString(itemDef.nameToken) : "Элементальный Аспект";
                    
                    // Off the server, the item index and the master's netId value are sent as a
                    // GrantAspectItem tag.
                    if (UnityEngine.Networking.NetworkServer.active)
                    {
                        ExecuteGrantAspectItemServer(master, chosenItem);
                    }
                    else
                    {
                        if (master != null)
                        {
                            ServerEvents.Broadcast($"[ItemRoulette:GrantAspectItem:{(int)chosenItem}:{master.netId.Value}]");
                        }
                    }
                    return Localization.Format("Получен элементальный аспект: <color=#FFE853><b>{0}</b></color>!", "Acquired elemental aspect: <color=#FFE853><b>{0}</b></color>!", itemName);
                }
            }

            // The equipment path, used when ZetAspects is off or supplied no items.
            List<RoR2.EquipmentIndex> aspects = GetAvailableEliteAspects();
            if (aspects == null || aspects.Count == 0)
            {
                return Localization.Get("Элементальные сферы не найдены!", "No elemental aspects found!");
            }

            RoR2.EquipmentIndex chosen = aspects[UnityEngine.Random.Range(0, aspects.Count)];
            RoR2.EquipmentDef eqDefVanilla = RoR2.EquipmentCatalog.GetEquipmentDef(chosen);
            string nameVanilla = eqDefVanilla != null ? RoR2.Language.GetString(eqDefVanilla.nameToken) : Localization.Get("Элементальная Сфера", "Elemental Aspect");

            // Off the server, the equipment index and the master's netId value are sent as a
            // GrantElementalAspect tag.
            if (UnityEngine.Networking.NetworkServer.active)
            {
                ExecuteGrantElementalAspectServer(master, chosen);
            }
            else
            {
                ServerEvents.Broadcast($"[ItemRoulette:GrantElementalAspect:{(int)chosen}:{master.netId.Value}]");
            }
            return Localization.Format("Получена элементальная сфера: <color=#FFE853><b>{0}</b></color>!", "Acquired elemental aspect: <color=#FFE853><b>{0}</b></color>!", nameVanilla);
        }

        /// <summary>
        /// Gives one permanent stack of the item and queues the local pickup popup. A null master,
        /// a missing inventory or ItemIndex.None does nothing.
        /// </summary>
        public static void ExecuteGrantAspectItemServer(CharacterMaster master, RoR2.ItemIndex chosenItem)
        {
            if (master == null || master.inventory == null || chosenItem == RoR2.ItemIndex.None) return;
            master.inventory.GiveItemPermanent(chosenItem, 1);
            PushLocalPickupNotification(master, RoR2.PickupCatalog.FindPickupIndex(chosenItem));
        }

        /// <summary>
        /// Equips the chosen aspect. With ZetAspects active and an item form of that aspect
        /// available, the item is given instead and the equipment is left alone. Otherwise any
        /// different equipment the player holds is dropped as a pickup droplet so it is not lost,
        /// and the aspect is set into the active equipment slot.
        /// </summary>
        public static void ExecuteGrantElementalAspectServer(CharacterMaster master, RoR2.EquipmentIndex chosenAspect)
        {
            if (master == null || master.inventory == null || chosenAspect == RoR2.EquipmentIndex.None)
            {
                return;
            }

            if (Compat.ZetAspectsCompat.IsZetAspectsLoaded && ModConfig.EnableZetAspectsIntegration.Value)
            {
                RoR2.ItemIndex itemIdx = Compat.ZetAspectsCompat.GetAspectItemIndex(chosenAspect);
                if (itemIdx != RoR2.ItemIndex.None)
                {
                    ExecuteGrantAspectItemServer(master, itemIdx);
                    return;
                }
            }

            CharacterBody body = master.GetBody();
            RoR2.EquipmentIndex currentEquip = master.inventory.currentEquipmentIndex;
            // Nothing is dropped when the slot is empty or already holds the same aspect.
            if (currentEquip != RoR2.EquipmentIndex.None && currentEquip != chosenAspect)
            {
                PickupIndex currentEquipPickup = PickupCatalog.FindPickupIndex(currentEquip);
                if (currentEquipPickup != PickupIndex.none)
                {
                    // Without a body, the droplet starts at the world origin. With one, it appears
                    // 1.5 units above the body's center and is thrown up at speed 5 and forward at
                    // speed 3.
                    Vector3 dropPos = body != null ? body.corePosition + Vector3.up * 1.5f : Vector3.zero;
                    Vector3 dropVel = body != null ? Vector3.up * 5f + body.transform.forward * 3f : Vector3.up * 5f;

                    GenericPickupController.CreatePickupInfo pickupInfo = new GenericPickupController.CreatePickupInfo
                    {
                        pickup = new UniquePickup { pickupIndex = currentEquipPickup }
                    };
                    PickupDropletController.CreatePickupDroplet(pickupInfo, dropPos, dropVel);
                }
            }

            // activeEquipmentLocation selects which equipment slot is replaced, and
            // SetEquipmentIndex takes it by reference.
            RoR2.EquipmentLocation location = master.inventory.activeEquipmentLocation;
            master.inventory.SetEquipmentIndex(chosenAspect, ref location);
            PushLocalPickupNotification(master, RoR2.PickupCatalog.FindPickupIndex(chosenAspect));
        }

        /// <summary>
        /// Applies the configured gravity locally through RouletteManager and broadcasts it as a
        /// SetStageGravity tag. The description shows the value with one decimal.
        /// </summary>
        public static string ExecuteLowGravityMoonX2(CharacterMaster master)
        {
            float gravity = ModConfig.LowGravityValue.Value;
            RouletteManager.Instance.ApplyStageLowGravity(gravity);
            // The invariant culture always writes a dot as the decimal separator, so 0.5 never
            // becomes "0,5" on locales that use a comma.
            ServerEvents.Broadcast($"[ItemRoulette:SetStageGravity:{gravity.ToString(CultureInfo.InvariantCulture)}]");
            return Localization.Format("На текущий этап гравитация критически снижена: <b>Лунная гравитация x2 ({0:F1})</b>!", "Stage gravity drastically lowered: <b>Lunar Low Gravity x2 ({0:F1})</b>!", gravity);
        }

        /// <summary>
        /// Multiplies the player's tier-odds multiplier by the configured boost, capped at 4.0.
        /// Example: 1.5 with a boost of 2 becomes 3.0, while 3.0 would become 6.0 and is cut to
        /// 4.0. The new value is stored in RouletteManager and broadcast with the player's id.
        /// </summary>
        public static string ExecuteTierOddsBoost(CharacterMaster master)
        {
            if (master == null)
            {
                return Localization.Get("Шансы редких предметов повышены!", "Rare item odds boosted!");
            }

            float current = RouletteManager.Instance.GetPlayerTierMultiplier(master);
            float newLuck = Mathf.Min(4.0f, current * ModConfig.TierOddsBoostMultiplier.Value);

            // When netId.Value is 0, the Unity instance id is used as the key instead. The same
            // fallback appears in the penalty and drone methods.
            uint netId = master.netId.Value != 0 ? master.netId.Value : (uint)master.GetInstanceID();
            RouletteManager.Instance.SetPlayerTierMultiplier(netId, newLuck);

            // The multiplier is written with the invariant culture so the dot separator survives
            // the string round trip.
            ServerEvents.Broadcast($"[ItemRoulette:SetPlayerTierLuck:{netId}:{newLuck.ToString(CultureInfo.InvariantCulture)}]");

            return Localization.Format("Шансы зелёных, красных и босс-вещей повышены до конца этапа (<b>x{0:F2}</b>)!", "Uncommon, Legendary, and Boss item odds boosted until stage end (<b>x{0:F2}</b>)!", newLuck);
        }

        /// <summary>
        /// Works like ExecuteTierOddsBoost, but with the penalty multiplier and a floor of 0.20
        /// instead of a cap. Example: 0.3 with a penalty of 0.5 gives 0.15, which is raised to
        /// 0.20.
        /// </summary>
        public static string ExecuteTierOddsPenalty(CharacterMaster master)
        {
            if (master == null)
            {
                return Localization.Get("Шансы редких предметов понижены!", "Rare item odds penalized!");
            }

            float current = RouletteManager.Instance.GetPlayerTierMultiplier(master);
            float newLuck = Mathf.Max(0.20f, current * ModConfig.TierOddsPenaltyMultiplier.Value);

            uint netId = master.netId.Value != 0 ? master.netId.Value : (uint)master.GetInstanceID();
            RouletteManager.Instance.SetPlayerTierMultiplier(netId, newLuck);

            ServerEvents.Broadcast($"[ItemRoulette:SetPlayerTierLuck:{netId}:{newLuck.ToString(CultureInfo.InvariantCulture)}]");

            return Localization.Format("Шансы зелёных, красных и босс-вещей понижены до конца этапа (<b>x{0:F2}</b>)!", "Uncommon, Legendary, and Boss item odds penalized until stage end (<b>x{0:F2}</b>)!", newLuck);
        }

        /// <summary>
        /// Describes one drone squad choice: a display name in two languages, a getter for the
        /// DroneDef whose master prefab is preferred, a master name used when that DroneDef or its
        /// prefab is missing, and how many drones to spawn.
        /// </summary>
        public class DroneSquadOption
        {
            public string NameRu { get; set; } = "";
            public string NameEn { get; set; } = "";
            /// <summary>
            /// Reading returns the name for the current language, and assigning sets both languages
            /// to the same text.
            /// </summary>
            public string Name { get => Localization.Get(NameRu, NameEn); set { NameRu = value; NameEn = value; } }
            public string FallbackMasterName { get; set; } = "";
            /// <summary>
            /// This is a delegate rather than a stored DroneDef, so the content field is read only
            /// when a prefab is resolved, and ResolveDroneMasterPrefab can catch exceptions from
            /// it.
            /// </summary>
            public System.Func<DroneDef?>? GetDroneDef { get; set; }
            public int Count { get; set; }
        }

        /// <summary>
        /// Builds the hostile squad choices from config counts, defaulting to 4, 3, 2 and 1 when
        /// the config entries are null. Choices with a count of 0 or less are left out. If all are
        /// left out, a single gunner drone becomes the only option, so the list is never empty.
        /// </summary>
        public static List<DroneSquadOption> GetHostileDroneOptions()
        {
            List<DroneSquadOption> list = new List<DroneSquadOption>();
            // Because zero-count entries are omitted, the indexes in this list shift with config.
            // The index sent by ExecuteHostileDrones only means the same squad if the server
            // builds the list from the same settings.
            int gunnerCount = ModConfig.HostileDroneGunnerCount != null ? ModConfig.HostileDroneGunnerCount.Value : 4;
            if (gunnerCount > 0)
            {
                list.Add(new DroneSquadOption { NameRu = "Дрон-стрелок", NameEn = "Gunner Drone", FallbackMasterName = "Drone1Master", GetDroneDef = () => RoR2Content.DroneDefs.Drone1, Count = gunnerCount });
            }

            int flameCount = ModConfig.HostileDroneFlameCount != null ? ModConfig.HostileDroneFlameCount.Value : 3;
            if (flameCount > 0)
            {
                list.Add(new DroneSquadOption { NameRu = "Огнемётный дрон", NameEn = "Flame Drone", FallbackMasterName = "FlameDroneMaster", GetDroneDef = () => RoR2Content.DroneDefs.FlameDrone, Count = flameCount });
            }

            int missileCount = ModConfig.HostileDroneMissileCount != null ? ModConfig.HostileDroneMissileCount.Value : 2;
            if (missileCount > 0)
            {
                list.Add(new DroneSquadOption { NameRu = "Ракетный дрон", NameEn = "Missile Drone", FallbackMasterName = "MissileDroneMaster", GetDroneDef = () => RoR2Content.DroneDefs.MissileDrone, Count = missileCount });
            }

            int megaCount = ModConfig.HostileDroneMegaCount != null ? ModConfig.HostileDroneMegaCount.Value : 1;
            if (megaCount > 0)
            {
                list.Add(new DroneSquadOption { NameRu = "Мега-дрон (Прототип TC-280)", NameEn = "Mega Drone (TC-280 Prototype)", FallbackMasterName = "MegaDroneMaster", GetDroneDef = () => RoR2Content.DroneDefs.MegaDrone, Count = megaCount });
            }

            if (list.Count == 0)
            {
                list.Add(new DroneSquadOption { NameRu = "Дрон-стрелок", NameEn = "Gunner Drone", FallbackMasterName = "Drone1Master", GetDroneDef = () => RoR2Content.DroneDefs.Drone1, Count = 1 });
            }
            return list;
        }

        /// <summary>
        /// Fixed allied squad choices, plus Colonel Droneman when its master prefab exists. The
        /// list order is the index that ExecuteAlliedDrones sends and ExecuteAlliedDronesServer
        /// reads back, so entries must only be appended, never reordered.
        /// </summary>
        public static List<DroneSquadOption> GetAlliedDroneOptions()
        {
            List<DroneSquadOption> list = new List<DroneSquadOption>
            {
                new DroneSquadOption { NameRu = "Дрон-стрелок", NameEn = "Gunner Drone", FallbackMasterName = "Drone1Master", GetDroneDef = () => RoR2Content.DroneDefs.Drone1, Count = 4 },
                new DroneSquadOption { NameRu = "Медицинский дрон", NameEn = "Healing Drone", FallbackMasterName = "Drone2Master", GetDroneDef = () => RoR2Content.DroneDefs.Drone2, Count = 4 },
                new DroneSquadOption { NameRu = "Огнемётный дрон", NameEn = "Flame Drone", FallbackMasterName = "FlameDroneMaster", GetDroneDef = () => RoR2Content.DroneDefs.FlameDrone, Count = 3 },
                new DroneSquadOption { NameRu = "Ракетный дрон", NameEn = "Missile Drone", FallbackMasterName = "MissileDroneMaster", GetDroneDef = () => RoR2Content.DroneDefs.MissileDrone, Count = 2 },
                new DroneSquadOption { NameRu = "Аварийный дрон", NameEn = "Emergency Drone", FallbackMasterName = "EmergencyDroneMaster", GetDroneDef = () => RoR2Content.DroneDefs.EmergencyDrone, Count = 2 },
                new DroneSquadOption { NameRu = "Мега-дрон (Прототип TC-280)", NameEn = "Mega Drone (TC-280 Prototype)", FallbackMasterName = "MegaDroneMaster", GetDroneDef = () => RoR2Content.DroneDefs.MegaDrone, Count = 1 }
            };

            // The prefab lookup is wrapped, so a catalog error just leaves the six base options.
            try
            {
                if (RoR2.MasterCatalog.FindMasterPrefab("DroneCommanderMaster") != null)
                {
                    list.Add(new DroneSquadOption { NameRu = "Полковник Дроунман", NameEn = "Colonel Droneman", FallbackMasterName = "DroneCommanderMaster", GetDroneDef = () => RoR2.DLC1Content.DroneDefs.DroneCommander, Count = 1 });
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Prefers the DroneDef's master prefab. If the getter throws or gives nothing, it looks up
        /// FallbackMasterName in MasterCatalog, and it returns null when both fail.
        /// </summary>
        private static GameObject? ResolveDroneMasterPrefab(DroneSquadOption option)
        {
            DroneDef? def = null;
            try
            {
                def = option.GetDroneDef != null ? option.GetDroneDef() : null;
            }
            catch { }

            if (def != null && def.masterPrefab != null)
            {
                return def.masterPrefab;
            }
            if (!string.IsNullOrEmpty(option.FallbackMasterName))
            {
                return MasterCatalog.FindMasterPrefab(option.FallbackMasterName);
            }
            return null;
        }

        /// <summary>
        /// Picks a random allied squad and spawns it for the master, either directly on the server
        /// or by broadcasting the squad index with the master's id for ProcessLocalAction. Both
        /// paths return the same description with the squad name and count.
        /// </summary>
        public static string ExecuteAlliedDrones(CharacterMaster master)
        {
            if (master == null)
            {
                return "Призваны союзные дроны поддержки!";
            }

            List<DroneSquadOption> options = GetAlliedDroneOptions();
            // The index, not the option object, is what crosses the network, so it must refer to
            // the same entry in the list the server rebuilds.
            int choiceIndex = UnityEngine.Random.Range(0, options.Count);
            DroneSquadOption chosen = options[choiceIndex];

            if (!NetworkServer.active)
            {
                uint netId = master.netId.Value != 0 ? master.netId.Value : (uint)master.GetInstanceID();
                ServerEvents.Broadcast($"[ItemRoulette:SpawnAlliedDrones:{netId}:{choiceIndex}]");
                return Localization.Format("Призван союзный отряд: <color=#4ADE80><b>{0}</b> (x{1})</color>!", "Summoned allied support squad: <color=#4ADE80><b>{0}</b> (x{1})</color>!", chosen.Name, chosen.Count);
            }

            ExecuteAlliedDronesServer(master, choiceIndex);
            return Localization.Format("Призван союзный отряд: <color=#4ADE80><b>{0}</b> (x{1})</color>!", "Summoned allied support squad: <color=#4ADE80><b>{0}</b> (x{1})</color>!", chosen.Name, chosen.Count);
        }

        /// <summary>
        /// The hostile counterpart of ExecuteAlliedDrones. When the configured stun duration
        /// (default 10 s) is above 0, the description also mentions the reboot time, formatted with
        /// no decimals.
        /// </summary>
        public static string ExecuteHostileDrones(CharacterMaster master)
        {
            if (master == null)
            {
                return Localization.Get("Призваны враждебные боевые дроны!", "Summoned hostile combat drones!");
            }

            List<DroneSquadOption> options = GetHostileDroneOptions();
            int choiceIndex = UnityEngine.Random.Range(0, options.Count);
            DroneSquadOption chosen = options[choiceIndex];

            if (!NetworkServer.active)
            {
                uint netId = master.netId.Value != 0 ? master.netId.Value : (uint)master.GetInstanceID();
                ServerEvents.Broadcast($"[ItemRoulette:SpawnHostileDrones:{netId}:{choiceIndex}]");
            }
            else
            {
                ExecuteHostileDronesServer(master, choiceIndex);
            }

            float stunDuration = ModConfig.HostileDroneStunDuration != null ? ModConfig.HostileDroneStunDuration.Value : 10f;
            if (stunDuration > 0f)
            {
                return Localization.Format("Призваны враждебные дроны: <color=#FF4444><b>{0}</b> (x{1})</color>! Системы дронов перезагружаются ({2:0} сек)...", "Summoned hostile rogue drones: <color=#FF4444><b>{0}</b> (x{1})</color>! Drone systems rebooting ({2:0}s)...", chosen.Name, chosen.Count, stunDuration);
            }
            return Localization.Format("Призваны враждебные дроны: <color=#FF4444><b>{0}</b> (x{1})</color>!", "Summoned hostile rogue drones: <color=#FF4444><b>{0}</b> (x{1})</color>!", chosen.Name, chosen.Count);
        }

        /// <summary>
        /// Spawns the chosen allied squad on the player team around the summoner. An out-of-range
        /// index is replaced by a random valid one rather than rejected. Each drone is made the
        /// summoner's minion, follows their body, and gets MinionLeash plus a Russian subtitle with
        /// the summoner's name.
        /// </summary>
        public static void ExecuteAlliedDronesServer(CharacterMaster summoner, int choiceIndex)
        {
            if (!NetworkServer.active || summoner == null)
            {
                return;
            }

            CharacterBody summonerBody = summoner.GetBody();
            if (summonerBody == null)
            {
                return;
            }

            List<DroneSquadOption> options = GetAlliedDroneOptions();
            if (choiceIndex < 0 || choiceIndex >= options.Count)
            {
                choiceIndex = UnityEngine.Random.Range(0, options.Count);
            }
            DroneSquadOption chosen = options[choiceIndex];
            GameObject? masterPrefab = ResolveDroneMasterPrefab(chosen);
            if (masterPrefab == null)
            {
                UnityEngine.Debug.LogWarning("[ItemRoulette] Failed to resolve master prefab for allied drone: " + chosen.Name);
                return;
            }

            int spawnCount = chosen.Count;
            for (int i = 0; i < spawnCount; i++)
            {
                // Drones are spread evenly on a circle of radius 4 around the body, 2.5 units up,
                // with ±15° of jitter. With 4 drones, for example, the base angles are 0°, 90°,
                // 180° and 270°.
                float angle = (i * (360f / Mathf.Max(1, spawnCount)) + UnityEngine.Random.Range(-15f, 15f)) * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 4f + Vector3.up * 2.5f;
                Vector3 spawnPos = summonerBody.corePosition + offset;

                MasterSummon masterSummon = new MasterSummon
                {
                    masterPrefab = masterPrefab,
                    position = spawnPos,
                    rotation = summonerBody.transform.rotation,
                    summonerBodyObject = summonerBody.gameObject,
                    teamIndexOverride = TeamIndex.Player,
                    ignoreTeamMemberLimit = true,
                    useAmbientLevel = true
                };

                CharacterMaster? spawnedMaster = masterSummon.Perform();
                if (spawnedMaster != null)
                {
                    if (spawnedMaster.minionOwnership != null)
                    {
                        spawnedMaster.minionOwnership.SetOwner(summoner);
                    }
                    var ownership = spawnedMaster.gameObject.GetComponent<RoR2.CharacterAI.AIOwnership>();
                    if (ownership != null)
                    {
                        ownership.ownerMaster = summoner;
                    }

                    foreach (var ai in spawnedMaster.gameObject.GetComponents<RoR2.CharacterAI.BaseAI>())
                    {
                        if (ai != null && ai.leader != null)
                        {
                            ai.leader.gameObject = summonerBody.gameObject;
                        }
                    }

                    if (spawnedMaster.inventory != null && RoR2.RoR2Content.Items.MinionLeash != null)
                    {
                        spawnedMaster.inventory.GiveItemPermanent(RoR2.RoR2Content.Items.MinionLeash.itemIndex, 1);
                    }

                    CharacterBody? summonedBody = spawnedMaster.GetBody();
                    if (summonedBody != null)
                    {
                        summonedBody.subtitleNameToken = "Дрон " + (summoner.GetBody()?.GetUserName() ?? "игрока");
                    }
                }
            }
        }

        /// <summary>
        /// Spawns the chosen hostile squad on the monster team in a ring around the summoner, each
        /// drone facing them. Each drone gets a HostileDroneController set up with the stun time
        /// and optional lifetime. Its damage and health are scaled and its regeneration removed.
        /// When a stun is configured, it is also stunned and its skills are disabled.
        /// </summary>
        public static void ExecuteHostileDronesServer(CharacterMaster summoner, int choiceIndex)
        {
            if (!NetworkServer.active || summoner == null)
            {
                return;
            }

            CharacterBody summonerBody = summoner.GetBody();
            if (summonerBody == null)
            {
                return;
            }

            List<DroneSquadOption> options = GetHostileDroneOptions();
            if (choiceIndex < 0 || choiceIndex >= options.Count)
            {
                choiceIndex = UnityEngine.Random.Range(0, options.Count);
            }
            DroneSquadOption chosen = options[choiceIndex];
            GameObject? masterPrefab = ResolveDroneMasterPrefab(chosen);
            if (masterPrefab == null)
            {
                UnityEngine.Debug.LogWarning("[ItemRoulette] Failed to resolve master prefab for hostile drone: " + chosen.Name);
                return;
            }

            // The ring radius is the configured distance, never below 5 and 15 by default. A lone
            // drone sits 20% farther out, so 15 becomes 18.
            float distance = ModConfig.HostileDroneSpawnDistance != null ? Mathf.Max(5f, ModConfig.HostileDroneSpawnDistance.Value) : 15f;
            float actualDistance = chosen.Count == 1 ? distance * 1.2f : distance;

            int spawnCount = chosen.Count;
            for (int i = 0; i < spawnCount; i++)
            {
                // Uses the same circular layout as the allied squad, but with wider ±20° jitter
                // and a height of 4 units.
                float angle = (i * (360f / Mathf.Max(1, spawnCount)) + UnityEngine.Random.Range(-20f, 20f)) * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * actualDistance + Vector3.up * 4.0f;
                Vector3 spawnPos = summonerBody.corePosition + offset;

                // summonerBodyObject is left null so the drone is not linked to the player as its
                // summoner. LookRotation points it at the player's body.
                MasterSummon masterSummon = new MasterSummon
                {
                    masterPrefab = masterPrefab,
                    position = spawnPos,
                    rotation = Quaternion.LookRotation(summonerBody.corePosition - spawnPos),
                    summonerBodyObject = null,
                    teamIndexOverride = TeamIndex.Monster,
                    ignoreTeamMemberLimit = true,
                    useAmbientLevel = true
                };

                CharacterMaster? hostileMaster = masterSummon.Perform();
                if (hostileMaster != null)
                {
                    // The config entries are read for each drone with fixed defaults: a 10 s stun,
                    // lifetime off unless enabled, and a 30 s lifetime.
                    float stunTime = ModConfig.HostileDroneStunDuration != null ? ModConfig.HostileDroneStunDuration.Value : 10f;
                    bool enableLifetime = ModConfig.EnableHostileDroneLifetime != null && ModConfig.EnableHostileDroneLifetime.Value;
                    float lifetimeSeconds = ModConfig.HostileDroneLifetimeSeconds != null ? ModConfig.HostileDroneLifetimeSeconds.Value : 30f;
                    var controller = hostileMaster.gameObject.AddComponent<HostileDroneController>();
                    controller.Initialize(hostileMaster, summoner, stunTime, enableLifetime, lifetimeSeconds);

                    CharacterBody? hostileBody = hostileMaster.GetBody();
                    if (hostileBody != null)
                    {
                        // The multipliers are clamped to 0.01–5.0 and default to 0.10 when the
                        // config entries are null. A multiplier of 0.10 turns a base damage of 14
                        // into 1.4, and per-level growth is scaled the same way.
                        float damageMult = ModConfig.HostileDroneDamageMultiplier != null ? Mathf.Clamp(ModConfig.HostileDroneDamageMultiplier.Value, 0.01f, 5.0f) : 0.10f;
                        float healthMult = ModConfig.HostileDroneHealthMultiplier != null ? Mathf.Clamp(ModConfig.HostileDroneHealthMultiplier.Value, 0.01f, 5.0f) : 0.10f;
                        hostileBody.baseDamage *= damageMult;
                        hostileBody.levelDamage *= damageMult;
                        hostileBody.baseMaxHealth *= healthMult;
                        hostileBody.levelMaxHealth *= healthMult;
                        // Regeneration is zeroed so damage dealt to the drone stays.
                        hostileBody.baseRegen = 0f;
                        hostileBody.levelRegen = 0f;
                        // RecalculateStats applies the changed base values. Health is then set to
                        // the new fullHealth so the drone starts full.
                        hostileBody.RecalculateStats();
                        if (hostileBody.healthComponent != null)
                        {
                            hostileBody.healthComponent.health = hostileBody.healthComponent.fullHealth;
                        }

                        // canBeStunned is set to true before SetStun is called. The subtitle marks
                        // the drone as rebooting for the stun period.
                        if (stunTime > 0f)
                        {
                            var stateComp = hostileBody.gameObject.GetComponent<RoR2.SetStateOnHurt>();
                            if (stateComp != null)
                            {
                                stateComp.canBeStunned = true;
                                stateComp.SetStun(stunTime);
                            }

                            // Disabling all four skill slots keeps the drone from attacking.
                            // Nothing in this method turns them back on.
                            if (hostileBody.skillLocator != null)
                            {
                                if (hostileBody.skillLocator.primary != null)
                                {
                                    hostileBody.skillLocator.primary.enabled = false;
                                }
                                if (hostileBody.skillLocator.secondary != null)
                                {
                                    hostileBody.skillLocator.secondary.enabled = false;
                                }
                                if (hostileBody.skillLocator.utility != null)
                                {
                                    hostileBody.skillLocator.utility.enabled = false;
                                }
                                if (hostileBody.skillLocator.special != null)
                                {
                                    hostileBody.skillLocator.special.enabled = false;
                                }
                            }
                            hostileBody.subtitleNameToken = Localization.Get("Враждебный дрон (Перезагрузка...)", "Hostile Drone (Rebooting...)");
                        }
                        else
                        {
                            hostileBody.subtitleNameToken = Localization.Get("Враждебный дрон", "Hostile Drone");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An item index is grantable only while the ZetAspects integration is active and the index
        /// is in its aspect item list. ProcessLocalAction uses this to refuse any other item index.
        /// </summary>
        private static bool IsGrantableAspectItem(RoR2.ItemIndex itemIndex)
        {
            if (!Compat.ZetAspectsCompat.IsZetAspectsLoaded || !ModConfig.EnableZetAspectsIntegration.Value)
            {
                return false;
            }
            List<RoR2.ItemIndex> aspectItems = Compat.ZetAspectsCompat.GetAspectItemIndexes();
            return aspectItems != null && aspectItems.Contains(itemIndex);
        }

        /// <summary>
        /// Executes actions that arrive as tagged strings, on the server only. action selects the
        /// handler, and parts holds its fields, with the first payload at parts[2]. Each handler
        /// checks its payload before acting: artifact indexes must be in range and allowed, aspect
        /// equipment must be in GetAvailableEliteAspects, and aspect items must pass
        /// IsGrantableAspectItem. When the master id does not resolve, the first player's master is
        /// used.
        /// </summary>
        public static void ProcessLocalAction(string action, string[] parts)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            if (action == "EnableStageArtifact")
            {
                // The index must parse and fall within the catalog's range. The artifact must also
                // pass the same IsArtifactAllowed check used when it was chosen.
                if (parts.Length > 2 && int.TryParse(parts[2], out int artifactIndex) && artifactIndex >= 0 && artifactIndex < ArtifactCatalog.artifactCount)
                {
                    ArtifactDef artifactDef = ArtifactCatalog.GetArtifactDef((ArtifactIndex)artifactIndex);
                    bool isCoop = RoR2Application.isInMultiPlayer || (NetworkUser.readOnlyInstancesList != null && NetworkUser.readOnlyInstancesList.Count > 1);
                    if (artifactDef != null && IsArtifactAllowed(artifactDef, isCoop) && RunArtifactManager.instance != null)
                    {
                        RunArtifactManager.instance.SetArtifactEnabledServer(artifactDef, true);
                        RouletteManager.Instance.StageTemporaryArtifacts.Add((ArtifactIndex)artifactIndex);
                    }
                }
            }
            else if (action == "TriggerCombatShrineX2")
            {
                CharacterMaster? targetMaster = null;
                if (parts.Length > 2 && uint.TryParse(parts[2], out uint netId))
                {
                    targetMaster = PlayerUtil.FindMaster(netId);
                }
                // Falls back to the first player when the id is missing, cannot be parsed or is
                // unknown.
                if (targetMaster == null && PlayerCharacterMasterController.instances.Count > 0)
                {
                    targetMaster = PlayerCharacterMasterController.instances[0]?.master;
                }
                if (targetMaster != null)
                {
                    // On the server, ExecuteCombatShrineX2 takes its server branch, so this call
                    // does not broadcast again.
                    ExecuteCombatShrineX2(targetMaster);
                }
            }
            else if (action == "GrantElementalAspect")
            {
                // The equipment index is accepted only if it is one of the aspects this class
                // would offer itself.
                if (parts.Length > 2 && int.TryParse(parts[2], out int eqIdx) && GetAvailableEliteAspects().Contains((RoR2.EquipmentIndex)eqIdx))
                {
                    CharacterMaster? targetMaster = null;
                    if (parts.Length > 3 && uint.TryParse(parts[3], out uint netId))
                    {
                        targetMaster = PlayerUtil.FindMaster(netId);
                    }
                    if (targetMaster == null && PlayerCharacterMasterController.instances.Count > 0)
                    {
                        targetMaster = PlayerCharacterMasterController.instances[0]?.master;
                    }
                    if (targetMaster != null)
                    {
                        ExecuteGrantElementalAspectServer(targetMaster, (RoR2.EquipmentIndex)eqIdx);
                    }
                }
            }
            else if (action == "GrantAspectItem")
            {
                // Only aspect items from the ZetAspects list can be granted this way.
                if (parts.Length > 2 && int.TryParse(parts[2], out int itemIdx) && IsGrantableAspectItem((RoR2.ItemIndex)itemIdx))
                {
                    CharacterMaster? targetMaster = null;
                    if (parts.Length > 3 && uint.TryParse(parts[3], out uint netId))
                    {
                        targetMaster = PlayerUtil.FindMaster(netId);
                    }
                    if (targetMaster == null && PlayerCharacterMasterController.instances.Count > 0)
                    {
                        targetMaster = PlayerCharacterMasterController.instances[0]?.master;
                    }
                    if (targetMaster != null)
                    {
                        ExecuteGrantAspectItemServer(targetMaster, (RoR2.ItemIndex)itemIdx);
                    }
                }
            }
            else if (action == "SpawnAlliedDrones")
            {
                // Both the master id and the squad index must parse. An out-of-range index is
                // handled inside ExecuteAlliedDronesServer by picking a random squad.
                if (parts.Length > 3 && uint.TryParse(parts[2], out uint netId) && int.TryParse(parts[3], out int choice))
                {
                    CharacterMaster? targetMaster = PlayerUtil.FindMaster(netId);
                    if (targetMaster == null && PlayerCharacterMasterController.instances.Count > 0)
                    {
                        targetMaster = PlayerCharacterMasterController.instances[0]?.master;
                    }
                    if (targetMaster != null)
                    {
                        ExecuteAlliedDronesServer(targetMaster, choice);
                    }
                }
            }
            else if (action == "SpawnHostileDrones")
            {
                // Same parsing as the allied case. ExecuteHostileDronesServer rebuilds the hostile
                // list from this process's config before indexing it.
                if (parts.Length > 3 && uint.TryParse(parts[2], out uint netId) && int.TryParse(parts[3], out int choice))
                {
                    CharacterMaster? targetMaster = PlayerUtil.FindMaster(netId);
                    if (targetMaster == null && PlayerCharacterMasterController.instances.Count > 0)
                    {
                        targetMaster = PlayerCharacterMasterController.instances[0]?.master;
                    }
                    if (targetMaster != null)
                    {
                        ExecuteHostileDronesServer(targetMaster, choice);
                    }
                }
            }
        }
    }
}
