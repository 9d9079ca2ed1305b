/*
 * Plays the game's part for the example and the tests, and nothing more: it loads the module that
 * SubModule.xml names, starts a game with the player leading the player clan, gives the game's
 * pregnancy behaviour and the module's behaviours their events, talks with heroes through the
 * conversation lines, passes days, saves and loads a behaviour, and refreshes the three screens
 * that the module extends. It stands in for the game, which no registry here serves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.Categories;
using TaleWorlds.CampaignSystem.ViewModelCollection.Encyclopedia.Pages;
using TaleWorlds.Core;
using TaleWorlds.Core.ViewModelCollection.Generic;
using TaleWorlds.MountAndBlade;

namespace DRADATO.WandererRelationships.Example
{
    public sealed class GameHost
    {
        private readonly MBSubModuleBase _module;
        private ConversationManager _conversation;

        /// <summary>
        /// Reads the manifest beside the module's assembly, makes the SubModule class it names and
        /// loads it.
        /// </summary>
        public GameHost()
        {
            XElement subModule = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "SubModule.xml")).Root
                .Element("SubModules").Element("SubModule");
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, subModule.Element("DLLName").Attribute("value").Value));
            _module = (MBSubModuleBase)Activator.CreateInstance(assembly.GetType(subModule.Element("SubModuleClassType").Attribute("value").Value, true));
            _module.OnSubModuleLoad();
        }

        public CampaignGameStarter Starter { get; private set; }
        public PregnancyCampaignBehavior Pregnancies { get; private set; }
        public Hero Player { get; private set; }

        /// <summary>
        /// A new campaign whose player, an adult man, leads the player clan.
        /// </summary>
        public void StartCampaign()
        {
            var campaign = new Campaign();
            Clan.PlayerClan = new Clan("player_faction");
            Player = Hero.MainHero = new Hero("main_hero", "Aldric") { Age = 32f, Clan = Clan.PlayerClan };
            StartGame(campaign);
        }

        /// <summary>
        /// Gives the module the game and a starter that holds the game's own pregnancy behaviour.
        /// </summary>
        public void StartGame(GameType gameType)
        {
            Starter = new CampaignGameStarter();
            Pregnancies = new PregnancyCampaignBehavior();
            Starter.AddBehavior(Pregnancies);
            _module.OnGameStart(new Game(gameType), Starter);
            _conversation = new ConversationManager(Starter);
        }

        public Hero AddCompanion(string stringId, string name, bool isFemale, float age, int relation)
        {
            var hero = new Hero(stringId, name) { IsFemale = isFemale, Age = age, IsWanderer = true, IsPlayerCompanion = true, Clan = Clan.PlayerClan };
            ChangeRelationAction.ApplyRelationChangeBetweenHeroes(Player, hero, relation, false);
            return hero;
        }

        public void LaunchSession()
        {
            foreach (CampaignBehaviorBase behavior in Starter.Behaviors) behavior.RegisterEvents();
            CampaignEvents.OnSessionLaunchedEvent.Invoke(Starter);
        }

        /// <summary>
        /// Starts a talk and says the player's lines in order; false as soon as one is not offered.
        /// </summary>
        public bool Talk(Hero hero, params string[] lineIds)
        {
            Console.WriteLine($"-- talking with {hero.Name} --");
            _conversation.Begin(hero);
            return lineIds.All(_conversation.Choose);
        }

        /// <summary>
        /// The ids of the player's lines offered now in the current talk.
        /// </summary>
        public IEnumerable<string> OfferedLines => _conversation.PlayerOptions.Select(sentence => sentence.Id);

        public void PassDay() => CampaignEvents.DailyTickEvent.Invoke();

        /// <summary>
        /// Saves the behaviour and loads the save into a new one of its kind, as loading a game
        /// does.
        /// </summary>
        public CampaignBehaviorBase SaveAndLoad(CampaignBehaviorBase behavior)
        {
            var store = new SaveDataStore();
            behavior.SyncData(store);
            var loaded = (CampaignBehaviorBase)Activator.CreateInstance(behavior.GetType());
            store.IsLoading = true;
            loaded.SyncData(store);
            return loaded;
        }

        public IReadOnlyList<StringPairItemVM> OpenEncyclopediaPage(Hero hero)
        {
            var page = new EncyclopediaHeroPageVM(hero);
            page.Refresh();
            return page.Stats;
        }

        public string ShowClanMemberEntry(Hero hero)
        {
            var entry = new ClanLordItemVM(hero);
            entry.UpdateProperties();
            return entry.RelationToMainHeroText;
        }

        public string ShowClanMembersList()
        {
            var members = new ClanMembersVM();
            members.RefreshMembersList();
            return members.CompanionsText;
        }

        public void Unload() => _module.OnSubModuleUnloaded();
    }
}
