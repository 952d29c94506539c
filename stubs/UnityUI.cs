// Stand-in for Unity's uGUI (UnityEngine.UI, UnityEngine.EventSystems) and TextMeshPro (TMPro):
// property bags, with working Button.onClick and TMP_InputField.onEndEdit events. StandIn.Ui reads
// them as text.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public struct SpriteState { public Sprite highlightedSprite, pressedSprite, selectedSprite, disabledSprite; }
    /// <summary>
    /// Unlike uGUI's ColorBlock, this one holds only normal, highlighted and pressed colours; it
    /// has no selected or disabled colour, colour multiplier or fade duration.
    /// </summary>
    public struct ColorBlock { public Color normalColor, highlightedColor, pressedColor; }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public SpriteState spriteState { get; set; }
        public ColorBlock colors { get; set; }
    }

    public class Button : Selectable
    {
        public sealed class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public sealed class RectMask2D : MonoBehaviour { }
    public sealed class GraphicRaycaster : MonoBehaviour { }

    public sealed class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public sealed class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }

    public sealed class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; }
        public bool vertical { get; set; }
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        /// <summary>
        /// Here current is set in Awake and cleared only on destroy, so a disabled EventSystem
        /// stays current; uGUI tracks enabled systems through OnEnable and OnDisable instead.
        /// </summary>
        private void Awake() { if (current == null) current = this; }
        private void OnDestroy() { if (current == this) current = null; }
    }
    public sealed class StandaloneInputModule : MonoBehaviour { }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public sealed class TMP_FontAsset : Object { }
    /// <summary>
    /// Always null in this stub, whereas TextMeshPro returns the default font asset named in its
    /// settings asset.
    /// </summary>
    public static class TMP_Settings { public static TMP_FontAsset defaultFontAsset { get { return null; } } }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextAlignmentOptions { MidlineLeft, Center }

    public class TextMeshProUGUI : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextAlignmentOptions alignment { get; set; }
    }

    public sealed class TMP_InputField : Selectable
    {
        public sealed class SubmitEvent : UnityEvent<string> { }
        public RectTransform textViewport { get; set; }
        public TextMeshProUGUI textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public string text { get; set; } = "";
        public SubmitEvent onEndEdit { get; } = new SubmitEvent();
    }
}
