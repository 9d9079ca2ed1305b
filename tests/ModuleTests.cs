/*
 * The module's start and end, the campaign start, the session launch and the settings.
 */
using System;
using System.Linq;
using DRADATO.WandererRelationships;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.Categories;
using TaleWorlds.CampaignSystem.ViewModelCollection.Encyclopedia.Pages;
using TaleWorlds.Core;
using Xunit;

namespace WandererRelationships.Tests
{
    public class ModuleTests : HostTest
    {
        /// <summary>
        /// A game type that is not a campaign, used to show that starting such a game adds no
        /// message and no screen patches.
        /// </summary>
        private sealed class CustomBattle : GameType
        {
        }

        /// <summary>
        /// GetPatchInfo returns null for a method that was never patched, which is counted as 0
        /// postfixes.
        /// </summary>
        private static int Postfixes(Type type, string method) => Harmony.GetPatchInfo(AccessTools.Method(type, method))?.Postfixes.Count ?? 0;

        [Fact]
        public void LoadAttachesThePregnancyPatchAndUnloadClearsEverything()
        {
            // The module is already loaded by the HostTest constructor, so the patch is attached
            // before any campaign starts.
            Assert.True(ConcubineConceptionContext.PatchApplied);
            Start();
            Hero lyra = Companion("Lyra");
            // A conception context left open on purpose, to check that Unload clears it.
            ConcubineConceptionContext.Begin(lyra, Game.Player);

            Game.Unload();
            Assert.Null(Behavior);
            Assert.False(ConcubineConceptionContext.PatchApplied);
            // With a null spouse, a null result shows that the father from the open Begin is gone.
            Assert.Null(ConcubineConceptionContext.ResolveFather(lyra, null));
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(WandererRelationshipsSubModule.HarmonyId));
        }

        [Fact]
        public void ACampaignStartPatchesTheScreensOnceAndAddsTheBehaviour()
        {
            Game.StartGame(new CustomBattle());
            Assert.Single(Game.Starter.Behaviors);
            Assert.Empty(Messages);
            Assert.Equal(0, Postfixes(typeof(EncyclopediaHeroPageVM), "Refresh"));

            Game.StartCampaign();
            // Starting twice adds the behaviour and the loaded message each time. Each of the
            // three screen methods keeps exactly one postfix, so patching happens only once.
            Game.StartCampaign();
            Assert.IsType<WandererRelationshipsBehavior>(Game.Starter.Behaviors.Last());
            Assert.Equal(new[] { "Wanderer Relationships loaded.", "Wanderer Relationships loaded." }, Messages);
            foreach ((Type type, string method) in new[] { (typeof(EncyclopediaHeroPageVM), "Refresh"), (typeof(ClanLordItemVM), "UpdateProperties"), (typeof(ClanMembersVM), "RefreshMembersList") })
                Assert.Equal(1, Postfixes(type, method));
        }

        [Fact]
        public void ASessionLaunchPrunesSilentlyRegistersTheLinesAndReportsTheCount()
        {
            Game.StartCampaign();
            Hero lyra = Companion("Lyra");
            Hero dead = Companion("Dead");
            dead.IsAlive = false;
            // The save lists one living companion, one dead one and one id that matches no hero.
            LoadSave(Game.Player.StringId, lyra.StringId, dead.StringId, "unknown_hero");

            Game.LaunchSession();
            // Only Lyra survives pruning, and no message mentions the two dropped entries.
            Assert.Equal(new[] { "Wanderer Relationships loaded.", "Ready. 1 concubine relationship(s) loaded." }, Messages);
            // Reviving the dead hero after launch does not bring her back, so she was removed from
            // the stored list rather than filtered when read.
            dead.IsAlive = true;
            Assert.Equal(new[] { lyra }, Behavior.GetActiveConcubines());
            Assert.True(Game.Talk(lyra, Open));
        }

        [Fact]
        public void ASessionLaunchWithoutThePatchGivesTheForcedWarning()
        {
            DetachPregnancyPatch();
            // Notifications are off, yet the warning is still shown.
            Settings.ShowNotifications = false;
            Start();
            Assert.Equal("Pregnancy lineage support could not attach to this game build. Concubine relationships remain available, but conception is disabled.", Messages.Last());
            // Taking a concubine still works without the patch; only conception is affected.
            Assert.True(Game.Talk(Companion("Lyra"), Open, Take));
        }

        [Fact]
        public void TheSettingsHaveTheirWrittenDefaultsAndAreReadLive()
        {
            McmSettings settings = Settings;
            Assert.Equal((true, true, 10, 0, false, 10, -10, true, 2, true, 0.30f, 45),
                (settings.Enabled, settings.ShowNotifications, settings.MaximumConcubines, settings.MinimumConcubineRelation,
                 settings.AllowMarriedConcubines, settings.AcceptanceRelationGain, settings.EndingRelationChange, settings.EnablePrivateMoments,
                 settings.PrivateMomentRelationGain, settings.EnableConcubinePregnancy, settings.PregnancyChance, settings.MaximumPregnancyAge));

            Start();
            Hero lyra = Companion("Lyra");
            // Switching notifications off after the session started hides the take message, while
            // the take itself still happens.
            settings.ShowNotifications = false;
            TakeAsConcubine(lyra);
            Assert.DoesNotContain("Lyra is now your concubine.", Messages);
            Assert.True(Behavior.IsConcubine(lyra));
        }
    }
}
