/*
 * Keeps a per-campaign list of companion heroes, stored by id, whom the player has taken as
 * concubines, and wires that list into conversation lines that add, end, review or act on the
 * arrangement. Dialogue conditions read the list through the validity checks, and consequences
 * change it or apply relation gains. A hero cached when the player picks a line is consumed by the
 * reply line that follows. The list is saved with the campaign, tied to the main hero's id, and
 * pruned at session start and every day. Private moments can call the game's pregnancy action,
 * wrapped by ConcubineConceptionContext so the player is set as father.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MCM.Abstractions.Base.Global;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace DRADATO.WandererRelationships
{
    /// <summary>
    /// Campaign behaviour holding the concubine ids, the owner id and dialogue callbacks; one
    /// instance is made per campaign and reached through Instance.
    /// </summary>
    public sealed class WandererRelationshipsBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Set by the newest constructor; Instance hands it out only while its campaign is still
        /// the running one.
        /// </summary>
        private static WandererRelationshipsBehavior _instance;
        /// <summary>
        /// Used whenever the settings menu has no live instance, so Settings never returns null.
        /// </summary>
        private static readonly McmSettings DefaultSettings = new McmSettings();

        /// <summary>
        /// Campaign that was current at construction, compared against Campaign.Current to spot a
        /// behaviour left over from an earlier game.
        /// </summary>
        private readonly Campaign _campaign;

        internal static WandererRelationshipsBehavior Instance
        {
            get
            {
                // Returns null when no campaign runs or when the stored instance belongs to a
                // different campaign than the current one.
                return Campaign.Current != null && _instance?._campaign == Campaign.Current ? _instance : null;
            }
        }
        internal static McmSettings Settings => GlobalSettings<McmSettings>.Instance ?? DefaultSettings;

        /// <summary>
        /// Saved hero StringIds in insertion order; SyncData strips blanks and duplicates, and
        /// entries are only trusted after IsValidExistingConcubine.
        /// </summary>
        private List<string> _concubineHeroIds = new List<string>();
        /// <summary>
        /// StringId of the main hero who owns the list; if the player hero changes, the list is
        /// dropped rather than handed over.
        /// </summary>
        private string _relationshipOwnerId;
        /// <summary>
        /// Hero picked on a player line, read and cleared by the reply's consequence.
        /// </summary>
        private Hero _pendingInteractionHero;

        /// <summary>
        /// Captures the current campaign and becomes the static instance, replacing any earlier
        /// one.
        /// </summary>
        public WandererRelationshipsBehavior()
        {
            _campaign = Campaign.Current;
            _instance = this;
        }

        /// <summary>
        /// Drops the static reference so Instance yields null until a new behaviour is built.
        /// </summary>
        internal static void Reset()
        {
            _instance = null;
        }

        public override void RegisterEvents()
        {
            CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, OnSessionLaunched);
            CampaignEvents.DailyTickEvent.AddNonSerializedListener(this, OnDailyTick);
        }

        /// <summary>
        /// Runs on both save and load under fixed keys; changing a key string loses saved data.
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
            dataStore.SyncData("dradato_wr_concubines", ref _concubineHeroIds);
            dataStore.SyncData("dradato_wr_owner", ref _relationshipOwnerId);
            // After a load the list may be null or hold blank or repeated ids; it is rebuilt so
            // later Contains and Remove work on one copy of each id.
            _concubineHeroIds = (_concubineHeroIds ?? new List<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// True only when the list belongs to the current main hero, holds this id and the hero
        /// still passes every validity rule.
        /// </summary>
        internal bool IsConcubine(Hero hero)
        {
            return IsCurrentOwner &&
                   hero != null &&
                   _concubineHeroIds.Contains(hero.StringId) &&
                   IsValidExistingConcubine(hero);
        }

        /// <summary>
        /// Empty for a non-owner; otherwise living listed heroes still valid, sorted by display
        /// name for the registry and the count limit.
        /// </summary>
        internal IReadOnlyList<Hero> GetActiveConcubines()
        {
            if (!IsCurrentOwner)
            {
                return Array.Empty<Hero>();
            }

            return ResolveConcubines()
                .Where(IsValidExistingConcubine)
                .OrderBy(hero => hero.Name.ToString())
                .ToList();
        }

        /// <summary>
        /// Has a side effect: when no owner is stored yet, the first read adopts the current main
        /// hero's id and then answers true.
        /// </summary>
        private bool IsCurrentOwner
        {
            get
            {
                string currentId = Hero.MainHero?.StringId;
                // An empty owner means a new or older save, so the list is claimed instead of
                // wiped.
                if (string.IsNullOrEmpty(_relationshipOwnerId))
                {
                    _relationshipOwnerId = currentId;
                }

                return !string.IsNullOrEmpty(currentId) &&
                       string.Equals(_relationshipOwnerId, currentId, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Wipes the list and any pending hero when the main hero differs from the stored owner,
        /// then records the new owner.
        /// </summary>
        private void EnsureCurrentOwner()
        {
            if (IsCurrentOwner)
            {
                return;
            }

            _concubineHeroIds.Clear();
            _pendingInteractionHero = null;
            _relationshipOwnerId = Hero.MainHero?.StringId;
        }

        /// <summary>
        /// Ownership is settled before cleanup so a changed player hero clears the list instead of
        /// having its entries checked against the wrong hero.
        /// </summary>
        private void OnSessionLaunched(CampaignGameStarter starter)
        {
            EnsureCurrentOwner();
            _pendingInteractionHero = null;
            CleanupInvalidConcubines(showMessage: false);
            RegisterDialogLines(starter);
            // Dialogue lines stay registered either way; only the ready message is replaced by a
            // forced warning when the patch did not attach.
            if (!ConcubineConceptionContext.PatchApplied)
            {
                Notify("Pregnancy lineage support could not attach to this game build. Concubine relationships remain available, but conception is disabled.", Colors.Yellow, force: true);
                return;
            }

            Notify($"Ready. {GetActiveConcubines().Count} concubine relationship(s) loaded.", Colors.Cyan);
        }

        private void OnDailyTick()
        {
            EnsureCurrentOwner();
            CleanupInvalidConcubines(showMessage: true);
        }

        /// <summary>
        /// Builds the flow: main options to intro to the options hub; taking a concubine returns to
        /// the hub; ending asks for confirmation first; private time and review close the window;
        /// back returns to main options.
        /// </summary>
        private void RegisterDialogLines(CampaignGameStarter starter)
        {
            starter.AddPlayerLine(
                "dradato_wr_open_concubines",
                "hero_main_options",
                "dradato_wr_intro",
                "{=dradato_wr_open}I would like to discuss your place in my household.",
                CanOpenConcubineDialog,
                null,
                125);

            starter.AddDialogLine(
                "dradato_wr_intro_npc",
                "dradato_wr_intro",
                "dradato_wr_options",
                "{=dradato_wr_intro}Of course. What would you like to discuss?",
                null,
                null,
                125);

            // The condition shows the line only when every rule passes, and the consequence checks
            // them again before adding.
            starter.AddPlayerLine(
                "dradato_wr_take_concubine",
                "dradato_wr_options",
                "dradato_wr_concubine_accepted",
                "{=dradato_wr_take}I want you to become my concubine.",
                CanTakeConversationHeroAsConcubine,
                AddConversationHeroAsConcubine,
                120);

            starter.AddDialogLine(
                "dradato_wr_concubine_accepted_npc",
                "dradato_wr_concubine_accepted",
                "dradato_wr_options",
                "{=dradato_wr_take_accept}I accept. I will share your household and stand beside you.",
                null,
                null,
                120);

            // Caches the hero here so the confirmation reply can still act on her after the extra
            // round of dialogue.
            starter.AddPlayerLine(
                "dradato_wr_end_concubine",
                "dradato_wr_options",
                "dradato_wr_end_confirm",
                "{=dradato_wr_end}We should end our concubine relationship.",
                IsConversationHeroConcubine,
                CacheConversationHero,
                115);

            starter.AddDialogLine(
                "dradato_wr_end_confirm_npc",
                "dradato_wr_end_confirm",
                "dradato_wr_end_choice",
                "{=dradato_wr_end_confirm}If that is your decision, say it plainly. Are you certain?",
                null,
                null,
                115);

            // Runs only after the player confirms; the no-branch clears the cache instead.
            starter.AddPlayerLine(
                "dradato_wr_end_yes",
                "dradato_wr_end_choice",
                "dradato_wr_end_done",
                "{=dradato_wr_end_yes}Yes. The arrangement ends now.",
                null,
                EndPendingConcubineRelationship,
                115);

            starter.AddPlayerLine(
                "dradato_wr_end_no",
                "dradato_wr_end_choice",
                "dradato_wr_options",
                "{=dradato_wr_end_no}No. Let us leave things as they are.",
                null,
                ClearPendingInteraction,
                110);

            starter.AddDialogLine(
                "dradato_wr_end_done_npc",
                "dradato_wr_end_done",
                "hero_main_options",
                "{=dradato_wr_end_done}Then it is settled.",
                null,
                null,
                115);

            // Shown only to current concubines with private moments enabled; the cached hero is
            // consumed when the reply closes the window.
            starter.AddPlayerLine(
                "dradato_wr_private_moment",
                "dradato_wr_options",
                "dradato_wr_private_ack",
                "{=dradato_wr_private}Let us spend some private time together.",
                CanHavePrivateMoment,
                CacheConversationHero,
                110);

            // The consequence fires on this closing reply, so the relation gain and conception
            // attempt follow the player's line and its answer.
            starter.AddDialogLine(
                "dradato_wr_private_ack_npc",
                "dradato_wr_private_ack",
                "close_window",
                "{=dradato_wr_private_ack}Gladly. Let us find a little privacy.",
                null,
                CompletePrivateMoment,
                110);

            starter.AddPlayerLine(
                "dradato_wr_review_concubines",
                "dradato_wr_options",
                "dradato_wr_review_ack",
                "{=dradato_wr_review}Review my current concubines.",
                HasConcubines,
                null,
                100);

            // The reply closes the conversation and opens the registry popup.
            starter.AddDialogLine(
                "dradato_wr_review_ack_npc",
                "dradato_wr_review_ack",
                "close_window",
                "{=dradato_wr_review_ack}Of course. Here is your current household record.",
                null,
                ShowConcubineRegistry,
                100);

            // Leaving the hub clears any cached hero so a stale one cannot be picked up by a later
            // conversation.
            starter.AddPlayerLine(
                "dradato_wr_back",
                "dradato_wr_options",
                "hero_main_options",
                "{=dradato_wr_back}That is all for now.",
                null,
                ClearPendingInteraction,
                90);
        }

        private bool CanOpenConcubineDialog()
        {
            return Settings.Enabled && TryGetConversationWanderer(out _);
        }

        /// <summary>
        /// Rejects heroes who are already concubines, male, married to the player, married when the
        /// setting forbids it, below the relation threshold, over the cap, or close kin.
        /// </summary>
        private bool CanTakeConversationHeroAsConcubine()
        {
            if (!Settings.Enabled ||
                !TryGetConversationWanderer(out Hero hero) ||
                IsConcubine(hero))
            {
                return false;
            }

            if (!hero.IsFemale || hero.Spouse == Hero.MainHero)
            {
                return false;
            }

            if (hero.Spouse != null && !Settings.AllowMarriedConcubines)
            {
                return false;
            }

            if (hero.GetRelation(Hero.MainHero) < Settings.MinimumConcubineRelation)
            {
                return false;
            }

            // The cap is at least one, so a setting of 0 or less still allows a single concubine.
            if (GetActiveConcubines().Count >= Math.Max(1, Settings.MaximumConcubines))
            {
                return false;
            }

            // Depth 3 means a shared ancestor up to three generations back on both sides, so
            // siblings, cousins and direct ancestors are rejected.
            return !AreCloseRelatives(Hero.MainHero, hero, ancestorDepth: 3);
        }

        private bool IsConversationHeroConcubine()
        {
            return TryGetConversationWanderer(out Hero hero) && IsConcubine(hero);
        }

        private bool CanHavePrivateMoment()
        {
            return Settings.Enabled && Settings.EnablePrivateMoments && IsConversationHeroConcubine();
        }

        private bool HasConcubines()
        {
            return Settings.Enabled && GetActiveConcubines().Count > 0;
        }

        /// <summary>
        /// Ownership is settled first, and the rules are rechecked because the list or settings may
        /// have changed since the line was shown.
        /// </summary>
        private void AddConversationHeroAsConcubine()
        {
            EnsureCurrentOwner();
            if (!CanTakeConversationHeroAsConcubine() ||
                !TryGetConversationWanderer(out Hero hero))
            {
                return;
            }

            // No duplicate check is needed here, since CanTakeConversationHeroAsConcubine already
            // returned false for a listed hero.
            _concubineHeroIds.Add(hero.StringId);
            if (Settings.AcceptanceRelationGain != 0)
            {
                ChangeRelationAction.ApplyRelationChangeBetweenHeroes(
                    Hero.MainHero,
                    hero,
                    Settings.AcceptanceRelationGain,
                    true);
            }

            Notify($"{hero.Name} is now your concubine.", Colors.Green);
        }

        /// <summary>
        /// Stores whoever the player is talking to; the reply consequences confirm it is still the
        /// same hero before acting.
        /// </summary>
        private void CacheConversationHero()
        {
            _pendingInteractionHero = Hero.OneToOneConversationHero;
        }

        private void ClearPendingInteraction()
        {
            _pendingInteractionHero = null;
        }

        /// <summary>
        /// Clears the cache first so the pending hero is used once even when a check below fails.
        /// </summary>
        private void EndPendingConcubineRelationship()
        {
            Hero hero = _pendingInteractionHero;
            _pendingInteractionHero = null;

            // Remove returning false means the id was not listed, so no relation penalty or
            // message follows.
            if (!IsCurrentOwner ||
                hero == null ||
                hero != Hero.OneToOneConversationHero ||
                !IsEligiblePlayerWanderer(hero) ||
                !_concubineHeroIds.Remove(hero.StringId))
            {
                return;
            }

            // The relation change is skipped for a dead hero, but her record is still removed.
            if (Settings.EndingRelationChange != 0 && hero.IsAlive)
            {
                ChangeRelationAction.ApplyRelationChangeBetweenHeroes(
                    Hero.MainHero,
                    hero,
                    Settings.EndingRelationChange,
                    true);
            }

            Notify($"Your concubine relationship with {hero.Name} has ended.", Colors.Yellow);
        }

        /// <summary>
        /// Consumes the cached hero and repeats every check, because settings or her status may
        /// have changed between the two dialogue lines.
        /// </summary>
        private void CompletePrivateMoment()
        {
            Hero hero = _pendingInteractionHero;
            _pendingInteractionHero = null;

            if (!Settings.Enabled ||
                !Settings.EnablePrivateMoments ||
                hero == null ||
                hero != Hero.OneToOneConversationHero ||
                !IsEligiblePlayerWanderer(hero) ||
                !IsConcubine(hero))
            {
                return;
            }

            if (Settings.PrivateMomentRelationGain != 0)
            {
                ChangeRelationAction.ApplyRelationChangeBetweenHeroes(
                    Hero.MainHero,
                    hero,
                    Settings.PrivateMomentRelationGain,
                    true);
            }

            Notify($"You spend a private moment with {hero.Name}.", Colors.Green);
            TryConceiveChild(hero);
        }

        /// <summary>
        /// Needs one male and one female, and since concubines must be female this only proceeds
        /// for a male player hero.
        /// </summary>
        private void TryConceiveChild(Hero partner)
        {
            // A chance of 0 or below, a disabled life and death cycle, or a same-sex pair stops
            // silently before any age or status check.
            if (!Settings.EnableConcubinePregnancy ||
                Settings.PregnancyChance <= 0f ||
                CampaignOptions.IsLifeDeathCycleDisabled ||
                Hero.MainHero.IsFemale == partner.IsFemale)
            {
                return;
            }

            // Chooses mother and father by sex, so the same code serves either player sex.
            Hero female = Hero.MainHero.IsFemale ? Hero.MainHero : partner;
            Hero male = Hero.MainHero.IsFemale ? partner : Hero.MainHero;
            // Age floor is the larger of 18 and the game's coming-of-age value; with a
            // coming-of-age of 18 both partners must be at least 18.
            float minimumParentAge = Math.Max(18, Campaign.Current.Models.AgeModel.HeroComesOfAge);
            if (!female.IsAlive ||
                !male.IsAlive ||
                male.Age < minimumParentAge ||
                female.IsPregnant ||
                female.Age < minimumParentAge ||
                female.Age > Settings.MaximumPregnancyAge)
            {
                Notify("No pregnancy was possible during this private moment.", Colors.Yellow);
                return;
            }

            // RandomFloat is drawn from 0 to 1, so a chance of 0.3 succeeds on rolls up to 0.3 and
            // a chance of 1 or more always succeeds.
            if (MBRandom.RandomFloat > Settings.PregnancyChance)
            {
                Notify("Pregnancy did not occur this time.", Colors.Yellow);
                return;
            }

            if (!ConcubineConceptionContext.PatchApplied)
            {
                Notify("Pregnancy was prevented because father-lineage integration is unavailable for this game build.", Colors.Red, force: true);
                return;
            }

            // End sits in finally so the context is closed even if the pregnancy action throws.
            try
            {
                ConcubineConceptionContext.Begin(female, male);
                MakePregnantAction.Apply(female);
            }
            finally
            {
                ConcubineConceptionContext.End();
            }

            // Success is reported only if the action actually left her pregnant.
            if (female.IsPregnant)
            {
                Notify($"{female.Name} became pregnant. {male.Name} is recorded as the father.", Colors.Green);
            }
        }

        /// <summary>
        /// Builds one line per active concubine, or a fallback sentence, and shows them in a popup
        /// with only a Close button.
        /// </summary>
        private void ShowConcubineRegistry()
        {
            IReadOnlyList<Hero> concubines = GetActiveConcubines();
            string body = concubines.Count == 0
                ? "You have no active concubines."
                : string.Join("\n", concubines.Select(hero =>
                {
                    string pregnancy = hero.IsPregnant ? ", pregnant" : string.Empty;
                    // Age is truncated by the int cast, so 27.9 shows as 27.
                    return $"• {hero.Name} — age {(int)hero.Age}, relation {hero.GetRelation(Hero.MainHero)}{pregnancy}";
                }));

            InformationManager.ShowInquiry(
                new InquiryData("DRADATO Concubines", body, true, false, "Close", string.Empty, null, null),
                false,
                false);
        }

        /// <summary>
        /// Matches stored ids against living heroes only, so dead or missing ids silently yield
        /// nothing.
        /// </summary>
        private IEnumerable<Hero> ResolveConcubines()
        {
            if (_concubineHeroIds == null || _concubineHeroIds.Count == 0)
            {
                return Enumerable.Empty<Hero>();
            }

            var wanted = new HashSet<string>(_concubineHeroIds, StringComparer.Ordinal);
            return Hero.AllAliveHeroes.Where(hero => hero != null && wanted.Contains(hero.StringId));
        }

        private static bool TryGetConversationWanderer(out Hero hero)
        {
            hero = Hero.OneToOneConversationHero;
            return IsEligiblePlayerWanderer(hero);
        }

        /// <summary>
        /// Gate for opening dialogue: both heroes adult, alive and active, and the other a free
        /// wanderer companion in the player's clan.
        /// </summary>
        private static bool IsEligiblePlayerWanderer(Hero hero)
        {
            var main = Hero.MainHero;
            return main != null &&
                main.IsAlive &&
                main.IsActive &&
                !main.IsChild &&
                main.Age >= 18f &&
                hero != null &&
                hero != main &&
                hero.IsWanderer &&
                hero.IsPlayerCompanion &&
                hero.IsAlive &&
                hero.IsActive &&
                !hero.IsChild &&
                hero.Age >= 18f &&
                !hero.IsPrisoner &&
                hero.Clan == Clan.PlayerClan;
        }

        /// <summary>
        /// Looser than the dialogue gate: it drops the wanderer test and keeps captive concubines,
        /// but adds sex, marriage and kinship rules.
        /// </summary>
        private static bool IsValidExistingConcubine(Hero hero)
        {
            Hero main = Hero.MainHero;
            if (main == null ||
                !main.IsAlive ||
                main.IsChild ||
                main.Age < 18f ||
                hero == null ||
                hero == main ||
                !hero.IsPlayerCompanion ||
                !hero.IsAlive ||
                (!hero.IsActive && !hero.IsPrisoner) ||
                hero.IsChild ||
                hero.Age < 18f ||
                !hero.IsFemale ||
                hero.Clan != Clan.PlayerClan ||
                hero.Spouse == Hero.MainHero)
            {
                return false;
            }

            if (hero.Spouse != null && !Settings.AllowMarriedConcubines)
            {
                return false;
            }

            return !AreCloseRelatives(main, hero, ancestorDepth: 3);
        }

        /// <summary>
        /// Keeps only ids that match a living hero passing the validity rules; dead, unknown or
        /// no-longer-valid ids are removed.
        /// </summary>
        private void CleanupInvalidConcubines(bool showMessage)
        {
            if (_concubineHeroIds == null || _concubineHeroIds.Count == 0)
            {
                return;
            }

            // Scans every living hero once into a set so each stored id is checked in constant
            // time.
            var valid = new HashSet<string>(Hero.AllAliveHeroes
                .Where(IsValidExistingConcubine)
                .Select(hero => hero.StringId), StringComparer.Ordinal);
            int removed = _concubineHeroIds.RemoveAll(id => !valid.Contains(id));
            if (removed > 0 && showMessage)
            {
                Notify($"Removed {removed} invalid concubine relationship record(s).", Colors.Yellow);
            }
        }

        /// <summary>
        /// Uses the same depth for both family trees when looking for a shared ancestor.
        /// </summary>
        private static bool AreCloseRelatives(Hero first, Hero second, int ancestorDepth)
        {
            return AreRelatedAcross(first, second, ancestorDepth, ancestorDepth);
        }

        /// <summary>
        /// Walks up from hero through mother and father for at most depth generations; the hero
        /// counts as its own ancestor at depth zero.
        /// </summary>
        private static bool IsAncestorOf(Hero possibleAncestor, Hero hero, int depth)
        {
            if (possibleAncestor == null || hero == null)
            {
                return false;
            }

            if (possibleAncestor == hero)
            {
                return true;
            }

            if (depth <= 0)
            {
                return false;
            }

            return IsAncestorOf(possibleAncestor, hero.Mother, depth - 1) ||
                   IsAncestorOf(possibleAncestor, hero.Father, depth - 1);
        }

        /// <summary>
        /// Walks first's ancestors up to firstDepth and tests each against second's tree up to
        /// secondDepth, so any shared ancestor within both limits answers true.
        /// </summary>
        private static bool AreRelatedAcross(Hero first, Hero second, int firstDepth, int secondDepth)
        {
            if (first == null || second == null)
            {
                return false;
            }

            if (IsAncestorOf(first, second, secondDepth))
            {
                return true;
            }

            if (firstDepth <= 0)
            {
                return false;
            }

            return AreRelatedAcross(first.Mother, second, firstDepth - 1, secondDepth) ||
                   AreRelatedAcross(first.Father, second, firstDepth - 1, secondDepth);
        }

        /// <summary>
        /// Prefixes every message; force shows it even when notifications are turned off in the
        /// settings.
        /// </summary>
        private static void Notify(string message, Color color, bool force = false)
        {
            if (!force && !Settings.ShowNotifications)
            {
                return;
            }

            InformationManager.DisplayMessage(new InformationMessage("[DRADATO] " + message, color));
        }
    }
}
