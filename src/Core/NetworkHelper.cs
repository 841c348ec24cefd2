using BepInEx.Logging;
using RoR2;
using ItemRoulette.Hooks;
using UnityEngine;
using UnityEngine.Networking;

namespace ItemRoulette.Core
{
    // HLAPI NetworkMessage implementation
    public class ItemRouletteNetworkMessage : MessageBase
    {
        public string payload = "";

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(payload);
        }

        public override void Deserialize(NetworkReader reader)
        {
            payload = reader.ReadString();
        }
    }

    public static class NetworkHelper
    {
        public const short ItemRouletteMsgType = 10077;

        public static void Init()
        {
            // Запускается при любом запуске сервера/лобби в мультиплеере:
            RoR2.Networking.NetworkManagerSystem.onStartServerGlobal += EnsureServerHandlerRegistered;

            // Запускается для каждой новой стадии (срабатывает даже на локальном сервере, если onStartServerGlobal не срабатывает)
            Stage.onStageStartGlobal += _ => EnsureServerHandlerRegistered();

            // Запускается при создании/запуске рана (срабатывает гарантированно, даже если стадии не стартуют из-за задержек)
            Run.onRunStartGlobal += _ => EnsureServerHandlerRegistered();
        }

        public static void EnsureServerHandlerRegistered()
        {
            if (NetworkServer.active)
            {
                try
                {
                    // Пытаемся зарегистрировать в любом случае (если обработчик уже есть,
                    // он просто перезапишется, а если его нет, то он создастся). Никаких CheckHandler-проверок!
                    NetworkServer.RegisterHandler(ItemRouletteMsgType, OnServerReceiveNetworkMessage);
                }
                catch (System.Exception ex)
                {
                    UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception registering server network handler: {ex}");
                }
            }
        }

        private static void OnServerReceiveNetworkMessage(NetworkMessage netMsg)
        {
            try
            {
                var msg = netMsg.ReadMessage<ItemRouletteNetworkMessage>();
                if (msg != null && !string.IsNullOrEmpty(msg.payload))
                {
                    CharacterMaster masterToUse = null;

                    // 1. Находим PlayerController и NetworkUser конкретного отправившего сообщение клиента
                    if (netMsg.conn != null && netMsg.conn.playerControllers != null)
                    {
                        foreach (PlayerController pc in netMsg.conn.playerControllers)
                        {
                            if (pc != null && pc.gameObject != null)
                            {
                                var user = pc.gameObject.GetComponent<NetworkUser>();
                                if (user != null && user.master != null)
                                {
                                    masterToUse = user.master;
                                    break; 
                                }
                            }
                        }
                    }

                    // 2. Вызываем обработку с найденным владельцем
                    DropSuppressionHooks.ProcessNetworkTag(msg.payload, masterToUse);
                }
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[ItemRoulette] Exception handling server network message: {ex}");
            }
        }

        public static void SendToServer(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return;

            if (NetworkServer.active)
            {
                // Локальный хост/соло: вызываем напрямую с мастером первого локального пользователя.
                DropSuppressionHooks.ProcessNetworkTag(tag, LocalUserManager.GetFirstLocalUser()?.cachedMaster);
            }
            else
            {
                // Мультиплеерный клиент: отправляем на сервер через HLAPI ClientScene
                try
                {
                    if (ClientScene.readyConnection != null && ClientScene.readyConnection.isConnected)
                    {
                        var msg = new ItemRouletteNetworkMessage { payload = tag };
                        ClientScene.readyConnection.Send(ItemRouletteMsgType, msg);
                    }
                }
                catch (System.Exception ex)
                {
                    UnityEngine.Debug.LogWarning($"[ItemRoulette] HLAPI ClientScene send failed: {ex}");
                }
            }
        }

        public static void SendChatMessage(string chatText)
        {
            if (string.IsNullOrEmpty(chatText)) return;

            if (NetworkServer.active)
            {
                // Хост/соло: рассылаем напрямую на сервере.
                ServerEvents.Broadcast(chatText, null);
            }
            else
            {
                // Мультиплеерный клиент: отправляем тег запроса на сервер
                SendToServer($"[ItemRoulette:ServerBroadcastChat:{chatText}]");
            }
        }

        /// <summary>
        /// Проверяет, является ли указанный мастер локальным (принадлежит текущему локальному пользователю).
        /// </summary>
        /// <param name="master">CharacterMaster для проверки.</param>
        /// <returns>true, если это локальный мастер, иначе false.</returns>
        public static bool IsLocalMaster(CharacterMaster master)
        {
            if (master == null) return false;

            // 1. Проверяем привязку к кэшированному мастеру первого локального пользователя
            if (LocalUserManager.GetFirstLocalUser()?.cachedMaster == master)
                return true;

            // 2. Проверяем привязку к PlayerCharacterMasterController (альтернативный способ RoR2)
            if (master.playerCharacterMasterController != null &&
                master.playerCharacterMasterController.networkUser != null &&
                master.playerCharacterMasterController.networkUser.isLocalPlayer)
                return true;

            return false;
        }
    }
}

// ChaosEventManager imports this namespace; the plug-in's network classes above stay in ItemRoulette.Core.
namespace ItemRoulette.Networking
{
}
