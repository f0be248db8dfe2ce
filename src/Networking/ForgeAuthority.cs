/*
 * Runs on the server and answers each client forge request. OnRequest filters the sender and the
 * packet, and drops replayed or stale sequence numbers for each connection. Authorize then checks
 * the settings fingerprint, station, item, free-forge rights and recipe, and returns a ForgeReply.
 * A restoration is only approved or denied. An upgrade also gets an outcome rolled here from the
 * material's upgrade chance, so the client never picks its own result. Every failed check yields
 * Denied, except a settings mismatch, which yields SettingsChanged.
 */
using System;
using System.Runtime.CompilerServices;
using System.Linq;
using System.IO;
using UnityEngine;

namespace ForgeOfDestiny.Networking;

internal sealed class ForgeAuthority
{
    private readonly Upgrades.UpgradePayment _upgrades;
    private readonly Repairs.RepairCostCalculator _repairs;
    /// <summary>
    /// Weakly keyed on the connection, so each peer's sequence tracker lives only as long as its
    /// ZRpc. GetValue creates the tracker on that peer's first request.
    /// </summary>
    private readonly ConditionalWeakTable<ZRpc, ForgeRequestSequence> _requests = new();
    private readonly System.Random _random = new();

    internal ForgeAuthority(Upgrades.UpgradePayment upgrades, Repairs.RepairCostCalculator repairs)
    {
        _upgrades = upgrades;
        _repairs  = repairs;
    }

    internal void OnRequest(ZRpc rpc, ZPackage packet)
    {
        ZNet net = ZNet.instance;
        // Only a ready, non-server peer of this server whose rpc matches is answered. Packets over
        // 512 bytes are dropped before parsing, and none of these cases gets any reply.
        if (!net ||
            !net.IsServer() ||
            packet.Size() > 512 ||
            net.GetPeers().Find(peer => peer.m_rpc == rpc && peer.IsReady() && !peer.m_server) is not { } sender)
        {
            return;
        }

        try
        {
            ForgeRequest request = ForgeRequest.Read(packet);
            // Trailing bytes after the fields mean the request is malformed. A sequence not above
            // the last one claimed on this connection is dropped. Because of short-circuiting, a
            // malformed packet never advances the sequence.
            if (packet.GetPos() != packet.Size() ||
                !_requests.GetValue(rpc, static _ => new ForgeRequestSequence()).Claim(request.Sequence))
            {
                return;
            }

            rpc.Invoke(ForgeNetwork.ReplyMethod, Authorize(net, sender, request).Write());
        }
        catch (Exception exception)
            when (exception is IOException or ArgumentException or FormatException or OverflowException)
        {
            // Read errors end the request without a reply, so the client falls back to its own
            // timeout.
            return;
        }
    }

    private ForgeReply Authorize(ZNet net, ZNetPeer sender, ForgeRequest request)
    {
        // Shared reply returned by every failed check below.
        var rejected = new ForgeReply(request.Sequence, ForgeDecision.Denied);
        // Checked first, so a client whose gameplay config differs gets SettingsChanged rather
        // than Denied.
        if (request.Settings != ForgeSettings.Fingerprint)
        {
            return new ForgeReply(request.Sequence, ForgeDecision.SettingsChanged);
        }

        if (request.Quality < 1 ||
            request.Prefab.Length == 0 ||
            !TryValidateStation(sender, request.Station) ||
            !ObjectDB.instance ||
            !ObjectDB.instance.TryGetItemPrefab(request.Prefab, out var itemPrefab) ||
            !itemPrefab.TryGetComponent(out ItemDrop itemDrop))
        {
            return rejected;
        }

        bool freeForge = ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);
        // Free is accepted only when it matches the no-workbench global key. Claiming free while
        // the key is off needs an admin sender. Claiming paid while the key is on is always
        // rejected.
        if (request.Free != freeForge && (!request.Free || !net.IsAdmin(sender.m_socket.GetHostName())))
        {
            return rejected;
        }

