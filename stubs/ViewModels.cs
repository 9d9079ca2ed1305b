/*
 * Stand-in for the game's view models of the three screens the module extends: the hero
 * encyclopedia page, a clan member entry and the clan members list. Each fills its own plain text
 * when refreshed, where the game would fill its screen. NoInlining keeps each refresh a method of
 * its own that a Harmony postfix can attach to. It is not the game.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core.ViewModelCollection.Generic;

namespace TaleWorlds.Core.ViewModelCollection.Generic
{
    public sealed class StringPairItemVM
    {
        public StringPairItemVM(string definition, string value)
        {
            Definition = definition;
            Value = value;
        }

        public string Definition { get; }
        public string Value { get; }
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.Encyclopedia.Pages
{
    public sealed class EncyclopediaHeroPageVM
    {
        private readonly Hero _hero;

        public EncyclopediaHeroPageVM(Hero hero)
        {
            _hero = hero;
        }

        public List<StringPairItemVM> Stats { get; } = new List<StringPairItemVM>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh()
        {
            Stats.Clear();
            Stats.Add(new StringPairItemVM("Name", _hero.Name.ToString()));
            Stats.Add(new StringPairItemVM("Age", ((int)_hero.Age).ToString()));
        }
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement
{
    public sealed class ClanLordItemVM
    {
        private readonly Hero _hero;

        public ClanLordItemVM(Hero hero)
        {
            _hero = hero;
        }

        /// <summary>
        /// Blank for a relation of 0, the player's own entry among them.
        /// </summary>
        public string RelationToMainHeroText { get; set; }

        public Hero GetHero() => _hero;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateProperties()
        {
            int relation = _hero.GetRelation(Hero.MainHero);
            RelationToMainHeroText = relation == 0 ? string.Empty : $"Relation {relation}";
        }
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.Categories
{
    public sealed class ClanMembersVM
    {
        public string CompanionsText { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshMembersList()
        {
            CompanionsText = $"Companions ({Hero.AllAliveHeroes.Count(hero => hero.IsPlayerCompanion && hero.Clan == Clan.PlayerClan)})";
        }
    }
}
