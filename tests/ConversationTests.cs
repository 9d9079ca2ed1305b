/*
 * The conversation lines as the player meets them: opening the talk, the take rules, ending with
 * confirmation, a private moment with its conception branches, and the review popup.
 */
using System.Linq;
using System.Reflection;
using DRADATO.WandererRelationships;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Library;
using Xunit;

namespace WandererRelationships.Tests
{
    public class ConversationTests : HostTest
    {
        /// <summary>
        /// Each refusal comes from a different check. Lady is a companion but not a wanderer. Vex
        /// is a wanderer but was never added as a companion. Lyra qualifies until the Enabled
        /// setting is switched off, and because that switch is made after the session started, it
        /// shows the setting is read at talk time.
        /// </summary>
        [Fact]
        public void TheHouseholdTalkIsOfferedOnlyToEligibleWandererCompanions()
        {
            Start();
            Hero lyra = Companion("Lyra");
            Hero lady = Companion("Lady");
            lady.IsWanderer = false;
            Hero stranger = new Hero("wanderer_vex", "Vex") { IsFemale = true, Age = 30f, IsWanderer = true };

            Assert.True(Game.Talk(lyra, Open));
            Assert.Contains(Take, Game.OfferedLines);
            Assert.False(Game.Talk(lady, Open));
            Assert.False(Game.Talk(stranger, Open));
            Settings.Enabled = false;
            Assert.False(Game.Talk(lyra, Open));
        }

        [Fact]
        public void TakingAWandererListsHerAndRaisesTheRelation()
        {
            Start();
            Hero lyra = Companion("Lyra");
            // With the default acceptance gain of 10, the starting relation of 20 becomes 30.
            TakeAsConcubine(lyra);
            Assert.Equal("Lyra is now your concubine.", Messages.Last());
            Assert.Equal(30, lyra.GetRelation(Game.Player));
            // Only Lyra has been taken, so the active list holds exactly her.
            Assert.Equal(new[] { lyra }, Behavior.GetActiveConcubines());
        }

        [Theory]
        [InlineData("male", false)]
        [InlineData("the player's spouse", false)]
        [InlineData("married", false)]
        [InlineData("married, allowed", true)]
        [InlineData("relation under the minimum", false)]
        [InlineData("cap of 0 with one taken", false)]
        [InlineData("second cousin", false)]
        public void TheTakeLineIsOfferedOnlyWhenEveryRulePasses(string rule, bool offered)
        {
            Start();
            Hero lyra = Companion("Lyra");
            switch (rule)
            {
                case "male": lyra.IsFemale = false; break;
                case "the player's spouse": lyra.Spouse = Game.Player; break;
                case "married": lyra.Spouse = new Hero("lord_tam", "Tam"); break;
                case "married, allowed":
                    lyra.Spouse = new Hero("lord_tam", "Tam");
                    Settings.AllowMarriedConcubines = true;
                    break;
                // The default starting relation is 20, so a minimum of 21 puts her one point
                // short.
                case "relation under the minimum": Settings.MinimumConcubineRelation = 21; break;
                // With a cap of 0, the take rule fails once Mira is counted as taken.
                case "cap of 0 with one taken":
                    Settings.MaximumConcubines = 0;
                    TakeAsConcubine(Companion("Mira"));
                    break;
                // Both the player's mother's father and Lyra's father's father have the same
                // mother. That shared great-grandmother makes the player and Lyra second cousins.
                case "second cousin":
                    var greatGrandmother = new Hero("elder", "Elder");
                    Game.Player.Mother = new Hero("grandmother", "Grandmother") { Father = new Hero("grandfather", "Grandfather") { Mother = greatGrandmother } };
                    lyra.Father = new Hero("uncle", "Uncle") { Father = new Hero("great_uncle", "Great-uncle") { Mother = greatGrandmother } };
                    break;
            }

            Assert.True(Game.Talk(lyra, Open));
            Assert.Equal(offered, Game.OfferedLines.Contains(Take));
        }

        [Fact]
        public void EndingAsksForConfirmationAndOnlyYesEndsIt()
        {
            Start();
            Hero lyra = Companion("Lyra");
            TakeAsConcubine(lyra);
            // The private field holding the hero of an unfinished interaction is read by
            // reflection, to check that each way out of the end prompt clears it.
            FieldInfo pending = typeof(WandererRelationshipsBehavior).GetField("_pendingInteractionHero", BindingFlags.Instance | BindingFlags.NonPublic);

            Assert.True(Game.Talk(lyra, Open, End, No));
            Assert.Null(pending.GetValue(Behavior));
            // Choosing End with no answer leaves the prompt open. Backing out on the next line
            // must still clear the pending hero and leave her taken at relation 30.
            Assert.True(Game.Talk(lyra, Open, End));
            Assert.True(Game.Talk(lyra, Open, Back));
            Assert.Null(pending.GetValue(Behavior));
            Assert.True(Behavior.IsConcubine(lyra));
            Assert.Equal(30, lyra.GetRelation(Game.Player));

            Assert.True(Game.Talk(lyra, Open, End, Yes));
            Assert.Equal("Your concubine relationship with Lyra has ended.", Messages.Last());
            // The ending change of -10 takes the relation from 30 back to 20.
            Assert.Equal(20, lyra.GetRelation(Game.Player));
            Assert.False(Behavior.IsConcubine(lyra));
        }

