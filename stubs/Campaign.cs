/*
 * Stand-in for the game's campaign assembly, written from what the module calls. A Campaign is the
 * game type and holds its own living heroes and events, so a new campaign starts clean. Heroes are
 * plain settable records with symmetric relations; the pregnancy action marks the mother and
 * raises the conception event, which PregnancyCampaignBehavior turns into a record naming the
 * mother's spouse as father. The starter keeps behaviours and conversation sentences, and
 * ConversationManager offers and plays those sentences as the game's conversation screen would.
 * It is not the game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem
{
    /// <summary>
    /// The newest campaign made is the running one.
    /// </summary>
    public sealed class Campaign : GameType
    {
        internal readonly List<Hero> Heroes = new List<Hero>();
        internal readonly MbEvent<CampaignGameStarter> SessionLaunched = new MbEvent<CampaignGameStarter>();
        internal readonly MbEvent DailyTick = new MbEvent();
        internal readonly MbEvent<Hero> ChildConceived = new MbEvent<Hero>();

        public Campaign()
        {
            Current = this;
        }

        public static Campaign Current { get; private set; }

        public GameModels Models { get; } = new GameModels();
    }

    public sealed class GameModels
    {
        public AgeModel AgeModel { get; } = new AgeModel();
    }

    public sealed class AgeModel
    {
        public int HeroComesOfAge { get; set; } = 18;
    }

    public static class CampaignOptions
    {
        public static bool IsLifeDeathCycleDisabled { get; set; }
    }

    public sealed class Clan : MBObjectBase
    {
        public Clan(string stringId) : base(stringId)
        {
        }

        public static Clan PlayerClan { get; set; }
    }

    /// <summary>
    /// A new hero joins the running campaign.
    /// </summary>
    public sealed class Hero : MBObjectBase
    {
        private readonly Dictionary<Hero, int> _relations = new Dictionary<Hero, int>();

        public Hero(string stringId, string name) : base(stringId)
        {
            Name = new TextObject(name);
            Campaign.Current?.Heroes.Add(this);
        }

        public static Hero MainHero { get; set; }
        public static Hero OneToOneConversationHero { get; set; }
        public static IEnumerable<Hero> AllAliveHeroes => Campaign.Current?.Heroes.Where(hero => hero.IsAlive) ?? Enumerable.Empty<Hero>();

        public TextObject Name { get; set; }
        public bool IsFemale { get; set; }
        public float Age { get; set; }
        public bool IsChild { get; set; }
        public bool IsAlive { get; set; } = true;
        public bool IsActive { get; set; } = true;
        public bool IsPrisoner { get; set; }
        public bool IsWanderer { get; set; }
        public bool IsPlayerCompanion { get; set; }
        public bool IsPregnant { get; set; }
        public Clan Clan { get; set; }
        public Hero Spouse { get; set; }
        public Hero Mother { get; set; }
        public Hero Father { get; set; }

        public int GetRelation(Hero otherHero) => otherHero != null && _relations.TryGetValue(otherHero, out int relation) ? relation : 0;

        internal void SetRelation(Hero otherHero, int relation) => _relations[otherHero] = relation;
    }

    public abstract class CampaignBehaviorBase
    {
        public abstract void RegisterEvents();

        public abstract void SyncData(IDataStore dataStore);
    }

    public interface IDataStore
    {
        bool SyncData<T>(string key, ref T data);
    }

    /// <summary>
    /// Writes each value as JSON while saving and reads it back while loading, so a loaded
    /// behaviour gets copies, not the saved objects.
    /// </summary>
    public sealed class SaveDataStore : IDataStore
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public bool IsLoading { get; set; }

        public bool SyncData<T>(string key, ref T data)
        {
            if (!IsLoading)
            {
                _values[key] = JsonSerializer.Serialize(data);
                return true;
            }

            if (!_values.TryGetValue(key, out string json)) return false;
            data = JsonSerializer.Deserialize<T>(json);
            return true;
        }
    }

    public class MbEvent<T>
    {
        private readonly List<Action<T>> _listeners = new List<Action<T>>();

        public void AddNonSerializedListener(object owner, Action<T> action) => _listeners.Add(action);

        public void Invoke(T argument)
        {
            foreach (Action<T> listener in _listeners.ToList()) listener(argument);
        }
    }

    public sealed class MbEvent : MbEvent<object>
    {
        public void AddNonSerializedListener(object owner, Action action) => AddNonSerializedListener(owner, _ => action());

        public void Invoke() => Invoke(null);
    }

    /// <summary>
    /// The running campaign's events.
    /// </summary>
    public static class CampaignEvents
    {
        public static MbEvent<CampaignGameStarter> OnSessionLaunchedEvent => Campaign.Current.SessionLaunched;
        public static MbEvent DailyTickEvent => Campaign.Current.DailyTick;
        public static MbEvent<Hero> OnChildConceivedEvent => Campaign.Current.ChildConceived;
    }

    public sealed class CampaignGameStarter : IGameStarter
    {
        public List<CampaignBehaviorBase> Behaviors { get; } = new List<CampaignBehaviorBase>();
        public List<ConversationSentence> Sentences { get; } = new List<ConversationSentence>();

        public void AddBehavior(CampaignBehaviorBase campaignBehavior) => Behaviors.Add(campaignBehavior);

        public ConversationSentence AddPlayerLine(string id, string inputToken, string outputToken, string text,
            ConversationSentence.OnConditionDelegate conditionDelegate, ConversationSentence.OnConsequenceDelegate consequenceDelegate, int priority = 100)
            => AddSentence(new ConversationSentence(id, inputToken, outputToken, text, conditionDelegate, consequenceDelegate, priority, true));

        public ConversationSentence AddDialogLine(string id, string inputToken, string outputToken, string text,
            ConversationSentence.OnConditionDelegate conditionDelegate, ConversationSentence.OnConsequenceDelegate consequenceDelegate, int priority = 100)
            => AddSentence(new ConversationSentence(id, inputToken, outputToken, text, conditionDelegate, consequenceDelegate, priority, false));

        private ConversationSentence AddSentence(ConversationSentence sentence)
        {
            Sentences.Add(sentence);
            return sentence;
        }
    }
}

namespace TaleWorlds.CampaignSystem.Conversation
{
    public sealed class ConversationSentence
    {
        public delegate bool OnConditionDelegate();

        public delegate void OnConsequenceDelegate();

        public ConversationSentence(string id, string inputToken, string outputToken, string text,
            OnConditionDelegate condition, OnConsequenceDelegate consequence, int priority, bool isPlayer)
        {
            Id = id;
            InputToken = inputToken;
            OutputToken = outputToken;
            Text = new TextObject(text);
            Condition = condition;
            Consequence = consequence;
            Priority = priority;
            IsPlayer = isPlayer;
        }

        public string Id { get; }
        public string InputToken { get; }
        public string OutputToken { get; }
        public TextObject Text { get; }
        public OnConditionDelegate Condition { get; }
        public OnConsequenceDelegate Consequence { get; }
        public int Priority { get; }
        public bool IsPlayer { get; }
    }

    /// <summary>
    /// Plays the starter's sentences: a talk starts at "hero_main_options", the player may say
    /// only a line whose condition passes, and the replies that follow its output token are
    /// spoken until a player's turn comes or "close_window" ends the talk.
    /// </summary>
    public sealed class ConversationManager
    {
        private readonly CampaignGameStarter _starter;
        private string _token;

        public ConversationManager(CampaignGameStarter starter)
        {
            _starter = starter;
        }

        public void Begin(Hero hero)
        {
            Hero.OneToOneConversationHero = hero;
            _token = "hero_main_options";
        }

        public IEnumerable<ConversationSentence> PlayerOptions => Offered(true);

        /// <summary>
        /// Says the offered player line with this id; false when it is not offered.
        /// </summary>
        public bool Choose(string id)
        {
            ConversationSentence line = Offered(true).FirstOrDefault(sentence => sentence.Id == id);
            if (line == null) return false;
            for (; line != null; line = Offered(false).FirstOrDefault())
            {
                Console.WriteLine((line.IsPlayer ? "  Player: " : "  " + Hero.OneToOneConversationHero?.Name + ": ") + line.Text);
                line.Consequence?.Invoke();
                _token = line.OutputToken;
            }

            if (_token == "close_window")
            {
                _token = null;
                Hero.OneToOneConversationHero = null;
            }
            return true;
        }

        private IEnumerable<ConversationSentence> Offered(bool player)
            => _starter.Sentences
                .Where(sentence => sentence.IsPlayer == player && sentence.InputToken == _token && (sentence.Condition == null || sentence.Condition()))
                .OrderByDescending(sentence => sentence.Priority)
                .ToList();
    }
}

namespace TaleWorlds.CampaignSystem.Actions
{
    public static class ChangeRelationAction
    {
        /// <summary>
        /// Changes the relation both ways, kept within -100..100.
        /// </summary>
        public static void ApplyRelationChangeBetweenHeroes(Hero hero, Hero gainedRelationWith, int relationChange, bool showQuickNotification = true)
        {
            int relation = Math.Clamp(hero.GetRelation(gainedRelationWith) + relationChange, -100, 100);
            hero.SetRelation(gainedRelationWith, relation);
            gainedRelationWith.SetRelation(hero, relation);
        }
    }

    public static class MakePregnantAction
    {
        public static void Apply(Hero mother)
        {
            mother.IsPregnant = true;
            CampaignEvents.OnChildConceivedEvent.Invoke(mother);
        }
    }
}

namespace TaleWorlds.CampaignSystem.CampaignBehaviors
{
    /// <summary>
    /// Keeps the campaign's pregnancy records; each names the father it reads from the mother's
    /// spouse when the child is conceived.
    /// </summary>
    public sealed class PregnancyCampaignBehavior : CampaignBehaviorBase
    {
        private readonly List<Pregnancy> _pregnancies = new List<Pregnancy>();

        public IReadOnlyList<Pregnancy> Pregnancies => _pregnancies;

        public override void RegisterEvents()
        {
            CampaignEvents.OnChildConceivedEvent.AddNonSerializedListener(this, ChildConceived);
        }

        public override void SyncData(IDataStore dataStore)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ChildConceived(Hero mother)
        {
            _pregnancies.Add(new Pregnancy(mother, mother.Spouse));
        }

        public sealed class Pregnancy
        {
            public Pregnancy(Hero mother, Hero father)
            {
                Mother = mother;
                Father = father;
            }

            public Hero Mother { get; }
            public Hero Father { get; }
        }
    }
}
