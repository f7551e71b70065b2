// Stand-in for Unity's UI (UnityEngine.UI: Image, RawImage, Button; UnityEngine.Events;
// UnityEngine.EventSystems: EventSystem.RaycastAll) and TextMeshPro (TMPro): graphics under a
// canvas with screen rects from their RectTransforms; the event system hits the active
// raycast-target graphics under a point, top-most first, and clicks the button they belong to.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { m_calls.Add(call); }
        public void Invoke() { foreach (UnityAction a in m_calls.ToArray()) a(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
        internal override void OnAttached() { gameObject.EnsureRect(); }
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class RawImage : MaskableGraphic { }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        // Screen pixels, y from the bottom.
        public Vector2 position;
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; internal set; }

        // Every active graphic under a canvas in drawing order: later ones are drawn on top.
        internal static List<Graphic> Drawn()
        {
            List<Graphic> list = new List<Graphic>();
            // OrderBy is stable: canvases of one sorting order stay in scene order.
            foreach (GameObject root in Scene.Roots.Where(r => r.GetComponent<Canvas>() != null).OrderBy(r => r.GetComponent<Canvas>().sortingOrder))
                foreach (Graphic g in root.GetComponentsInChildren<Graphic>(false))
                    if (g.enabled && root.GetComponent<Canvas>().enabled) list.Add(g);
            return list;
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            List<Graphic> all = Drawn();
            for (int i = all.Count - 1; i >= 0; i--)
            {
                Graphic g = all[i];
                if (!g.raycastTarget || g.color.a <= 0f || !g.rectTransform.ScreenRect().Contains(eventData.position)) continue;
                raycastResults.Add(new RaycastResult { gameObject = g.gameObject });
            }
        }

        // The button that a click at this point (y from the bottom) lands on, if any.
        internal Button ButtonAt(Vector2 point)
        {
            List<RaycastResult> hits = new List<RaycastResult>();
            RaycastAll(new PointerEventData(this) { position = point }, hits);
            if (hits.Count == 0) return null;
            for (Transform t = hits[0].gameObject.transform; t != null; t = t.parent)
            {
                Button b = t.GetComponent<Button>();
                if (b != null && b.enabled && b.interactable) return b;
            }
            return null;
        }
    }
}

namespace TMPro
{
    [Flags]
    public enum FontStyles { Bold = 1 }
    public enum TextAlignmentOptions { TopLeft, Center = 4 }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : ScriptableObject
    {
        public static TMP_FontAsset CreateFontAsset(Font font) =>
            new TMP_FontAsset { name = font.name + " SDF" };
    }

    public class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public string text = "";
    }
}
