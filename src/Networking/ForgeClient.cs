/*
 * Drives the client side of a forge operation. AuthorizeUpgrade checks local upgrade conditions
 * and prepares payment. Request sends one sequenced request and stores it with a ten-second
 * real-time deadline. OnReply or Tick later resolves it by calling the stored finish callback with
 * the reply or null. Only one request can be in flight, and it is held in _pending. For an
 * approved upgrade, the callback sets _completing while the game's crafting routine runs, so the
 * Authorized members report the server's result during that call.
 */
using System;
using HarmonyLib;
using System.IO;
using UnityEngine;

namespace ForgeOfDestiny.Networking;

internal static class ForgeClient
{
    /// <summary>
    /// Non-null from Request until a reply, timeout or Cancel. Every path clears it before calling
    /// Finish, so IsWaiting is already false inside the callback.
    /// </summary>
    private static (ZRpc Rpc, ForgeRequest Request, Player Player, float Deadline, Action<ForgeReply?> Finish)?
        _pending;
    /// <summary>
    /// Set only while CraftBindings.Finish runs in the upgrade callback, and cleared in a finally
    /// block.
    /// </summary>
    private static (InventoryGui Gui, Player Player, ItemDrop.ItemData Item, Recipe Recipe, ForgeReply Reply)?
        _completing;
    /// <summary>
    /// Increased before every send, so the first request carries 1, above the server tracker's
    /// starting 0.
    /// </summary>
    private static long _sequence;
    internal static bool IsWaiting => _pending.HasValue;
    internal static float? AuthorizedRoll => _completing?.Reply.Roll;
    internal static Upgrades.UpgradeOutcome? AuthorizedOutcome => _completing?.Reply.Outcome;

    /// <summary>
    /// Matches by reference, so only the exact gui, player, item and recipe captured when the reply
    /// arrived count as authorized.
    /// </summary>
    internal static bool IsAuthorized(InventoryGui gui, Player player, ItemDrop.ItemData item, Recipe recipe)
    {
        return _completing is { } completing &&
            completing.Gui == gui &&
            completing.Player == player &&
            completing.Item == item &&
            completing.Recipe == recipe;
    }

    internal static void AuthorizeUpgrade(InventoryGui gui, Player player, ItemDrop.ItemData item, Recipe recipe)
    {
        Upgrades.UpgradePayment payment = Upgrades.UpgradeSelectionPatch.Payment;
        if (IsWaiting)
        {
            return;
        }

        // A null from GetPendingWard aborts; otherwise it gives the ward flag. The forge must be
        // usable and the item still carried. Requirements for the next quality must be met unless
        // costs are waived. Payment must prepare. Any failure cancels the prepared payment.
        if (payment.GetPendingWard(player, item, recipe) is not { } ward ||
            Repairs.RepairService.GetForge(player) is not { } forge ||
            !forge.CheckUsable(player, false) ||
            !player.GetInventory().ContainsItem(item) ||
            (!Costs.ForgeCosts.AreWaived(player) &&
                !player.HaveRequirements(recipe, false, item.m_quality + 1)) ||
            !payment.TryPrepare(player, item, recipe, out _, consumeAttempt: false))
        {
            payment.Cancel();
            return;
        }

        // Captured so the reply is discarded if the item's quality changed while waiting.
        int quality = item.m_quality;
        if (!Request(player, forge, item, ForgeOperation.Upgrade, recipe.name ?? "", ward, reply =>
        {
            // A null reply (timeout, denial or cancel) ends here. So does a reply when the window
            // no longer shows the same item and recipe, or the item changed or became marked. The
            // forge or the ward choice differing from the send time also ends here.
            if (reply is not { } result ||
                !gui ||
                !InventoryGui.IsVisible() ||
                Repairs.RepairWindow.IsRepairTab(gui) ||
                CraftBindings.Item(gui) != item ||
                CraftBindings.Recipe(gui) != recipe ||
                item.m_quality != quality ||
                !player.GetInventory().ContainsItem(item) ||
                Items.DamagedItem.IsMarked(item) ||
                Repairs.RepairService.GetForge(player) != forge ||
                (payment.GetPendingWard(player, item, recipe) == true) != ward)
            {
                payment.Cancel();
                return;
            }

            // Must be set before DoCrafting runs, so AuthorizedOutcome, AuthorizedRoll and
            // IsAuthorized report this reply during it.
            _completing = (gui, player, item, recipe, result);
            try
            {
                CraftBindings.Finish(gui, player);
            }
            finally
            {
                _completing = null;
                payment.Cancel();
            }
        }))
        {
            // A false result means nothing was sent and the callback will never run, so payment is
            // released here.
            payment.Cancel();
        }
    }

