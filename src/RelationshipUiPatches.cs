/*
 * Adds relationship text to the hero encyclopedia page, the clan member entries and the clan
 * members list heading. Each patch is a Harmony postfix that runs after the game refreshes its
 * view model and reads from WandererRelationshipsBehavior.Instance. Each postfix catches every
 * exception, so a failure leaves the game's own text in place. All strings are localizable
 * TextObjects with string IDs.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.Categories;
using TaleWorlds.CampaignSystem.ViewModelCollection.Encyclopedia.Pages;
using TaleWorlds.Core.ViewModelCollection.Generic;
using TaleWorlds.Localization;

namespace DRADATO.WandererRelationships
{
    internal static class RelationshipUiText
    {
        /// <summary>
        /// Callers treat an empty result as "show nothing". A concubine gets "Concubine of" the
        /// player's name, and the player gets a list of concubine names. For example, a player with
        /// two concubines, X and Y, gets "Concubines: X, Y"; every other hero gets an empty string.
        /// </summary>
        internal static string GetHeroStatus(Hero hero)
        {
            WandererRelationshipsBehavior behavior = WandererRelationshipsBehavior.Instance;
            if (behavior == null || hero == null || Hero.MainHero == null) return string.Empty;
            if (behavior.IsConcubine(hero))
                return new TextObject("{=dradato_wr_concubine_of}Concubine of {HERO}")
                    .SetTextVariable("HERO", Hero.MainHero.Name).ToString();
            if (!ReferenceEquals(hero, Hero.MainHero)) return string.Empty;

            Hero[] concubines = behavior.GetActiveConcubines().ToArray();
            if (concubines.Length == 0) return string.Empty;
            return new TextObject("{=dradato_wr_player_status}Concubines: {CONCUBINES}")
                .SetTextVariable("CONCUBINES", string.Join(", ", concubines.Select(item => item.Name.ToString())))
                .ToString();
        }
    }

    [HarmonyPatch(typeof(EncyclopediaHeroPageVM), "Refresh")]
    internal static class EncyclopediaHeroRelationshipPatch
    {
        /// <summary>
        /// The private field is read through reflection. If the field cannot be found, HeroField is
        /// null, the hero passed on is null, and the status comes back empty.
        /// </summary>
        private static readonly FieldInfo HeroField = AccessTools.Field(typeof(EncyclopediaHeroPageVM), "_hero");

        private static void Postfix(EncyclopediaHeroPageVM __instance)
        {
            try
            {
                string status = RelationshipUiText.GetHeroStatus(HeroField?.GetValue(__instance) as Hero);
                if (string.IsNullOrWhiteSpace(status) || __instance?.Stats == null) return;
                string title = new TextObject("{=dradato_wr_relationship_label}DRADATO Relationship").ToString();
                __instance.Stats.Add(new StringPairItemVM(title, status));
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(ClanLordItemVM), "UpdateProperties")]
    internal static class ClanMemberRelationshipPatch
    {
        private static void Postfix(ClanLordItemVM __instance)
        {
            try
            {
                Hero hero = __instance?.GetHero();
                string status = RelationshipUiText.GetHeroStatus(hero);
                // The player's own entry is skipped, so the concubine list appears only in the
                // encyclopedia and not in the clan member rows.
                if (string.IsNullOrWhiteSpace(status) || ReferenceEquals(hero, Hero.MainHero)) return;
                string relation = __instance.RelationToMainHeroText;
                // The status replaces blank relation text, or is appended after the existing text
                // with a bullet separator.
                __instance.RelationToMainHeroText = string.IsNullOrWhiteSpace(relation)
                    ? status : relation + "  •  " + status;
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(ClanMembersVM), "RefreshMembersList")]
    internal static class ClanRelationshipRosterPatch
    {
        private static void Postfix(ClanMembersVM __instance)
        {
            try
            {
                // A missing behavior counts as zero concubines, so the heading is left unchanged.
                int count = WandererRelationshipsBehavior.Instance?.GetActiveConcubines().Count ?? 0;
                if (count == 0 || __instance == null) return;
                string text = new TextObject("{=dradato_wr_clan_roster_summary}Player concubines: {COUNT}")
                    .SetTextVariable("COUNT", count).ToString();
                // The summary is appended after the game's companions heading rather than
                // replacing it.
                __instance.CompanionsText = __instance.CompanionsText + "  •  " + text;
            }
            catch { }
        }
    }
}
