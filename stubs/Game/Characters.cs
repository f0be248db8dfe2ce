/*
 * Stand-in for the game's characters (global namespace): characters, humanoids with an inventory
 * and equipment slots and a simple attack, the local player with its crafting station, messages
 * (the last ones kept so a run can read what the player was shown), requirements (at an upgrader
 * station only the upgrader resources are charged), the no-cost cheat (which the no-workbench
 * world key also grants) and the upgrade roll, plus the game's world level, resource rate and
 * cheat flags.
 * Written from what the plug-in calls; the game itself is not rebuilt.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static int m_worldLevel;
    public static float m_resourceRate = 1f;
}

public class PlayerProfile
{
    public static bool s_bypassCheatChecks;
}

public static class CheatUtils
{
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static bool IsCheated(ZDO zdo) => zdo.GetBool(s_cheated);
}

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Character : MonoBehaviour
{
    protected ZNetView m_nview;
    public float m_health = 100f;
    public bool m_teleporting;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    public bool IsOwner() => !m_nview || m_nview.IsOwner();
    public bool IsDead() => m_health <= 0f;
    public bool IsTeleporting() => m_teleporting;
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new("Inventory", null, 8, 4);
    private readonly Dictionary<ItemDrop.ItemData.ItemType, ItemDrop.ItemData> m_equipment = new();
    public Attack m_currentAttack;

    public Inventory GetInventory() => m_inventory;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        UnequipItem(m_equipment.TryGetValue(item.m_shared.m_itemType, out ItemDrop.ItemData worn) ? worn : null, triggerEquipEffects);
        m_equipment[item.m_shared.m_itemType] = item;
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        foreach (var slot in m_equipment.Where(slot => slot.Value == item).ToList()) m_equipment.Remove(slot.Key);
        item.m_equipped = false;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => m_equipment.ContainsValue(item);

    public ItemDrop.ItemData GetAmmoItem() => m_equipment.TryGetValue(ItemDrop.ItemData.ItemType.Ammo, out ItemDrop.ItemData ammo) ? ammo : null;

    public ItemDrop.ItemData GetCurrentWeapon() =>
        m_equipment.Values.FirstOrDefault(item => item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon
            or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Bow);

    /// <summary>Starts an attack with the current weapon; bows draw first.</summary>
    public bool StartAttack()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        var attack = new Attack();
        bool started = weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
            ? attack.StartDraw(this, weapon) && attack.Start(this, weapon)
            : attack.Start(this, weapon);
        m_currentAttack = started ? attack : null;
        return started;
    }
}

public class Attack
{
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    public int m_hits;
    public int m_projectiles;

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        return true;
    }

    /// <summary>A bow draws only with ammunition of its type in the inventory.</summary>
    public bool StartDraw(Humanoid character, ItemDrop.ItemData weapon) =>
        character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType) != null;

    public void StartWithoutAnimation(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        OnAttackTrigger();
    }

    /// <summary>The animation's hit frame: a bow fires, anything else strikes.</summary>
    public void OnAttackTrigger()
    {
        if (m_weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) FireProjectileBurst();
        else m_hits++;
    }

    private void FireProjectileBurst()
    {
        ItemDrop.ItemData ammo = m_character.GetAmmoItem() ?? m_character.GetInventory().GetAmmoItem(m_weapon.m_shared.m_ammoType);
        if (ammo == null) return;
        if (--ammo.m_stack == 0) m_character.GetInventory().RemoveItem(ammo);
        m_projectiles++;
    }

    public ItemDrop.ItemData GetWeapon() => m_weapon;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID = 1;
    public string m_playerName = "Player";
    public bool m_noCostCheat;
    public float m_equipmentMovementModifier;
    public readonly List<string> m_messages = new();
    private CraftingStation m_currentStation;

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    /// <summary>The no-cost cheat, which the no-workbench world key also grants.</summary>
    public bool NoCostCheat() => m_noCostCheat || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    public void Message(MessageHud.MessageType type, string msg) => m_messages.Add(Localization.instance.Localize(msg));

    /// <summary>The forge's roll for an upgrade: uniform in [0, 1), compared with the item's upgrade chance.</summary>
    public float GetItemUpgradeChance(int itemHash) => Random.value;

    /// <summary>What a recipe charges here: at an upgrader station only its upgrader resources, elsewhere all of them.</summary>
    internal Piece.Requirement[] ChargedRequirements(Piece.Requirement[] requirements) =>
        m_currentStation && m_currentStation.m_upgrader ? requirements.Where(requirement => requirement.m_upgraderResource).ToArray() : requirements;

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1) =>
        ChargedRequirements(recipe.m_resources).All(requirement => !requirement.m_resItem ||
            m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) >= requirement.GetAmount(qualityLevel) * amount);

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel)
    {
        foreach (Piece.Requirement requirement in ChargedRequirements(requirements).Where(requirement => requirement.m_resItem))
            m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(qualityLevel));
    }

    /// <summary>Recipes the current station (or none, for hand crafting) offers.</summary>
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.AddRange(ObjectDB.instance.m_recipes.Where(recipe => recipe.m_enabled &&
            (!recipe.m_craftingStation || m_currentStation && recipe.m_craftingStation.m_name == m_currentStation.m_name)));
    }

    public void RemoveEquipAction(ItemDrop.ItemData item) { }

    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
        UpdateModifiers();
        return true;
    }

    private void UpdateModifiers() =>
        m_equipmentMovementModifier = GetInventory().GetAllItems().Where(IsItemEquiped).Sum(item => item.m_shared.m_movementModifier);
}
