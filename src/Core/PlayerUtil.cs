/*
 * Resolves CharacterMaster objects for multiplayer roulette code and manages cursor capture.
 * GetMasterIdentifier builds the string that UpdateStarsIfPending escapes into broadcast tags. The
 * two FindMaster overloads turn such values back into a master, trying in order: a sender hint, a
 * netId match in PlayerCharacterMasterController.instances, a server-side object lookup, then a
 * case-insensitive user-name match on both raw and URI-unescaped forms. GetLocalMaster finds this
 * client's own master. CursorCapture keeps a per-instance flag so each instance adds at most one
 * to the cursor opener count and removes only that one.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using ItemRoulette;

namespace ItemRoulette.Core
{
    /// <summary>
    /// Общие helper-функции для идентификации игроков в multiplayer.
    /// </summary>
    public static class PlayerUtil
    {
        /// <summary>
        /// Возвращает локальный CharacterMaster для одиночной игры/клиента.
        /// Сначала использует LocalUserManager, затем список PlayerCharacterMasterController.
        /// </summary>
        public static CharacterMaster GetLocalMaster()
        {
            // The first local user's cached master is preferred; the loop below runs only when
            // that is missing.
            LocalUser localUser = LocalUserManager.GetFirstLocalUser();
            if (localUser != null && localUser.cachedMaster != null)
            {
                return localUser.cachedMaster;
            }

            // Fallback
            if (PlayerCharacterMasterController.instances != null)
            {
                foreach (var pcmc in PlayerCharacterMasterController.instances)
                {
                    if (pcmc != null && pcmc.networkUser != null && pcmc.networkUser.isLocalPlayer && pcmc.master != null)
                    {
                        return pcmc.master;
                    }
                }
                // With a single player instance and no local match, that instance is taken even if
                // it is not marked local; its master may still be null.
                if (PlayerCharacterMasterController.instances.Count == 1)
                {
                    return PlayerCharacterMasterController.instances[0]?.master;
                }
            }

            // Null when no instance list exists, or when several players exist and none is local.
            return null;
        }

        /// <summary>
        /// Возвращает идентификатор мастера: имя сетевого пользователя, если оно есть, иначе netId.
        /// </summary>
        public static string GetMasterIdentifier(CharacterMaster master)
        {
            if (master == null) return "Unknown";
            // The cached controller field is tried first, then a component lookup on the master's
            // object.
            var pcmc = master.playerCharacterMasterController ?? master.GetComponent<PlayerCharacterMasterController>();
            if (pcmc != null && pcmc.networkUser != null && !string.IsNullOrEmpty(pcmc.networkUser.userName))
            {
                return pcmc.networkUser.userName;
            }
            // Without a named network user, the master's netId text is used, so a non-null master
            // still gets an identifier.
            return master.netId.ToString();
        }

        public static string GetMasterDisplayName(CharacterMaster master)
        {
            // Falls back to the localized generic player label rather than the netId, unlike
            // GetMasterIdentifier.
            if (master == null) return Localization.Get("Игрок", "Player");
            var pcmc = master.playerCharacterMasterController ?? master.GetComponent<PlayerCharacterMasterController>();
            if (pcmc != null && pcmc.networkUser != null && !string.IsNullOrEmpty(pcmc.networkUser.userName))
            {
                return pcmc.networkUser.userName;
            }
            return Localization.Get("Игрок", "Player");
        }

        /// <summary>
        /// Ищет CharacterMaster по netId, а затем по имени пользователя.
        /// </summary>
        public static CharacterMaster FindMaster(uint masterNetId, string safeName, CharacterMaster senderHint = null)
        {
            // 0) Senderхинт — самый надёжный путь: пришёл прямо из Cmd RPC вместе с netId отправителя.
            if (senderHint != null && senderHint.inventory != null)
            {
                // A hint is used only when it has an inventory; otherwise lookup goes on by id and
                // name.
                return senderHint;
            }

            // Zero skips the netId search and goes straight to the name match.
            if (masterNetId > 0)
            {
                foreach (var pcmc in PlayerCharacterMasterController.instances)
                {
                    if (pcmc != null && pcmc.master != null && pcmc.master.netId.Value == masterNetId) return pcmc.master;
                }
                // On the server, a master missing from the player list can still be found by its
                // network id.
                if (NetworkServer.active)
                {
                    var go = NetworkServer.FindLocalObject(new NetworkInstanceId(masterNetId));
                    if (go != null)
                    {
                        var m = go.GetComponent<CharacterMaster>();
                        if (m != null) return m;
                    }
                }
            }
            string safeDecoded = string.IsNullOrEmpty(safeName) ? "" : Uri.UnescapeDataString(safeName);
            // Equivalent to safeName being non-empty, since an empty safeName yields an empty
            // decoded form.
            if (!string.IsNullOrEmpty(safeDecoded) || !string.IsNullOrEmpty(safeName))
            {
                foreach (var pcmc in PlayerCharacterMasterController.instances)
                {
                    if (pcmc == null || pcmc.master == null || pcmc.networkUser == null) continue;
                    // Both the raw and the unescaped name are compared ignoring case, so "A%20B"
                    // matches a user named "a b".
                    if (string.Equals(pcmc.networkUser.userName, safeName, StringComparison.OrdinalIgnoreCase)
                        || (!string.IsNullOrEmpty(safeDecoded) && string.Equals(pcmc.networkUser.userName, safeDecoded, StringComparison.OrdinalIgnoreCase)))
                    {
                        return pcmc.master;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Декодирует идентификатор (формат "NETID_NAME") и ищет по нему мастера.
        /// </summary>
        public static CharacterMaster FindMaster(string idStr, CharacterMaster senderHint = null)
        {
            // 0) Senderхинт — самый надёжный путь: пришёл прямо из Cmd RPC вместе с netId отправителя.
            if (senderHint != null && senderHint.inventory != null)
            {
                return senderHint;
            }

            // Null or empty input returns null unless a usable hint was given.
            if (string.IsNullOrEmpty(idStr)) return null;
            string netIdStr = idStr;
            string name = idStr;
            // Splitting on every underscore keeps only the first two pieces: "12_ab_cd" gives
            // netIdStr "12" and name "ab". Without an underscore the whole string serves as both,
            // so "42" is tried as a netId and "Alice" only as a name.
            if (idStr.Contains("_"))
            {
                var parts = idStr.Split('_');
                netIdStr = parts[0];
                name = parts.Length > 1 ? parts[1] : idStr;
            }
            // A netId that does not parse skips the id search.
            if (uint.TryParse(netIdStr, out uint netId))
            {
                // 1) PlayerCharacterMasterController.instances — публичный список, самый надёжный на клиенте.
                foreach (var pcmc in PlayerCharacterMasterController.instances)
                {
                    if (pcmc != null && pcmc.master != null && pcmc.master.netId.Value == netId) return pcmc.master;
                }
                // On the server, a master outside the player list can still be found by its
                // network id.
                if (NetworkServer.active)
                {
                    var go = NetworkServer.FindLocalObject(new NetworkInstanceId(netId));
                    if (go != null)
                    {
                        var m = go.GetComponent<CharacterMaster>();
                        if (m != null) return m;
                    }
                }
            }
            // Each player is compared by raw and unescaped name, ignoring case, and by its netId
            // text against netIdStr; the first player matching either way is returned.
            string targetName = Uri.UnescapeDataString(name);
            foreach (var pcmc in PlayerCharacterMasterController.instances)
            {
                if (pcmc == null || pcmc.master == null) continue;
                if (pcmc.networkUser != null
                    && (string.Equals(pcmc.networkUser.userName, name, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(pcmc.networkUser.userName, targetName, StringComparison.OrdinalIgnoreCase)))
                {
                    return pcmc.master;
                }
                if (string.Equals(pcmc.master.netId.ToString(), netIdStr, StringComparison.OrdinalIgnoreCase))
                {
                    return pcmc.master;
                }
            }
            return null;
        }

        /// <summary>
        /// Снаряжение в активном слоте инвентаря, иначе EquipmentIndex.None.
        /// </summary>
        public static EquipmentIndex GetStoredEquipmentIndex(Inventory inventory)
        {
            // A null inventory gives EquipmentIndex.None.
            return inventory != null ? inventory.currentEquipmentIndex : EquipmentIndex.None;
        }
    }

    /// <summary>
    /// Управление счётчиком курсора мыши в RoR2.MPEventSystemManager (косвенный захват курсора).
    /// </summary>
    public sealed class CursorCapture
    {
        /// <summary>
        /// Records whether this instance currently holds one increment of cursorOpenerCount.
        /// </summary>
        private bool _captured;

        public void Capture()
        {
            // Repeated Capture calls add nothing more, so a single Release balances them.
            if (_captured) return;
            if (MPEventSystemManager.kbmEventSystem != null)
            {
                MPEventSystemManager.kbmEventSystem.cursorOpenerCount++;
            }
            // Set even when no event system exists, so a later Release still clears it.
            _captured = true;
        }

        public void Release()
        {
            // A Release without a prior Capture leaves the counter alone.
            if (!_captured) return;
            if (MPEventSystemManager.kbmEventSystem != null)
            {
                MPEventSystemManager.kbmEventSystem.cursorOpenerCount--;
            }
            _captured = false;
        }
    }
}
