/*
 * Takes over the upgrade step of InventoryGui.DoCrafting at upgrade stations. A Harmony prefix
 * decides whether the native method runs at all. Remote upgrades without authorization go to
 * ForgeClient.AuthorizeUpgrade instead, and BlockIfDamaged or BlockIfCapped can stop an attempt.
 * When the native method runs, the transpiler rewrites its IL so that ForgeUpgradeRoll picks the
 * outcome, UpgradeAttemptPayment settles the cost, UpgradeDamage can defer or replace removal of
 * the original item, and the spawned completion effects are passed to ForgeCompletionEffects. The
 * shared _attemptInProgress flag and the pending payment are released by the finalizer on every
 * exit. ForgeCompletionEffects writes a variant into the owner's effect ZDO, and a ZNetView.Awake
 * postfix attaches a decoration on every client.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using ForgeOfDestiny.Networking;
using ForgeOfDestiny.Repairs;


namespace ForgeOfDestiny.Upgrades
{
    // Routes InventoryGui.DoCrafting through the forge roll, payment settlement, damage handling and
    // completion visuals.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting), [typeof(Player)])]
    internal static class ForgeAttemptPatch
    {
        // Guards re-entry: a second DoCrafting while an attempt is still running is skipped.
        private static bool _attemptInProgress;

        /// <summary>
        /// Handles to InventoryGui's private selection fields. The transpiler emits ldfld and stfld
        /// against them, and uses UpgradeItem to verify the native removal pattern.
        /// </summary>
        private static readonly FieldInfo UpgradeItem = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        private static readonly FieldInfo CraftRecipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");

        // Headless servers do not patch crafting.
        private static bool Prepare() => !ForgeNetwork.IsHeadless;

        // State: whether this attempt took the guard, and whether it was an upgrade at an upgrade station.
        // Remote upgrades without authorization ask the server first and skip the native crafting.
        private static bool Prefix(InventoryGui __instance, Player player,
            ItemDrop.ItemData ___m_craftUpgradeItem, Recipe ___m_craftRecipe,
            out (bool Acquired, bool Upgrade) __state)
        {
            // __state starts unacquired, so the postfix and finalizer do nothing when this prefix
            // returns early.
            __state = (false, false);
            // Returning false skips the native DoCrafting. Harmony still runs the postfix and
            // finalizer, and both see the unacquired state, so the running attempt's guard and
            // selection are left alone.
            if (_attemptInProgress) { return false; }
            // A craft that RepairWindow claims is finished there and never reaches the upgrade
            // logic.
            if (RepairWindow.HandleCraftCompletion(__instance, player)) { return false; }
            // Recipe is a Unity object, so its truth test also rejects a destroyed recipe. The
            // current station must be an upgrader for the forge rules to apply.
            bool upgradeStation = ___m_craftUpgradeItem != null && ___m_craftRecipe
                && player.GetCurrentCraftingStation()?.m_upgrader == true;
            // Only upgrade-station attempts on a remote client need server authorization. Local
            // and non-upgrade crafts go straight to the guarded path.
            bool remote = ForgeNetwork.IsRemote && upgradeStation;
            if (remote && !ForgeClient.IsAuthorized(__instance, player,
                ___m_craftUpgradeItem, ___m_craftRecipe))
            {
                // The same damage and cap checks run locally before asking the server, so a
                // blocked item never produces an authorization request.
                if (!UpgradeDamage.BlockIfDamaged(player, ___m_craftUpgradeItem)
                    && !ForgeUpgradeRoll.BlockIfCapped(player, ___m_craftUpgradeItem))
                { ForgeClient.AuthorizeUpgrade(__instance, player, ___m_craftUpgradeItem, ___m_craftRecipe); }
                // The native call is skipped here whether or not a request was sent, and the guard
                // is never taken on this path.
                return false;
            }
            // The guard is taken before the block checks, so the finalizer still releases it and
            // cancels the payment when those checks stop the native call.
            _attemptInProgress = true;
            __state = (true, upgradeStation);
            // Either check returning true skips DoCrafting while keeping the acquired state, so
            // the postfix still clears an upgrade selection.
            return !UpgradeDamage.BlockIfDamaged(player, ___m_craftUpgradeItem)
                && !ForgeUpgradeRoll.BlockIfCapped(player, ___m_craftUpgradeItem);
        }

        // An upgrade attempt that took the guard leaves the craft selection cleared.
        private static void Postfix((bool Acquired, bool Upgrade) __state,
            ref ItemDrop.ItemData ___m_craftUpgradeItem, ref Recipe ___m_craftRecipe)
        {
            // Only attempts this prefix admitted touch the selection. A skipped re-entrant call
            // leaves the running attempt's fields alone.
            if (__state.Acquired && __state.Upgrade)
            {
                // Both fields are nulled through the ref parameters, so the next DoCrafting sees
                // no upgrade item until a new selection is made.
                ___m_craftUpgradeItem = null;
                ___m_craftRecipe = null;
            }
        }

        // Cancels the pending payment and releases the guard on every exit.
        private static void Finalizer((bool Acquired, bool Upgrade) __state)
        {
            // Harmony runs finalizers even when the original or a patch throws, so the guard
            // cannot stay set after an exception.
            if (__state.Acquired)
            {
                // Cancel runs for every admitted attempt, including ones the block checks stopped
                // before TryPrepare could run.
                UpgradeSelectionPatch.Payment.Cancel();
                _attemptInProgress = false;
            }
        }

        // Replaces the native upgrade roll, prepares the payment before the original item is removed,
        // settles the payment at the success check, handles damage instead of breaking, skips the
        // resource consumption for a settlement of 2, and publishes the completion visuals.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source, ILGenerator generator)
        {
            // Materialized into a list so instructions can be found by index and code inserted
            // around them.
            List<CodeInstruction> code = source.ToList();
            MethodInfo unequip = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UnequipItem));
            MethodInfo remove = AccessTools.Method(typeof(Inventory), nameof(Inventory.RemoveItem), [typeof(ItemDrop.ItemData)]);
            MethodInfo consume = AccessTools.Method(typeof(Player), nameof(Player.ConsumeResources));
            MethodInfo noCost = AccessTools.Method(typeof(Player), nameof(Player.NoCostCheat));
            // AddItem is selected by its full ten-parameter signature, so only that overload
            // matches the success-path call.
            MethodInfo addResult = AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem),
                [typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool)]);
            FieldInfo upgradeChance = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_upgradeChance));
            FieldInfo breakChance = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_breakChance));
            FieldInfo stationSuccess = AccessTools.Field(typeof(CraftingStation), nameof(CraftingStation.m_craftItemDoneEffects));
            FieldInfo stationFailure = AccessTools.Field(typeof(CraftingStation), nameof(CraftingStation.m_craftItemDoneFailEffects));
            MethodInfo createEffects = AccessTools.Method(typeof(EffectList), nameof(EffectList.Create));
            MethodInfo nativeRoll = AccessTools.Method(typeof(Player), nameof(Player.GetItemUpgradeChance));
            // The native upgrade-chance call must occur exactly once, or FindUnique throws.
            int roll = FindUnique(code, instruction => instruction.Calls(nativeRoll));
            // The replacement is a static ForgeUpgradeRoll method, so the opcode becomes Call
            // whatever the native call used.
            code[roll].opcode = OpCodes.Call;
            code[roll].operand = AccessTools.Method(typeof(ForgeUpgradeRoll), nameof(ForgeUpgradeRoll.GetNativeOrAuthorizedRoll));

            // The UnequipItem and RemoveItem calls together form the native removal of the
            // original item.
            int firstRemoval = FindUnique(code, instruction => instruction.Calls(unequip));
            int secondRemoval = FindUnique(code, instruction => instruction.Calls(remove));
            // The removal block starts four instructions before UnequipItem, at the player load,
            // and ends at the pop that discards RemoveItem's result. removalEnd is the first
            // instruction past that block. Example: UnequipItem at 40 gives removalStart 36,
            // RemoveItem at 45 and removalEnd 47.
            int removalStart = firstRemoval - 4;
            int removalEnd = secondRemoval + 2;
            // check is the conditional branch two instructions after the m_upgradeChance load, and
            // it jumps to the failure label.
            int check = FindUnique(code, instruction => instruction.LoadsField(upgradeChance)) + 2;
            // Every assumption about the native IL is checked before anything changes, so a
            // differently shaped DoCrafting throws instead of producing broken code. check must
            // carry no labels or exception blocks, because it is later removed outright.
            if (removalStart < 0 || code[removalStart].opcode != OpCodes.Ldarg_1
                || !code[firstRemoval - 2].LoadsField(UpgradeItem) || secondRemoval != firstRemoval + 5
                || code[secondRemoval + 1].opcode != OpCodes.Pop
                || code[check].opcode != OpCodes.Blt_Un && code[check].opcode != OpCodes.Blt_Un_S
                || code[check].operand is not Label failure || code[check].labels.Count != 0 || code[check].blocks.Count != 0)
            { throw UnexpectedCraftingCode(); }

            // breakSite is the failure target. It must begin the m_breakChance handling and be
            // preceded by the success path's unconditional jump, whose target settle is where both
            // paths rejoin.
            int breakSite = FindUnique(code, instruction => instruction.labels.Contains(failure));
            if (breakSite <= check || !code[breakSite + 2].LoadsField(breakChance)
                || code[breakSite - 1].opcode.FlowControl != FlowControl.Branch || code[breakSite - 1].operand is not Label settle)
            { throw UnexpectedCraftingCode(); }
            // applied holds the settle label, and the consume and effect steps must all come after
            // it.
            int applied = FindUnique(code, instruction => instruction.labels.Contains(settle));

            // Each effect list is loaded once. The first EffectList.Create after each load spawns
            // that list, and the following pop discards the result.
            int stationSuccessLoad = FindUnique(code, instruction => instruction.LoadsField(stationSuccess));
            int stationFailureLoad = FindUnique(code, instruction => instruction.LoadsField(stationFailure));
            int successEffects = code.FindIndex(stationSuccessLoad + 1, instruction => instruction.Calls(createEffects));
            int failureEffects = code.FindIndex(stationFailureLoad + 1, instruction => instruction.Calls(createEffects));
            // AddItem is searched only between check and breakSite. FindIndex returns -1 when it
            // is absent, and the addCall < check + 4 test then rejects it.
            int addCall = code.FindIndex(check + 1, breakSite - check - 1, instruction => instruction.Calls(addResult));
            int consumeCall = FindUnique(code, instruction => instruction.Calls(consume));
            // FindLastIndex searches backwards from consumeCall, so this is the nearest
            // NoCostCheat call at or before ConsumeResources. Its brtrue must land right after
            // ConsumeResources.
            int noCostCall = code.FindLastIndex(consumeCall, instruction => instruction.Calls(noCost));
            // The ordering tests also guarantee each later insertion index lies above the next
            // one. The AddItem tests capture the native bool local added and the ItemData local
            // result that stores AddItem's return.
            if (removalEnd >= check || breakSite >= applied || applied >= consumeCall
                || consumeCall >= stationSuccessLoad || successEffects <= stationSuccessLoad
                || successEffects >= stationFailureLoad || failureEffects <= stationFailureLoad
                || noCostCall <= applied || code[noCostCall - 1].opcode != OpCodes.Ldarg_1
                || code[noCostCall + 1].opcode != OpCodes.Brtrue && code[noCostCall + 1].opcode != OpCodes.Brtrue_S
                || code[noCostCall + 1].operand is not Label bypassRemoval
                || !code[consumeCall + 1].labels.Contains(bypassRemoval)
                || code[successEffects + 1].opcode != OpCodes.Pop || code[failureEffects + 1].opcode != OpCodes.Pop
                || addCall < check + 4 || addCall + 2 >= breakSite
                || code[addCall - 3].opcode != OpCodes.Ldloc && code[addCall - 3].opcode != OpCodes.Ldloc_S
                || code[addCall - 3].operand is not LocalBuilder added || added.LocalType != typeof(bool)
                || code[addCall - 2].opcode != OpCodes.Ldc_I4_0 || code[addCall - 1].opcode != OpCodes.Ldc_I4_1
                || code[addCall + 1].opcode != OpCodes.Stloc && code[addCall + 1].opcode != OpCodes.Stloc_S
                || code[addCall + 1].operand is not LocalBuilder result || result.LocalType != typeof(ItemDrop.ItemData)
                || code[addCall + 2].opcode != OpCodes.Ldc_I4_1)
            { throw UnexpectedCraftingCode(); }

            // deferred records ShouldDeferRemoval, outcome holds the Resolve result, payment is
            // filled through its address by TryPrepare, and settlement holds the result of Settle.
            LocalBuilder deferred = generator.DeclareLocal(typeof(bool));
            LocalBuilder outcome = generator.DeclareLocal(typeof(UpgradeOutcome));
            LocalBuilder payment = generator.DeclareLocal(typeof(UpgradeAttemptPayment));
            LocalBuilder settlement = generator.DeclareLocal(typeof(UpgradeSettlement));
            // LabelAt marks existing native instructions as jump targets: nativeBreak is the break
            // handling, afterPreview the native success path, afterAdd the instruction past the
            // AddItem store, and skipRemoval the first instruction after the removal block.
            Label nativeBreak = LabelAt(code[breakSite], generator);
            Label afterPreview = LabelAt(code[check + 1], generator);
            Label afterAdd = LabelAt(code[addCall + 2], generator);
            Label skipRemoval = LabelAt(code[removalEnd], generator);
            // These labels go on new instructions created below, so the inserted blocks can jump
            // into each other.
            Label prepared = generator.DefineLabel();
            Label markDamaged = generator.DefineLabel();
            Label removeOriginal = generator.DefineLabel();
            Label checkOutcome = generator.DefineLabel();
            Label abandon = generator.DefineLabel();
            // attemptLdarg1 begins the deferral test, which is reached only when TryPrepare
            // succeeds.
            CodeInstruction attemptLdarg1 = new(OpCodes.Ldarg_1) { labels = { prepared } };
            // damageLdarg1 begins the MarkDamaged call, which replaces the native break handling
            // when damage is enabled and then jumps to settle.
            CodeInstruction damageLdarg1 = new(OpCodes.Ldarg_1) { labels = { markDamaged } };
            // removeOriginalLdarg1 removes the original when ApplySuccess returns null. Execution
            // then falls into the native success path, which adds the item itself.
            CodeInstruction removeOriginalLdarg1 = new(OpCodes.Ldarg_1) { labels = { removeOriginal } };
            // derivedOutcome starts the outcome test, and an outcome of zero jumps to the failure
            // label, now at the inserted break-site code. Otherwise a non-deferred attempt
            // continues at afterPreview. A deferred one calls ApplySuccess with the outcome and
            // added, and a non-null item stored in result jumps to afterAdd, past the native
            // AddItem.
            CodeInstruction derivedOutcome = new(OpCodes.Ldloc, outcome) { labels = { checkOutcome } };
            // clearSelection nulls both selection fields and returns. It is used when TryPrepare
            // fails or Settle returns zero.
            CodeInstruction clearSelection = new(OpCodes.Ldarg_0) { labels = { abandon } };

            // Completion visuals receive the spawned effects before they are discarded.
            code.InsertRange(failureEffects + 1, [
                new CodeInstruction(OpCodes.Dup),
                new CodeInstruction(OpCodes.Ldloc, settlement),
                CodeInstruction.Call(typeof(ForgeCompletionEffects), nameof(ForgeCompletionEffects.AfterFailure))
            ]);
            // Insertions run from the highest index down (failure effects, success effects,
            // NoCostCheat, break site, check, removal, method start), so every earlier index is
            // still valid when used. The dup keeps the spawned array for the native pop after the
            // callback consumes its copy.
            code.InsertRange(successEffects + 1, [
                new CodeInstruction(OpCodes.Dup),
                new CodeInstruction(OpCodes.Ldloc, outcome),
                CodeInstruction.Call(typeof(ForgeCompletionEffects), nameof(ForgeCompletionEffects.AfterSuccess))
            ]);

            // A settlement of 2 skips the resource consumption.
            InsertBefore(code, noCostCall - 1, null,
                new CodeInstruction(OpCodes.Ldloc, settlement),
                new CodeInstruction(OpCodes.Ldc_I4_2),
                new CodeInstruction(OpCodes.Beq, bypassRemoval));

            // Deferred removal: with damage enabled the item is marked damaged instead of breaking,
            // otherwise the original is removed before the native break handling.
            InsertBefore(code, breakSite, nativeBreak,
                new CodeInstruction(OpCodes.Ldloc, deferred),
                new CodeInstruction(OpCodes.Brfalse, nativeBreak),
                CodeInstruction.Call(typeof(UpgradeDamage), nameof(UpgradeDamage.IsEnabled)),
                new CodeInstruction(OpCodes.Brtrue, markDamaged),
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, UpgradeItem),
                CodeInstruction.Call(typeof(UpgradeDamage), nameof(UpgradeDamage.RemoveOriginal)),
                new CodeInstruction(OpCodes.Br, nativeBreak),
                damageLdarg1,
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, UpgradeItem),
                CodeInstruction.Call(typeof(UpgradeDamage), nameof(UpgradeDamage.MarkDamaged)),
                new CodeInstruction(OpCodes.Br, settle));

            // The success check resolves the outcome and settles the payment.
            code.RemoveAt(check);
            // Resolve picks the outcome, and Settle turns it into a settlement. Zero abandons the
            // attempt. A settlement of 2 jumps straight to settle, which bypasses both success and
            // failure handling, and later it also bypasses consumption. Any other value goes on to
            // the outcome test. Example: settlement 2 with any outcome never reaches AddItem or
            // the break handling.
            code.InsertRange(check, [
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, UpgradeItem),
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, CraftRecipe),
                CodeInstruction.Call(typeof(ForgeUpgradeRoll), nameof(ForgeUpgradeRoll.Resolve)),
                new CodeInstruction(OpCodes.Stloc, outcome),
                new CodeInstruction(OpCodes.Ldloc, outcome),
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Ldloc, payment),
                CodeInstruction.Call(typeof(UpgradeAttemptPayment), nameof(UpgradeAttemptPayment.Settle)),
                new CodeInstruction(OpCodes.Stloc, settlement),
                new CodeInstruction(OpCodes.Ldloc, settlement),
                new CodeInstruction(OpCodes.Brfalse, abandon),
                new CodeInstruction(OpCodes.Ldloc, settlement),
                new CodeInstruction(OpCodes.Ldc_I4_2),
                new CodeInstruction(OpCodes.Bne_Un, checkOutcome),
                new CodeInstruction(OpCodes.Br, settle),
                clearSelection,
                new CodeInstruction(OpCodes.Ldnull),
                new CodeInstruction(OpCodes.Stfld, UpgradeItem),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldnull),
                new CodeInstruction(OpCodes.Stfld, CraftRecipe),
                new CodeInstruction(OpCodes.Ret),
                derivedOutcome,
                new CodeInstruction(OpCodes.Brfalse, failure),
                new CodeInstruction(OpCodes.Ldloc, deferred),
                new CodeInstruction(OpCodes.Brfalse, afterPreview),
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, UpgradeItem),
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, CraftRecipe),
                new CodeInstruction(OpCodes.Ldloc, outcome),
                new CodeInstruction(OpCodes.Ldloc, added),
                CodeInstruction.Call(typeof(ForgeUpgradeRoll), nameof(ForgeUpgradeRoll.ApplySuccess)),
                new CodeInstruction(OpCodes.Stloc, result),
                new CodeInstruction(OpCodes.Ldloc, result),
                new CodeInstruction(OpCodes.Brfalse, removeOriginal),
                new CodeInstruction(OpCodes.Br, afterAdd),
                removeOriginalLdarg1,
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, UpgradeItem),
                CodeInstruction.Call(typeof(UpgradeDamage), nameof(UpgradeDamage.RemoveOriginal))
            ]);

            // The payment is prepared before the original is removed; a deferred removal skips it.
            InsertBefore(code, removalStart, null,
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, UpgradeItem),
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, CraftRecipe),
                new CodeInstruction(OpCodes.Ldloca, payment),
                CodeInstruction.Call(typeof(UpgradeSelectionPatch), nameof(UpgradeSelectionPatch.TryPrepare)),
                new CodeInstruction(OpCodes.Brtrue, prepared),
                new CodeInstruction(OpCodes.Br, abandon),
                attemptLdarg1,
                CodeInstruction.Call(typeof(ForgeUpgradeRoll), nameof(ForgeUpgradeRoll.ShouldDeferRemoval)),
                new CodeInstruction(OpCodes.Stloc, deferred),
                new CodeInstruction(OpCodes.Ldloc, deferred),
                new CodeInstruction(OpCodes.Brtrue, skipRemoval));

            // deferred is cleared at method entry, so the break-site and success-check reads see
            // false unless the deferral test set it.
            code.InsertRange(0, [new CodeInstruction(OpCodes.Ldc_I4_0), new CodeInstruction(OpCodes.Stloc, deferred)]);
            return code;
        }

        /// <summary>
        /// Returns the index of the only matching instruction. No match or a second match throws,
        /// so a changed method fails while patching.
        /// </summary>
        private static int FindUnique(List<CodeInstruction> code, System.Predicate<CodeInstruction> match)
        {
            int first = code.FindIndex(match);
            if (first < 0 || code.FindIndex(first + 1, match) >= 0) { throw UnexpectedCraftingCode(); }
            return first;
        }

        /// <summary>
        /// Adds a fresh label to an existing instruction and keeps its current labels, so native
        /// jumps still reach it.
        /// </summary>
        private static Label LabelAt(CodeInstruction instruction, ILGenerator generator)
        {
            Label label = generator.DefineLabel();
            instruction.labels.Add(label);
            return label;
        }

        /// <summary>
        /// Inserts before code[index] and moves that instruction's labels (except keep) and its
        /// exception-block markers onto the first inserted instruction, so native jumps and try
        /// boundaries now enter the new code. keep stays on the old instruction for jumps that must
        /// bypass the insertion. With null, every label moves. inserted must not be empty.
        /// </summary>
        private static void InsertBefore(List<CodeInstruction> code, int index, Label? keep, params CodeInstruction[] inserted)
        {
            CodeInstruction old = code[index];
            inserted[0].labels.AddRange(old.labels.Where(label => label != keep));
            old.labels.RemoveAll(label => label != keep);
            inserted[0].blocks.AddRange(old.blocks); old.blocks.Clear(); code.InsertRange(index, inserted);
        }

        /// <summary>
        /// Every pattern mismatch throws this, which stops the transpiler before a partial rewrite
        /// is returned.
        /// </summary>
        private static System.InvalidOperationException UnexpectedCraftingCode() =>
            new("Unsupported InventoryGui.DoCrafting IL.");
    }

    // Marks upgrade station completion effects with a visual variant and decorates them on clients.
    [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Awake))]
    internal static class ForgeCompletionEffects
    {
        /// <summary>
        /// Prefab names of the station's completion effects. Their stable hashes identify the
        /// spawned effects by ZDO prefab.
        /// </summary>
        internal const string SuccessPrefab = "fx_UpgradeStation_Success";
        internal const string FailurePrefab = "fx_UpgradeStation_Fail";

        /// <summary>
        /// ZDO key under which the owner stores the chosen ForgeEffectVariant as an int.
        /// </summary>
        internal static readonly int VariantKey = StringExtensionMethods.GetStableHashCode("ForgeOfDestiny.CompletionVisual");
        private static readonly int SuccessHash = StringExtensionMethods.GetStableHashCode(SuccessPrefab);
        private static readonly int FailureHash = StringExtensionMethods.GetStableHashCode(FailurePrefab);

        /// <summary>
        /// Called from the rewritten success path with the array EffectList.Create returned. Only a
        /// DoubleSuccess outcome is marked.
        /// </summary>
        internal static void AfterSuccess(GameObject[] spawned, UpgradeOutcome outcome)
        {
            if (outcome == UpgradeOutcome.DoubleSuccess) { Publish(spawned, SuccessHash, ForgeEffectVariant.GreenSuccess); }
        }

        /// <summary>
        /// Called from the failure path with the attempt's settlement. Only a Protected settlement
        /// marks the failure effect.
        /// </summary>
        internal static void AfterFailure(GameObject[] spawned, UpgradeSettlement settlement)
        {
            if (settlement == UpgradeSettlement.Protected) { Publish(spawned, FailureHash, ForgeEffectVariant.GoldWard); }
        }

        private static void Publish(GameObject[] spawned, int expectedPrefab, ForgeEffectVariant variant)
        {
            foreach (GameObject instance in spawned)
            {
                // Skips destroyed objects, effects without a valid network view, other prefabs
                // from the same effect list, and views this client does not own, because only the
                // owner writes the ZDO.
                if (!instance || !instance.TryGetComponent(out ZNetView view) || !view.IsValid()
                    || view.GetZDO().GetPrefab() != expectedPrefab || !view.IsOwner()) { continue; }
                // Stored in the ZDO so decorations on other clients read the same variant.
                view.GetZDO().Set(VariantKey, (int)variant);
                // The Awake postfix attached the decoration when Create spawned the effect, before
                // this value existed, so the decoration re-reads it now.
                if (instance.TryGetComponent(out ForgeEffectDecoration decoration)) { decoration.ReadVariant(); }
            }
        }

        // Every client adds the decoration to spawned success and failure effects.
        private static void Postfix(ZNetView __instance)
        {
            // Views without a valid ZDO have no prefab to test, and headless servers show no
            // visuals.
            if (!__instance.IsValid() || ForgeNetwork.IsHeadless) { return; }
            int prefab = __instance.GetZDO().GetPrefab();
            if (prefab == SuccessHash || prefab == FailureHash)
            {
                // Each decoration gets the variant matching its prefab: GreenSuccess for success
                // effects and GoldWard for failure effects.
                __instance.gameObject.AddComponent<ForgeEffectDecoration>().Initialize(
                    __instance, prefab == SuccessHash ? ForgeEffectVariant.GreenSuccess : ForgeEffectVariant.GoldWard);
            }
        }
    }
}
