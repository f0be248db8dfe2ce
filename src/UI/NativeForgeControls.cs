/*
 * Builds mod UI elements that copy the look of the native upgrade tab. Rect creates a
 * top-left-anchored child rectangle with y measured downward, and ApplySkin, Button, Label and
 * Checkmark layer images, a button and text onto it, copying the sprite, colours and font from
 * gui.m_tabUpgrade. WardProtectionSlot uses these to build a toggleable ward slot above a material
 * slot and asks UpgradeSelectionPatch.TryChangeWard before it accepts a click. While the slot is
 * shown it narrows the native craft-type text, and Hide restores that text's saved settings.
 */
using System;
using ForgeOfDestiny.Items;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ForgeOfDestiny.UI;

/// <summary>Application of Valheim's own sprites, fonts, and transitions to Forge controls.</summary>
internal static class NativeForgeControls
{
    internal static RectTransform Rect(Transform parent, string name, float x, float y, float width, float height)
    {
        var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        // SetParent with worldPositionStays false keeps the local values set below, instead of
        // converting them to hold the world position.
        rect.SetParent(parent, false);
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        // y is negated so callers pass distances measured down from the parent's top-left corner;
        // Rect(parent, n, 4, 10, ...) sits 4 units right and 10 units down.
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    internal static Image ApplySkin(RectTransform rect, Image source)
    {
        var image = rect.gameObject.AddComponent<Image>();
        // Without a source image, the rectangle gets a fixed solid colour instead of a sprite.
        if (source)
        {
            image.sprite = source.sprite;
            image.type = source.type;
            image.material = source.material;
            image.color = source.color;
        }
        else
        {
            image.color = new Color(0.25f, 0.18f, 0.12f);
        }

        return image;
    }

    internal static Button Button(InventoryGui gui, RectTransform rect, string caption,
        Action click, out TMP_Text label)
    {
        Button native = gui.m_tabUpgrade;
        Image image = ApplySkin(rect, native.targetGraphic as Image);
        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.colors = native.colors;
        button.onClick.AddListener(() => click());
        label = Label(gui, rect, caption, 16f);
        // The label is created at the rect's current size, then stretched to the button with 3
        // units of padding on each side, so it follows later resizes.
        RectTransform labelRect = label.rectTransform;
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = new Vector2(3f, 0f);
        labelRect.offsetMax = new Vector2(-3f, 0f);
        return button;
    }

    internal static GameObject Checkmark(RectTransform box)
    {
        // The box is treated as square and its width sets every size. For example, a 15-wide box
        // gets a 13-wide inset at 1,1 and strokes 4.5 and 7.5 long, each 1.875 thick.
        float outer = box.rect.width;
        Fill(box, new Color(0.90f, 0.72f, 0.40f));
        Fill(Rect(box, "Inset", 1f, 1f, outer - 2f, outer - 2f), new Color(0.20f, 0.14f, 0.09f));
        var mark = Rect(box, "Checkmark", 0f, 0f, outer, outer);
        RectTransform shortStroke = Rect(mark, "Short stroke", outer * 0.375f, outer * 0.575f, outer * .30f, outer * .125f);
        RectTransform longStroke = Rect(mark, "Long stroke", outer * 0.600f, outer * 0.475f, outer * .50f, outer * .125f);
        var ink = new Color(1f, 0.85f, 0.46f);
        DrawTickStroke(shortStroke, -45f, ink);
        DrawTickStroke(longStroke, 45f, ink);
        // Only the tick group is returned, and it starts hidden; the frame and the inset stay
        // visible as the empty box.
        mark.gameObject.SetActive(false);
        return mark.gameObject;
    }

    static void DrawTickStroke(RectTransform stroke, float angle, Color color)
    {
        // A centred pivot makes each stroke rotate about its own middle by ±45 degrees, forming
        // the two arms of the tick.
        stroke.pivot = new Vector2(0.5f, 0.5f);
        stroke.localRotation = Quaternion.Euler(0f, 0f, angle);
        Fill(stroke, color);
    }

    static void Fill(RectTransform rect, Color color)
    {
        var image = rect.gameObject.AddComponent<Image>();
        image.color = color;
        // Fills ignore raycasts, so clicks reach the control behind them.
        image.raycastTarget = false;
    }

    internal static TMP_Text Label(InventoryGui gui, RectTransform rect, string text, float size)
    {
        TMP_Text native = gui.m_tabUpgrade.GetComponentInChildren<TMP_Text>(true);
        var label = Rect(rect, "Label", 0f, 0f, rect.rect.width, rect.rect.height)
            .gameObject.AddComponent<TextMeshProUGUI>();
        label.font = native.font;
        label.fontSharedMaterial = native.fontSharedMaterial;
        label.color = native.color;
        label.fontSize = size;
        label.fontSizeMin = 10f;
        label.fontSizeMax = size;
        label.enableAutoSizing = true;
        label.alignment = TextAlignmentOptions.Center;
        label.raycastTarget = false;
        label.text = text;
        return label;
    }
}

/// <summary>Optional ward slot above a native material slot with a Valheim checkbox and hover.</summary>
internal sealed class WardProtectionSlot
{
    readonly RectTransform _slot;
    readonly UnityEngine.UI.Toggle _toggle;
    readonly TMPro.TMP_Text _count;
    readonly UnityEngine.UI.Image _icon;
    readonly UnityEngine.UI.Outline _outline;
    readonly UnityEngine.GameObject _checkmark;
    readonly UITooltip _tooltip;
    readonly TMPro.TMP_Text _warning;
    readonly UnityEngine.Vector2 _warningOffset;
    readonly float _warningFontSize, _warningFontSizeMin, _warningFontSizeMax;
    readonly bool _warningAutoSizing;
    readonly TMPro.TextWrappingModes _warningWrap;
    bool _warningAdjusted;

