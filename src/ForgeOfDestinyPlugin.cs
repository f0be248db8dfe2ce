/*
 * Starts the forge mod: binds settings, builds the shared drop, payment and repair services,
 * starts networking, then applies every Harmony patch in the assembly. One payment object and one
 * repair calculator are shared by the network layer, the upgrade patch and the forge windows, so
 * all of them price gear the same way. Windows are added only when the process is not headless.
 */
using BepInEx;
using BepInEx.Configuration;
using ForgeOfDestiny.Costs;
using ForgeOfDestiny.Drops;
using ForgeOfDestiny.Items;
using ForgeOfDestiny.Networking;
using ForgeOfDestiny.Repairs;
using ForgeOfDestiny.Upgrades;
using HarmonyLib;
using Jotunn.Utils;
using System;
using System.IO;

namespace ForgeOfDestiny
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.3")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class ForgeOfDestinyPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "pl.forgeofdestiny";
        public const string PluginName = "Better Forge of Potential";
        public const string PluginVersion = "1.0.1";

        private Harmony _harmony;

        private void Awake()
        {
            ConfigEntry<bool> writeStartupMessage = Config.Bind(
                "Logging",
                "WriteStartupMessage",
                true,
                "Write an informational message when the plugin starts. Wyświetla komunikat informacyjny przy starcie pluginu.");

            UpgradeDamage.BindConfig(Config);
            ForgeUpgradeRoll.BindConfig(Config);
            // If the plugin location gives no directory, the general plugin folder becomes the
            // ward item's base path.
            WardIdol.Initialize(
                Config,
                Logger,
                Path.GetDirectoryName(Info.Location) ?? Paths.PluginPath);
            // The drop service has to exist before the ward rules register on it and before
            // DropPatches.Service is read by the patches.
            DropService dropService = new DropService(Config, Logger);
            WardDropRules.Register(dropService, Config);
            DropPatches.Service = dropService;
            UpgradePayment payment = new UpgradePayment(Config);
            RepairCostCalculator repairCalculator = new RepairCostCalculator(Config);
            CostDefaultsMigration.Apply(Config);
            // Networking starts before patching, so the failure branch below has to stop it again.
            ForgeNetwork.Start(payment, repairCalculator);

            _harmony = new Harmony(PluginGuid);
            try
            {
                _harmony.PatchAll(typeof(ForgeOfDestinyPlugin).Assembly);
            }
            catch (Exception exception)
            {
                // Removes any patches applied before the exception, then returns, so no window is
                // created and no startup message is logged.
                _harmony.UnpatchSelf();
                ForgeNetwork.Stop();
                Logger.LogError(
                    $"{PluginName} patches could not be applied. "
                    + $"Nie udało się zastosować patchy {PluginName}. {exception}");

                return;
            }

            if (!ForgeNetwork.IsHeadless)
            {
                UpgradeSelectionPatch.Payment = payment;
                // The same selection instance is handed to the cost window, so the patch and the
                // window share one selection state.
                UpgradeSelectionPatch.Selection = new UpgradeSelection();

                // A window failure is only logged; patches and networking stay active.
                try
                {
                    gameObject.AddComponent<RepairWindow>()
                        .Initialize(new RepairService(repairCalculator));
                    gameObject.AddComponent<UpgradeCostWindow>().Initialize(
                        payment,
                        UpgradeSelectionPatch.Selection);
                }
                catch (Exception exception)
                {
                    Logger.LogError(
                        "Could not create forge UI. "
                        + $"Nie udało się utworzyć interfejsu kuźni. {exception}");
                }
            }

            if (writeStartupMessage.Value)
            {
                Logger.LogInfo(
                    $"{PluginName} {PluginVersion} loaded. "
                    + $"Wczytano {PluginName} {PluginVersion}.");
            }
        }

        /// <summary>
        /// There is no headless or failure check here, so ForgeClient.Tick runs every frame on
        /// every process.
        /// </summary>
        private void Update() => ForgeClient.Tick();

        /// <summary>
        /// The null check covers an Awake that threw before _harmony was assigned.
        /// </summary>
        private void OnDestroy()
        { ForgeNetwork.Stop(); _harmony?.UnpatchSelf(); }
    }
}
