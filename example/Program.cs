/*
 * The example: one short campaign played through the module as the game would, printing every
 * message, popup and conversation line. Run it with `dotnet run --project example`.
 */
using System;
using System.Linq;
using MCM.Abstractions.Base.Global;
using TaleWorlds.CampaignSystem;

namespace DRADATO.WandererRelationships.Example
{
    internal static class Program
    {
        private static void Main()
        {
            var game = new GameHost();
            game.StartCampaign();
            Hero lyra = game.AddCompanion("wanderer_lyra", "Lyra", true, 27f, 20);
            Hero mira = game.AddCompanion("wanderer_mira", "Mira", true, 24f, 5);
            game.AddCompanion("wanderer_borin", "Borin", false, 35f, 10);
            // Behaviours hear no events until LaunchSession calls RegisterEvents on each one in
            // the starter, so it comes after the companions exist and before every talk and day.
            game.LaunchSession();

            // Each talk begins at the hero's main options and says the ids in turn; Talk stops at
            // the first line that is not offered, and its result is not checked here.
            game.Talk(lyra, "dradato_wr_open_concubines", "dradato_wr_take_concubine", "dradato_wr_back");
            game.Talk(mira, "dradato_wr_open_concubines", "dradato_wr_take_concubine", "dradato_wr_back");
            // The player raises the pregnancy chance in the settings menu.
            GlobalSettings<McmSettings>.Instance.PregnancyChance = 1f;
            game.Talk(lyra, "dradato_wr_open_concubines", "dradato_wr_private_moment");
            // Each record names as father the mother's spouse at the moment of conception, so the
            // father may be null.
            foreach (var pregnancy in game.Pregnancies.Pregnancies)
                Console.WriteLine($"Pregnancy record: mother {pregnancy.Mother.Name}, father {pregnancy.Father?.Name}");
            game.Talk(mira, "dradato_wr_open_concubines", "dradato_wr_review_concubines");
            game.Talk(lyra, "dradato_wr_open_concubines", "dradato_wr_end_concubine", "dradato_wr_end_yes");

            game.PassDay();
            // Single throws unless the starter holds exactly one behaviour of this type.
            var behavior = game.Starter.Behaviors.OfType<WandererRelationshipsBehavior>().Single();
            game.SaveAndLoad(behavior);
            Console.WriteLine("Saved and loaded.");

            foreach (Hero hero in new[] { game.Player, mira })
            {
                Console.WriteLine($"Encyclopedia: {hero.Name}");
                foreach (var row in game.OpenEncyclopediaPage(hero)) Console.WriteLine($"  {row.Definition}: {row.Value}");
                // The stub leaves the entry blank for a relation of 0, which the player has with
                // himself.
                Console.WriteLine($"Clan member entry: {hero.Name}: {game.ShowClanMemberEntry(hero)}");
            }
            // The stub counts alive player companions in the player clan, before any postfix
            // changes the text.
            Console.WriteLine($"Clan members list: {game.ShowClanMembersList()}");
            game.Unload();
        }
    }
}