    internal WardProtectionSlot(InventoryGui gui, UnityEngine.RectTransform materialSlot)
    {
        // The native craft-type text's offset, font sizes, auto-sizing and wrapping are saved
        // first, so Hide can restore them after MakeRoomForSlot changes them.
        _warning = gui.m_itemCraftType;
        _warningOffset = _warning.rectTransform.offsetMax;
        _warningFontSize =_warning.fontSize;
        _warningFontSizeMin = _warning.fontSizeMin;
        _warningFontSizeMax = _warning.fontSizeMax;
        _warningAutoSizing = _warning.enableAutoSizing;
        _warningWrap = _warning.textWrappingMode;
        // Zero width, with anchors spanning the material slot's top edge, makes the ward slot as
        // wide and as tall as the material slot; it is pivoted at its bottom and lifted 5 units
        // above that slot.
        _slot = NativeForgeControls.Rect(materialSlot, "ForgeOfDestiny.ProtectionSlot", 0f, 0f,
            0f, materialSlot.rect.height);
        _slot.anchorMin = new UnityEngine.Vector2(0f, 1f);
        _slot.anchorMax = UnityEngine.Vector2.one;
        _slot.pivot = new UnityEngine.Vector2(.5f, 0f);
        _slot.anchoredPosition = new UnityEngine.Vector2(0f, 5f);

        var sourceCanvas = materialSlot.GetComponentInParent<UnityEngine.Canvas>().rootCanvas;
        var graphics = NativeForgeControls.Rect(_slot, "Slot graphics", 0f, 0f, 0f, 0f);
        Stretch(graphics);
        // A nested canvas with override sorting draws the slot one order above the root canvas so
        // neighbouring UI does not cover it. The GraphicRaycaster lets this canvas still receive
        // clicks.
        UnityEngine.Canvas canvas = graphics.gameObject.AddComponent<UnityEngine.Canvas>();
        canvas.overrideSorting = true;
        canvas.sortingLayerID = sourceCanvas.sortingLayerID;
        canvas.sortingOrder = sourceCanvas.sortingOrder + 1;
        graphics.gameObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();
        var skin = NativeForgeControls.ApplySkin(graphics,
            materialSlot.GetComponent<UnityEngine.UI.Image>());
        _outline = graphics.gameObject.AddComponent<UnityEngine.UI.Outline>();
        _outline.effectColor = new UnityEngine.Color(1f, 0.76f, 0.32f);
        _outline.effectDistance = new UnityEngine.Vector2(1.5f, -1.5f);
        _outline.useGraphicAlpha = false;
        _outline.enabled = false;

        var icon = NativeForgeControls.Rect(graphics, "Ward Idol", 0f, 0f, 0f, 0f);
        _icon = icon.gameObject.AddComponent<UnityEngine.UI.Image>();
        _icon.rectTransform.anchorMin = UnityEngine.Vector2.zero;
        _icon.rectTransform.anchorMax = UnityEngine.Vector2.one;
        _icon.rectTransform.offsetMin = new UnityEngine.Vector2(4f, 4f);
        _icon.rectTransform.offsetMax = new UnityEngine.Vector2(-4f, -4f);
        _icon.preserveAspect = true;
        _icon.raycastTarget = false;

        var caption = NativeForgeControls.Rect(graphics, "Protection caption", 0f, 0f, 16f, 17f);
        caption.anchorMin = new UnityEngine.Vector2(0f, 1f);
        caption.anchorMax = UnityEngine.Vector2.one;
        caption.pivot = new UnityEngine.Vector2(.5f, 0f);
        caption.anchoredPosition = new UnityEngine.Vector2(0f, 2f);

        // The caption copies the upgrade tab's text so it shares that font and material; it fills
        // a 17-high strip that sits 2 units above the slot.
        var captionText = UnityEngine.Object.Instantiate(
            gui.m_tabUpgrade.GetComponentInChildren<TMPro.TMP_Text>(true), caption, false);
        Stretch(captionText.rectTransform);
        captionText.text = "Protection";
        captionText.fontSize = 14;
        captionText.fontSizeMin = 10;
        captionText.fontSizeMax = 14;
        captionText.enableAutoSizing = true;
        captionText.alignment = TMPro.TextAlignmentOptions.Center;
        captionText.raycastTarget = false;
        captionText.gameObject.SetActive(true);
        captionText.color = new UnityEngine.Color(1f, .84f, .48f);
        TMPro.TMP_Text sourceCount = materialSlot.Find("res_amount").GetComponent<TMPro.TMP_Text>();
        // The count copies the native amount text and is pinned to an 18-high strip along the
        // bottom edge, from 3 to 21 units up.
        _count = UnityEngine.Object.Instantiate(sourceCount, graphics, false);
        _count.name = "Ward count";
        _count.raycastTarget = false;
        _count.alignment = TMPro.TextAlignmentOptions.BottomRight;
        _count.rectTransform.anchorMin = UnityEngine.Vector2.zero;
        _count.rectTransform.anchorMax = new UnityEngine.Vector2(1f, 0f);
        _count.rectTransform.offsetMin = new UnityEngine.Vector2(4f, 3f);
        _count.rectTransform.offsetMax = new UnityEngine.Vector2(-4f, 21f);
        _count.gameObject.SetActive(true);

        var box = NativeForgeControls.Rect(graphics, "Checkbox", 0f, 0f, 15f, 15f);
        box.anchorMin = box.anchorMax = box.pivot = UnityEngine.Vector2.one;
        box.anchoredPosition = new UnityEngine.Vector2(-3f, -3f);
        _checkmark = NativeForgeControls.Checkmark(box);

        // The toggle covers the whole slot and has no transition, so RenderSelection provides all
        // of the visual feedback.
        _toggle = _slot.gameObject.AddComponent<UnityEngine.UI.Toggle>();
        _toggle.targetGraphic = skin;
        _toggle.transition = UnityEngine.UI.Selectable.Transition.None;
        _toggle.SetIsOnWithoutNotify(false);
        _toggle.onValueChanged.AddListener(value =>
        {
            // When TryChangeWard refuses, the toggle is flipped back without notification, so the
            // listener does not run again and the checkmark stays as it was.
            if (Upgrades.UpgradeSelectionPatch.TryChangeWard(gui, value)) RenderSelection(value);
            else
            {
                _toggle.SetIsOnWithoutNotify(!value);
            }
        });
        _tooltip = _slot.gameObject.AddComponent<UITooltip>();
        _tooltip.m_tooltipPrefab = materialSlot.GetComponent<UITooltip>().m_tooltipPrefab;
    }

