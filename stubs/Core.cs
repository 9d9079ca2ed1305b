/*
 * Stand-in for the game's core assemblies, written from what the module calls: the game and its
 * type, the module base class the game loads, random numbers, localizable text, and the message
 * and popup services. Messages and popups are printed to standard output and kept in lists, so
 * the host's part and the tests can read what the player would have seen. It is not the game.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TaleWorlds.Core
{
    public abstract class GameType
    {
    }

    public sealed class Game
    {
        public Game(GameType gameType)
        {
            GameType = gameType;
        }

        public GameType GameType { get; }
    }

    public interface IGameStarter
    {
    }

    public static class MBRandom
    {
        /// <summary>
        /// A value in [0, 1).
        /// </summary>
        public static float RandomFloat => Random.Shared.NextSingle();
    }
}

namespace TaleWorlds.ObjectSystem
{
    public abstract class MBObjectBase
    {
        protected MBObjectBase(string stringId)
        {
            StringId = stringId;
        }

        public string StringId { get; set; }
    }
}

namespace TaleWorlds.MountAndBlade
{
    using TaleWorlds.Core;

    /// <summary>
    /// The game calls these on the class that a module's SubModule.xml names.
    /// </summary>
    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnSubModuleLoad()
        {
        }

        protected internal virtual void OnSubModuleUnloaded()
        {
        }

        protected internal virtual void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
        }
    }
}

namespace TaleWorlds.Localization
{
    /// <summary>
    /// Drops a leading "{=id}" string id and fills "{TAG}" placeholders from SetTextVariable.
    /// </summary>
    public sealed class TextObject
    {
        private readonly string _value;
        private readonly Dictionary<string, string> _variables = new Dictionary<string, string>();

        public TextObject(string value)
        {
            _value = value.StartsWith("{=", StringComparison.Ordinal) ? value.Substring(value.IndexOf('}') + 1) : value;
        }

        public TextObject SetTextVariable(string tag, TextObject value) => SetTextVariable(tag, value?.ToString());

        public TextObject SetTextVariable(string tag, int value) => SetTextVariable(tag, value.ToString());

        public TextObject SetTextVariable(string tag, string value)
        {
            _variables[tag] = value;
            return this;
        }

        public override string ToString()
            => _variables.Aggregate(_value, (text, variable) => text.Replace("{" + variable.Key + "}", variable.Value));
    }
}

namespace TaleWorlds.Library
{
    public readonly struct Color
    {
        public Color(float red, float green, float blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public float Red { get; }
        public float Green { get; }
        public float Blue { get; }
    }

    public static class Colors
    {
        public static readonly Color Green = new Color(0f, 1f, 0f);
        public static readonly Color Yellow = new Color(1f, 1f, 0f);
        public static readonly Color Red = new Color(1f, 0f, 0f);
        public static readonly Color Cyan = new Color(0f, 1f, 1f);
    }

    public sealed class InformationMessage
    {
        public InformationMessage(string information, Color color)
        {
            Information = information;
            Color = color;
        }

        public string Information { get; }
        public Color Color { get; }
    }

    public sealed class InquiryData
    {
        public InquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown,
            string affirmativeText, string negativeText, Action affirmativeAction, Action negativeAction)
        {
            TitleText = titleText;
            Text = text;
            AffirmativeText = isAffirmativeOptionShown ? affirmativeText : null;
            NegativeText = isNegativeOptionShown ? negativeText : null;
        }

        public string TitleText { get; }
        public string Text { get; }
        public string AffirmativeText { get; }
        public string NegativeText { get; }
    }

    public static class InformationManager
    {
        public static List<InformationMessage> Messages { get; } = new List<InformationMessage>();
        public static List<InquiryData> Inquiries { get; } = new List<InquiryData>();

        public static void DisplayMessage(InformationMessage message)
        {
            Messages.Add(message);
            Console.WriteLine(message.Information);
        }

        public static void ShowInquiry(InquiryData data, bool pauseGameActiveState = false, bool prioritize = false)
        {
            Inquiries.Add(data);
            string buttons = string.Join(" ", new[] { data.AffirmativeText, data.NegativeText }.Where(text => !string.IsNullOrEmpty(text)).Select(text => $"[{text}]"));
            Console.WriteLine($"=== {data.TitleText} ===\n{data.Text}\n{buttons}");
        }
    }
}
