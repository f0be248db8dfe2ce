/*
 * Fills the native requirement slots with material icons, names and counts, and pages cost lists
 * that are longer than the slots. FindMaterial looks up an item prefab, ShowMaterial turns the
 * owned and needed amounts into slot text, and Show writes them into the slot's named child
 * elements. ForgeRequirementPager.GetOffset returns the index of the first material on the current
 * page and keeps a next-page button on one chosen slot.
 */
namespace ForgeOfDestiny.UI;

internal static class ForgeRequirements
{
    internal static ItemDrop FindMaterial(string prefab)
    {
        UnityEngine.GameObject source = ObjectDB.instance.GetItemPrefab(prefab);
        // Returns null for an unknown prefab name, so callers must check the result before
        // ShowMaterial, which dereferences drop.
        return source ? source.GetComponent<ItemDrop>() : null;
    }

    internal static void ShowMaterial(UnityEngine.Transform slot, ItemDrop drop, int owned, int needed,
        bool free = false)
    {
        string label = Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
        string count = free
            ? Items.DamagedItem.Localize("Free crafting is enabled", "Darmowe wytwarzanie jest włączone")
            : $"{owned} / {needed}";
        // With free set, the slot counts as ready whatever is owned, so its amount never turns
        // red.
        Show(slot, drop.m_itemData.GetIcon(), label, needed.ToString(), $"{label}\n{count}",
            free || owned >= needed);
    }

    internal static void Show(UnityEngine.Transform slot, UnityEngine.Sprite sprite, string name,
        string amount, string tooltip, bool ready)
    {
        var icon = slot.Find("res_icon").GetComponent<UnityEngine.UI.Image>();
        var label = slot.Find("res_name").GetComponent<TMPro.TMP_Text>();
        var text = slot.Find("res_amount").GetComponent<TMPro.TMP_Text>();
        slot.GetComponent<UITooltip>().m_text = tooltip;
        icon.sprite = sprite;
        icon.color = UnityEngine.Color.white;
        label.text = name;
        text.text = amount;
        // Missing amounts blink: the sine of ten times the game time flips sign about every 0.31
        // seconds, so when Show is called repeatedly the text alternates between red and white.
        text.color = !ready && UnityEngine.Mathf.Sin(UnityEngine.Time.time * 10f) > 0f
            ? UnityEngine.Color.red
            : UnityEngine.Color.white;
        icon.gameObject.SetActive(true);
        label.gameObject.SetActive(true);
        text.gameObject.SetActive(true);
    }
}

/// <summary>Pages larger material costs through the native requirement slots.</summary>
internal sealed class ForgeRequirementPager
{
    UnityEngine.UI.Button _button;
    TMPro.TMP_Text _label;
    ItemDrop.ItemData _item;
    int _page;
    int _pages;

    internal int GetOffset(InventoryGui gui, ItemDrop.ItemData item, int count, int slotsPerPage, int controlSlot)
    {
        if (_item != item)
        {
            _item = item;
            _page = 0;
        }

        // Ceiling division: 7 materials over 4 slots gives (7 + 3) / 4 = 2 pages. A single page
        // hides the button and returns offset 0.
        _pages = slotsPerPage > 0 ? (count + slotsPerPage - 1) / slotsPerPage : 0;
        if (_pages <= 1)
        {
            Hide();
            return 0;
        }

        UnityEngine.Transform parent = gui.m_recipeRequirementList[controlSlot].transform;
        // The button is rebuilt whenever the control slot's transform changes, and the old one is
        // destroyed so only one button exists.
        if (!_button || _button.transform.parent != parent)
        {
            if (_button) UnityEngine.Object.Destroy(_button.gameObject);

            var rect = NativeForgeControls.Rect(parent, "ForgeOfDestiny.NextCostPage", 0f, 0f,
                36f, 19f);
            rect.anchorMin = rect.anchorMax = rect.pivot = UnityEngine.Vector2.one;
            rect.anchoredPosition = new UnityEngine.Vector2(-1f, -1f);
            _button = NativeForgeControls.Button(gui, rect, "", () => _page = (_page + 1) % _pages, out _label);
        }

        // Wraps a page left over from a longer list, e.g. page index 2 becomes 0 when only 2 pages
        // remain. Clicks wrap the same way through the _pages field.
        _page %= _pages;
        _label.text = $"{_page + 1}/{_pages} ›";
        _button.gameObject.SetActive(true);
        return _page * slotsPerPage;
    }

    internal void Hide()
    {
        if (_button) _button.gameObject.SetActive(false);
    }

    internal void Reset()
    {
        _item = null;
        _page = 0;
        Hide();
    }
}
