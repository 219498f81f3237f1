using System;
using UnityEngine;
using UnityEngine.UI;

namespace QuavaVex.HoneyIShrunkTheFactory;

/// <summary>
/// Borrows sprites, materials and color blocks from live game widgets; the constructor needs
/// UIRoot's game UI to exist.
/// </summary>
internal sealed class NativeSkin {
    private readonly UIComboBox combo;
    private readonly Button button;
    private readonly Slider slider;

    /// <summary>
    /// The copy button and station slider may be absent; dependent methods fall back or return
    /// early, while the combo box is always required.
    /// </summary>
    internal NativeSkin() {
        var game = UIRoot.instance.uiGame;
        combo = game.controlPanelWindow.filterPanel.sortFilterBox;
        var assembler = game.assemblerWindow.copyButton;
        if (assembler != null) button = assembler.button;
        if (game.stationWindow != null) {
            foreach (var candidate in game.stationWindow.GetComponentsInChildren<Slider>(true)) {
                // Only a slider with a handle can supply both a track and a handle image.
                if (candidate.handleRect != null) { slider = candidate; break; }
            }
        }
    }

    internal static void Copy(Image target, Image source) {
        // A missing source leaves the target's current look unchanged.
        if (source == null) return;
        target.sprite = source.sprite;
        target.type = source.type;
        target.material = source.material;
        target.color = source.color;
        target.fillCenter = source.fillCenter;
        target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
    }

    internal void Input(Image target) {
        Copy(target, combo.GetComponent<Image>());
        // Keeps the native sprite but replaces its tint with a fixed dark fill.
        target.color = new Color(0.09f, 0.14f, 0.16f, 1f);
    }
    internal void Button(Button target) {
        // Without the copy button the combo box image stands in, and the target keeps its own
        // colors and transition.
        Copy(target.targetGraphic as Image, button != null
            ? button.targetGraphic as Image : combo.GetComponent<Image>());
        if (button != null) {
            target.colors = button.colors;
            target.transition = Selectable.Transition.ColorTint;
        }
    }
    internal void Popup(Image target) {
        Copy(target, combo.m_DropDownList.GetComponent<Image>());
        target.color = new Color(0.075f, 0.11f, 0.13f, 1f);
    }
    internal void Option(Button target) {
        // Cleared sprite and white color let the color block's tints show unmodified.
        var graphic = (Image)target.targetGraphic;
        graphic.sprite = null;
        graphic.material = null;
        graphic.color = Color.white;
        var colors = target.colors;
        colors.normalColor = new Color(0.09f, 0.14f, 0.16f, 1f);
        colors.highlightedColor = new Color(0.22f, 0.39f, 0.44f, 1f);
        // Selected matches highlighted so a clicked option does not keep a different tint.
        colors.selectedColor = colors.highlightedColor;
        colors.pressedColor = new Color(0.14f, 0.27f, 0.31f, 1f);
        target.colors = colors;
    }
    internal void Scrollbar(Scrollbar target) {
        if (combo.m_Scrollbar == null) return;
        Copy(target.GetComponent<Image>(), combo.m_Scrollbar.GetComponent<Image>());
        Copy(target.targetGraphic as Image,
            combo.m_Scrollbar.targetGraphic as Image);
        target.colors = combo.m_Scrollbar.colors;
    }
    internal void Slider(Slider target, Image background) {
        if (slider == null) return;
        var native = slider.GetComponent<Image>();
        // Some sliders carry no image on the root; a child named like "background", other than the
        // handle, is used instead.
        if (native == null) {
            foreach (var candidate in slider.GetComponentsInChildren<Image>(true)) {
                if (candidate.transform != slider.handleRect &&
                    candidate.name.IndexOf("background",
                        StringComparison.OrdinalIgnoreCase) >= 0) {
                    native = candidate; break;
                }
            }
        }
        // If no background is found, Copy leaves the background image's look as it was.
        Copy(background, native);
        background.color = new Color(0.07f, 0.12f, 0.14f, 1f);
        Copy(target.targetGraphic as Image,
            slider.handleRect.GetComponent<Image>());
        target.colors = slider.colors;
    }
    internal void Arrow(RectTransform parent, Font font) {
        var object_ = new GameObject("Native dropdown arrow", typeof(RectTransform));
        object_.transform.SetParent(parent, false);
        var rectangle = object_.GetComponent<RectTransform>();
        rectangle.anchorMin = rectangle.anchorMax = rectangle.pivot =
            new Vector2(1f, 0.5f);
        // Anchored to the right edge, centred vertically, 8 units in from the edge.
        rectangle.anchoredPosition = new Vector2(-8f, 0f);
        rectangle.sizeDelta = new Vector2(12f, 14f);
        foreach (var image in combo.GetComponentsInChildren<Image>(true)) {
            var name = image.name.ToLowerInvariant();
            // The first child image whose name contains "arrow" or "down" wins.
            if (name.Contains("arrow") || name.Contains("down")) {
                Copy(object_.AddComponent<Image>(), image);
                object_.GetComponent<Image>().raycastTarget = false;
                return;
            }
        }
        // Reached only when no arrow image exists; a text glyph stands in.
        var text = object_.AddComponent<Text>();
        text.font = font;
        text.fontSize = 12;
        text.text = "▾";
        text.alignment = TextAnchor.MiddleCenter;
        text.raycastTarget = false;
    }
    internal void Frame(RectTransform source, RectTransform target) {
        var corners = new Vector3[4];
        var bounds = source.rect;
        // A collapsed source rect would make the coverage thresholds meaningless.
        if (bounds.width <= 0f || bounds.height <= 0f) return;
        foreach (var graphic in source.GetComponentsInChildren<Graphic>(true)) {
            if (!graphic.enabled ||
                (!(graphic is Image) && !(graphic is RawImage))) continue;
            graphic.rectTransform.GetWorldCorners(corners);
            // Corner 0 is bottom-left and corner 2 top-right, both mapped into the source's local
            // space.
            Vector3 lower = source.InverseTransformPoint(corners[0]);
            Vector3 upper = source.InverseTransformPoint(corners[2]);
            float width = upper.x - lower.x;
            float height = upper.y - lower.y;
            // Rounded corners may be empty at their extreme edges, so
            // classify by surface coverage.
            bool windowFrame = width >= bounds.width * .85f &&
                height >= bounds.height * .8f;
            if (!windowFrame) continue;
            bool inactive = false;
            // activeSelf checks only this object, so each ancestor up to the source is checked; a
            // chain not reaching the source ends at null.
            for (Transform walk = graphic.transform; walk != source; walk = walk.parent) {
                if (walk == null) break;
                if (!walk.gameObject.activeSelf) { inactive = true; break; }
            }
            if (inactive) continue;
            var object_ = new GameObject("Native window " + graphic.name,
                typeof(RectTransform));
            object_.transform.SetParent(target, false);
            var rectangle = object_.GetComponent<RectTransform>();
            // Stretches to fill the target, ignoring the source graphic's own rect.
            rectangle.anchorMin = Vector2.zero; rectangle.anchorMax = Vector2.one;
            rectangle.offsetMin = rectangle.offsetMax = Vector2.zero;
            if (graphic is Image image) {
                var copy = object_.AddComponent<Image>(); Copy(copy, image);
                copy.raycastTarget = false;
            } else {
                var raw = (RawImage)graphic; var copy = object_.AddComponent<RawImage>();
                copy.texture = raw.texture; copy.uvRect = raw.uvRect;
                copy.material = raw.material; copy.color = raw.color;
                copy.raycastTarget = false;
            }
        }
    }
}
