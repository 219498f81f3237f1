/*
 * Copies sprites, materials and colors from existing game widgets onto custom interface parts, and
 * overrides some colors with fixed darker tints. The constructor captures the reference widgets
 * from the live game UI once. Each method then skins one kind of target from them through Copy,
 * which does nothing when a reference image is missing. Frame and Arrow add new child objects
 * rather than restyling existing ones.
 */
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QuavaVex.HoneyIShrunkTheFactory
{
    /// <summary>Copies native theme sprites and colors from live game widgets onto custom UI parts.</summary>
    internal sealed class NativeSkin
    {
        private readonly UIComboBox combo;
        private readonly Button button;
        private readonly Slider slider;

        /// <summary>
        /// Needs the game UI to exist. Most methods dereference the sort filter combo box, while
        /// the copy button and the station slider are optional and are checked before use.
        /// </summary>
        internal NativeSkin()
        {
            var game = UIRoot.instance.uiGame;
            combo = game.controlPanelWindow.filterPanel.sortFilterBox;
            var reference = game.assemblerWindow.copyButton;
            if (reference != null) button = reference.button;
            // Takes the first slider, inactive ones included, that has a handle, because Slider
            // later reads the handle's image.
            if (game.stationWindow != null) foreach (var candidate in game.stationWindow.GetComponentsInChildren<Slider>(true)) if (candidate.handleRect != null) { slider = candidate; break; }
        }

        /// <summary>
        /// The target must not be null; only the source is checked.
        /// </summary>
        internal static void Copy(Image target, Image source)
        {
            if (source == null) return;
            target.sprite = source.sprite; target.type = source.type; target.material = source.material;
            target.color = source.color; target.fillCenter = source.fillCenter;
            target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        }

        internal void Input(Image target)
        { Copy(target, combo.GetComponent<Image>()); target.color = new Color(.09F, .14F, .16F, 1); }
        internal void Button(Button target)
        {
            // Without the copy button, the combo box image supplies the sprite, and the target
            // keeps its own color transition.
            Copy(target.targetGraphic as Image, button != null ? button.targetGraphic as Image : combo.GetComponent<Image>());
            if (button != null) { target.colors = button.colors; target.transition = Selectable.Transition.ColorTint; }
        }
        internal void Popup(Image target)
        { Copy(target, combo.m_DropDownList.GetComponent<Image>()); target.color = new Color(.075F, .11F, .13F, 1); }
        internal void Option(Button target)
        {
            // Clearing the sprite leaves a plain white image, so the color block alone sets each
            // state's tint. ColorBlock is a struct, so it is edited as a copy and assigned back.
            var image = target.targetGraphic as Image; image.sprite = null; image.material = null; image.color = Color.white;
            var colors = target.colors; colors.normalColor = new Color(.09F, .14F, .16F, 1);
            colors.highlightedColor = colors.selectedColor = new Color(.22F, .39F, .44F, 1); colors.pressedColor = new Color(.14F, .27F, .31F, 1);
            target.colors = colors;
        }
        internal void Scrollbar(Scrollbar target)
        {
            if (combo.m_Scrollbar == null) return;
            Copy(target.GetComponent<Image>(), combo.m_Scrollbar.GetComponent<Image>());
            Copy(target.targetGraphic as Image, combo.m_Scrollbar.targetGraphic as Image);
            target.colors = combo.m_Scrollbar.colors;
        }
        internal void Slider(Slider target, Image background)
        {
            if (slider == null) return;
            // Prefer the slider's own image, else a child background image that is not the handle.
            var source = slider.GetComponent<Image>();
            if (source == null) foreach (var candidate in slider.GetComponentsInChildren<Image>(true))
                    if (candidate.transform != slider.handleRect && candidate.name.IndexOf("background", StringComparison.OrdinalIgnoreCase) >= 0)
                    { source = candidate; break; }
            // When no background image is found, Copy does nothing and the background keeps its
            // own sprite but still takes this tint.
            Copy(background, source); background.color = new Color(.07F, .12F, .14F, 1f);
            Copy(target.targetGraphic as Image, slider.handleRect.GetComponent<Image>());
            target.colors = slider.colors;
        }

        internal void Arrow(RectTransform parent, Font font)
        {
            var gameObject = new GameObject("Native dropdown arrow", typeof(RectTransform));
            gameObject.transform.SetParent(parent, false);
            var rect = gameObject.GetComponent<RectTransform>();
            // Anchors the arrow to the middle of the parent's right edge, 8 units in and 12 by 14
            // in size.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(1f, .5f);
            rect.anchoredPosition = new Vector2(-8f, 0f); rect.sizeDelta = new Vector2(12f, 14f);
            // Uses the first combo child image whose name mentions arrow or down, with raycasts
            // off so clicks reach the parent. If there is none, a text glyph is drawn instead.
            foreach (var image in combo.GetComponentsInChildren<Image>(true))
            {
                var name = image.name.ToLowerInvariant();
                if (name.Contains("arrow") || name.Contains("down")) { Copy(gameObject.AddComponent<Image>(), image); gameObject.GetComponent<Image>().raycastTarget = false; return; }
            }
            var text = gameObject.AddComponent<Text>(); text.font = font; text.fontSize = 12; text.text = "▾"; text.alignment = TextAnchor.MiddleCenter; text.raycastTarget = false;
        }

        /// <summary>
        /// Each qualifying image becomes a new child stretched over the target, added in hierarchy
        /// order so later clones draw above earlier ones.
        /// </summary>
        internal void Frame(RectTransform source, RectTransform target)
        {
            var corners = new Vector3[4];
            var sourceRect = source.rect;
            if (sourceRect.width <= 0f || sourceRect.height <= 0f) return;
            foreach (var graphic in source.GetComponentsInChildren<Graphic>(true))
            {
                // Clone only enabled, visible images that cover most of the source panel.
                if (!graphic.enabled || (!(graphic is Image) && !(graphic is RawImage))) continue;
                // Corners 0 and 2 are the world bottom-left and top-right, brought into the
                // source's local space to measure size there.
                graphic.rectTransform.GetWorldCorners(corners);
                var min = source.InverseTransformPoint(corners[0]); var max = source.InverseTransformPoint(corners[2]);
                var width = max.x - min.x; var height = max.y - min.y;
                // Example: for a 400 by 300 source, a graphic must be at least 340 wide and 240
                // high.
                if (width < sourceRect.width * .85f || height < sourceRect.height * .8f) continue;
                var hidden = false;
                // Skips images under an inactive object between the graphic and the source, even
                // when the component itself is enabled.
                for (var parent = graphic.transform; parent != source && parent != null; parent = parent.parent) if (!parent.gameObject.activeSelf) { hidden = true; break; }
                if (hidden) continue;
                var gameObject = new GameObject("Native window " + graphic.name, typeof(RectTransform));
                gameObject.transform.SetParent(target, false);
                var rect = gameObject.GetComponent<RectTransform>(); rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
                if (graphic is Image image) { var clone = gameObject.AddComponent<Image>(); Copy(clone, image); clone.raycastTarget = false; }
                else { var raw = (RawImage)graphic; var clone = gameObject.AddComponent<RawImage>(); clone.texture = raw.texture; clone.uvRect = raw.uvRect; clone.material = raw.material; clone.color = raw.color; clone.raycastTarget = false; }
            }
        }
    }
}
