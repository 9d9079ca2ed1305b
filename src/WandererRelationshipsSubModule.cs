/*
 * Serves as the module's entry point. On load, it applies only the pregnancy patch and then
 * records whether that patch is attached. The UI patches wait until the first campaign starts, and
 * _uiPatched stops repeated game starts from patching them twice. Each campaign start registers a
 * new behavior, and unloading clears the static state and removes every patch under this Harmony
 * ID.
 */
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace DRADATO.WandererRelationships
{
    public sealed class WandererRelationshipsSubModule : MBSubModuleBase
    {
        internal const string HarmonyId = "dradato.wandererrelationships";
        private Harmony _harmony;
        private bool _uiPatched;

        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();
            _harmony = new Harmony(HarmonyId);
            _harmony.CreateClassProcessor(typeof(PregnancyFatherPatch)).Patch();
            // This must run after Patch so the status reflects the transpiler that was just
            // registered.
            ConcubineConceptionContext.RefreshPatchStatus(HarmonyId);
        }

        protected override void OnSubModuleUnloaded()
        {
            WandererRelationshipsBehavior.Reset();
            ConcubineConceptionContext.Reset();
            _harmony?.UnpatchAll(HarmonyId);
            base.OnSubModuleUnloaded();
        }

        protected override void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
            base.OnGameStart(game, gameStarterObject);
            // Non-campaign game types get no patches, behavior or message.
            if (!(game.GameType is Campaign)) return;

            if (gameStarterObject is CampaignGameStarter starter)
            {
                if (!_uiPatched)
                {
                    _harmony.CreateClassProcessor(typeof(EncyclopediaHeroRelationshipPatch)).Patch();
                    _harmony.CreateClassProcessor(typeof(ClanMemberRelationshipPatch)).Patch();
                    _harmony.CreateClassProcessor(typeof(ClanRelationshipRosterPatch)).Patch();
                    _uiPatched = true;
                }
                starter.AddBehavior(new WandererRelationshipsBehavior());
                InformationManager.DisplayMessage(new InformationMessage("[DRADATO] Wanderer Relationships loaded.", Colors.Green));
            }
        }
    }
}