    /// <summary>
    /// Returns the material slot the ward slot was built on, or null once the slot has been
    /// destroyed.
    /// </summary>
    internal UnityEngine.Transform Anchor => _slot ? _slot.parent : null;

    internal void Render(bool visible, WardTier tier, bool selected, bool canToggle, int owned, int required,
        string tooltip)
    {
        if (!visible)
        {
            Hide();
            return;
        }

        _slot.gameObject.SetActive(true);
        // Without a tier or a known prefab, the icon is disabled rather than shown blank.
        _icon.sprite = tier == null ? null : ForgeRequirements.FindMaterial(tier.Prefab)?.m_itemData.GetIcon();
        _icon.enabled = _icon.sprite;
        _toggle.interactable = canToggle;
        _toggle.SetIsOnWithoutNotify(selected);
        RenderSelection(selected);
        // The count shows a dash when there is no tier, owned/required in red when short (e.g.
        // 2/5), and otherwise just the owned amount.
        _count.text = tier == null ? "–" : owned < required ? $"{owned}/{required}" : owned.ToString();
        _count.color = tier != null && owned < required ? UnityEngine.Color.red : UnityEngine.Color.white;
        _tooltip.Set("", tooltip, null, UnityEngine.Vector2.zero);
        MakeRoomForSlot();
    }

