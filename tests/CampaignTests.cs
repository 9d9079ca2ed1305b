/*
 * What lasts and what the screens show: the save and load, the daily cleanup, a new main hero,
 * and the three screens that the module extends.
 */
using System.Linq;
using TaleWorlds.CampaignSystem;
using Xunit;

namespace WandererRelationships.Tests
{
    public class CampaignTests : HostTest
    {
        [Fact]
        public void TheListAndItsOwnerSurviveASaveAndLoad()
        {
            Start();
            Hero lyra = Companion("Lyra");
            TakeAsConcubine(lyra);

            // With a different main hero the active list is expected to be empty, and Lyra is
            // expected to come back once the player is main hero again.
            Hero.MainHero = new Hero("heir", "Heir") { Age = 30f, Clan = Clan.PlayerClan };
            Game.SaveAndLoad(Behavior);
            Assert.Empty(Behavior.GetActiveConcubines());
            Hero.MainHero = Game.Player;
            Assert.Equal(new[] { lyra }, Behavior.GetActiveConcubines());
        }

        [Fact]
        public void ALoadDropsBlankAndRepeatedIds()
        {
            Game.StartCampaign();
            Hero lyra = Companion("Lyra");
            new Hero(" ", "Blank") { IsFemale = true, Age = 27f, IsWanderer = true, IsPlayerCompanion = true, Clan = Clan.PlayerClan };
            // The saved ids hold the player, a blank id and Lyra twice; only one Lyra is expected
            // after the load, and ending her must still work.
            LoadSave(Game.Player.StringId, " ", lyra.StringId, lyra.StringId);
            Game.LaunchSession();

            Assert.Equal(new[] { lyra }, Behavior.GetActiveConcubines());
            Assert.True(Game.Talk(lyra, Open, End, Yes));
            Assert.False(Behavior.IsConcubine(lyra));
        }

        [Fact]
        public void TheDailyTickRemovesConcubinesWhoDiedOrLeftTheClan()
        {
            Start();
            Hero lyra = Companion("Lyra");
            Hero mira = Companion("Mira");
            Hero nia = Companion("Nia");
            foreach (Hero hero in new[] { lyra, mira, nia }) TakeAsConcubine(hero);
            lyra.IsAlive = false;
            mira.Clan = null;

            // Lyra is dead and Mira is out of the clan, so two records go; restoring both
            // afterwards shows the records were removed, not merely hidden.
            Game.PassDay();
            Assert.Equal("Removed 2 invalid concubine relationship record(s).", Messages.Last());
            lyra.IsAlive = true;
            mira.Clan = Clan.PlayerClan;
            Assert.Equal(new[] { nia }, Behavior.GetActiveConcubines());
        }

        [Fact]
        public void ANewMainHeroDropsTheListInsteadOfTakingItOver()
        {
            Start();
            TakeAsConcubine(Companion("Lyra"));
            int shown = Messages.Count;

            Hero.MainHero = new Hero("heir", "Heir") { Age = 30f, Clan = Clan.PlayerClan };
            Game.PassDay();
            Assert.Empty(Behavior.GetActiveConcubines());
            // The list is expected to empty with no message shown for it.
            Assert.Equal(shown, Messages.Count);
        }

        [Fact]
        public void TheEncyclopediaPageShowsTheRelationship()
        {
            Start();
            Hero mira = Companion("Mira");
            Hero lyra = Companion("Lyra");
            Hero borin = Game.AddCompanion("wanderer_borin", "Borin", false, 35f, 10);
            TakeAsConcubine(mira);
            TakeAsConcubine(lyra);

            // Mira was taken first, yet the names are expected in alphabetical order.
            Assert.Equal("Concubines: Lyra, Mira", Relationship(Game.Player));
            Assert.Equal("Concubine of Aldric", Relationship(lyra));
            Assert.Null(Relationship(borin));
        }

        /// <summary>
        /// SingleOrDefault gives null when the page has no such row, as for Borin, and throws if it
        /// has two.
        /// </summary>
        private string Relationship(Hero hero)
            => Game.OpenEncyclopediaPage(hero).SingleOrDefault(row => row.Definition == "DRADATO Relationship")?.Value;

        [Fact]
        public void AClanMemberEntryShowsTheConcubineStatus()
        {
            // No relation is gained on acceptance, so each keeps the relation she starts with:
            // Lyra's shows as 20, while Mira's 0 leaves the stub text blank, and only the
            // concubine part appears, with no separator.
            Settings.AcceptanceRelationGain = 0;
            Start();
            Hero lyra = Companion("Lyra");
            Hero mira = Companion("Mira", relation: 0);
            TakeAsConcubine(lyra);
            TakeAsConcubine(mira);

            Assert.Equal("Relation 20  •  Concubine of Aldric", Game.ShowClanMemberEntry(lyra));
            Assert.Equal("Concubine of Aldric", Game.ShowClanMemberEntry(mira));
            // The player's relation to himself reads 0, so his entry stays blank and gains
            // nothing.
            Assert.Equal(string.Empty, Game.ShowClanMemberEntry(Game.Player));
        }

        [Fact]
        public void TheClanMembersListCountsTheConcubines()
        {
            Start();
            Hero lyra = Companion("Lyra");
            Companion("Mira");
            // Before anyone is taken, the stub's count of two companions stands alone; afterwards
            // the concubine count follows it.
            Assert.Equal("Companions (2)", Game.ShowClanMembersList());
            TakeAsConcubine(lyra);
            Assert.Equal("Companions (2)  •  Player concubines: 1", Game.ShowClanMembersList());
        }
    }
}