    internal static bool Request(
        Player player,
        CraftingStation forge,
        ItemDrop.ItemData item,
        ForgeOperation operation,
        string recipe,
        bool ward,
        Action<ForgeReply?> finish)
    {
        if (IsWaiting)
        {
            return false;
        }

        // Sends only when this side has gameplay config from the server (or is the server), a
        // server connection exists and the forge has a valid network object. Otherwise the player
        // is told the forge is waiting.
        if (ForgeNetwork.HasGameplayConfig &&
            ZNet.instance &&
            ZNet.instance.GetServerRPC() is { } rpc &&
            forge.TryGetComponent(out ZNetView netView) &&
            netView.IsValid() &&
            Costs.ItemRecipes.GetPrefabName(item) is { } prefab)
        {
            var request = new ForgeRequest(
                _sequence += 1L,
                operation,
                netView.GetZDO().m_uid,
                prefab,
                recipe,
                item.m_quality,
                ward,
                Costs.ForgeCosts.AreWaived(player),
                ForgeSettings.Fingerprint);
            // Uses real time, so time scaling does not stretch the 10-second wait.
            _pending = (rpc, request, player, Time.realtimeSinceStartup + 10f, finish);
            rpc.Invoke(ForgeNetwork.RequestMethod, request.Write());
            return true;
        }

        Show(player, Items.DamagedItem.Localize(
            "The forge is waiting for the server.",
            "Kuźnia oczekuje na serwer."));
        return false;
    }

    internal static void OnReply(ZRpc rpc, ZPackage packet)
    {
        // Only replies on the pending request's server connection, on a remote client, are
        // considered. They must have the fixed layout ForgeReply.Write produces: a long, two bytes
        // and a float.
        if (_pending is not { } pending ||
            pending.Rpc != rpc ||
            packet.Size() != 14 ||
            !ForgeNetwork.IsRemote ||
            ZNet.instance.GetServerRPC() != rpc)
        {
            return;
        }

        ForgeReply reply;
        try
        {
            reply = ForgeReply.Read(packet);
        }
        catch (IOException)
        {
            return;
        }

        // A reply for another sequence leaves the current request waiting.
        if (reply.Sequence != pending.Request.Sequence)
        {
            return;
        }

        _pending = null;
        // A reply arriving after the deadline is handled as a timeout, even if it is an approval.
        if (Time.realtimeSinceStartup >= pending.Deadline)
        {
            Expire(pending.Player, pending.Finish);
            return;
        }

        // An approval is used only if the settings, config sync, local player, life and
        // waived-cost state still match the request, and the outcome and roll are valid. Only
        // Denied selects the decline text, so an approval that fails these checks shows the
        // settings-changed message.
        if (reply.Decision == ForgeDecision.Approved &&
            pending.Request.Settings == ForgeSettings.Fingerprint &&
            ForgeNetwork.HasGameplayConfig &&
            pending.Player == Player.m_localPlayer &&
            !pending.Player.IsDead() &&
            Costs.ForgeCosts.AreWaived(pending.Player) == pending.Request.Free &&
            Enum.IsDefined(typeof(Upgrades.UpgradeOutcome), reply.Outcome) &&
            reply.Roll is >= 0f and <= 1f)
        {
            pending.Finish(reply);
            return;
        }

        Show(pending.Player, reply.Decision == ForgeDecision.Denied
            ? Items.DamagedItem.Localize("The server declined this forge operation.", "Serwer odrzucił tę operację kuźni.")
            : Items.DamagedItem.Localize("Forge settings changed. Try again.", "Ustawienia kuźni się zmieniły. Spróbuj ponownie."));
        pending.Finish(null);
    }

    /// <summary>
    /// Drops the request when the server connection or local player has changed, and expires it
    /// once the deadline passes without a reply.
    /// </summary>
    internal static void Tick()
    {
        if (_pending is not { } pending)
        {
            return;
        }

        if (!ForgeNetwork.IsRemote ||
            ZNet.instance.GetServerRPC() != pending.Rpc ||
            Player.m_localPlayer != pending.Player)
        {
            Cancel();
            return;
        }

        if (Time.realtimeSinceStartup >= pending.Deadline)
        {
            _pending = null;
            Expire(pending.Player, pending.Finish);
        }
    }

    private static void Expire(Player player, Action<ForgeReply?> finish)
    {
        Show(player, Items.DamagedItem.Localize("The forge request timed out.", "Minął czas oczekiwania na odpowiedź kuźni."));
        finish(null);
    }

    /// <summary>
    /// Clears the pending request and passes null to its callback, which in AuthorizeUpgrade
    /// releases payment.
    /// </summary>
    internal static void Cancel()
    {
        if (_pending is { } pending)
        {
            _pending = null;
            pending.Finish(null);
        }
    }

    private static void Show(Player player, string message)
    {
        if (player && player == Player.m_localPlayer)
        {
            player.Message(MessageHud.MessageType.Center, message);
        }
    }

    /// <summary>
    /// Reflection handles to InventoryGui's crafting method and to its fields holding the selected
    /// upgrade item and recipe.
    /// </summary>
    private static class CraftBindings
    {
        internal static readonly Action<InventoryGui, Player> Finish =
            AccessTools.MethodDelegate<Action<InventoryGui, Player>>(
                AccessTools.Method(typeof(InventoryGui), "DoCrafting", [typeof(Player)]));
        internal static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> Item =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
        internal static readonly AccessTools.FieldRef<InventoryGui, Recipe> Recipe =
            AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
    }
}