        if (request.Operation == ForgeOperation.Restore)
        {
            // A restoration must carry no ward and no recipe. It is approved only when the repair
            // calculator returns a cost for this prefab and quality, and no roll is made.
            return !request.Ward && request.Recipe.Length == 0 &&
                _repairs.Calculate(request.Prefab, request.Quality) is not null
                    ? new ForgeReply(request.Sequence, ForgeDecision.Approved)
                    : rejected;
        }

        // An upgrade needs ForgeUpgradeRoll.CanReach to accept one step above the current quality,
        // and an item with a maximum quality above 1.
        if (request.Operation != ForgeOperation.Upgrade ||
            !Upgrades.ForgeUpgradeRoll.CanReach(request.Quality, 1) ||
            itemDrop.m_itemData.m_shared.m_maxQuality <= 1)
        {
            return rejected;
        }

        // The recipe is matched by name among the item's recipes. Its first upgrader resource
        // supplies the upgrade chance used for the roll.
        Recipe? recipe = Costs.ItemRecipes.ForItem(request.Prefab)
            .FirstOrDefault(candidate => candidate.name == request.Recipe);
        ItemDrop? material = recipe?.m_resources?
            .FirstOrDefault(resource => resource != null && resource.m_upgraderResource)?.m_resItem;
        // Any null resource rejects the recipe. A ward needs the ward idol enabled and defined for
        // this recipe. A paid upgrade needs pricing at the next quality.
        if (!recipe ||
            !material ||
            recipe.m_resources.Any(resource => resource == null) ||
            (request.Ward && (!Items.WardIdol.Enabled || Items.WardIdol.ForRecipe(recipe) is null)) ||
            !request.Free &&
            !_upgrades.IsPricingAvailable(request.Prefab, recipe, request.Quality + 1))
        {
            return rejected;
        }

        // A critical success is possible only for a single-output, non-stacking item that can go
        // up two steps and has pricing there. For example, a quality 2 request also checks pricing
        // at quality 4.
        bool criticalSuccess = recipe.m_amount == 1 &&
            itemDrop.m_itemData.m_shared.m_maxStackSize == 1 &&
            Upgrades.ForgeUpgradeRoll.CanReach(request.Quality, 2) &&
            _upgrades.IsPricingAvailable(request.Prefab, recipe, request.Quality + 2);
        // The roll goes back with the outcome. The client accepts it only within 0 to 1.
        float roll = (float)_random.NextDouble();
        Upgrades.UpgradeOutcome outcome = Upgrades.ForgeUpgradeRoll.ResolveServer(
            material.m_itemData.m_shared.m_upgradeChance,
            roll,
            criticalSuccess);
        return new ForgeReply(request.Sequence, ForgeDecision.Approved, outcome, roll);
    }

    /// <summary>
    /// Requires the sender's character to exist and be owned by that peer. It must also stand
    /// closer than the use distance to an upgrader crafting station.
    /// </summary>
    private static bool TryValidateStation(ZNetPeer sender, ZDOID station)
    {
        ZDOMan zdoMan = ZDOMan.instance;
        ZNetScene scene = ZNetScene.instance;
        if (station.IsNone() || sender.m_characterID.IsNone() || zdoMan is null || !scene)
        {
            return false;
        }

        ZDO? characterZdo = zdoMan.GetZDO(sender.m_characterID);
        ZDO? stationZdo = zdoMan.GetZDO(station);
        if (characterZdo is null ||
            characterZdo.GetOwner() != sender.m_uid ||
            stationZdo is null)
        {
            return false;
        }

        GameObject prefab = scene.GetPrefab(stationZdo.GetPrefab());
        GameObject instance = scene.FindInstance(station);
        // A loaded instance is preferred. Otherwise the station prefab supplies the
        // CraftingStation settings, so an unloaded station can still be checked.
        GameObject? source = instance ? instance : prefab;
        var forge = source != null ? source.GetComponent<CraftingStation>() : null;
        return forge &&
            forge.m_upgrader &&
            Vector3.Distance(characterZdo.GetPosition(), stationZdo.GetPosition()) <
                forge.m_useDistance;
    }
}
