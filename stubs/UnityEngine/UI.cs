// Stand-in for Unity's UI pieces that the plug-in's key hint and pause-menu row use: RectTransform,
// Canvas, CanvasGroup, Camera, UnityEvent, Selectable/Button with Navigation, EventSystem and the
// TextMeshPro text components. Nothing is drawn; layout is only what the fields say.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        // The offset from the anchors, kept in the local position.
        public Vector2 anchoredPosition
        {
            get { return new Vector2(localPosition.x, localPosition.y); }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (parent is RectTransform p)
                {
                    Vector2 ps = p.rect.size;
                    size += new Vector2(ps.x * (anchorMax.x - anchorMin.x), ps.y * (anchorMax.y - anchorMin.y));
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    public sealed class Canvas : Behaviour
    {
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// The aspect stays 16:9 unless it is set, while Unity's camera takes it from the screen or
        /// target size by default.
        /// </summary>
        public float orthographicSize = 5f, aspect = 16f / 9f;
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>()) if (c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        // Orthographic only: viewport (0..1, 0..1, distance along the view) to the world.
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float h = orthographicSize * 2f, w = h * aspect;
            return transform.position + transform.right * ((v.x - 0.5f) * w) + transform.up * ((v.y - 0.5f) * h) + transform.forward * v.z;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction a) { calls.Add(a); }
        public void Invoke() { foreach (UnityAction a in calls.ToArray()) a(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// Only stores the object; Unity also sends deselect and select events to the old and new
        /// selections.
        /// </summary>
        public void SetSelectedGameObject(GameObject g) { currentSelectedGameObject = g; }
        void OnEnable() { current = this; }
    }
}

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
    }

    public class Selectable : EventSystems.UIBehaviour
    {
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514, Left = 513 }

    public class TMP_Text : UnityEngine.EventSystems.UIBehaviour
    {
        public string text;
        public float fontSize = 36f, lineSpacing;
        public UnityEngine.Color color = UnityEngine.Color.white;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true, enableAutoSizing;
        public UnityEngine.Canvas canvas => GetComponentInParent<UnityEngine.Canvas>();
        public UnityEngine.RectTransform rectTransform => transform as UnityEngine.RectTransform;
        /// <summary>
        /// Does nothing here; TextMesh Pro rebuilds the text's geometry and layout information on
        /// this call.
        /// </summary>
        public void ForceMeshUpdate() { }
    }

    // Text on a canvas.
    public class TextMeshProUGUI : TMP_Text { }

    // Text in the world.
    public class TextMeshPro : TMP_Text { }
}
