/*
 * Each test loads the module through the example's GameHost, as the game does, and unloads it at
 * the end. The stand-in game's state is static and Harmony patches are process-wide, so the tests
 * run one at a time, each from the settings' defaults and an empty message log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DRADATO.WandererRelationships;
using DRADATO.WandererRelationships.Example;
using HarmonyLib;
using MCM.Abstractions.Base.Global;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Library;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WandererRelationships.Tests
{
    public abstract class HostTest : IDisposable
    {
        protected const string Open = "dradato_wr_open_concubines";
        protected const string Take = "dradato_wr_take_concubine";
        protected const string End = "dradato_wr_end_concubine";
        protected const string Yes = "dradato_wr_end_yes";
        protected const string No = "dradato_wr_end_no";
        protected const string Private = "dradato_wr_private_moment";
        protected const string Review = "dradato_wr_review_concubines";
        protected const string Back = "dradato_wr_back";

        protected readonly GameHost Game;

        protected HostTest()
        {
            var defaults = new McmSettings();
            foreach (PropertyInfo property in typeof(McmSettings).GetProperties().Where(property => property.CanWrite))
                property.SetValue(Settings, property.GetValue(defaults));
            CampaignOptions.IsLifeDeathCycleDisabled = false;
            InformationManager.Messages.Clear();
            InformationManager.Inquiries.Clear();
            Game = new GameHost();
        }

        protected static McmSettings Settings => GlobalSettings<McmSettings>.Instance;

        protected static WandererRelationshipsBehavior Behavior => WandererRelationshipsBehavior.Instance;

        /// <summary>
        /// What the player was shown, without the "[DRADATO] " prefix.
        /// </summary>
        protected static List<string> Messages => InformationManager.Messages.Select(message => message.Information.Replace("[DRADATO] ", string.Empty)).ToList();

        public void Dispose() => Game.Unload();

        protected void Start()
        {
            Game.StartCampaign();
            Game.LaunchSession();
        }

        protected Hero Companion(string name, float age = 27f, int relation = 20)
            => Game.AddCompanion("wanderer_" + name.ToLowerInvariant(), name, true, age, relation);

        protected void TakeAsConcubine(Hero hero) => Assert.True(Game.Talk(hero, Open, Take, Back));

        /// <summary>
        /// Loads a save that holds this owner and these ids into the running behaviour.
        /// </summary>
        protected static void LoadSave(string ownerId, params string[] ids)
        {
            var store = new SaveDataStore();
            List<string> list = ids.ToList();
            store.SyncData("dradato_wr_concubines", ref list);
            store.SyncData("dradato_wr_owner", ref ownerId);
            store.IsLoading = true;
            Behavior.SyncData(store);
        }

        /// <summary>
        /// Takes the transpiler off, as a game build without the audited read would leave it.
        /// </summary>
        protected static void DetachPregnancyPatch()
        {
            new Harmony(WandererRelationshipsSubModule.HarmonyId).Unpatch(PregnancyFatherPatch.TargetMethod(), HarmonyPatchType.Transpiler, WandererRelationshipsSubModule.HarmonyId);
            ConcubineConceptionContext.RefreshPatchStatus(WandererRelationshipsSubModule.HarmonyId);
        }
    }
}
