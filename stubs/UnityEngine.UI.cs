// Stand-in for Unity's UI, event system and events: graphics and texts are plain holders, a
// button runs its listeners when clicked while active and interactable, and an input field keeps
// its text and focus. Nothing is drawn or laid out beyond the rectangles in UnityEngine.cs.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    /// <summary>
    /// Holds UI state only, and nothing is drawn. A click reaches a button only through a direct
    /// OnPointerClick call.
    /// </summary>
    public delegate void UnityAction();
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public class PointerEventData
    {
        public enum InputButton { Left, Right }
        public InputButton button;
        public Vector2 delta;
    }
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public Material material;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public bool fillCenter = true, preserveAspect;
        public float pixelsPerUnitMultiplier = 1f;
    }
    public class RawImage : Graphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }
    public class Text : Graphic
    {
        public Font font;
        public string text = "";
        public int fontSize = 14, resizeTextMinSize = 10, resizeTextMaxSize = 40;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public bool resizeTextForBestFit;
    }
    public struct ColorBlock { public Color normalColor, highlightedColor, pressedColor, selectedColor; }
    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint }
        public Graphic targetGraphic;
        public ColorBlock colors;
        public Transition transition;
        public bool interactable = true;
    }
    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        /// <summary>A left click on an active, interactable button runs its listeners.</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled && interactable) onClick.Invoke();
        }
    }
    public class Slider : Selectable { public RectTransform handleRect; }
    public class Scrollbar : Selectable { }
    public class InputField : Selectable
    {
        public enum ContentType { Standard, IntegerNumber }
        string value = "";
        public Text textComponent;
        public ContentType contentType;
        public int characterLimit;
        /// <summary>Cut to characterLimit, as typing stops there.</summary>
        public string text
        {
            get => value;
            set => this.value = characterLimit > 0 && value.Length > characterLimit ? value.Substring(0, characterLimit) : value;
        }
        public bool isFocused { get; private set; }
        /// <summary>
        /// Focus comes at once here. Unity's InputField only takes focus on its next update after
        /// this call.
        /// </summary>
        public void ActivateInputField() => isFocused = true;
    }
    public class GraphicRaycaster : Behaviour { }
}
