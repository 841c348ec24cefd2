/*
 * Rolls, applies and announces the roulette's random fortune and calamity events. CalculateChances
 * turns config values and the spinner's inventory into good, neutral and bad percentages.
 * RollEvent maps one random number onto those bands and picks a uniformly random enabled event
 * from the chosen side. ExecuteEvent acts only on the server: it applies the effect, writes the
 * concrete outcome into a cloned definition and broadcasts it. Template definitions are built once
 * in the static constructor, and the latest executed copy of each type is kept for display.
 * Effects that need the server can also arrive as text requests, which ProcessLocalAction routes
 * to the same server helpers.
 */
using BepInEx;
using BepInEx.Configuration;
using HG;
using ItemRoulette.Configuration;
using ItemRoulette.Networking;
using RoR2;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace ItemRoulette.Core
{
    /// <summary>
    /// ChaosEventManager — двусторонняя система случайных событий («удача и бедствия») для предметной рулетки Item Roulette.
    /// Шансы настраиваются параметрами BaseGoodEventChance, BaseBadEventChance, CloverBonusPerItem и PurityPenaltyPerItem.
    /// </summary>
    public static class ChaosEventManager
    {
        /// <summary>
        /// Every definition registered below takes its Color from one of these by polarity: good
        /// events get ColorGood and bad events get ColorBad. The broadcast text in ExecuteEvent
        /// uses its own hex colour strings rather than these values, so changing them affects only
        /// consumers of ChaosEventDefinition.Color.
        /// </summary>
        public static readonly Color ColorGood = new Color(0.30f, 0.90f, 0.45f, 1.0f);
        public static readonly Color ColorBad = new Color(0.95f, 0.28f, 0.35f, 1.0f);
        public static readonly Color ColorNeutral = new Color(0.70f, 0.72f, 0.80f, 1.0f);

        /// <summary>
        /// Template table keyed by event type, filled once by RegisterDefinitions from the static
        /// constructor. ExecuteEvent clones an entry before writing any outcome text into it, so
        /// these templates keep their generic descriptions for the whole session. GetDefinition
        /// returns null for any type not registered here.
        /// </summary>
        private static readonly Dictionary<ChaosEventType, ChaosEventDefinition> _definitions = new Dictionary<ChaosEventType, ChaosEventDefinition>();
        /// <summary>
        /// Most recent executed clone for each event type. ExecuteEvent writes it and overwrites it
        /// on every execution of that type. The write happens before the effect runs, so an effect
        /// that throws still leaves a clone here, carrying whatever description was set before the
        /// exception, possibly the template text.
        /// </summary>
        private static readonly Dictionary<ChaosEventType, ChaosEventDefinition> _lastResults = new Dictionary<ChaosEventType, ChaosEventDefinition>();

        /// <summary>
        /// Pushes the native pickup notification when the master belongs to the local player.
        /// </summary>
        public static void PushLocalPickupNotification(CharacterMaster master, PickupIndex pickupIndex, bool isRental = false)
        {
            // Both guards let callers pass the result of PickupCatalog.FindPickupIndex directly. A
            // lookup that found nothing yields PickupIndex.none and is dropped here instead of
            // pushing an empty notification.
            if (master == null || pickupIndex == PickupIndex.none)
                return;

            // The notification is only cosmetic. Any exception from the local-player check or the
            // queue is swallowed, so a failed popup cannot abort the item grant that came before
            // the call.
            try
            {
                // The pickup popup is a display on this machine. It is pushed only when
                // NetworkHelper reports the master as the local one; for other players' masters
                // this method does nothing.
                if (NetworkHelper.IsLocalMaster(master))
                {
                    CharacterMasterNotificationQueue.PushPickupNotification(master, new UniquePickup
                    {
                        pickupIndex = pickupIndex,
                        isRental = isRental
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// C# runs a static constructor once, before the first access to any static member.
        /// GetDefinition and ExecuteEvent can therefore rely on _definitions being filled without
        /// an explicit initialisation call.
        /// </summary>
        static ChaosEventManager()
        {
            RegisterDefinitions();
        }

        /// <summary>
        /// Registers the 30 templates: 14 with Good polarity and 16 with Bad. ForgeAnomaly and
        /// VoidCorrosion sit at the end, but their polarity is set per entry, so their position has
        /// no effect. Titles and descriptions are stored in both languages. Each numeric figure in
        /// the description text is only prose; the actual amounts are the literals used in the
        /// matching ExecuteEvent case or helper, and the two have to be edited together.
        /// </summary>
        private static void RegisterDefinitions()
        {
            // For DoubleItem and the other item events, this description is what the broadcast
            // shows only when ExecuteEvent cannot find a target. Otherwise it is replaced through
            // SetDescriptionFromToken with text naming the item actually granted.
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

            // The +10 copies and 60 seconds described here correspond to the literals 10 and 60f
            // passed to RouletteManager.GrantTemporaryItems in ExecuteEvent.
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

            // The +5 here corresponds to the literal 5 passed to
            // RouletteManager.GrantSpectralItems in ExecuteEvent.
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

            // The rarity bonus is the multiplier table in the QualityCashback case of
            // ExecuteEvent. The refund is the current roll cost times 2 to 8, depending on the
            // tier of the won entry.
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

            // ExecuteEvent doubles the balance by giving the master an amount equal to its current
            // money. With 340 gold the master receives 340 more and ends at 680.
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

            // The +3 spins correspond to the literal 3 added to PendingFreeRollsNextStage in
            // ExecuteEvent, both on the server state and on the local RouletteManager copy.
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

            // The 30% is the 0.30f passed to KillMapMonstersPercent. That helper counts only
            // living non-boss monsters and rounds the kill count up.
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

            // MirrorAllyItem does the copying. When no ally holds a matching item, it grants a
            // random item of the same roulette tier from the pool instead, and the description is
            // set to suit that case.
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

            // Implemented as HealthComponent.HealFraction(0.5f), which heals by a fraction of the
            // body's full health, not of its current health.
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

            // ExecuteEvent truncates the 30% to a whole number of gold. With 157 gold the loss is
            // 47 (157 × 0.30 = 47.1) and 110 remains.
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

            // Repeated hits stack additively on ChaosCostPenaltyMultiplier, so two hits add 0.20
            // to whatever value the multiplier already had.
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

            // ExecuteEvent grants no item for this event. It queues a pending Lunar/Void spin in
            // the master's server state and sends a client message through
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

            // SacrificeTierDownItem picks the tier to remove from the won entry's roulette tier. A
            // Legendary, Boss or aspect win removes a green item; every other win, including
            // Common, removes a white item.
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

            // ExecuteEvent only raises the FiftyFiftyActive flag. CalculateChances returns 50/0/50
            // when it is called with fiftyFiftyActive set, or gives everything to one side if the
            // other side has no enabled events.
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

            // GrantHallowedOrCurseItem chooses the item through a five-step chain of candidate
            // sources, moving to the next source only when the previous one produced nothing.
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

            // The damage dealt in ExecuteEvent is NonLethal and its amount is capped so the body
            // keeps at least 1 point of combined health.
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

            // Only the health pool is converted. Shield is left untouched, and the added barrier
            // is capped at fullBarrier, so any converted health above that cap is lost.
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

            // MimicItemsToEnemy gives one monster copies of about half of a random selection of
            // the player's item stacks; that routine does not change the player's inventory.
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

            // SpawnDoppelganger with TeamIndex.Monster copies the player's whole inventory into
            // the clone and adds the InvadingDoppelganger item.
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

            // ExecuteRandomStageArtifact chooses from artifacts that IsArtifactAllowed accepts and
            // that are not already enabled on the run.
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

            // ExecuteCombatShrineX2 fires two shrine waves 0.75 seconds apart, each funded with
            // 100 monster credits per point of difficulty coefficient.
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

            // The gravity value applied comes from ModConfig.LowGravityValue, not from anything in
            // this text.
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

            // ExecuteTierOddsPenalty multiplies the player's tier multiplier by the configured
            // penalty and never lets it drop below 0.20.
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

            // Spawn count, distance, stun, lifetime and stat scaling for these drones all come
            // from the HostileDrone config entries read in GetHostileDroneOptions and
            // ExecuteHostileDronesServer.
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

            // ForgeAnomaly takes part in rolls only when Compat.QualityCompat.IsQualityLoaded is
            // true. This is checked both in HasAnyGoodEventsEnabled and in the candidate list
            // built by RollEvent. Its sound differs from the other good events.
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

            // Like ForgeAnomaly, VoidCorrosion is rolled only when the Quality compatibility layer
            // is loaded. Its effect is delegated entirely to
            // QualityCompat.DowngradeItemQualityInInventory.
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
        /// Used for display: it prefers the last executed clone, so a UI shows the concrete outcome
        /// text, such as the named item, for an event that has already run. It falls back to the
        /// generic template for types that have not run yet.
        /// </summary>
        public static ChaosEventDefinition GetDisplayDefinition(ChaosEventType type)
        {
            if (_lastResults.TryGetValue(type, out var lastDef))
            {
                return lastDef;
            }
            return GetDefinition(type);
        }

        /// <summary>
        /// Returns the shared template object itself, not a copy. Callers that want to change text
        /// must Clone it, as ExecuteEvent does, or every later roll would see the change.
        /// </summary>
        public static ChaosEventDefinition GetDefinition(ChaosEventType type)
        {
            if (_definitions.TryGetValue(type, out var def))
            {
                return def;
            }
            return null;
        }

        public static bool IsEventAllowed(ChaosEventType type)
        {
            return ModConfig.IsChaosEventAllowed(type);
        }

        /// <summary>
        /// The flags checked here must stay in step with the good candidate list built in
        /// RollEvent. If this method reports true while RollEvent finds no candidate, a roll in the
        /// good band returns None. ForgeAnomaly counts only while the Quality layer is loaded.
        /// </summary>
        public static bool HasAnyGoodEventsEnabled()
        {
            if (ModConfig.AllowEventDoubleItem.Value ||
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
                (Compat.QualityCompat.IsQualityLoaded && ModConfig.AllowEventForgeAnomaly.Value))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Mirror of HasAnyGoodEventsEnabled for the bad side. Its flag list must match the bad
        /// candidate list in RollEvent, with VoidCorrosion counted only while the Quality layer is
        /// loaded.
        /// </summary>
        public static bool HasAnyBadEventsEnabled()
        {
            if (ModConfig.AllowEventLoseGold30.Value ||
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
                (Compat.QualityCompat.IsQualityLoaded && ModConfig.AllowEventVoidCorrosion.Value))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a ChaosChances whose constructor arguments are in the order good, neutral, bad,
        /// all in percent, and which RollEvent reads as consecutive bands. Outside fifty-fifty
        /// mode: good = base + capped lunar/void bonus + clovers × per-clover bonus, and bad = base
        /// + the same bonus + LunarBadLuck stacks × purity penalty. Negatives are clamped to zero,
        /// totals of 100 or more are rescaled to exactly 100, and otherwise neutral takes the
        /// remainder.
        /// </summary>
        public static ChaosChances CalculateChances(CharacterMaster master, bool fiftyFiftyActive = false)
        {
            // With the system off, no master or no inventory, the result is 100% neutral, so
            // RollEvent can only return None.
            if (!ModConfig.IsChaosSystemActive || master == null || master.inventory == null)
            {
                return new ChaosChances(0f, 100f, 0f);
            }

            bool hasGood = HasAnyGoodEventsEnabled();
            bool hasBad = HasAnyBadEventsEnabled();

            // Fifty-fifty mode ignores inventory modifiers entirely. If only one side has enabled
            // events, that side receives the full 100 instead of leaving half the range to land on
            // an empty band.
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

            // Neutral 100% when nothing is enabled on either side, so no item scan is done.
            if (!hasGood && !hasBad)
            {
                return new ChaosChances(0f, 100f, 0f);
            }

            // Item counts that shift the chances
            int lunarVoidCount = 0;
            // Clover stacks raise only the good chance and LunarBadLuck stacks raise only the bad
            // chance. Both are read as effective counts.
            int cloverCount = 0;
            int badLuckCount = 0;

            // The reads are wrapped so a failing lookup falls back to the counts gathered so far.
            // Counts already added before an exception are kept, so a partial scan only shrinks
            // the modifiers; it never blocks the roll.
            try
            {
                cloverCount = master.inventory.GetItemCountEffective(RoR2Content.Items.Clover.itemIndex);
                badLuckCount = master.inventory.GetItemCountEffective(RoR2Content.Items.LunarBadLuck.itemIndex);

                // Every stack of a Lunar or Void-tier item adds to one shared counter. The
                // resulting bonus raises both the good and the bad chance, so these items make
                // events more frequent without favouring either side.
                foreach (var itemIndex in master.inventory.itemAcquisitionOrder)
                {
                    var itemDef = ItemCatalog.GetItemDef(itemIndex);
                    if (itemDef == null) continue;

                    int count = master.inventory.GetItemCountEffective(itemIndex);
                    if (count > 0)
                    {
                        // Tier 3 is Lunar, Tiers 6 through 9 are Void tiers
                        if (itemDef.tier == ItemTier.Lunar)
                        {
                            lunarVoidCount += count;
                        }
                        else if (itemDef.tier == ItemTier.VoidTier1 || itemDef.tier == ItemTier.VoidTier2 ||
                                 itemDef.tier == ItemTier.VoidTier3 || itemDef.tier == ItemTier.VoidBoss)
                        {
                            lunarVoidCount += count;
                        }
                    }
                }
            }
            catch { }

            // The bonus is linear per stack and capped. For example, with 2.5 per item and a cap
            // of 8, four Lunar/Void stacks give min(8, 10) = 8.
            float lunarVoidBonus = Mathf.Min(ModConfig.MaxLunarVoidBonusCap.Value, lunarVoidCount * ModConfig.LunarVoidChancePerItem.Value);

            // A side with no enabled events gets 0 before any modifier is applied. Its band
            // therefore stays empty even if the player holds clovers or LunarBadLuck stacks.
            float goodFinal = hasGood ? (ModConfig.BaseGoodEventChance.Value + lunarVoidBonus + (cloverCount * ModConfig.CloverBonusPerItem.Value)) : 0f;
            // The clamp that follows matters because negative config values or penalties could
            // push a side below zero. A negative band would shift the neutral remainder above 100.
            float badFinal = hasBad ? (ModConfig.BaseBadEventChance.Value + lunarVoidBonus + (badLuckCount * ModConfig.PurityPenaltyPerItem.Value)) : 0f;

            // Clamp minimum levels
            goodFinal = Mathf.Max(0f, goodFinal);
            badFinal = Mathf.Max(0f, badFinal);

            // Scale proportionally down if sum exceeds 100%
            if (goodFinal + badFinal >= 100f)
            {
                // Proportional rescaling keeps the ratio between the sides and leaves no neutral
                // band. For good 70 and bad 50, the sum is 120, giving good 58.33 and bad 41.67. A
                // sum of exactly 100 also takes this branch and comes out unchanged.
                float sum = goodFinal + badFinal;
                goodFinal = (goodFinal / sum) * 100f;
                badFinal = (badFinal / sum) * 100f;
                return new ChaosChances(goodFinal, 0f, badFinal);
            }

            // Whatever the two sides leave is the chance of no event. Good 20 and bad 15 leave a
            // neutral 65.
            float neutralFinal = 100f - (goodFinal + badFinal);
            return new ChaosChances(goodFinal, neutralFinal, badFinal);
        }

        /// <summary>
        /// Draws one number in 0 to 100 and compares it with cumulative bands: below GoodPercent
        /// picks a good event, below GoodPercent + BadPercent picks a bad event, anything higher is
        /// None. With good 20 and bad 15, a roll of 27.4 lands in the bad band. The optional
        /// Xoroshiro128Plus makes both the band roll and the candidate pick reproducible; without
        /// it, Unity's global Random is used.
        /// </summary>
        public static ChaosEventType RollEvent(ChaosChances chances, Xoroshiro128Plus rng = null)
        {
            if (!ModConfig.IsChaosSystemActive)
            {
                return ChaosEventType.None;
            }

            // The two random sources are not interchangeable: passing rng routes every draw in
            // this method through that seeded generator, and omitting it uses Unity's shared
            // Random state.
            float roll = rng != null ? rng.RangeFloat(0f, 100f) : UnityEngine.Random.Range(0f, 100f);

            if (roll < chances.GoodPercent)
            {
                // Candidates are rebuilt from config on each call, so toggling an event takes
                // effect on the next roll. Every enabled event is equally likely, regardless of
                // how strong its effect is.
                List<ChaosEventType> goodCandidates = new List<ChaosEventType>();
                if (ModConfig.AllowEventDoubleItem.Value) goodCandidates.Add(ChaosEventType.DoubleItem);
                if (ModConfig.AllowEventTemporaryDuplicates.Value) goodCandidates.Add(ChaosEventType.TemporaryDuplicates);
                if (ModConfig.AllowEventSpectralDuplicates.Value) goodCandidates.Add(ChaosEventType.SpectralDuplicates);
                if (ModConfig.AllowEventQualityCashback.Value) goodCandidates.Add(ChaosEventType.QualityCashback);
                if (ModConfig.AllowEventDoubleGold.Value) goodCandidates.Add(ChaosEventType.DoubleGold);
                if (ModConfig.AllowEventNextStageFreeRolls.Value) goodCandidates.Add(ChaosEventType.NextStageFreeRolls);
                if (ModConfig.AllowEventKillEnemies30.Value) goodCandidates.Add(ChaosEventType.KillEnemies30);
                if (ModConfig.AllowEventAllyMirror.Value) goodCandidates.Add(ChaosEventType.AllyMirror);
                if (ModConfig.AllowEventHeal50Percent.Value) goodCandidates.Add(ChaosEventType.Heal50Percent);
                if (ModConfig.AllowEventFriendlyClone.Value) goodCandidates.Add(ChaosEventType.FriendlyClone);
                if (ModConfig.AllowEventElementalAspectDrop.Value) goodCandidates.Add(ChaosEventType.ElementalAspectDrop);
                if (ModConfig.AllowEventTierOddsBoost.Value) goodCandidates.Add(ChaosEventType.TierOddsBoost);
                if (ModConfig.AllowEventAlliedDroneSquad.Value) goodCandidates.Add(ChaosEventType.AlliedDroneSquad);
                if (Compat.QualityCompat.IsQualityLoaded && ModConfig.AllowEventForgeAnomaly.Value) goodCandidates.Add(ChaosEventType.ForgeAnomaly);

                // An empty list can only happen when the caller's chances were not derived from
                // the current config. The roll then yields no event instead of indexing an empty
                // list.
                if (goodCandidates.Count == 0)
                {
                    return ChaosEventType.None;
                }

                // Both integer range calls exclude the upper bound, so the index stays within the
                // list.
                int goodIndex = rng != null ? rng.RangeInt(0, goodCandidates.Count) : UnityEngine.Random.Range(0, goodCandidates.Count);
                return goodCandidates[goodIndex];
            }
            else if (roll < (chances.GoodPercent + chances.BadPercent))
            {
                // Bad candidates are built the same way as the good ones. The order of the Add
                // calls affects only which event a given seeded roll maps to, not the odds.
                List<ChaosEventType> badCandidates = new List<ChaosEventType>();
                if (ModConfig.AllowEventLoseGold30.Value) badCandidates.Add(ChaosEventType.LoseGold30);
                if (ModConfig.AllowEventCostIncrease10.Value) badCandidates.Add(ChaosEventType.CostIncrease10);
                if (ModConfig.AllowEventRandomLunarOrVoid.Value) badCandidates.Add(ChaosEventType.RandomLunarOrVoid);
                if (ModConfig.AllowEventTierDownSacrifice.Value) badCandidates.Add(ChaosEventType.TierDownSacrifice);
                if (ModConfig.AllowEventNextSpinFiftyFifty.Value) badCandidates.Add(ChaosEventType.NextSpinFiftyFifty);
                if (ModConfig.AllowEventHallowedCurse.Value) badCandidates.Add(ChaosEventType.HallowedCurse);
                if (ModConfig.AllowEventDamageHp30.Value) badCandidates.Add(ChaosEventType.DamageHp30);
                if (ModConfig.AllowEventConvertHpToBarrier.Value) badCandidates.Add(ChaosEventType.ConvertHpToBarrier);
                if (ModConfig.AllowEventEnemyItemMimic.Value) badCandidates.Add(ChaosEventType.EnemyItemMimic);
                if (ModConfig.AllowEventEvilClone.Value) badCandidates.Add(ChaosEventType.EvilClone);
                if (ModConfig.AllowEventRandomStageArtifact.Value) badCandidates.Add(ChaosEventType.RandomStageArtifact);
                if (ModConfig.AllowEventCombatShrineX2.Value) badCandidates.Add(ChaosEventType.CombatShrineX2);
                if (ModConfig.AllowEventLowGravityMoonX2.Value) badCandidates.Add(ChaosEventType.LowGravityMoonX2);
                if (ModConfig.AllowEventTierOddsPenalty.Value) badCandidates.Add(ChaosEventType.TierOddsPenalty);
                if (ModConfig.AllowEventHostileDroneSquad.Value) badCandidates.Add(ChaosEventType.HostileDroneSquad);
                if (Compat.QualityCompat.IsQualityLoaded && ModConfig.AllowEventVoidCorrosion.Value) badCandidates.Add(ChaosEventType.VoidCorrosion);

                if (badCandidates.Count == 0)
                {
                    return ChaosEventType.None;
                }

                int badIndex = rng != null ? rng.RangeInt(0, badCandidates.Count) : UnityEngine.Random.Range(0, badCandidates.Count);
                return badCandidates[badIndex];
            }
            else
            {
                return ChaosEventType.None;
            }
        }

        /// <summary>
        /// Server-side application of one rolled event. The template is cloned and stored in
        /// _lastResults, the effect runs inside a try block that writes its concrete outcome into
        /// the clone, and the clone's title and description are then broadcast whether the effect
        /// succeeded or threw. wonItem is dereferenced without a null check by QualityCashback,
        /// AllyMirror and TierDownSacrifice; a null entry there falls into the catch and the
        /// broadcast keeps the template text.
        /// </summary>
        public static void ExecuteEvent(CharacterMaster master, ChaosEventType eventType, RouletteItemEntry wonItem, int currentRollCost)
        {
            // Clients return immediately, so calling this on a client changes nothing and
            // broadcasts nothing. The effects that clients can request go through the individual
            // Execute helpers and their broadcast messages instead.
            if (!NetworkServer.active)
            {
                return;
            }

            if (!ModConfig.IsChaosSystemActive || master == null || eventType == ChaosEventType.None)
            {
                return;
            }

            ChaosEventDefinition baseDef = GetDefinition(eventType);
            if (baseDef == null)
            {
                return;
            }

            // Cloning keeps per-roll text out of the shared template. Without it, the first
            // duplicated item's name would show up in every later broadcast of the same event
            // type.
            ChaosEventDefinition executedDef = baseDef.Clone();
            _lastResults[eventType] = executedDef;

            try
            {
                switch (eventType)
                {
                    case ChaosEventType.DoubleItem:
                        {
                            // The target may differ from the won item. GetValidTargetItem falls
                            // back to a random owned item, then to a pool roll, then to a fixed
                            // item, so equipment wins or hidden items still lead to an item being
                            // doubled.
                            ItemIndex targetItem = GetValidTargetItem(master, wonItem);
                            if (targetItem != ItemIndex.None)
                            {
                                master.inventory.GiveItemPermanent(targetItem);
                                PushLocalPickupNotification(master, PickupCatalog.FindPickupIndex(targetItem), false);
                                string nameStr = GetItemName(targetItem);
                                executedDef.SetDescriptionFromToken("ITEMROULETTE_CHAOS_DOUBLE_ITEM_RESULT", nameStr);
                            }
                            break;
                        }

                    case ChaosEventType.TemporaryDuplicates:
                        {
                            ItemIndex targetItem = GetValidTargetItem(master, wonItem);
                            if (targetItem != ItemIndex.None)
                            {
                                // 10 copies for 60 seconds. The template description quotes the
                                // same numbers.
                                RouletteManager.Instance.GrantTemporaryItems(master, targetItem, 10, 60f);
                                string nameStr = GetItemName(targetItem);
                                executedDef.SetDescriptionFromToken("ITEMROULETTE_CHAOS_TEMP_DUPLICATES_RESULT", nameStr);
                            }
                            break;
                        }

                    case ChaosEventType.SpectralDuplicates:
                        {
                            ItemIndex targetItem = GetValidTargetItem(master, wonItem);
                            if (targetItem != ItemIndex.None)
                            {
                                // 5 spectral copies. The template description quotes the same
                                // number.
                                RouletteManager.Instance.GrantSpectralItems(master, targetItem, 5);
                                string nameStr = GetItemName(targetItem);
                                executedDef.SetDescriptionFromToken("ITEMROULETTE_CHAOS_SPECTRAL_DUPLICATES_RESULT", nameStr);
                            }
                            break;
                        }

                    case ChaosEventType.QualityCashback:
                        {
                            // Refund multiplier by roulette tier of the won entry. Tiers not
                            // listed, such as Lunar and Void, take the default of 2. For example,
                            // a Legendary win with a roll cost of 25 refunds 25 × 6 = 150.
                            int multiplier = 2;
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

                            // The refund is computed from currentRollCost as passed in, so the
                            // caller decides whether that includes the cost penalty multiplier.
                            uint refund = (uint)(currentRollCost * multiplier);
                            master.GiveMoney(refund, true);
                            executedDef.SetDescriptionFromToken("ITEMROULETTE_CHAOS_QUALITY_CASHBACK_RESULT", refund, multiplier, wonItem.TierLabel);
                            break;
                        }

                    case ChaosEventType.DoubleGold:
                        {
                            // The current balance is read before giving, so the amount granted
                            // equals the balance at the time of the event and the description
                            // reports that same figure.
                            uint currentGold = master.money;
                            master.GiveMoney(currentGold, true);
                            executedDef.SetDescriptionFromToken("ITEMROULETTE_CHAOS_DOUBLE_GOLD_RESULT", currentGold);
                            break;
                        }

                    case ChaosEventType.NextStageFreeRolls:
                        {
                            // The server's per-master state is what counts for the master. The
                            // local RouletteManager fields are changed as well only when the
                            // master belongs to this machine, which keeps the local copy in step
                            // for that player without touching other players' local fields.
                            RouletteManager.GetServerState(master).PendingFreeRollsNextStage += 3;
                            if (NetworkHelper.IsLocalMaster(master))
                            {
                                RouletteManager.Instance.PendingFreeRollsNextStage += 3;
                            }
                            break;
                        }

                    case ChaosEventType.KillEnemies30:
                        {
                            // 0.30 of the eligible non-boss monsters, rounded up by
                            // KillMapMonstersPercent.
                            KillMapMonstersPercent(master, 0.30f);
                            break;
                        }

                    case ChaosEventType.AllyMirror:
                        {
                            // MirrorAllyItem returns an empty string only when neither an ally
                            // item nor a pool item could be granted; the generic description token
                            // is used in that case.
                            string mirroredItemName = MirrorAllyItem(master, wonItem.TierType);
                            if (!string.IsNullOrEmpty(mirroredItemName))
                            {
                                executedDef.SetDescriptionFromToken("ITEMROULETTE_CHAOS_ALLY_MIRROR_RESULT", mirroredItemName);
                            }
                            else
                            {
                                executedDef.SetDescriptionFromToken("ITEMROULETTE_CHAOS_ALLY_MIRROR_DESC");
                            }
                            break;
                        }

                    case ChaosEventType.Heal50Percent:
                        {
                            CharacterBody body = master.GetBody();
                            if (body != null && body.healthComponent != null)
                            {
                                // The default ProcChainMask is passed because this heal is not
                                // part of any item proc chain.
                                body.healthComponent.HealFraction(0.5f, default);
                            }
                            break;
                        }

                    case ChaosEventType.FriendlyClone:
                        {
                            // A Player-team clone is owned by the summoner, and its AI leader is
                            // pointed at the summoner's body.
                            SpawnDoppelganger(master, TeamIndex.Player);
                            break;
                        }

                    case ChaosEventType.ElementalAspectDrop:
                        {
                            ExecuteElementalAspect(master, executedDef);
                            break;
                        }

                    case ChaosEventType.TierOddsBoost:
                        {
                            ExecuteTierOddsBoost(master, executedDef);
                            break;
                        }

                    case ChaosEventType.AlliedDroneSquad:
                        {
                            ExecuteAlliedDrones(master, executedDef);
                            break;
                        }

                    case ChaosEventType.ForgeAnomaly:
                        {
                            // The Quality layer chooses and upgrades the item and reports its new
                            // tier. The tier name is wrapped in a bold colour tag built from the
                            // tier colour; ToHtmlStringRGB returns hex digits without a leading
                            // '#', so the prefix is added in the string.
                            if (Compat.QualityCompat.UpgradeItemQualityInInventory(master, out string itemName, out Compat.QualityTierCompat newTier))
                            {
                                string qualityName = Compat.QualityCompat.GetQualityName(newTier);
                                string qualityColor = UnityEngine.ColorUtility.ToHtmlStringRGB(Compat.QualityCompat.GetQualityColor(newTier));
                                executedDef.SetDescriptionFromToken("ITEMROULETTE_CHAOS_FORGE_ANOMALY_RESULT", itemName, $"<color=#{qualityColor}><b>{qualityName}</b></color>");
                            }
                            else
                            {
                                executedDef.SetDescriptionFromToken("ITEMROULETTE_CHAOS_FORGE_ANOMALY_EMPTY");
                            }
                            break;
                        }

                    case ChaosEventType.LoseGold30:
                        {
                            // The product is truncated by the uint cast, and since loss never
                            // exceeds money, the subtraction cannot wrap. For 157 gold the loss is
                            // 47 and 110 remains.
                            uint loss = (uint)(master.money * 0.30f);
                            master.money -= loss;
                            executedDef.SetDescriptionFromToken("ITEMROULETTE_CHAOS_LOSE_GOLD_RESULT", loss);
                            break;
                        }

                    case ChaosEventType.CostIncrease10:
                        {
                            // The penalty accumulates for each hit: three Gambling Tax events add
                            // 0.30 in total. The same server/local mirroring pattern as for free
                            // rolls is used.
                            RouletteManager.GetServerState(master).ChaosCostPenaltyMultiplier += 0.10f;
                            if (NetworkHelper.IsLocalMaster(master))
                            {
                                RouletteManager.Instance.ChaosCostPenaltyMultiplier += 0.10f;
                            }
                            break;
                        }

                    case ChaosEventType.RandomLunarOrVoid:
                        {
                            // No item is granted here. The effect is a queued spin handled by the
                            // target player's client, and the description is set unconditionally
                            // because the queueing itself cannot report failure.
                            TriggerMandatoryLunarVoidSpinServer(master);
                            executedDef.SetDescriptionFromToken("ITEMROULETTE_CHAOS_RANDOM_LUNAR_VOID_DESC");
                            break;
                        }

                    case ChaosEventType.TierDownSacrifice:
                        {
                            // Removes one permanent stack of an item one tier below the win. An
                            // empty result means the player had no removable, visible, permanent
                            // item of that tier.
                            string sacrificedName = SacrificeTierDownItem(master, wonItem.TierType);
                            if (!string.IsNullOrEmpty(sacrificedName))
                            {
                                executedDef.SetDescriptionFromToken("ITEMROULETTE_CHAOS_TIER_DOWN_SACRIFICE_RESULT", sacrificedName);
                            }
                            else
                            {
                                executedDef.SetDescriptionFromToken("ITEMROULETTE_CHAOS_TIER_DOWN_SACRIFICE_EMPTY");
                            }
                            break;
                        }

                    case ChaosEventType.NextSpinFiftyFifty:
                        {
                            // Only the flag is set here; the forced 50/50 odds come from
                            // CalculateChances when a caller passes this flag as fiftyFiftyActive.
                            RouletteManager.GetServerState(master).FiftyFiftyActive = true;
                            if (NetworkHelper.IsLocalMaster(master))
                            {
                                RouletteManager.Instance.FiftyFiftyActive = true;
                            }
                            break;
                        }

                    case ChaosEventType.HallowedCurse:
                        {
                            // An empty string from GrantHallowedOrCurseItem means every candidate
                            // source was empty, so no item was given and the generic description
                            // is shown.
                            string curseName = GrantHallowedOrCurseItem(master);
                            if (!string.IsNullOrEmpty(curseName))
                            {
                                executedDef.SetDescriptionFromToken("ITEMROULETTE_CHAOS_HALLOWED_CURSE_RESULT", curseName);
                            }
                            else
                            {
                                executedDef.SetDescriptionFromToken("ITEMROULETTE_CHAOS_HALLOWED_CURSE_DESC");
                            }
                            break;
                        }

                    case ChaosEventType.DamageHp30:
                        {
                            CharacterBody body = master.GetBody();
                            if (body != null && body.healthComponent != null)
                            {
                                HealthComponent health = body.healthComponent;
                                // The combinedHealth > 1 guard skips bodies already at or near 1
                                // point, where the cap below would reduce the damage to zero or
                                // less. Worked values: at 200 combined health the damage is
                                // min(60, 199) = 60; at 1.2 it is min(0.36, 0.2) = 0.2.
                                if (health.alive && health.combinedHealth > 1.0f)
                                {
                                    // Урон составляет 30% от текущего запаса здоровья, но ограничен так,
                                    // чтобы у игрока осталась хотя бы 1 единица здоровья.
                                    float statHealth30 = health.combinedHealth * 0.30f;
                                    float maxSafeDamage = Mathf.Max(0f, health.combinedHealth - 1.0f);
                                    float finalDamage = Mathf.Min(statHealth30, maxSafeDamage);

                                    if (finalDamage > 0f)
                                    {
                                        // No attacker is set, so the damage is not attributed to
                                        // any character. NonLethal is a second guard besides the
                                        // cap computed above.
                                        DamageInfo damageInfo = new DamageInfo
                                        {
                                            damage = finalDamage,
                                            position = body.corePosition,
                                            damageType = DamageType.NonLethal
                                        };
                                        health.TakeDamage(damageInfo);
                                    }
                                }
                            }
                            break;
                        }

                    case ChaosEventType.ConvertHpToBarrier:
                        {
                            CharacterBody body = master.GetBody();
                            if (body != null && body.healthComponent != null)
                            {
                                // Converts everything above 1 health point into barrier. With 180
                                // health, 0 barrier and fullBarrier 120, health becomes 1 and
                                // barrier 120; the remaining 59 points are lost to the cap.
                                float currentHp = body.healthComponent.health;
                                if (currentHp > 1f)
                                {
                                    float convert = currentHp - 1f;
                                    body.healthComponent.health = 1f;
                                    body.healthComponent.barrier = Mathf.Min(body.healthComponent.fullBarrier, body.healthComponent.barrier + convert);
                                }
                            }
                            break;
                        }

                    case ChaosEventType.EnemyItemMimic:
                        {
                            // The description stays the template text because MimicItemsToEnemy
                            // reports nothing back.
                            MimicItemsToEnemy(master);
                            break;
                        }

                    case ChaosEventType.EvilClone:
                        {
                            // Monster-team clone. SpawnDoppelganger skips the ownership and leash
                            // setup for this team and adds InvadingDoppelganger instead.
                            SpawnDoppelganger(master, TeamIndex.Monster);
                            break;
                        }

                    case ChaosEventType.RandomStageArtifact:
                        {
                            ExecuteRandomStageArtifact(master, executedDef);
                            break;
                        }

                    case ChaosEventType.CombatShrineX2:
                        {
                            ExecuteCombatShrineX2(master, executedDef);
                            break;
                        }

                    case ChaosEventType.LowGravityMoonX2:
                        {
                            ExecuteLowGravityMoonX2(master, executedDef);
                            break;
                        }

                    case ChaosEventType.TierOddsPenalty:
                        {
                            ExecuteTierOddsPenalty(master, executedDef);
                            break;
                        }

                    case ChaosEventType.HostileDroneSquad:
                        {
                            ExecuteHostileDrones(master, executedDef);
                            break;
                        }

                    case ChaosEventType.VoidCorrosion:
                        {
                            // The Quality layer reports the item plus its old and new tiers. A new
                            // tier of None means the item fell back to its base form, which is
                            // shown with a localized base-quality word instead of a tier name.
                            if (Compat.QualityCompat.DowngradeItemQualityInInventory(master, out string itemName, out Compat.QualityTierCompat oldTier, out Compat.QualityTierCompat newTier))
                            {
                                string newQualityName = newTier == Compat.QualityTierCompat.None ? Localization.Get("ITEMROULETTE_WORD_ITEM", "Базовое", "Base") : Compat.QualityCompat.GetQualityName(newTier);
                                string oldQualityName = Compat.QualityCompat.GetQualityName(oldTier);
                                executedDef.SetDescriptionFromToken("ITEMROULETTE_CHAOS_VOID_CORROSION_RESULT", itemName, oldQualityName, newQualityName);
                            }
                            else
                            {
                                executedDef.SetDescriptionFromToken("ITEMROULETTE_CHAOS_VOID_CORROSION_EMPTY");
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so a failing effect still reaches the
                // broadcast below with whatever description the clone carries at that point.
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception executing Chaos event {eventType}: {ex}");
            }

            // Broadcast the result to all players
            try
            {
                // Polarity alone picks the message colour and the localized fortune/calamity
                // prefix. Any non-Good polarity is shown as a calamity.
                string colorHex = executedDef.Polarity == ChaosPolarity.Good ? "#4ADE80" : "#F87171";
                string prefix = executedDef.Polarity == ChaosPolarity.Good ? Localization.Get("УДАЧА", "FORTUNE") : Localization.Get("БЕДСТВИЕ", "CALAMITY");
                string rouletteLabel = Localization.Get("Рулетка", "Roulette");
                string playerName = PlayerUtil.GetMasterDisplayName(master);
                // The whole line is wrapped in one colour tag; Title and Description come from the
                // executed clone, so the outcome text written by the effect above is what players
                // read.
                string message = $"<color={colorHex}>[{rouletteLabel} | {prefix}] <b>{executedDef.Title}</b>: {executedDef.Description}</color>";
                // The player's display name is passed separately from the message text; the
                // broadcast is also wrapped so a failure here cannot escape from ExecuteEvent.
                ServerEvents.Broadcast(message, playerName);
            }
            catch { }
        }

        /// <summary>
        /// Kills a share of living non-boss monsters, drawn at random without replacement. The
        /// count is rounded up: 7 eligible monsters at 0.30 give ceil(2.1) = 3 kills, 1 eligible
        /// gives 1, and 0 gives none. Each target dies through Suicide, with the attacker's body
        /// object passed as both killer and inflictor; that object is null when the master has no
        /// body.
        /// </summary>
        private static void KillMapMonstersPercent(CharacterMaster attacker, float percent)
        {
            ReadOnlyCollection<TeamComponent> monsters = TeamComponent.GetTeamMembers(TeamIndex.Monster);
            List<HealthComponent> targets = new List<HealthComponent>();

            foreach (TeamComponent comp in monsters)
            {
                if (comp == null || comp.body == null || comp.body.healthComponent == null)
                    continue;

                if (comp.body.healthComponent.alive && !comp.body.isBoss)
                {
                    targets.Add(comp.body.healthComponent);
                }
            }

            // Rounding up means any non-empty set of eligible monsters loses at least one member
            // for a positive percent.
            int killCount = Mathf.CeilToInt(targets.Count * percent);
            GameObject attackerBody = attacker.GetBodyObject();

            for (int i = 0; i < killCount && targets.Count > 0; i++)
            {
                // Each chosen target is removed from the list right after it is killed, so no
                // monster is picked twice and the loop also stops early if the list runs out.
                int index = UnityEngine.Random.Range(0, targets.Count);
                HealthComponent target = targets[index];

                target.Suicide(attackerBody, attackerBody, DamageType.Generic);
                targets.RemoveAt(index);
            }
        }

        /// <summary>
        /// Finds an item to duplicate, trying four sources in order. First the won entry, if it is
        /// a visible, tiered item (equipment entries carry ItemIndex.None and fall through). Next a
        /// random visible, tiered item the master holds with an effective count above zero. Then
        /// one pool roll through ItemPoolHelper. Finally the Syringe item, so the result does not
        /// depend on the inventory or the pool being non-empty.
        /// </summary>
        private static ItemIndex GetValidTargetItem(CharacterMaster master, RouletteItemEntry wonItem)
        {
            if (wonItem?.PickupDef != null && wonItem.PickupDef.itemIndex != ItemIndex.None)
            {
                ItemDef itemDef = ItemCatalog.GetItemDef(wonItem.PickupDef.itemIndex);
                if (itemDef != null && !itemDef.hidden && itemDef.tier != ItemTier.NoTier)
                {
                    return wonItem.PickupDef.itemIndex;
                }
            }

            if (master != null && master.inventory != null)
            {
                List<ItemIndex> validInventoryItems = new List<ItemIndex>();
                foreach (var itemIndex in master.inventory.itemAcquisitionOrder)
                {
                    var itemDef = ItemCatalog.GetItemDef(itemIndex);
                    if (itemDef != null && !itemDef.hidden && itemDef.tier != ItemTier.NoTier &&
                        master.inventory.GetItemCountEffective(itemIndex) > 0)
                    {
                        validInventoryItems.Add(itemIndex);
                    }
                }

                if (validInventoryItems.Count > 0)
                {
                    return validInventoryItems[UnityEngine.Random.Range(0, validInventoryItems.Count)];
                }
            }

            // A single pool roll is tried. If that roll gives an equipment or hidden entry, the
            // fixed fallback item is used and no second roll is made.
            RouletteItemEntry fallbackEntry = ItemPoolHelper.RollRandomEntry(null, null, null, master);
            if (fallbackEntry?.PickupDef != null && fallbackEntry.PickupDef.itemIndex != ItemIndex.None)
            {
                ItemDef fallbackDef = ItemCatalog.GetItemDef(fallbackEntry.PickupDef.itemIndex);
                if (fallbackDef != null && !fallbackDef.hidden && fallbackDef.tier != ItemTier.NoTier)
                {
                    return fallbackEntry.PickupDef.itemIndex;
                }
            }

            return RoR2Content.Items.Syringe.itemIndex;
        }

        /// <summary>
        /// Produces a display name: the localized name with sprite tags stripped, else the internal
        /// name unless it starts with "ITEM_", else a localized generic word. Any exception also
        /// yields the generic word, so callers can embed the result in messages without checks.
        /// </summary>
        public static string GetItemName(ItemIndex itemIndex)
        {
            if (itemIndex == ItemIndex.None)
            {
                return Localization.Get("Неизвестный предмет", "Unknown Item");
            }

            try
            {
                ItemDef itemDef = ItemCatalog.GetItemDef(itemIndex);
                if (itemDef != null)
                {
                    if (!string.IsNullOrEmpty(itemDef.nameToken))
                    {
                        string localized = Language.GetString(itemDef.nameToken);
                        // A translation lookup that returns the token itself is treated as
                        // missing, so raw tokens never appear in broadcast text.
                        if (!string.IsNullOrEmpty(localized) && localized != itemDef.nameToken)
                        {
                            // Removes inline sprite tags with their attributes and trims the
                            // leftover whitespace; "<sprite name=x> Foo" becomes "Foo".
                            return System.Text.RegularExpressions.Regex.Replace(localized, "<sprite\\b[^>]*>", "").Trim();
                        }
                    }

                    // Internal names that look like token keys are rejected, so the generic word
                    // is used instead.
                    if (!string.IsNullOrEmpty(itemDef.name) && !itemDef.name.StartsWith("ITEM_", StringComparison.OrdinalIgnoreCase))
                    {
                        return itemDef.name;
                    }
                }

                return Localization.Get("Предмет", "Item");
            }
            catch
            {
                return Localization.Get("Предмет", "Item");
            }
        }

        /// <summary>
        /// Gives the master a copy of an item matching the won tier. One other player with an
        /// inventory is chosen at random and only that player's visible, tiered items are searched;
        /// other allies are not tried if that one has no match. When no ally item is found, a
        /// random pickup from the tier's pool list is granted instead. Returns a display name, with
        /// the ally's name attached when known, or an empty string when nothing was given.
        /// </summary>
        private static string MirrorAllyItem(CharacterMaster master, RouletteTierType tier)
        {
            List<CharacterMaster> allies = new List<CharacterMaster>();
            foreach (var playerController in PlayerCharacterMasterController.instances)
            {
                // The master itself is excluded, so in single player the list is empty and the
                // method goes straight to the pool fallback.
                if (playerController != null && playerController.master != null && playerController.master != master && playerController.master.inventory != null)
                {
                    allies.Add(playerController.master);
                }
            }

            ItemIndex mirrorItem = ItemIndex.None;
            string allyName = "";

            if (allies.Count > 0)
            {
                CharacterMaster allyMaster = allies[UnityEngine.Random.Range(0, allies.Count)];
                List<ItemIndex> matchingAllyItems = new List<ItemIndex>();
                foreach (var itemIndex in allyMaster.inventory.itemAcquisitionOrder)
                {
                    var itemDef = ItemCatalog.GetItemDef(itemIndex);
                    if (itemDef != null && !itemDef.hidden && itemDef.tier != ItemTier.NoTier && MatchesTier(itemDef.tier, tier))
                    {
                        matchingAllyItems.Add(itemIndex);
                    }
                }

                if (matchingAllyItems.Count > 0)
                {
                    mirrorItem = matchingAllyItems[UnityEngine.Random.Range(0, matchingAllyItems.Count)];
                    CharacterBody allyBody = allyMaster.GetBody();
                    // A dead ally has no body, so the name stays empty and the result is the bare
                    // item name.
                    allyName = allyBody != null ? allyBody.GetUserName() : "";
                }
            }

            if (mirrorItem != ItemIndex.None)
            {
                master.inventory.GiveItemPermanent(mirrorItem);
                PushLocalPickupNotification(master, PickupCatalog.FindPickupIndex(mirrorItem), false);
                string itemName = GetItemName(mirrorItem);
                // With the Quality layer loaded, a non-base quality tier is added to the name in
                // brackets, so the broadcast shows which quality variant was copied.
                if (Compat.QualityCompat.IsQualityLoaded)
                {
                    Compat.QualityTierCompat quality = Compat.QualityCompat.GetQualityTier(mirrorItem);
                    if (quality != Compat.QualityTierCompat.None)
                    {
                        itemName += " [" + Compat.QualityCompat.GetQualityName(quality) + "]";
                    }
                }

                if (string.IsNullOrEmpty(allyName))
                {
                    return itemName;
                }
                return Localization.FormatToken("ITEMROULETTE_CHAOS_ALLY_MIRROR_FORMAT", itemName, allyName);
            }

            // The fallback grants from the tier's roulette pool without any tier matching, so its
            // result depends entirely on what ItemPoolHelper lists for that tier.
            List<PickupIndex> fallbackList = ItemPoolHelper.GetListForTier(tier);
            if (fallbackList != null && fallbackList.Count > 0)
            {
                PickupIndex fallbackPickup = fallbackList[UnityEngine.Random.Range(0, fallbackList.Count)];
                PickupDef pickupDef = PickupCatalog.GetPickupDef(fallbackPickup);
                if (pickupDef != null)
                {
                    master.inventory.GiveItemPermanent(pickupDef.itemIndex);
                    PushLocalPickupNotification(master, fallbackPickup, false);
                    return GetItemName(pickupDef.itemIndex);
                }
            }

            // An empty string is the signal ExecuteEvent checks to fall back to the generic
            // description.
            return "";
        }

        /// <summary>
        /// Maps a roulette tier to the item tiers counted as matching for AllyMirror. Both aspect
        /// tiers accept Boss or red items, Void accepts any of the four Void tiers, and every
        /// unlisted tier, such as Equipment, matches only white items.
        /// </summary>
        private static bool MatchesTier(ItemTier itemTier, RouletteTierType tierType)
        {
            switch (tierType)
            {
                case RouletteTierType.Common:
                    return itemTier == ItemTier.Tier1;
                case RouletteTierType.Uncommon:
                    return itemTier == ItemTier.Tier2;
                case RouletteTierType.Legendary:
                    return itemTier == ItemTier.Tier3;
                case RouletteTierType.Boss:
                    return itemTier == ItemTier.Boss;
                case RouletteTierType.ZetAspects:
                    return itemTier == ItemTier.Boss || itemTier == ItemTier.Tier3;
                case RouletteTierType.VanillaAspect:
                    return itemTier == ItemTier.Boss || itemTier == ItemTier.Tier3;
                case RouletteTierType.Lunar:
                    return itemTier == ItemTier.Lunar;
                case RouletteTierType.Void:
                    return itemTier == ItemTier.VoidTier1 || itemTier == ItemTier.VoidTier2 || itemTier == ItemTier.VoidTier3 || itemTier == ItemTier.VoidBoss;
                default:
                    return itemTier == ItemTier.Tier1;
            }
        }

        /// <summary>
        /// Server-only: increments the master's pending Lunar/Void spin count in server state and
        /// sends a MandatoryLunarVoidSpin client event to that master's player. Both steps are
        /// needed, because the counter is kept on the server while the client receives only the
        /// message kind.
        /// </summary>
        public static void TriggerMandatoryLunarVoidSpinServer(CharacterMaster master)
        {
            if (master == null || !NetworkServer.active)
            {
                return;
            }

            RouletteManager.GetServerState(master).PendingLunarVoidSpins++;
            var action = new ClientEventMessage
            {
                kind = (byte)ClientEventKind.MandatoryLunarVoidSpin
            };

            ServerEvents.SendToTarget(master, action);
        }

        /// <summary>
        /// Coin flip between the Void and Lunar pool lists; a Random.value above 0.5 chooses Void.
        /// An empty choice is replaced by the Lunar list, so when Void is empty Lunar is used. When
        /// the Lunar list is empty, nothing is granted and the result is an empty string.
        /// </summary>
        private static string GrantRandomLunarOrVoid(CharacterMaster master)
        {
            List<PickupIndex> pickupList = UnityEngine.Random.value > 0.5f
                ? ItemPoolHelper.GetListForTier(RouletteTierType.Void)
                : ItemPoolHelper.GetListForTier(RouletteTierType.Lunar);

            if (pickupList == null || pickupList.Count == 0)
            {
                // Fall back to the Lunar list if the chosen one is empty
                pickupList = ItemPoolHelper.GetListForTier(RouletteTierType.Lunar);
            }

            if (pickupList != null && pickupList.Count > 0)
            {
                PickupIndex pickup = pickupList[UnityEngine.Random.Range(0, pickupList.Count)];
                PickupDef pickupDef = PickupCatalog.GetPickupDef(pickup);
                if (pickupDef != null)
                {
                    master.inventory.GiveItemPermanent(pickupDef.itemIndex);
                    PushLocalPickupNotification(master, pickup, false);
                    return GetItemName(pickupDef.itemIndex);
                }
            }

            return "";
        }

        /// <summary>
        /// Chooses the tier to take from: Legendary, Boss and both aspect tiers map to green items,
        /// and everything else, including a Common win, maps to white items. Only visible,
        /// removable items with at least one permanent stack qualify, and exactly one permanent
        /// stack of a random one is removed. Returns the removed item's name, or an empty string
        /// when nothing qualified.
        /// </summary>
        private static string SacrificeTierDownItem(CharacterMaster master, RouletteTierType wonTier)
        {
            ItemTier targetTier = ItemTier.Tier1;
            switch (wonTier)
            {
                case RouletteTierType.Legendary: targetTier = ItemTier.Tier2; break;
                case RouletteTierType.Boss: targetTier = ItemTier.Tier2; break;
                case RouletteTierType.ZetAspects: targetTier = ItemTier.Tier2; break;
                case RouletteTierType.VanillaAspect: targetTier = ItemTier.Tier2; break;
                case RouletteTierType.Uncommon: targetTier = ItemTier.Tier1; break;
                default: targetTier = ItemTier.Tier1; break;
            }

            List<ItemIndex> matchingItems = new List<ItemIndex>();
            foreach (var itemIndex in master.inventory.itemAcquisitionOrder)
            {
                var itemDef = ItemCatalog.GetItemDef(itemIndex);
                // Requiring a permanent count means temporary or spectral copies alone do not make
                // an item eligible, and the removal below takes one of those permanent stacks.
                if (itemDef != null && !itemDef.hidden && itemDef.canRemove && itemDef.tier == targetTier &&
                    master.inventory.GetItemCountPermanent(itemIndex) > 0)
                {
                    matchingItems.Add(itemIndex);
                }
            }

            if (matchingItems.Count > 0)
            {
                ItemIndex selected = matchingItems[UnityEngine.Random.Range(0, matchingItems.Count)];
                master.inventory.RemoveItemPermanent(selected, 1);
                return GetItemName(selected);
            }

            return "";
        }

        /// <summary>
        /// Collects candidate curse items from five sources, each consulted only when all earlier
        /// ones produced nothing: the run's hex drop list, a catalog scan by a numeric tier value,
        /// the DLC4Content item fields, lookups by internal name, and finally a few vanilla items.
        /// One candidate is given permanently. Returns its name, or an empty string when every
        /// source was empty.
        /// </summary>
        private static string GrantHallowedOrCurseItem(CharacterMaster master)
        {
            List<ItemIndex> candidateItems = new List<ItemIndex>();

            // 1. Try Run.instance.availableHexTierDropList
            if (Run.instance != null && Run.instance.availableHexTierDropList != null && Run.instance.availableHexTierDropList.Count > 0)
            {
                foreach (PickupIndex pickup in Run.instance.availableHexTierDropList)
                {
                    PickupDef pickupDef = PickupCatalog.GetPickupDef(pickup);
                    if (pickupDef != null && pickupDef.itemIndex != ItemIndex.None && !candidateItems.Contains(pickupDef.itemIndex))
                    {
                        candidateItems.Add(pickupDef.itemIndex);
                    }
                }
            }

            // 2. Try scanning catalog for items of tier 13
            if (candidateItems.Count == 0)
            {
                var allDefs = ItemCatalog.allItemDefs;
                if (allDefs.Length > 0)
                {
                    foreach (var def in allDefs)
                    {
                        // Matched against a tier given only as a numeric cast, so a change in the
                        // ItemTier numbering would change which items this scan picks up.
                        if (def != null && def.tier == (ItemTier)13 && def.itemIndex != ItemIndex.None && !candidateItems.Contains(def.itemIndex))
                        {
                            candidateItems.Add(def.itemIndex);
                        }
                    }
                }
            }

            // 3. Try DLC4 content defs
            if (candidateItems.Count == 0)
            {
                // Reading these content fields can throw if the content is unavailable; the catch
                // lets the name-based lookup that follows run instead.
                try
                {
                    var coreCurses = new[]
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

                    foreach (var def in coreCurses)
                    {
                        if (def != null && def.itemIndex != ItemIndex.None && !candidateItems.Contains(def.itemIndex))
                        {
                            candidateItems.Add(def.itemIndex);
                        }
                    }
                }
                catch { }
            }

            // 4. Find items by names
            if (candidateItems.Count == 0)
            {
                // Several spellings of the same concept are listed, and ItemCatalog.FindItemIndex
                // returns ItemIndex.None for names that do not exist, so unknown names are simply
                // skipped.
                var curseNames = new[] { "HexCurse", "RoamingItemDisable", "SlipperyGround", "IncreasedDifficulty", "RandomDebuffOnInteract", "RandomDebuffOnSuccessfulRoll", "Blindness", "WeakAssHamstring", "OutOfTPRadius", "HexMountain", "LowerHealing", "HexHaunting", "Mimicry", "BarrierEnemiesOnKill", "BarrierEnemies", "ShareItemsWithEnemies", "ShareItems" };
                foreach (var name in curseNames)
                {
                    ItemIndex idx = ItemCatalog.FindItemIndex(name);
                    if (idx != ItemIndex.None && !candidateItems.Contains(idx))
                    {
                        candidateItems.Add(idx);
                    }
                }
            }

            // 5. Fall back to detrimental Lunar items and Tonic Affliction
            if (candidateItems.Count == 0)
            {
                // These candidates skip the duplicate check because the list is empty at this
                // point and the five names differ.
                var vanillaDetrimental = new[] { "LunarBadLuck", "LunarDagger", "LunarSun", "LunarTrinket", "TonicAffliction" };
                foreach (var name in vanillaDetrimental)
                {
                    ItemIndex idx = ItemCatalog.FindItemIndex(name);
                    if (idx != ItemIndex.None)
                    {
                        candidateItems.Add(idx);
                    }
                }
            }

            if (candidateItems.Count > 0)
            {
                // Uniform pick among all candidates from the first source that produced any.
                ItemIndex curseItem = candidateItems[UnityEngine.Random.Range(0, candidateItems.Count)];
                master.inventory.GiveItemPermanent(curseItem);
                PushLocalPickupNotification(master, PickupCatalog.FindPickupIndex(curseItem), false);
                return GetItemName(curseItem);
            }

            return "";
        }


        /// <summary>
        /// Picks one living monster: the first elite in team order, or otherwise the first living
        /// monster. For each visible, tiered item the player holds, a coin flip decides whether the
        /// monster receives half that stack, rounded down but at least 1: 5 stacks give 2 and 1
        /// stack gives 1. The monster receives new permanent items; the player's inventory is read
        /// but not modified here. With no living monster, nothing happens.
        /// </summary>
        private static void MimicItemsToEnemy(CharacterMaster playerMaster)
        {
            ReadOnlyCollection<TeamComponent> monsters = TeamComponent.GetTeamMembers(TeamIndex.Monster);
            CharacterBody targetEnemy = null;

            foreach (TeamComponent comp in monsters)
            {
                if (comp == null || comp.body == null || !comp.body.healthComponent.alive)
                    continue;

                // An elite ends the search at once, while the first non-elite seen is only kept as
                // a fallback in case no elite follows.
                if (comp.body.isElite)
                {
                    targetEnemy = comp.body;
                    break;
                }

                if (targetEnemy == null)
                {
                    targetEnemy = comp.body;
                }
            }

            if (targetEnemy != null && targetEnemy.master != null && targetEnemy.master.inventory != null)
            {
                foreach (var itemIndex in playerMaster.inventory.itemAcquisitionOrder)
                {
                    var itemDef = ItemCatalog.GetItemDef(itemIndex);
                    if (itemDef == null || itemDef.hidden || itemDef.tier == ItemTier.NoTier)
                        continue;

                    // An independent 50% draw per item type, so about half of the player's item
                    // types are shared, not half of the total stack count.
                    if (UnityEngine.Random.value < 0.5f)
                    {
                        int count = playerMaster.inventory.GetItemCountEffective(itemIndex);
                        int stolenCount = Mathf.Max(1, count / 2);
                        targetEnemy.master.inventory.GiveItemPermanent(itemIndex, stolenCount);
                    }
                }
            }
        }

        /// <summary>
        /// Spawns a copy of the summoner's character near it on the given team. The AI master
        /// prefab is looked up by body index, then by names derived from the body object's name,
        /// with a final fixed fallback master. The clone gets all of the summoner's items. A
        /// Player-team clone is tied to the summoner as an owned minion with a leash item and a
        /// subtitle; a Monster-team clone gets the InvadingDoppelganger item. Failures are logged
        /// and swallowed.
        /// </summary>
        private static void SpawnDoppelganger(CharacterMaster summoner, TeamIndex team)
        {
            if (!NetworkServer.active) return;

            CharacterBody body = summoner.GetBody();
            if (body == null)
                return;

            try
            {
                GameObject masterPrefab = MasterCatalog.GetMasterPrefab(MasterCatalog.FindAiMasterIndexForBody(body.bodyIndex));
                
                if (masterPrefab == null)
                {
                    // Derives a base name from the body object: "CommandoBody(Clone)" becomes
                    // "Commando". It then tries "Commando", then "CommandoMonsterMaster", and
                    // finally the fixed Commando monster master.
                    string baseBodyName = body.gameObject.name.Replace("(Clone)", "").Replace("Body", "").Trim();
                    masterPrefab = MasterCatalog.FindMasterPrefab(baseBodyName) ??
                                   MasterCatalog.FindMasterPrefab(baseBodyName + "MonsterMaster") ??
                                   MasterCatalog.FindMasterPrefab("CommandoMonsterMaster");
                }

                if (masterPrefab != null)
                {
                    // Spawns 3 units in front of the body's core and half a unit up, facing the
                    // same way as the body.
                    Vector3 spawnPos = body.corePosition + body.transform.forward * 3.0f + Vector3.up * 0.5f;
                    
                    MasterSummon summon = new MasterSummon
                    {
                        masterPrefab = masterPrefab,
                        position = spawnPos,
                        rotation = body.transform.rotation,
                        summonerBodyObject = body.gameObject,
                        teamIndexOverride = team,
                        ignoreTeamMemberLimit = true,
                        useAmbientLevel = true
                    };

                    CharacterMaster clone = summon.Perform();
                    if (clone != null)
                    {
                        if (clone.inventory != null && summoner.inventory != null)
                        {
                            // A full inventory copy is made for both teams, so a hostile clone
                            // fights with the player's entire item build.
                            clone.inventory.CopyItemsFrom(summoner.inventory);
                        }

                        if (team == TeamIndex.Player)
                        {
                            if (clone.minionOwnership != null)
                            {
                                // Ownership is set in two places, the minion ownership and the AI
                                // ownership component, and every BaseAI leader is pointed at the
                                // summoner's body so the clone follows the player.
                                clone.minionOwnership.SetOwner(summoner);
                            }

                            RoR2.CharacterAI.AIOwnership aiOwner = clone.GetComponent<RoR2.CharacterAI.AIOwnership>();
                            if (aiOwner != null)
                            {
                                aiOwner.ownerMaster = summoner;
                            }

                            foreach (var baseAi in clone.GetComponents<RoR2.CharacterAI.BaseAI>())
                            {
                                if (baseAi != null && baseAi.leader != null)
                                {
                                    baseAi.leader.gameObject = body.gameObject;
                                }
                            }

                            if (clone.inventory != null && RoR2Content.Items.MinionLeash != null)
                            {
                                clone.inventory.GiveItemPermanent(RoR2Content.Items.MinionLeash.itemIndex);
                            }

                            var subBody = clone.GetBody();
                            if (subBody != null)
                            {
                                string ownerName = summoner.GetBody()?.GetUserName() ?? Localization.Get("игрока", "player");
                                // The subtitle is a composite string: the subtitle token, a colon,
                                // then the owner's name, or a localized word for "player" when the
                                // summoner has no body at this point.
                                subBody.subtitleNameToken = "ITEMROULETTE_SUBTITLE_COMPANION:" + ownerName;
                            }
                        }
                        else
                        {
                            if (clone.inventory != null && RoR2Content.Items.InvadingDoppelganger != null)
                            {
                                clone.inventory.GiveItemPermanent(RoR2Content.Items.InvadingDoppelganger.itemIndex);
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
        /// Decides whether an artifact may be rolled by ExecuteRandomStageArtifact. The comma- or
        /// semicolon-separated custom blacklist is checked first, as case-insensitive substrings of
        /// the internal name or the upper-cased name token. After that, named checks run in a fixed
        /// order and the first match returns its config flag. Because token checks are substring
        /// matches, a rule higher in the chain captures any token that merely contains its word, so
        /// reordering rules can change which flag governs an artifact. Unmatched artifacts use the
        /// modded-artifact flag.
        /// </summary>
        public static bool IsArtifactAllowed(ArtifactDef def, bool isCoop)
        {
            if (def == null)
                return false;

            string name = def.cachedName ?? "";
            // Upper-casing the token once lets the ordinal Contains and EndsWith checks below act
            // as case-insensitive tests.
            string token = (def.nameToken ?? "").ToUpperInvariant();

            // Customizable blacklist config
            string blacklistStr = ModConfig.ArtifactCustomBlacklist.Value;
            if (!string.IsNullOrWhiteSpace(blacklistStr))
            {
                // A blacklist of "Glass; Swarms" yields two entries. Empty entries are dropped and
                // each entry is trimmed, so stray spaces or separators do no harm.
                string[] blacklistedNames = blacklistStr.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string bName in blacklistedNames)
                {
                    string trimmed = bName.Trim();
                    if (!string.IsNullOrEmpty(trimmed))
                    {
                        if (name.IndexOf(trimmed, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            token.IndexOf(trimmed, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return false;
                        }
                    }
                }
            }

            // 1. Spite (Bomb)
            if (name.Equals("Bomb", StringComparison.OrdinalIgnoreCase) ||
                token.Contains("BOMB") || token.Contains("SPITE"))
            {
                return ModConfig.AllowArtifactSpite.Value;
            }

            // 2. Warfare
            if (name.IndexOf("Warfare", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("ArtifactOfWar", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.Equals("War", StringComparison.OrdinalIgnoreCase) ||
                token.Contains("WARFARE") ||
                token.Contains("ARTIFACT_WAR_") ||
                token.EndsWith("_WAR_NAME") ||
                token.EndsWith("_WARFARE_NAME"))
            {
                return ModConfig.AllowArtifactWarfare.Value;
            }

            // 3. Honor (EliteOnly)
            if (name.Equals("EliteOnly", StringComparison.OrdinalIgnoreCase) ||
                token.Contains("ELITEONLY") || token.Contains("HONOR"))
            {
                return ModConfig.AllowArtifactHonor.Value;
            }

            // 4. Chaos (FriendlyFire)
            if (name.Equals("FriendlyFire", StringComparison.OrdinalIgnoreCase) ||
                token.Contains("FRIENDLYFIRE") || token.Contains("CHAOS"))
            {
                // This artifact is allowed only in co-op; in single player it returns false even
                // if the config enables it.
                return isCoop && ModConfig.AllowArtifactChaos.Value;
            }

            // 5. Dissonance (MixEnemy)
            if (name.Equals("MixEnemy", StringComparison.OrdinalIgnoreCase) ||
                token.Contains("MIXENEMY") || token.Contains("DISSONANCE"))
            {
                return ModConfig.AllowArtifactDissonance.Value;
            }

            // 6. Kin (SingleMonsterType)
            if (name.Equals("SingleMonsterType", StringComparison.OrdinalIgnoreCase) ||
                token.Contains("SINGLEMONSTERTYPE") || token.Contains("KIN"))
            {
                return ModConfig.AllowArtifactKin.Value;
            }

            // 7. Swarms
            if (name.Equals("Swarms", StringComparison.OrdinalIgnoreCase) ||
                token.Contains("SWARMS"))
            {
                return ModConfig.AllowArtifactSwarms.Value;
            }

            // 8. Frailty (WeakAssKnees)
            if (name.Equals("WeakAssKnees", StringComparison.OrdinalIgnoreCase) ||
                token.Contains("WEAKASSKNEES") || token.Contains("FRAILTY"))
            {
                return ModConfig.AllowArtifactFrailty.Value;
            }

            // 9. Soul (WispOnDeath)
            if (name.Equals("WispOnDeath", StringComparison.OrdinalIgnoreCase) ||
                token.Contains("WISPONDEATH") || token.Contains("SOUL"))
            {
                return ModConfig.AllowArtifactSoul.Value;
            }

            // 10. Glass
            if (name.Equals("Glass", StringComparison.OrdinalIgnoreCase) ||
                token.Contains("GLASS"))
            {
                return ModConfig.AllowArtifactGlass.Value;
            }

            // 11. Evolution
            if (name.Equals("MonsterTeamGainsItems", StringComparison.OrdinalIgnoreCase) ||
                token.Contains("MONSTERTEAMGAINSITEMS") || token.Contains("EVOLUTION"))
            {
                return ModConfig.AllowArtifactEvolution.Value;
            }

            // 12. Vengeance
            if (name.Equals("ShadowClone", StringComparison.OrdinalIgnoreCase) ||
                token.Contains("SHADOWCLONE") || token.Contains("VENGEANCE"))
            {
                return ModConfig.AllowArtifactVengeance.Value;
            }

            // 13. Metamorphosis
            if (name.Equals("RandomSurvivorOnRespawn", StringComparison.OrdinalIgnoreCase) ||
                token.Contains("RANDOMSURVIVORONRESPAWN") || token.Contains("METAMORPHOSIS"))
            {
                return ModConfig.AllowArtifactMetamorphosis.Value;
            }

            // 14. Enigma
            if (name.Equals("Enigma", StringComparison.OrdinalIgnoreCase) ||
                token.Contains("ENIGMA"))
            {
                return ModConfig.AllowArtifactEnigma.Value;
            }

            // 15. Sacrifice
            if (name.Equals("Sacrifice", StringComparison.OrdinalIgnoreCase) ||
                token.Contains("SACRIFICE"))
            {
                return ModConfig.AllowArtifactSacrifice.Value;
            }

            // 16. Command
            if (name.Equals("Command", StringComparison.OrdinalIgnoreCase) ||
                token.Contains("COMMAND"))
            {
                return ModConfig.AllowArtifactCommand.Value;
            }

            // 17. Death
            if (name.Equals("TeamDeath", StringComparison.OrdinalIgnoreCase) ||
                token.Contains("TEAMDEATH") || token.Contains("DEATH"))
            {
                return ModConfig.AllowArtifactDeath.Value;
            }

            // 18. Devotion
            if (name.Equals("Devotion", StringComparison.OrdinalIgnoreCase) ||
                token.Contains("DEVOTION"))
            {
                return ModConfig.AllowArtifactDevotion.Value;
            }

            // 19. Delusion
            if (name.Equals("Delusion", StringComparison.OrdinalIgnoreCase) ||
                token.Contains("DELUSION"))
            {
                return ModConfig.AllowArtifactDelusion.Value;
            }

            // 20. Rebirth
            if (name.Equals("Rebirth", StringComparison.OrdinalIgnoreCase) ||
                token.Contains("REBIRTH"))
            {
                return ModConfig.AllowArtifactRebirth.Value;
            }

            // Every other modded artifact
            return ModConfig.AllowModdedArtifacts.Value;
        }

        /// <summary>
        /// Enables one random allowed artifact for the current stage. The pool comes from the full
        /// artifact catalog, or from a short built-in list if the catalog is empty. Artifacts
        /// already enabled on the run are removed, and one of the rest is chosen uniformly. On the
        /// server it is enabled directly and recorded in StageTemporaryArtifacts. Otherwise it is
        /// recorded locally and requested by broadcast. Every path returns localized text and, when
        /// eventDef is given, writes the same text into it.
        /// </summary>
        private static string ExecuteRandomStageArtifact(CharacterMaster master, ChaosEventDefinition eventDef = null)
        {
            try
            {
                // Pool of all available artifacts
                List<ArtifactDef> pool = new List<ArtifactDef>();

                // Co-op means a multiplayer session or more than one network user; this controls
                // whether the friendly-fire artifact can enter the pool.
                bool isCoop = RoR2Application.isInMultiPlayer ||
                              (NetworkUser.readOnlyInstancesList != null && NetworkUser.readOnlyInstancesList.Count > 1);

                // Deduplicates and filters in one place, so the catalog path and the fallback path
                // apply the same IsArtifactAllowed rules.
                void AddIfAllowed(ArtifactDef def)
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
                        var artifact = ArtifactCatalog.GetArtifactDef((ArtifactIndex)i);
                        if (artifact != null)
                        {
                            AddIfAllowed(artifact);
                        }
                    }
                }
                else
                {
                    // Native vanilla definitions check (pre-catalog availability)
                    AddIfAllowed(ResolveArtifact(RoR2.RoR2Content.Artifacts.Bomb, "Bomb"));
                    AddIfAllowed(FindWarArtifact());
                    AddIfAllowed(ResolveArtifact(RoR2.RoR2Content.Artifacts.EliteOnly, "EliteOnly"));
                    if (isCoop)
                    {
                        // The co-op condition is checked here as well, so this artifact is not
                        // even passed to IsArtifactAllowed in single player.
                        AddIfAllowed(ResolveArtifact(RoR2.RoR2Content.Artifacts.FriendlyFire, "FriendlyFire"));
                    }
                    AddIfAllowed(ResolveArtifact(RoR2.RoR2Content.Artifacts.MixEnemy, "MixEnemy"));
                    AddIfAllowed(ResolveArtifact(RoR2.RoR2Content.Artifacts.SingleMonsterType, "SingleMonsterType"));
                    AddIfAllowed(ResolveArtifact(RoR2.RoR2Content.Artifacts.Swarms, "Swarms"));
                    AddIfAllowed(ResolveArtifact(RoR2.RoR2Content.Artifacts.WeakAssKnees, "WeakAssKnees"));
                    AddIfAllowed(ResolveArtifact(RoR2.RoR2Content.Artifacts.WispOnDeath, "WispOnDeath"));
                }

                // Filter out artifacts currently active on the run
                List<ArtifactDef> eligible = new List<ArtifactDef>();
                // Without a RunArtifactManager there is no way to ask which artifacts are active,
                // so the whole pool is eligible.
                if (RunArtifactManager.instance != null)
                {
                    foreach (var art in pool)
                    {
                        if (!RunArtifactManager.instance.IsArtifactEnabled(art))
                        {
                            eligible.Add(art);
                        }
                    }
                }
                else
                {
                    eligible.AddRange(pool);
                }

                ArtifactDef chosenArtifact = null;
                if (eligible.Count > 0)
                {
                    chosenArtifact = eligible[UnityEngine.Random.Range(0, eligible.Count)];
                }

                // If every artifact is active, leave localized fallback notification
                if (chosenArtifact == null)
                {
                    eventDef?.SetDescriptionFromToken("ITEMROULETTE_CHAOS_STAGE_ARTIFACT_ALL_ACTIVE");
                    return Localization.Get("ITEMROULETTE_CHAOS_STAGE_ARTIFACT_ALL_ACTIVE");
                }

                // Enable artifact for the current stage on client and server (via ServerEvents message)
                if (NetworkServer.active)
                {
                    if (RunArtifactManager.instance != null)
                    {
                        // SetArtifactEnabledServer changes the run's artifact state. The index is
                        // also added to StageTemporaryArtifacts, even if no RunArtifactManager
                        // exists.
                        RunArtifactManager.instance.SetArtifactEnabledServer(chosenArtifact, true);
                    }
                    RouletteManager.Instance.StageTemporaryArtifacts.Add(chosenArtifact.artifactIndex);
                }
                else
                {
                    RouletteManager.Instance.StageTemporaryArtifacts.Add(chosenArtifact.artifactIndex);
                    // The request carries the artifact index as an integer. The
                    // EnableStageArtifact branch of ProcessLocalAction reads it from parts[2] and
                    // enables it on the server.
                    ServerEvents.Broadcast($"[ItemRoulette:EnableStageArtifact:{(int)chosenArtifact.artifactIndex}]");
                }

                string artifactName = GetArtifactName(chosenArtifact);

                eventDef?.SetDescriptionFromToken("ITEMROULETTE_CHAOS_STAGE_ARTIFACT_DEBUFF", artifactName);
                return Localization.FormatToken("ITEMROULETTE_CHAOS_STAGE_ARTIFACT_DEBUFF", artifactName);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception in ExecuteRandomStageArtifact: {ex}");
                eventDef?.SetDescriptionFromToken("ITEMROULETTE_CHAOS_STAGE_ARTIFACT_FALLBACK");
                return Localization.Get("ITEMROULETTE_CHAOS_STAGE_ARTIFACT_FALLBACK");
            }
        }

        /// <summary>
        /// Searches the catalog for the Warfare artifact by internal name, with several spellings,
        /// or by token patterns, returning the first match. Swarms is skipped explicitly before any
        /// test. Returns null when the catalog is empty or nothing matches.
        /// </summary>
        private static ArtifactDef FindWarArtifact()
        {
            if (ArtifactCatalog.artifactCount <= 0)
                return null;

            for (int i = 0; i < ArtifactCatalog.artifactCount; i++)
            {
                var def = ArtifactCatalog.GetArtifactDef((ArtifactIndex)i);
                if (def == null) continue;

                string name = def.cachedName ?? "";
                if (name.Equals("Swarms", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (name.IndexOf("Warfare", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("ArtifactOfWar", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.Equals("War", StringComparison.OrdinalIgnoreCase) ||
                    name.IndexOf("ArtifactWar", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return def;
                }

                if (!string.IsNullOrEmpty(def.nameToken))
                {
                    string upperToken = def.nameToken.ToUpperInvariant();
                    if (upperToken.Contains("WARFARE") ||
                        upperToken.Contains("ARTIFACT_WAR_") ||
                        upperToken.EndsWith("_WAR_NAME") ||
                        upperToken.EndsWith("_WARFARE_NAME"))
                    {
                        return def;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the content field when it is set; otherwise looks the artifact up by name in the
        /// catalog, treating a throwing lookup as not found.
        /// </summary>
        private static ArtifactDef ResolveArtifact(ArtifactDef primary, string fallbackName)
        {
            if (primary != null)
                return primary;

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
        /// Same approach as GetItemName: the localized name if the translation exists, else the
        /// internal cached name, else a localized generic word. Exceptions also produce the generic
        /// word.
        /// </summary>
        public static string GetArtifactName(ArtifactDef artifactDef)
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
        /// On a client, sends a request carrying the master's net id and returns the client notice;
        /// the EnableStageArtifact-style handler for TriggerCombatShrineX2 in ProcessLocalAction
        /// runs it on the server. On the server, it finds an Interactor, preferring the master's
        /// body and otherwise the first player body that has one, and derives a credit budget. Two
        /// shrine waves are then started, 0.75 seconds apart when a RoR2Application instance can
        /// run the coroutine, or back to back otherwise.
        /// </summary>
        public static string ExecuteCombatShrineX2(CharacterMaster master, ChaosEventDefinition eventDef = null)
        {
            if (!NetworkServer.active)
            {
                ServerEvents.Broadcast($"[ItemRoulette:TriggerCombatShrineX2:{master.netId}]");
                eventDef?.SetDescriptionFromToken("ITEMROULETTE_CHAOS_COMBAT_SHRINE_CLIENT");
                return Localization.Get("ITEMROULETTE_CHAOS_COMBAT_SHRINE_CLIENT");
            }

            try
            {
                CharacterBody body = master != null ? master.GetBody() : null;
                Interactor interactor = body != null ? body.GetComponent<Interactor>() : null;

                if (interactor == null)
                {
                    // Use any player's interactor as a substitute
                    foreach (var controller in PlayerCharacterMasterController.instances)
                    {
                        if (controller != null && controller.master != null)
                        {
                            CharacterBody candidateBody = controller.master.GetBody();
                            if (candidateBody != null)
                            {
                                Interactor candidateInteractor = candidateBody.GetComponent<Interactor>();
                                if (candidateInteractor != null)
                                {
                                    interactor = candidateInteractor;
                                    body = candidateBody;
                                    break;
                                }
                            }
                        }
                    }
                }

                // The difficulty is at least 1 and is raised to the stage's entry coefficient when
                // that is higher. Credit is 100 per point: a coefficient of 2.4 gives 240 credits
                // per wave.
                float currentStageDifficulty = Run.instance != null ? Mathf.Max(1f, Run.instance.difficultyCoefficient) : 1f;
                if (Stage.instance != null && Stage.instance.entryDifficultyCoefficient > currentStageDifficulty)
                {
                    currentStageDifficulty = Stage.instance.entryDifficultyCoefficient;
                }

                float monsterCredit = 100.0f * currentStageDifficulty;

                // Existing combat shrines in the scene are used first. The first shrine serves
                // wave one and the second serves wave two; a wave without a shrine falls back to a
                // combat director.
                ShrineCombatBehavior[] physicalShrines = UnityEngine.Object.FindObjectsOfType<ShrineCombatBehavior>();

                // Dispatch a double wave with a small delay
                if (RoR2Application.instance != null)
                {
                    RoR2Application.instance.StartCoroutine(SpawnCombatShrineWavesCoroutine(interactor, monsterCredit, physicalShrines));
                }
                else
                {
                    ShrineCombatBehavior shrine1 = physicalShrines != null && physicalShrines.Length > 0 ? physicalShrines[0] : null;
                    ShrineCombatBehavior shrine2 = physicalShrines != null && physicalShrines.Length > 1 ? physicalShrines[1] : null;
                    TriggerSingleShrineWave(interactor, monsterCredit, shrine1);
                    TriggerSingleShrineWave(interactor, monsterCredit, shrine2);
                }

                eventDef?.SetDescriptionFromToken("ITEMROULETTE_CHAOS_COMBAT_SHRINE_CHALLENGE");
                return Localization.Get("ITEMROULETTE_CHAOS_COMBAT_SHRINE_CHALLENGE");
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception in ExecuteCombatShrineX2: {ex}");
                eventDef?.SetDescriptionFromToken("ITEMROULETTE_CHAOS_COMBAT_SHRINE_FALLBACK");
                return Localization.Get("ITEMROULETTE_CHAOS_COMBAT_SHRINE_FALLBACK");
            }
        }

        /// <summary>
        /// Wave one fires immediately and wave two after 0.75 seconds of game time. The shrine
        /// array is captured at call time, so shrines created during the wait are not used.
        /// </summary>
        private static System.Collections.IEnumerator SpawnCombatShrineWavesCoroutine(Interactor interactor, float monsterCredit, ShrineCombatBehavior[] physicalShrines)
        {
            // Execute Wave 1
            ShrineCombatBehavior shrine1 = physicalShrines != null && physicalShrines.Length > 0 ? physicalShrines[0] : null;
            TriggerSingleShrineWave(interactor, monsterCredit, shrine1);

            yield return new UnityEngine.WaitForSeconds(0.75f);

            // Execute Wave 2
            ShrineCombatBehavior shrine2 = physicalShrines != null && physicalShrines.Length > 1 ? physicalShrines[1] : null;
            TriggerSingleShrineWave(interactor, monsterCredit, shrine2);
        }

        /// <summary>
        /// With both a shrine and an interactor, it adds a stack to that shrine as if a player had
        /// used it. Otherwise it picks the first active and enabled CombatDirector, or the first
        /// listed one, and asks it for a card within the credit budget. It then starts a shrine
        /// activation when an interactor exists, or a manual monster wave otherwise. With no
        /// director at all, nothing spawns. Exceptions are logged so one failing wave does not stop
        /// the other.
        /// </summary>
        private static void TriggerSingleShrineWave(Interactor interactor, float monsterCredit, ShrineCombatBehavior physicalShrine)
        {
            try
            {
                if (physicalShrine != null && interactor != null)
                {
                    physicalShrine.AddShrineStack(interactor);
                    return;
                }

                // Fallback direct spawn code if no shrine behavior exists
                CombatDirector director = null;
                if (CombatDirector.instancesList != null && CombatDirector.instancesList.Count > 0)
                {
                    foreach (var d in CombatDirector.instancesList)
                    {
                        if (d != null && d.isActiveAndEnabled)
                        {
                            director = d;
                            break;
                        }
                    }
                    if (director == null)
                    {
                        director = CombatDirector.instancesList[0];
                    }
                }

                if (director != null)
                {
                    DirectorCard selectedCard = director.SelectMonsterCardForCombatShrine(monsterCredit);
                    if (interactor != null)
                    {
                        director.CombatShrineActivation(interactor, monsterCredit, selectedCard);
                    }
                    else
                    {
                        director.StartManualMonsterWave(monsterCredit, selectedCard, 0f);
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception in TriggerSingleShrineWave: {ex}");
            }
        }

        /// <summary>
        /// Lists elite aspect equipment without duplicates: first every elite equipment in the
        /// EliteCatalog that has a passive buff, then six vanilla affix equipments, then two DLC1
        /// elite equipments. The HashSet keeps the first position of each index. The list also
        /// serves as the allow-list for GrantElementalAspect requests in ProcessLocalAction.
        /// </summary>
        public static List<EquipmentIndex> GetAvailableEliteAspects()
        {
            List<EquipmentIndex> availableAspects = new List<EquipmentIndex>();
            System.Collections.Generic.HashSet<EquipmentIndex> seen = new System.Collections.Generic.HashSet<EquipmentIndex>();

            try
            {
                if (EliteCatalog.eliteList != null)
                {
                    foreach (EliteIndex ei in EliteCatalog.eliteList)
                    {
                        EliteDef eliteDef = EliteCatalog.GetEliteDef(ei);
                        if (eliteDef != null && eliteDef.eliteEquipmentDef != null)
                        {
                            EquipmentDef equipmentDef = eliteDef.eliteEquipmentDef;
                            if (equipmentDef.passiveBuffDef != null && equipmentDef.equipmentIndex != EquipmentIndex.None)
                            {
                                if (seen.Add(equipmentDef.equipmentIndex))
                                {
                                    availableAspects.Add(equipmentDef.equipmentIndex);
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // Safe fallback check to RoR2Content definitions
            var fallbackAspects = new[] {
                RoR2Content.Equipment.AffixRed.equipmentIndex,
                RoR2Content.Equipment.AffixBlue.equipmentIndex,
                RoR2Content.Equipment.AffixWhite.equipmentIndex,
                RoR2Content.Equipment.AffixPoison.equipmentIndex,
                RoR2Content.Equipment.AffixHaunted.equipmentIndex,
                RoR2Content.Equipment.AffixLunar.equipmentIndex
            };
            foreach (var idx in fallbackAspects)
            {
                if (idx != EquipmentIndex.None && seen.Add(idx))
                {
                    availableAspects.Add(idx);
                }
            }

            try
            {
                // The DLC1 fields are read inside their own try, so a failure there still leaves
                // the catalog and vanilla entries in the returned list.
                if (RoR2.DLC1Content.Equipment.EliteEarthEquipment != null && seen.Add(RoR2.DLC1Content.Equipment.EliteEarthEquipment.equipmentIndex))
                {
                    availableAspects.Add(RoR2.DLC1Content.Equipment.EliteEarthEquipment.equipmentIndex);
                }
                if (RoR2.DLC1Content.Equipment.EliteVoidEquipment != null && seen.Add(RoR2.DLC1Content.Equipment.EliteVoidEquipment.equipmentIndex))
                {
                    availableAspects.Add(RoR2.DLC1Content.Equipment.EliteVoidEquipment.equipmentIndex);
                }
            }
            catch { }

            return availableAspects;
        }

        /// <summary>
        /// With ZetAspects integration on and aspect items available, it grants an aspect item: one
        /// the player already holds when the duplicate option is set and any exists, otherwise a
        /// random one. Otherwise it grants a random elite aspect equipment. Each grant runs
        /// directly on the server or is requested by a broadcast carrying the index and the
        /// master's net id. The returned text names the aspect, and eventDef is given the same
        /// text.
        /// </summary>
        public static string ExecuteElementalAspect(CharacterMaster master, ChaosEventDefinition eventDef = null)
        {
            if (master == null)
            {
                eventDef?.SetDescriptionFromToken("ITEMROULETTE_CHAOS_ASPECT_FALLBACK");
                return Localization.Get("ITEMROULETTE_CHAOS_ASPECT_FALLBACK");
            }

            // ZetAspects integration: grant a Z_ItemIndex aspect item instead!
            if (Compat.ZetAspectsCompat.IsZetAspectsLoaded && ModConfig.EnableZetAspectsIntegration.Value)
            {
                var aspectItems = Compat.ZetAspectsCompat.GetAspectItemIndexes();
                if (aspectItems != null && aspectItems.Count > 0)
                {
                    ItemIndex chosenItem = ItemIndex.None;

                    // If user setting enable, prefer an aspect item the player ALREADY possesses
                    if (ModConfig.ZetAspectsDuplicateExistingOnChaos.Value && master != null && master.inventory != null)
                    {
                        List<ItemIndex> heldAspects = new List<ItemIndex>();
                        foreach (var itemIndex in aspectItems)
                        {
                            if (master.inventory.GetItemCountEffective(itemIndex) > 0)
                            {
                                heldAspects.Add(itemIndex);
                            }
                        }

                        if (heldAspects.Count > 0)
                        {
                            chosenItem = heldAspects[UnityEngine.Random.Range(0, heldAspects.Count)];
                        }
                    }

                    // Otherwise, or fallback, pick any random Z-Aspect item from catalog
                    if (chosenItem == ItemIndex.None)
                    {
                        chosenItem = aspectItems[UnityEngine.Random.Range(0, aspectItems.Count)];
                    }

                    var itemDef = ItemCatalog.GetItemDef(chosenItem);
                    // The name comes from Language.GetString without the sprite-tag stripping used
                    // by GetItemName, so any tags in the translation reach the message unchanged.
                    string aspectName = itemDef != null ? Language.GetString(itemDef.nameToken) : Localization.Get("Элементальный Аспект", "Elemental Aspect");

                    if (NetworkServer.active)
                    {
                        ExecuteGrantAspectItemServer(master, chosenItem);
                    }
                    else if (master != null)
                    {
                        ServerEvents.Broadcast($"[ItemRoulette:GrantAspectItem:{(int)chosenItem}:{master.netId.Value}]");
                    }

                    eventDef?.SetDescriptionFromToken("ITEMROULETTE_CHAOS_ASPECT_RESULT", aspectName);
                    return Localization.FormatToken("ITEMROULETTE_CHAOS_ASPECT_RESULT", aspectName);
                }
            }

            // Vanilla elite aspect equipment
            List<EquipmentIndex> availableAspects = GetAvailableEliteAspects();
            if (availableAspects == null || availableAspects.Count == 0)
            {
                eventDef?.SetDescriptionFromToken("ITEMROULETTE_CHAOS_ASPECT_NOT_FOUND");
                return Localization.Get("ITEMROULETTE_CHAOS_ASPECT_NOT_FOUND");
            }

            EquipmentIndex chosenAspect = availableAspects[UnityEngine.Random.Range(0, availableAspects.Count)];
            var aspectDef = EquipmentCatalog.GetEquipmentDef(chosenAspect);
            string nameStr = aspectDef != null ? Language.GetString(aspectDef.nameToken) : Localization.Get("Элементальная Сфера", "Elemental Aspect");

            if (NetworkServer.active)
            {
                ExecuteGrantElementalAspectServer(master, chosenAspect);
            }
            else
            {
                ServerEvents.Broadcast($"[ItemRoulette:GrantElementalAspect:{(int)chosenAspect}:{master.netId.Value}]");
            }

            eventDef?.SetDescriptionFromToken("ITEMROULETTE_CHAOS_ASPECT_EQUIP_RESULT", nameStr);
            return Localization.FormatToken("ITEMROULETTE_CHAOS_ASPECT_EQUIP_RESULT", nameStr);
        }

        /// <summary>
        /// Used to validate GrantAspectItem requests, so only items in the ZetAspects aspect list
        /// can be granted through that message.
        /// </summary>
        private static bool IsAspectItem(ItemIndex itemIndex)
        {
            var aspectItems = Compat.ZetAspectsCompat.GetAspectItemIndexes();
            return aspectItems != null && aspectItems.Contains(itemIndex);
        }

        public static void ExecuteGrantAspectItemServer(CharacterMaster master, ItemIndex chosenItem)
        {
            if (master == null || master.inventory == null || chosenItem == ItemIndex.None)
            {
                return;
            }

            master.inventory.GiveItemPermanent(chosenItem);
            PushLocalPickupNotification(master, PickupCatalog.FindPickupIndex(chosenItem), false);
        }

        /// <summary>
        /// With ZetAspects integration on and a matching aspect item, the item is granted instead
        /// of the equipment. Otherwise any different equipment currently held is dropped as a
        /// pickup droplet above the player, moving up and forward, and the aspect is put into the
        /// active equipment slot. When the player already holds this aspect, nothing is dropped.
        /// When the master has no body, the droplet appears at the world origin.
        /// </summary>
        public static void ExecuteGrantElementalAspectServer(CharacterMaster master, EquipmentIndex chosenAspect)
        {
            if (master == null || master.inventory == null || chosenAspect == EquipmentIndex.None)
            {
                return;
            }

            // ZetAspects integration: grant the corresponding Z_ItemIndex aspect item!
            if (Compat.ZetAspectsCompat.IsZetAspectsLoaded && ModConfig.EnableZetAspectsIntegration.Value)
            {
                ItemIndex zAspectItem = Compat.ZetAspectsCompat.GetAspectItemIndex(chosenAspect);
                if (zAspectItem != ItemIndex.None)
                {
                    ExecuteGrantAspectItemServer(master, zAspectItem);
                    return;
                }
            }

            CharacterBody body = master.GetBody();
            EquipmentIndex oldEquip = PlayerUtil.GetStoredEquipmentIndex(master.inventory);

            if (oldEquip != EquipmentIndex.None && oldEquip != chosenAspect)
            {
                PickupIndex oldPickup = PickupCatalog.FindPickupIndex(oldEquip);
                if (oldPickup != PickupIndex.none)
                {
                    Vector3 dropPos = body != null ? (body.corePosition + Vector3.up * 1.5f) : Vector3.zero;
                    Vector3 velocity = body != null ? (Vector3.up * 5f + body.transform.forward * 3f) : Vector3.up * 5f;
                    PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo
                    {
                        pickup = new UniquePickup { pickupIndex = oldPickup }
                    }, dropPos, velocity);
                }
            }

            var loc = master.inventory.activeEquipmentLocation;
            // SetEquipmentIndex takes the slot location by reference, so the active location is
            // copied into a local variable first.
            master.inventory.SetEquipmentIndex(chosenAspect, ref loc);
            PushLocalPickupNotification(master, PickupCatalog.FindPickupIndex(chosenAspect), false);
        }

        /// <summary>
        /// Applies the configured gravity through RouletteManager on this machine and broadcasts
        /// the same value. InvariantCulture keeps the decimal point stable: 0.5 is sent as "0.5"
        /// even on a machine whose locale writes "0,5". Unlike most helpers here, it has no server
        /// check.
        /// </summary>
        public static string ExecuteLowGravityMoonX2(CharacterMaster master, ChaosEventDefinition eventDef = null)
        {
            float lowGravVal = ModConfig.LowGravityValue.Value;
            RouletteManager.Instance.ApplyStageLowGravity(lowGravVal);
            ServerEvents.Broadcast($"[ItemRoulette:SetStageGravity:{lowGravVal.ToString(System.Globalization.CultureInfo.InvariantCulture)}]");

            eventDef?.SetDescriptionFromToken("ITEMROULETTE_CHAOS_LOW_GRAVITY_RESULT", lowGravVal);
            return Localization.FormatToken("ITEMROULETTE_CHAOS_LOW_GRAVITY_RESULT", lowGravVal);
        }

        /// <summary>
        /// Multiplies the player's current tier multiplier by the configured boost, capped at 4.
        /// With 1.5 × 2 the result is 3; a further boost gives 6, which is capped to 4. The value
        /// is stored under the master's net id, or its Unity instance id when the net id is 0, and
        /// broadcast with invariant formatting.
        /// </summary>
        public static string ExecuteTierOddsBoost(CharacterMaster master, ChaosEventDefinition eventDef = null)
        {
            if (master == null)
            {
                eventDef?.SetDescriptionFromToken("ITEMROULETTE_CHAOS_TIER_ODDS_BOOST_FALLBACK");
                return Localization.Get("ITEMROULETTE_CHAOS_TIER_ODDS_BOOST_FALLBACK");
            }

            float currentMult = RouletteManager.Instance.GetPlayerTierMultiplier(master);
            float newMult = Mathf.Min(4.0f, currentMult * ModConfig.TierOddsBoostMultiplier.Value);

            uint netId = master.netId.Value != 0 ? master.netId.Value : (uint)master.GetInstanceID();
            RouletteManager.Instance.SetPlayerTierMultiplier(netId, newMult);

            ServerEvents.Broadcast($"[ItemRoulette:SetPlayerTierLuck:{netId}:{newMult.ToString(System.Globalization.CultureInfo.InvariantCulture)}]");

            eventDef?.SetDescriptionFromToken("ITEMROULETTE_CHAOS_TIER_ODDS_BOOST_RESULT", newMult);
            return Localization.FormatToken("ITEMROULETTE_CHAOS_TIER_ODDS_BOOST_RESULT", newMult);
        }

        /// <summary>
        /// Penalty counterpart with a floor of 0.20. 1.0 × 0.5 gives 0.5, while 0.3 × 0.5 gives
        /// 0.15, which is raised to 0.20. The id fallback and the broadcast are the same as for the
        /// boost.
        /// </summary>
        public static string ExecuteTierOddsPenalty(CharacterMaster master, ChaosEventDefinition eventDef = null)
        {
            if (master == null)
            {
                eventDef?.SetDescriptionFromToken("ITEMROULETTE_CHAOS_TIER_ODDS_PENALTY_FALLBACK");
                return Localization.Get("ITEMROULETTE_CHAOS_TIER_ODDS_PENALTY_FALLBACK");
            }

            float currentMult = RouletteManager.Instance.GetPlayerTierMultiplier(master);
            float newMult = Mathf.Max(0.20f, currentMult * ModConfig.TierOddsPenaltyMultiplier.Value);

            uint netId = master.netId.Value != 0 ? master.netId.Value : (uint)master.GetInstanceID();
            RouletteManager.Instance.SetPlayerTierMultiplier(netId, newMult);

            ServerEvents.Broadcast($"[ItemRoulette:SetPlayerTierLuck:{netId}:{newMult.ToString(System.Globalization.CultureInfo.InvariantCulture)}]");

            eventDef?.SetDescriptionFromToken("ITEMROULETTE_CHAOS_TIER_ODDS_PENALTY_RESULT", newMult);
            return Localization.FormatToken("ITEMROULETTE_CHAOS_TIER_ODDS_PENALTY_RESULT", newMult);
        }

        /// <summary>
        /// One drone squad choice. Name returns the localized variant, and setting Name writes the
        /// same text into both languages. GetDroneDef is a delegate, so the content field is read
        /// only when ResolveDroneMasterPrefab invokes it inside its try. FallbackMasterName is the
        /// catalog name used when the DroneDef or its master prefab is missing.
        /// </summary>
        public class DroneSquadOption
        {
            public string Name { get => Localization.Get(NameRu, NameEn); set { NameRu = value; NameEn = value; } }
            public string NameRu { get; set; } = "";
            public string NameEn { get; set; } = "";
            public string FallbackMasterName { get; set; } = "";
            public Func<DroneDef> GetDroneDef { get; set; }
            public int Count { get; set; }
        }

        /// <summary>
        /// Builds the hostile squad list from config counts; when a config entry is null, a default
        /// is used instead. Types with a count of zero are left out, so list positions depend on
        /// config, and an index chosen on one machine is resolved against the list rebuilt wherever
        /// ExecuteHostileDronesServer runs. When every count is zero, a single gunner drone is used
        /// so the list is never empty.
        /// </summary>
        public static List<DroneSquadOption> GetHostileDroneOptions()
        {
            var options = new List<DroneSquadOption>();

            int gunnerCount = (ModConfig.HostileDroneGunnerCount != null) ? ModConfig.HostileDroneGunnerCount.Value : 4;
            if (gunnerCount > 0)
            {
                options.Add(new DroneSquadOption
                {
                    NameRu = "Дрон-стрелок",
                    NameEn = "Gunner Drone",
                    FallbackMasterName = "Drone1Master",
                    GetDroneDef = () => RoR2Content.DroneDefs.Drone1,
                    Count = gunnerCount
                });
            }

            int flameCount = (ModConfig.HostileDroneFlameCount != null) ? ModConfig.HostileDroneFlameCount.Value : 3;
            if (flameCount > 0)
            {
                options.Add(new DroneSquadOption
                {
                    NameRu = "Огнемётный дрон",
                    NameEn = "Flame Drone",
                    FallbackMasterName = "FlameDroneMaster",
                    GetDroneDef = () => RoR2Content.DroneDefs.FlameDrone,
                    Count = flameCount
                });
            }

            int missileCount = (ModConfig.HostileDroneMissileCount != null) ? ModConfig.HostileDroneMissileCount.Value : 2;
            if (missileCount > 0)
            {
                options.Add(new DroneSquadOption
                {
                    NameRu = "Ракетный дрон",
                    NameEn = "Missile Drone",
                    FallbackMasterName = "MissileDroneMaster",
                    GetDroneDef = () => RoR2Content.DroneDefs.MissileDrone,
                    Count = missileCount
                });
            }

            int megaCount = (ModConfig.HostileDroneMegaCount != null) ? ModConfig.HostileDroneMegaCount.Value : 1;
            if (megaCount > 0)
            {
                options.Add(new DroneSquadOption
                {
                    NameRu = "Мега-дрон (Прототип TC-280)",
                    NameEn = "Mega Drone (TC-280 Prototype)",
                    FallbackMasterName = "MegaDroneMaster",
                    GetDroneDef = () => RoR2Content.DroneDefs.MegaDrone,
                    Count = megaCount
                });
            }

            // Fallback catch-all
            if (options.Count == 0)
            {
                options.Add(new DroneSquadOption
                {
                    NameRu = "Дрон-стрелок",
                    NameEn = "Gunner Drone",
                    FallbackMasterName = "Drone1Master",
                    GetDroneDef = () => RoR2Content.DroneDefs.Drone1,
                    Count = 1
                });
            }

            return options;
        }

        /// <summary>
        /// Six fixed squads, plus a seventh when a DroneCommanderMaster prefab exists in the
        /// catalog. Unlike the hostile list, these counts are fixed and not read from config.
        /// </summary>
        public static List<DroneSquadOption> GetAlliedDroneOptions()
        {
            var options = new List<DroneSquadOption>
            {
                new DroneSquadOption { NameRu = "Дрон-стрелок", NameEn = "Gunner Drone", FallbackMasterName = "Drone1Master", GetDroneDef = () => RoR2Content.DroneDefs.Drone1, Count = 4 },
                new DroneSquadOption { NameRu = "Медицинский дрон", NameEn = "Healing Drone", FallbackMasterName = "Drone2Master", GetDroneDef = () => RoR2Content.DroneDefs.Drone2, Count = 4 },
                new DroneSquadOption { NameRu = "Огнемётный дрон", NameEn = "Flame Drone", FallbackMasterName = "FlameDroneMaster", GetDroneDef = () => RoR2Content.DroneDefs.FlameDrone, Count = 3 },
                new DroneSquadOption { NameRu = "Ракетный дрон", NameEn = "Missile Drone", FallbackMasterName = "MissileDroneMaster", GetDroneDef = () => RoR2Content.DroneDefs.MissileDrone, Count = 2 },
                new DroneSquadOption { NameRu = "Аварийный дрон", NameEn = "Emergency Drone", FallbackMasterName = "EmergencyDroneMaster", GetDroneDef = () => RoR2Content.DroneDefs.EmergencyDrone, Count = 2 },
                new DroneSquadOption { NameRu = "Мега-дрон (Прототип TC-280)", NameEn = "Mega Drone (TC-280 Prototype)", FallbackMasterName = "MegaDroneMaster", GetDroneDef = () => RoR2Content.DroneDefs.MegaDrone, Count = 1 }
            };

            try
            {
                if (MasterCatalog.FindMasterPrefab("DroneCommanderMaster") != null)
                {
                    options.Add(new DroneSquadOption 
                    { 
                        NameRu = "Полковник Дроунман", NameEn = "Colonel Droneman", FallbackMasterName = "DroneCommanderMaster", 
                        GetDroneDef = () => RoR2.DLC1Content.DroneDefs.DroneCommander, Count = 1 
                    });
                }
            }
            catch { }

            return options;
        }

        /// <summary>
        /// Prefers the DroneDef's master prefab and otherwise looks the fallback name up in the
        /// catalog. Returns null when neither resolves, which the spawn methods log before giving
        /// up.
        /// </summary>
        private static GameObject ResolveDroneMasterPrefab(DroneSquadOption option)
        {
            DroneDef def = null;
            try { def = option.GetDroneDef?.Invoke(); } catch { }
            
            if (def != null && def.masterPrefab != null)
                return def.masterPrefab;
                
            if (!string.IsNullOrEmpty(option.FallbackMasterName))
                return MasterCatalog.FindMasterPrefab(option.FallbackMasterName);
                
            return null;
        }

        /// <summary>
        /// Picks one allied squad at random, then spawns it directly on the server or sends the
        /// master's id and the squad index in a broadcast. When eventDef is given, it stores the
        /// description in both languages.
        /// </summary>
        public static string ExecuteAlliedDrones(CharacterMaster master, ChaosEventDefinition eventDef = null)
        {
            if (master == null)
            {
                eventDef?.SetDescriptionFromToken("ITEMROULETTE_CHAOS_ALLIED_DRONES_FALLBACK");
                return Localization.Get("ITEMROULETTE_CHAOS_ALLIED_DRONES_FALLBACK");
            }

            var options = GetAlliedDroneOptions();
            int selectedIndex = UnityEngine.Random.Range(0, options.Count);
            DroneSquadOption selectedOption = options[selectedIndex];

            if (NetworkServer.active)
            {
                ExecuteAlliedDronesServer(master, selectedIndex);
            }
            else
            {
                // A net id of 0 is replaced with the Unity instance id, the same fallback used by
                // the tier odds helpers.
                uint netId = master.netId.Value != 0 ? master.netId.Value : (uint)master.GetInstanceID();
                ServerEvents.Broadcast($"[ItemRoulette:SpawnAlliedDrones:{netId}:{selectedIndex}]");
            }

            // Store both language variants of the description in the definition
            if (eventDef != null)
            {
                // Both language versions are formatted here from NameRu and NameEn, so the stored
                // description does not depend on the language active on this machine.
                eventDef.SetDescription(
                    Localization.FormatForLang("ru", "ITEMROULETTE_CHAOS_ALLIED_DRONES_RESULT", selectedOption.NameRu, selectedOption.Count),
                    Localization.FormatForLang("en", "ITEMROULETTE_CHAOS_ALLIED_DRONES_RESULT", selectedOption.NameEn, selectedOption.Count)
                );
            }

            return Localization.FormatToken("ITEMROULETTE_CHAOS_ALLIED_DRONES_RESULT", selectedOption.Name, selectedOption.Count);
        }

        /// <summary>
        /// Same flow as ExecuteAlliedDrones with the hostile list. When the configured stun
        /// duration is positive, the returned text also mentions the reboot time, formatted to
        /// whole seconds.
        /// </summary>
        public static string ExecuteHostileDrones(CharacterMaster master, ChaosEventDefinition eventDef = null)
        {
            if (master == null)
            {
                eventDef?.SetDescriptionFromToken("ITEMROULETTE_CHAOS_HOSTILE_DRONES_FALLBACK");
                return Localization.Get("ITEMROULETTE_CHAOS_HOSTILE_DRONES_FALLBACK");
            }

            var options = GetHostileDroneOptions();
            int selectedIndex = UnityEngine.Random.Range(0, options.Count);
            DroneSquadOption selectedOption = options[selectedIndex];

            if (NetworkServer.active)
            {
                ExecuteHostileDronesServer(master, selectedIndex);
            }
            else
            {
                uint netId = master.netId.Value != 0 ? master.netId.Value : (uint)master.GetInstanceID();
                ServerEvents.Broadcast($"[ItemRoulette:SpawnHostileDrones:{netId}:{selectedIndex}]");
            }

            if (eventDef != null)
            {
                eventDef.SetDescription(
                    Localization.FormatForLang("ru", "ITEMROULETTE_CHAOS_HOSTILE_DRONES_RESULT", selectedOption.NameRu, selectedOption.Count),
                    Localization.FormatForLang("en", "ITEMROULETTE_CHAOS_HOSTILE_DRONES_RESULT", selectedOption.NameEn, selectedOption.Count)
                );
            }

            float stunDuration = (ModConfig.HostileDroneStunDuration != null) ? ModConfig.HostileDroneStunDuration.Value : 10f;
            if (stunDuration > 0f)
            {
                return Localization.Format(
                    "Призваны враждебные дроны: <color=#FF4444><b>{0}</b> (x{1})</color>! Системы дронов перезагружаются ({2:0} сек)...",
                    "Summoned hostile rogue drones: <color=#FF4444><b>{0}</b> (x{1})</color>! Drone systems rebooting ({2:0}s)...",
                    selectedOption.Name, selectedOption.Count, stunDuration);
            }
            return Localization.FormatToken("ITEMROULETTE_CHAOS_HOSTILE_DRONES_RESULT", selectedOption.Name, selectedOption.Count);
        }

        /// <summary>
        /// Server-only. Spawns the chosen allied squad around the summoner's body. An out-of-range
        /// index is replaced with a random one, so a stale or malformed request still spawns some
        /// squad. Each drone is owned by the summoner, follows its body, gets a leash item and a
        /// subtitle naming the owner.
        /// </summary>
        public static void ExecuteAlliedDronesServer(CharacterMaster summoner, int choiceIndex)
        {
            if (!NetworkServer.active || summoner == null)
            {
                return;
            }

            CharacterBody body = summoner.GetBody();
            if (body == null)
            {
                return;
            }

            var options = GetAlliedDroneOptions();
            if (choiceIndex < 0 || choiceIndex >= options.Count)
            {
                choiceIndex = UnityEngine.Random.Range(0, options.Count);
            }
            DroneSquadOption selected = options[choiceIndex];

            GameObject masterPrefab = ResolveDroneMasterPrefab(selected);
            if (masterPrefab == null)
            {
                UnityEngine.Debug.LogWarning("[ItemRoulette] Failed to resolve master prefab for allied drone: " + selected.Name);
                return;
            }

            int count = selected.Count;
            for (int i = 0; i < count; i++)
            {
                // Spread drones around the player within a 4m radius circle
                float angle = (i * (360f / Mathf.Max(1, count)) + UnityEngine.Random.Range(-15f, 15f)) * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 4f + Vector3.up * 2.5f;
                Vector3 spawnPos = body.corePosition + offset;

                MasterSummon summon = new MasterSummon
                {
                    masterPrefab = masterPrefab,
                    position = spawnPos,
                    rotation = body.transform.rotation,
                    summonerBodyObject = body.gameObject,
                    teamIndexOverride = TeamIndex.Player,
                    ignoreTeamMemberLimit = true,
                    useAmbientLevel = true
                };

                CharacterMaster clone = summon.Perform();
                if (clone != null)
                {
                    // Ally drone AI and ownership setup
                    if (clone.minionOwnership != null)
                    {
                        clone.minionOwnership.SetOwner(summoner);
                    }

                    RoR2.CharacterAI.AIOwnership aiOwner = clone.GetComponent<RoR2.CharacterAI.AIOwnership>();
                    if (aiOwner != null)
                    {
                        aiOwner.ownerMaster = summoner;
                    }

                    foreach (var baseAi in clone.GetComponents<RoR2.CharacterAI.BaseAI>())
                    {
                        if (baseAi != null && baseAi.leader != null)
                        {
                            baseAi.leader.gameObject = body.gameObject;
                        }
                    }

                    if (clone.inventory != null && RoR2Content.Items.MinionLeash != null)
                    {
                        clone.inventory.GiveItemPermanent(RoR2Content.Items.MinionLeash.itemIndex);
                    }

                    var subBody = clone.GetBody();
                    if (subBody != null)
                    {
                        string ownerName = summoner.GetBody()?.GetUserName() ?? Localization.Get("игрока", "player");
                        subBody.subtitleNameToken = "ITEMROULETTE_SUBTITLE_DRONE:" + ownerName;
                    }
                }
            }
        }

        /// <summary>
        /// Server-only. Spawns the chosen hostile squad on a ring around the summoner, facing the
        /// player, on the Monster team, with no summoner link. Each drone gets a
        /// HostileDroneController, has its damage and health scaled and its regeneration removed,
        /// starts at full scaled health, and is optionally stunned with its skills disabled.
        /// </summary>
        public static void ExecuteHostileDronesServer(CharacterMaster summoner, int choiceIndex)
        {
            if (!NetworkServer.active || summoner == null)
            {
                return;
            }

            CharacterBody body = summoner.GetBody();
            if (body == null)
            {
                return;
            }

            var options = GetHostileDroneOptions();
            if (choiceIndex < 0 || choiceIndex >= options.Count)
            {
                choiceIndex = UnityEngine.Random.Range(0, options.Count);
            }
            DroneSquadOption selected = options[choiceIndex];

            GameObject masterPrefab = ResolveDroneMasterPrefab(selected);
            if (masterPrefab == null)
            {
                UnityEngine.Debug.LogWarning("[ItemRoulette] Failed to resolve master prefab for hostile drone: " + selected.Name);
                return;
            }

            // The distance is at least 5, or 15 when the config entry is null. A lone drone spawns
            // 1.2 times further out, so 15 becomes 18.
            float spawnDist = (ModConfig.HostileDroneSpawnDistance != null) ? Mathf.Max(5f, ModConfig.HostileDroneSpawnDistance.Value) : 15f;
            float baseDist = (selected.Count == 1) ? (spawnDist * 1.2f) : spawnDist;

            int count = selected.Count;
            for (int i = 0; i < count; i++)
            {
                // Spread drones in a circle around the player at the configured distance
                float angle = (i * (360f / Mathf.Max(1, count)) + UnityEngine.Random.Range(-20f, 20f)) * Mathf.Deg2Rad;
                // The offset is 4 units up and at least 5 out, so the vector passed to
                // LookRotation is never zero.
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * baseDist + Vector3.up * 4.0f;
                Vector3 spawnPos = body.corePosition + offset;

                MasterSummon summon = new MasterSummon
                {
                    masterPrefab = masterPrefab,
                    position = spawnPos,
                    rotation = Quaternion.LookRotation(body.corePosition - spawnPos),
                    summonerBodyObject = null,
                    teamIndexOverride = TeamIndex.Monster,
                    ignoreTeamMemberLimit = true,
                    useAmbientLevel = true
                };

                CharacterMaster clone = summon.Perform();
                if (clone != null)
                {
                    float stunDur = (ModConfig.HostileDroneStunDuration != null) ? ModConfig.HostileDroneStunDuration.Value : 10f;
                    bool enableLife = (ModConfig.EnableHostileDroneLifetime != null) && ModConfig.EnableHostileDroneLifetime.Value;
                    float lifeSecs = (ModConfig.HostileDroneLifetimeSeconds != null) ? ModConfig.HostileDroneLifetimeSeconds.Value : 30f;

                    // The controller receives the master, the summoner, the stun duration, whether
                    // a lifetime applies and its length in seconds. Lifetime defaults to off when
                    // its config entry is null.
                    clone.gameObject.AddComponent<HostileDroneController>().Initialize(clone, summoner, stunDur, enableLife, lifeSecs);

                    CharacterBody subBody = clone.GetBody();
                    if (subBody != null)
                    {
                        // Scale damage and health by the configured multipliers
                        float damageMult = (ModConfig.HostileDroneDamageMultiplier != null) ? Mathf.Clamp(ModConfig.HostileDroneDamageMultiplier.Value, 0.01f, 5.0f) : 0.10f;
                        float healthMult = (ModConfig.HostileDroneHealthMultiplier != null) ? Mathf.Clamp(ModConfig.HostileDroneHealthMultiplier.Value, 0.01f, 5.0f) : 0.10f;

                        subBody.baseDamage *= damageMult;
                        subBody.levelDamage *= damageMult;

                        subBody.baseMaxHealth *= healthMult;
                        subBody.levelMaxHealth *= healthMult;

                        // Ensure no passive HP regeneration
                        subBody.baseRegen = 0f;
                        subBody.levelRegen = 0f;

                        // Stats are recalculated before health is refilled, so the new fullHealth
                        // reflects the scaled maximum. Without this, the drone would keep its
                        // unscaled starting health.
                        subBody.RecalculateStats();
                        if (subBody.healthComponent != null)
                        {
                            subBody.healthComponent.health = subBody.healthComponent.fullHealth;
                        }

                        // Stun the drone and disable its skills while it reboots
                        if (stunDur > 0f)
                        {
                            // SetStun is applied only if the body has a SetStateOnHurt component,
                            // but the skills are disabled regardless. The subtitle switches to the
                            // rebooting variant whenever the stun duration is positive.
                            var stunner = subBody.GetComponent<SetStateOnHurt>();
                            if (stunner != null)
                            {
                                stunner.canBeStunned = true;
                                stunner.SetStun(stunDur);
                            }

                            if (subBody.skillLocator != null)
                            {
                                if (subBody.skillLocator.primary != null) subBody.skillLocator.primary.enabled = false;
                                if (subBody.skillLocator.secondary != null) subBody.skillLocator.secondary.enabled = false;
                                if (subBody.skillLocator.utility != null) subBody.skillLocator.utility.enabled = false;
                                if (subBody.skillLocator.special != null) subBody.skillLocator.special.enabled = false;
                            }

                            subBody.subtitleNameToken = "ITEMROULETTE_SUBTITLE_HOSTILE_DRONE_REBOOTING";
                        }
                        else
                        {
                            subBody.subtitleNameToken = "ITEMROULETTE_SUBTITLE_HOSTILE_DRONE";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Host-side handler for the text requests the helpers above broadcast. It runs only on the
        /// server. parts[2] onward hold the arguments in the order the matching Broadcast call
        /// writes them. Aspect requests are accepted only for indices in GetAvailableEliteAspects
        /// or the ZetAspects item list. When the named master cannot be found, the first player's
        /// master is used. Unparsable arguments cause the request to be ignored.
        /// </summary>
        public static void ProcessLocalAction(string action, string[] parts)
        {
            if (!NetworkServer.active)
                return;

            if (action == "EnableStageArtifact")
            {
                // The artifact index is not checked against the allowed pool here; an index that
                // resolves to no ArtifactDef, or a missing RunArtifactManager, makes the request
                // do nothing.
                if (parts.Length > 2 && int.TryParse(parts[2], out int artifactIdxRaw))
                {
                    ArtifactDef def = ArtifactCatalog.GetArtifactDef((ArtifactIndex)artifactIdxRaw);
                    if (def != null && RunArtifactManager.instance != null)
                    {
                        RunArtifactManager.instance.SetArtifactEnabledServer(def, true);
                        RouletteManager.Instance.StageTemporaryArtifacts.Add((ArtifactIndex)artifactIdxRaw);
                    }
                }
            }
            else if (action == "TriggerCombatShrineX2")
            {
                CharacterMaster srvMaster = null;
                // A missing or unparsable net id is not fatal here: the request falls back to the
                // first player's master, and ExecuteCombatShrineX2 can still use any player's
                // interactor.
                if (parts.Length > 2 && uint.TryParse(parts[2], out uint nid))
                {
                    srvMaster = PlayerUtil.FindMaster(nid, "", null);
                }
                if (srvMaster == null && PlayerCharacterMasterController.instances.Count > 0)
                {
                    srvMaster = PlayerCharacterMasterController.instances[0]?.master;
                }

                if (srvMaster != null)
                {
                    ExecuteCombatShrineX2(srvMaster, null);
                }
            }
            else if (action == "GrantElementalAspect")
            {
                // The index must parse and be one of the aspects GetAvailableEliteAspects lists;
                // otherwise nothing is granted.
                if (parts.Length > 2 && int.TryParse(parts[2], out int eqIdx) &&
                    GetAvailableEliteAspects().Contains((EquipmentIndex)eqIdx))
                {
                    CharacterMaster srvMaster = null;
                    if (parts.Length > 3 && uint.TryParse(parts[3], out uint nid))
                    {
                        srvMaster = PlayerUtil.FindMaster(nid, "", null);
                    }
                    if (srvMaster == null && PlayerCharacterMasterController.instances.Count > 0)
                    {
                        srvMaster = PlayerCharacterMasterController.instances[0]?.master;
                    }

                    if (srvMaster != null)
                    {
                        ExecuteGrantElementalAspectServer(srvMaster, (EquipmentIndex)eqIdx);
                    }
                }
            }
            else if (action == "GrantAspectItem")
            {
                // The index must be one of the ZetAspects aspect items; IsAspectItem returns false
                // when that list is unavailable.
                if (parts.Length > 2 && int.TryParse(parts[2], out int itemIdx) &&
                    IsAspectItem((ItemIndex)itemIdx))
                {
                    CharacterMaster srvMaster = null;
                    if (parts.Length > 3 && uint.TryParse(parts[3], out uint nid))
                    {
                        srvMaster = PlayerUtil.FindMaster(nid, "", null);
                    }
                    if (srvMaster == null && PlayerCharacterMasterController.instances.Count > 0)
                    {
                        srvMaster = PlayerCharacterMasterController.instances[0]?.master;
                    }

                    if (srvMaster != null)
                    {
                        ExecuteGrantAspectItemServer(srvMaster, (ItemIndex)itemIdx);
                    }
                }
            }
            else if (action == "SpawnAlliedDrones")
            {
                // Both the net id and the squad index must parse. The squad index itself is not
                // range-checked here because ExecuteAlliedDronesServer replaces an out-of-range
                // value with a random one.
                if (parts.Length > 3 && uint.TryParse(parts[2], out uint nid) &&
                    int.TryParse(parts[3], out int droneIdx))
                {
                    CharacterMaster srvMaster = PlayerUtil.FindMaster(nid, "", null);
                    if (srvMaster == null && PlayerCharacterMasterController.instances.Count > 0)
                    {
                        srvMaster = PlayerCharacterMasterController.instances[0]?.master;
                    }

                    if (srvMaster != null)
                    {
                        ExecuteAlliedDronesServer(srvMaster, droneIdx);
                    }
                }
            }
            else if (action == "SpawnHostileDrones")
            {
                // Same parsing as the allied request. The index is resolved against the hostile
                // list rebuilt from this machine's config.
                if (parts.Length > 3 && uint.TryParse(parts[2], out uint nid) &&
                    int.TryParse(parts[3], out int droneIdx))
                {
                    CharacterMaster srvMaster = PlayerUtil.FindMaster(nid, "", null);
                    if (srvMaster == null && PlayerCharacterMasterController.instances.Count > 0)
                    {
                        srvMaster = PlayerCharacterMasterController.instances[0]?.master;
                    }

                    if (srvMaster != null)
                    {
                        ExecuteHostileDronesServer(srvMaster, droneIdx);
                    }
                }
            }
        }
    }
}
