/*
 * Holds the player-adjustable options as one global settings object that MCM turns into a menu,
 * grouping entries by SettingPropertyGroup and sorting each group by Order. Values persist in the
 * json2 format under the folder named below. The initializers are the defaults used until the
 * player saves a change. Every entry has RequireRestart set to false, so other code reads these
 * properties live rather than caching them at load.
 */
using MCM.Abstractions.Attributes;
using MCM.Abstractions.Attributes.v2;
using MCM.Abstractions.Base.Global;
using TaleWorlds.Core;

namespace DRADATO.WandererRelationships
{
    public sealed class McmSettings : AttributeGlobalSettings<McmSettings>
    {
        /// <summary>
        /// Id and FolderName decide where MCM stores the saved values, so changing either makes
        /// previously saved choices unreachable and the defaults apply again.
        /// </summary>
        public override string Id => "CyvaTia";

        public override string DisplayName => "[DRADATO] Wanderer Relationships v1.0.1";

        public override string FolderName => "CyvaTia";

        public override string FormatType => "json2";

        [SettingPropertyBool(
            "Enable Wanderer Concubines",
            Order = 0,
            RequireRestart = false,
            HintText = "Allow the player to establish and manage concubine relationships with eligible wanderers in the player clan. Existing records remain stored while disabled.")]
        [SettingPropertyGroup("General")]
        public bool Enabled { get; set; } = true;

        [SettingPropertyBool(
            "Show Notifications",
            Order = 1,
            RequireRestart = false,
            HintText = "Show relationship confirmations, pregnancy outcomes, and invalid-record cleanup notices.")]
        [SettingPropertyGroup("General")]
        public bool ShowNotifications { get; set; } = true;

        /// <summary>
        /// The menu limits this to 1 through 50, so zero is not a selectable value; the "0" format
        /// shows it as a whole number.
        /// </summary>
        [SettingPropertyInteger(
            "Maximum Concubines",
            1,
            50,
            "0",
            Order = 0,
            RequireRestart = false,
            HintText = "Maximum number of active player concubines. Lowering the limit does not remove existing valid relationships.")]
        [SettingPropertyGroup("Eligibility and Relationship")]
        public int MaximumConcubines { get; set; } = 10;

        /// <summary>
        /// This has no initializer, so it defaults to 0. The slider allows -100 through 100.
        /// </summary>
        [SettingPropertyInteger(
            "Minimum Relation to Accept",
            -100,
            100,
            "0 relation",
            Order = 1,
            RequireRestart = false,
            HintText = "Minimum relation an eligible wanderer must have with the player before the concubine option appears.")]
        [SettingPropertyGroup("Eligibility and Relationship")]
        public int MinimumConcubineRelation { get; set; }

        /// <summary>
        /// This has no initializer, so it defaults to false, which keeps wanderers married to
        /// someone else out unless the player turns it on.
        /// </summary>
        [SettingPropertyBool(
            "Allow Married Concubines",
            Order = 2,
            RequireRestart = false,
            HintText = "Allow a wanderer married to someone else to become or remain a concubine. A wanderer married directly to the player is always treated as a spouse.")]
        [SettingPropertyGroup("Eligibility and Relationship")]
        public bool AllowMarriedConcubines { get; set; }

        [SettingPropertyInteger(
            "Acceptance Relation Gain",
            0,
            50,
            "+0 relation",
            Order = 3,
            RequireRestart = false,
            HintText = "Relation gained when a wanderer accepts the arrangement.")]
        [SettingPropertyGroup("Eligibility and Relationship")]
        public int AcceptanceRelationGain { get; set; } = 10;

        /// <summary>
        /// The range of -50 to 0 means this setting can only lower relation or leave it unchanged,
        /// never raise it; the default is -10.
        /// </summary>
        [SettingPropertyInteger(
            "Ending Relation Change",
            -50,
            0,
            "0 relation",
            Order = 4,
            RequireRestart = false,
            HintText = "Relation change when the player ends a concubine relationship.")]
        [SettingPropertyGroup("Eligibility and Relationship")]
        public int EndingRelationChange { get; set; } = -10;

        [SettingPropertyBool(
            "Enable Private Moments",
            Order = 0,
            RequireRestart = false,
            HintText = "Add a private-moment dialogue option when speaking with a current concubine.")]
        [SettingPropertyGroup("Private Moments and Children")]
        public bool EnablePrivateMoments { get; set; } = true;

        /// <summary>
        /// The range is 0 to 20, so a private moment never lowers relation; the default is +2.
        /// </summary>
        [SettingPropertyInteger(
            "Private Moment Relation Gain",
            0,
            20,
            "+0 relation",
            Order = 1,
            RequireRestart = false,
            HintText = "Relation gained after a private moment.")]
        [SettingPropertyGroup("Private Moments and Children")]
        public int PrivateMomentRelationGain { get; set; } = 2;

        [SettingPropertyBool(
            "Allow Concubine Pregnancies",
            Order = 2,
            RequireRestart = false,
            HintText = "An eligible female and male can conceive during a private moment. The actual father is preserved in Bannerlord's native pregnancy record.")]
        [SettingPropertyGroup("Private Moments and Children")]
        public bool EnableConcubinePregnancy { get; set; } = true;

        /// <summary>
        /// This is stored as a fraction from 0 to 1, and the "#0%" format displays it as a
        /// percentage. For example, the default 0.30 appears as 30% in the menu.
        /// </summary>
        [SettingPropertyFloatingInteger(
            "Pregnancy Chance per Private Moment",
            0F,
            1F,
            "#0%",
            Order = 3,
            RequireRestart = false,
            HintText = "Chance that an eligible private moment results in pregnancy.")]
        [SettingPropertyGroup("Private Moments and Children")]
        public float PregnancyChance { get; set; } = 0.30F;

        /// <summary>
        /// The range is 18 to 60 years, with a default of 45.
        /// </summary>
        [SettingPropertyInteger(
            "Maximum Pregnancy Age",
            18,
            60,
            "0 years",
            Order = 4,
            RequireRestart = false,
            HintText = "A female hero older than this cannot become pregnant through a concubine private moment.")]
        [SettingPropertyGroup("Private Moments and Children")]
        public int MaximumPregnancyAge { get; set; } = 45;
    }
}