        [Fact]
        public void APrivateMomentRaisesTheRelationThenTriesForAChild()
        {
            // A chance of 1 makes the conception roll always succeed, so the second message
            // follows deterministically.
            Settings.PregnancyChance = 1f;
            Start();
            Hero lyra = Companion("Lyra");
            TakeAsConcubine(lyra);
            // Mira is a companion but was not taken, so the private line is not available to her
            // and Talk returns false.
            Assert.False(Game.Talk(Companion("Mira"), Open, Private));

            Assert.True(Game.Talk(lyra, Open, Private));
            // 20 start, plus 10 for acceptance, plus 2 for the private moment gives 32.
            Assert.Equal(32, lyra.GetRelation(Game.Player));
            Assert.Equal(new[] { "You spend a private moment with Lyra.", "Lyra became pregnant. Aldric is recorded as the father." }, Messages.TakeLast(2));
        }

        [Fact]
        public void AConceptionRecordNamesThePlayerAsFatherNotHerSpouse()
        {
            Settings.PregnancyChance = 1f;
            Settings.AllowMarriedConcubines = true;
            Start();
            Hero lyra = Companion("Lyra");
            lyra.Spouse = new Hero("lord_tam", "Tam");
            TakeAsConcubine(lyra);

            Assert.True(Game.Talk(lyra, Open, Private));
            Assert.True(lyra.IsPregnant);
            // She has a spouse, yet the single recorded pregnancy names the player as father.
            var pregnancy = Assert.Single(Game.Pregnancies.Pregnancies);
            Assert.Same(lyra, pregnancy.Mother);
            Assert.Same(Game.Player, pregnancy.Father);
        }

        [Theory]
        [InlineData("too old", "No pregnancy was possible during this private moment.")]
        [InlineData("too young", "No pregnancy was possible during this private moment.")]
        [InlineData("same sex", "You spend a private moment with Lyra.")]
        [InlineData("life and death cycle off", "You spend a private moment with Lyra.")]
        [InlineData("chance 0", "You spend a private moment with Lyra.")]
        [InlineData("unlucky roll", "Pregnancy did not occur this time.")]
        [InlineData("patch not attached", "Pregnancy was prevented because father-lineage integration is unavailable for this game build.")]
        public void AConceptionThatCannotHappenLeavesHerNotPregnant(string branch, string lastMessage)
        {
            Settings.PregnancyChance = 1f;
            Start();
            Hero lyra = Companion("Lyra");
            TakeAsConcubine(lyra);
            switch (branch)
            {
                // 46 is above the default MaximumPregnancyAge of 45.
                case "too old": lyra.Age = 46f; break;
                // Her age of 27 is below a coming-of-age threshold of 28.
                case "too young": Campaign.Current.Models.AgeModel.HeroComesOfAge = 28; break;
                case "same sex": Game.Player.IsFemale = true; break;
                case "life and death cycle off": CampaignOptions.IsLifeDeathCycleDisabled = true; break;
                case "chance 0": Settings.PregnancyChance = 0f; break;
                // The smallest positive chance is not zero, so the roll is still made and fails.
                // This produces a different message from the chance 0 case.
                case "unlucky roll": Settings.PregnancyChance = float.Epsilon; break;
                case "patch not attached":
                    // Notifications are turned off to show that this message is still shown
                    // without them.
                    DetachPregnancyPatch();
                    Settings.ShowNotifications = false;
                    break;
            }

            Assert.True(Game.Talk(lyra, Open, Private));
            Assert.Equal(lastMessage, Messages.Last());
            Assert.False(lyra.IsPregnant);
            Assert.Empty(Game.Pregnancies.Pregnancies);
        }

        /// <summary>
        /// No session is started here, because the context is static and used directly. Begin calls
        /// for one mother stack, so the newest father wins and End removes only the most recent.
        /// Once all are removed, ResolveFather falls back to the spouse passed in.
        /// </summary>
        [Fact]
        public void TheNewestBeginForAMotherWinsAndEndPopsOne()
        {
            Hero mother = new Hero("mother", "Mother");
            Hero spouse = new Hero("spouse", "Spouse");
            Hero first = new Hero("first", "First");
            Hero second = new Hero("second", "Second");
            ConcubineConceptionContext.Begin(mother, first);
            ConcubineConceptionContext.Begin(mother, second);
            Assert.Same(second, ConcubineConceptionContext.ResolveFather(mother, spouse));
            ConcubineConceptionContext.End();
            Assert.Same(first, ConcubineConceptionContext.ResolveFather(mother, spouse));
            ConcubineConceptionContext.End();
            Assert.Same(spouse, ConcubineConceptionContext.ResolveFather(mother, spouse));
        }

        [Fact]
        public void TheReviewListsActiveConcubinesSortedByName()
        {
            Settings.PregnancyChance = 1f;
            Start();
            // Mira is taken first with age 24.9 and relation 5. In the popup she shows as age 24
            // with relation 15, after the gain of 10.
            Hero mira = Companion("Mira", 24.9f, 5);
            Hero lyra = Companion("Lyra");
            TakeAsConcubine(mira);
            TakeAsConcubine(lyra);
            // This makes Lyra pregnant with relation 32, so the popup line shows both values.
            Assert.True(Game.Talk(lyra, Open, Private));

            // The review is opened from Mira, yet Lyra is listed first because the list is sorted
            // by name rather than by the order they were taken.
            Assert.True(Game.Talk(mira, Open, Review));
            InquiryData popup = Assert.Single(InformationManager.Inquiries);
            Assert.Equal("DRADATO Concubines", popup.TitleText);
            Assert.Equal("• Lyra — age 27, relation 32, pregnant\n• Mira — age 24, relation 15", popup.Text);
        }
    }
}
