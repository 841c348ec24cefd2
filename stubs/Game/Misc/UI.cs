// Stand-in for Unity's uGUI, EventSystem and TextMesh Pro input types: plain components with
// the few members the plug-in reads.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class InputField : MonoBehaviour { }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace TMPro
{
    public class TMP_InputField : MonoBehaviour
    {
        public bool isFocused { get; set; }
    }
}
