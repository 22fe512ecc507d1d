// Stands in for UnityEngine.UI (uGUI): graphics, texts, buttons and the layout, scroll and canvas components. They keep
// what they are given; nothing is laid out or drawn. A Button's onClick is a real event the host invokes.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        // Adding a UI part gives the object a RectTransform (GameObject.AddComponent).
        public RectTransform rectTransform
        {
            get { return (RectTransform)transform; }
        }
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Text : MaskableGraphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public bool supportRichText = true;
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
    }

    public class Outline : UIBehaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }

    public struct Navigation
    {
        public enum Mode
        {
            None,
            Automatic
        }

        public Mode mode;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor;
        public float fadeDuration;
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition
        {
            None,
            ColorTint
        }

        public bool interactable = true;
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
        /// <summary>
        /// All four colours start white in this stub, unlike Unity's default block, where the
        /// highlighted, pressed and selected colours are greys.
        /// </summary>
        public ColorBlock colors = new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, fadeDuration = 0.1f };
        public Graphic targetGraphic;
        public Transition transition = Transition.ColorTint;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Scrollbar : Selectable
    {
        public class ScrollEvent : UnityEvent<float>
        {
        }

        public ScrollEvent onValueChanged = new ScrollEvent();
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped
        }

        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHideAndExpandViewport
        }

        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true, inertia = true;
        public MovementType movementType = MovementType.Elastic;
        public float elasticity = 0.1f, decelerationRate = 0.135f, scrollSensitivity = 1f, verticalScrollbarSpacing;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;

        // Nothing is laid out here, so every row is in view: there is no motion to stop and nothing to scroll to.
        public void StopMovement()
        {
        }

        /// <summary>
        /// The body is empty in this stub, so a scroll-wheel event moves nothing, unlike Unity,
        /// where the content moves by the event's scroll delta.
        /// </summary>
        public void OnScroll(PointerEventData data)
        {
        }
    }

    public class RectMask2D : UIBehaviour
    {
    }

    public class GraphicRaycaster : UIBehaviour
    {
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight
        }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight, referencePixelsPerUnit = 100;
    }

    public class LayoutElement : UIBehaviour
    {
        // -1 is unset, as in Unity.
        public float minWidth = -1, minHeight = -1, preferredWidth = -1, preferredHeight = -1, flexibleWidth = -1;
        public bool ignoreLayout;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            PreferredSize
        }

        public FitMode verticalFit;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding;
        public TextAnchor childAlignment;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint
        {
            Flexible,
            FixedColumnCount
        }

        public enum Corner
        {
            UpperLeft
        }

        public enum Axis
        {
            Horizontal
        }

        public Vector2 cellSize, spacing;
        public Constraint constraint;
        public int constraintCount;
        public Corner startCorner;
        public Axis startAxis;
    }
}
