// Part of the stand-in of the Unity engine: the UI components (state only, nothing is drawn).
namespace UnityEngine
{
    /// <summary>
    /// These components only hold their fields; setting a text, colour, sprite or fill draws
    /// nothing, unlike Unity, which rebuilds the graphic.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public enum VerticalWrapMode { Truncate, Overflow }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = new Color(1f, 1f, 1f, 1f);

        public RectTransform rectTransform => gameObject.GetComponent<RectTransform>();
    }

    public class Text : Graphic
    {
        public string             text = "";
        public Font               font;
        public int                fontSize = 14;
        public TextAnchor         alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode   verticalOverflow;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public float  fillAmount = 1f;
    }

    public class Selectable : Behaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public Transition transition = Transition.ColorTint;
    }

    public class Button : Selectable { }

    public class InputField : Selectable
    {
        public string text = "";
    }

    public class ScrollRect : Behaviour
    {
        public float verticalNormalizedPosition;
    }
}
