// Stand-in for Unity's UI package, which no registry here serves: the components the mod adds, holding
// the values set on them. Nothing is laid out or drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Text : Graphic
    {
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public string text = string.Empty;
    }

    public class Image : Graphic { }

    public class RectMask2D : UIBehaviour { }

    public class LayoutElement : UIBehaviour
    {
        public float minHeight = -1, preferredWidth = -1, preferredHeight = -1;
        public int layoutPriority = 1;
    }

    public class VerticalLayoutGroup : UIBehaviour
    {
        public float spacing;
        public RectOffset padding;
        public bool childControlWidth, childControlHeight, childForceExpandWidth, childForceExpandHeight;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit;
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform viewport, content;
        public bool horizontal = true;
        public MovementType movementType;
        public float scrollSensitivity;
        public float verticalNormalizedPosition = 1;
    }

    public static class LayoutUtility
    {
        /// <summary>No layout is computed: the height a LayoutElement on the object prefers, else 0.</summary>
        public static float GetPreferredHeight(RectTransform rect)
        {
            var layout = rect.GetComponent<LayoutElement>();
            return layout ? Mathf.Max(layout.preferredHeight, 0) : 0;
        }
    }
}