    void RenderSelection(bool selected)
    {
        _icon.color = selected
            ? UnityEngine.Color.white
            : new UnityEngine.Color(0.49f, 0.49f, 0.49f, 0.80f);
        _outline.enabled = selected;
        _checkmark.SetActive(selected);
    }

    /// <summary>Narrows the native warning text so it does not overlap the slot.</summary>
    void MakeRoomForSlot()
    {
        UnityEngine.RectTransform warningRect = _warning.rectTransform;
        var row = (UnityEngine.RectTransform)warningRect.parent;
        // The slot's left edge is converted into the row's space, so both edges are compared in
        // the same coordinates.
        UnityEngine.Vector3 left = _slot.TransformPoint(new UnityEngine.Vector3(_slot.rect.xMin, 0f, 0f));
        float rightEdge = row.rect.xMin + row.rect.width * warningRect.anchorMax.x + _warningOffset.x;
        float available = row.InverseTransformPoint(left).x - 6f;
        // The offset only shrinks the text. If its right edge lies 20 units past the slot edge
        // minus a 6-unit gap, offsetMax.x moves 20 left; if the text already clears the slot, the
        // saved offset is kept.
        warningRect.offsetMax = new UnityEngine.Vector2(_warningOffset.x +
            UnityEngine.Mathf.Min(0f, available - rightEdge), _warningOffset.y);
        _warning.textWrappingMode = TMPro.TextWrappingModes.Normal;
        _warning.enableAutoSizing = true;
        // Wrapping plus auto-sizing lets the narrowed text fit by shrinking to 10, or to the
        // original size if that is smaller.
        _warning.fontSizeMin = UnityEngine.Mathf.Min(10f, _warningFontSize);
        _warning.fontSizeMax = _warningFontSize;
        _warningAdjusted = true;
    }

    internal void Hide()
    {
        if (_slot) _slot.gameObject.SetActive(false);
        // The native text is restored only if MakeRoomForSlot changed it and it still exists, so a
        // second Hide restores nothing.
        if (!_warningAdjusted || !_warning) return;
        _warning.rectTransform.offsetMax = _warningOffset;
        _warning.textWrappingMode = _warningWrap;
        _warning.enableAutoSizing = _warningAutoSizing;
        _warning.fontSizeMin = _warningFontSizeMin;
        _warning.fontSizeMax = _warningFontSizeMax;
        _warning.fontSize = _warningFontSize;
        _warningAdjusted = false;
    }

    internal void Destroy()
    {
        Hide();
        // Hide runs first so the native text is restored before the slot is destroyed.
        if (_slot) UnityEngine.Object.Destroy(_slot.gameObject);
    }

    static void Stretch(UnityEngine.RectTransform rect)
    {
        rect.anchorMin = UnityEngine.Vector2.zero;
        rect.anchorMax = UnityEngine.Vector2.one;
        rect.offsetMin = rect.offsetMax = UnityEngine.Vector2.zero;
    }
}
