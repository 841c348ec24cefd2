// Stand-in for the game's HUD-side UI (RoR2.UI): the HUD with its inventory bar and panels, the
// pause screen (its instantiation runs through hooks), chat box, console, event systems, cursor.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RoR2.UI
{
    /// <summary>
    /// HUDs, pause screens and event systems list themselves while enabled, and a world reset
    /// empties the lists; the first pause screen to open saves Time.timeScale and the last to close
    /// restores it.
    /// </summary>
    public class HUD : MonoBehaviour
    {
        private static readonly List<HUD> _instances = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = _instances.AsReadOnly();
        static HUD() => StandIn.World.OnReset += _instances.Clear;

        public GameObject mainContainer, cinematicPanel, scoreboardPanel;
        public ItemInventoryDisplay itemInventoryDisplay;
        public CharacterMaster targetMaster;

        private void OnEnable() => _instances.Add(this);
        private void OnDisable() => _instances.Remove(this);

        /// <summary>A HUD on a screen-space canvas: the item bar spans 1000x100 px at the top centre.</summary>
        internal static HUD Create(CharacterMaster target)
        {
            // Built in code with a fixed layout, where the game instantiates its HUD prefab.
            var go = new GameObject("HUDSimple(Clone)");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<Canvas>();
            var hud = go.AddComponent<HUD>();
            hud.targetMaster = target;
            hud.mainContainer = Child(go, "MainContainer", true);
            hud.cinematicPanel = Child(go, "CinematicPanel", false);
            hud.scoreboardPanel = Child(go, "ScoreboardPanel", false);
            var bar = Child(hud.mainContainer, "ItemInventoryDisplay", true);
            var rt = bar.AddComponent<RectTransform>();
            rt.position = new Vector3((Screen.width - 1000f) / 2f, Screen.height - 120f, 0f);
            rt.rect = new Rect(0f, 0f, 1000f, 100f);
            hud.itemInventoryDisplay = bar.AddComponent<ItemInventoryDisplay>();
            hud.itemInventoryDisplay.hideInventoryImage = Child(bar, "HideInventoryImage", false);
            return hud;
        }

        private static GameObject Child(GameObject parent, string name, bool active)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform);
            go.SetActive(active);
            return go;
        }
    }

    public class ItemInventoryDisplay : MonoBehaviour
    {
        public GameObject hideInventoryImage;
    }

    public class PauseScreenController : MonoBehaviour
    {
        public static readonly List<PauseScreenController> instancesList = new List<PauseScreenController>();
        static PauseScreenController() => StandIn.World.OnReset += instancesList.Clear;
        public bool minimal;

        public static GameObject InstantiatePauseScreen(bool minimal) =>
            On.RoR2.UI.PauseScreenController.Chain_InstantiatePauseScreen(static m =>
            {
                var go = new GameObject(m ? "MinimalPauseScreen" : "PauseScreen");
                go.AddComponent<PauseScreenController>().minimal = m;
                return go;
            })(minimal);

        private static float _savedTimeScale = 1f;

        private void OnEnable()
        {
            instancesList.Add(this);
            if (instancesList.Count == 1) _savedTimeScale = Time.timeScale;
            if (RoR2Application.isInSinglePlayer) Time.timeScale = 0f;
            StandIn.GameRun.Record(StandIn.GameRun.Events, "pause", "pause screen opened");
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
            if (instancesList.Count == 0) Time.timeScale = _savedTimeScale;
            StandIn.GameRun.Record(StandIn.GameRun.Events, "pause", "pause screen closed");
        }
    }

    public class ChatBox : MonoBehaviour
    {
        public static bool IsActive;
        private static ChatBox instance;
        private void Awake() => instance = this;
        public TMPro.TMP_InputField inputField;
    }

    public class ConsoleWindow : MonoBehaviour
    {
        public static ConsoleWindow instance;
    }

    public class MPEventSystem : EventSystem
    {
        private static readonly List<MPEventSystem> _instances = new List<MPEventSystem>();
        public static readonly ReadOnlyCollection<MPEventSystem> readOnlyInstancesList = _instances.AsReadOnly();
        static MPEventSystem() => StandIn.World.OnReset += _instances.Clear;
        public int cursorOpenerCount { get; set; }
        private void OnEnable() => _instances.Add(this);
        private void OnDisable() => _instances.Remove(this);
    }

    public class CursorIndicatorController : MonoBehaviour
    {
        public struct CursorSet { public GameObject pointerObject; }
        public CursorSet mouseCursorSet;
    }
}
