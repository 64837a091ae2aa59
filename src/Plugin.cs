/*
 * Sets up the Viking's Starlevel plugin under BepInEx. On Awake it binds every setting into
 * internal static ConfigEntry fields for the rest of the assembly, then applies all Harmony
 * patches in the assembly and registers the commands. Settings built through Desc carry Jotunn's
 * admin-only flag, so they follow the server, while entries built with a plain ConfigDescription
 * stay per client. The static fields are null until Awake has run. OnDestroy removes the patches
 * again, and IsExcluded checks a prefab name against the comma-separated exclusion list.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;

namespace VikingsStarlevel
{
    /// <summary>
    /// Jotunn refuses connections where server and client do not both run the mod with the same
    /// major and minor version, so 1.0.x builds stay compatible with each other. The
    /// synchronization mode makes the admin-only entries bound below follow Jotunn's admin rules.
    /// </summary>
    [BepInPlugin(Guid, "Viking's Starlevel", Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id in Awake, so UnpatchSelf removes exactly the patches
        /// registered under it.
        /// </summary>
        public const string Guid = "de.galreren.vikingsstarlevel";
        public const string Version = "1.0.0";
        /// <summary>
        /// Set at the start of Awake and null before that, as is Log.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Filled in Awake with one switch per affix in Affixes.All, keyed by the affix value.
        /// </summary>
        internal static readonly Dictionary<Affix, ConfigEntry<bool>> AffixEnabled = new();

        internal static ConfigEntry<DifficultyLevel> DifficultyPreset;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> MaxStars;
        internal static ConfigEntry<bool> AffectPassive;
        internal static ConfigEntry<string> Excluded;
        internal static ConfigEntry<string> StarSymbol;
        internal static ConfigEntry<bool> ShowAffixNames;
        internal static ConfigEntry<bool> Glow;
        internal static ConfigEntry<bool> ElementParticles;
        internal static ConfigEntry<bool> ColoredName;
        internal static ConfigEntry<bool> CustomStars;
        internal static ConfigEntry<bool> AffixIcons;
        internal static ConfigEntry<bool> ShowLegend;
        internal static ConfigEntry<float> HudStarSize;
        internal static ConfigEntry<float> HudIconSize;
        internal static ConfigEntry<float> HudOffsetX;
        internal static ConfigEntry<float> HudOffsetY;
        /// <summary>
        /// The star-chance inputs are kept as separate entries so each can be tuned alone. How they
        /// are summed against MaxChance is not decided in this class.
        /// </summary>
        internal static ConfigEntry<float> BaseChance, ChancePerBiome, ChancePerKm, ChancePerBoss, ChancePer10Days, MaxChance;
        internal static ConfigEntry<float> HealthPerExtraStar, DamagePerExtraStar, LootPerExtraStar, LootPerAffix;
        internal static ConfigEntry<int> FirstAffixStars, SecondAffixStars, ThirdAffixStars;
        internal static ConfigEntry<float> LowStarAffixChance;
        /// <summary>
        /// The elemental settings are shared by all four elemental affixes named in their
        /// descriptions.
        /// </summary>
        internal static ConfigEntry<float> ElementalDamage, ElementalResist, RegenPercent, ShieldReduction, ReflectPercent;
        internal static ConfigEntry<float> SwiftMultiplier, BerserkerMax, VampiricPercent;
        internal static ConfigEntry<float> ExplosionBaseDamage, ExplosionPerStar, ExplosionRadius, BlinkCooldown;
        internal static ConfigEntry<float> DrainStamina, DrainPerStar, CrushingStagger;
        /// <summary>
        /// Frozen uses four entries: a base duration, seconds added per star, the speed factor
        /// while slowed, and the share that still applies against frost resistance.
        /// </summary>
        internal static ConfigEntry<float> FrozenSlowSeconds, FrozenSlowPerStar, FrozenSpeedFactor, FrozenResistantShare;
        // how many helpers a summoner calls once below 50 % health
        internal static ConfigEntry<int> SummonCount;

        /// <summary>
        /// Kept so OnDestroy can undo this plugin's patches. It stays null if Awake fails before
        /// creating it, which is why OnDestroy uses the null-conditional call.
        /// </summary>
        private Harmony harmony;

        /// <summary>
        /// Attaches Jotunn's IsAdminOnly attribute, so only admins may change the entry and clients
        /// take the server's value. A null range leaves the value unrestricted.
        /// </summary>
        private ConfigDescription Desc(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        private void Awake()
        {
            // Assigned before any binding so code reached later in Awake can already use Instance
            // and Log.
            Instance = this;
            Log = Logger;

            // BepInEx orders sections by name when writing the config file, so the numeric
            // prefixes keep the sections in this order.
            DifficultyPreset = Config.Bind("0 - Difficulty", "Difficulty", DifficultyLevel.Normal,
                Desc("VeryEasy: few starred enemies, max 5 stars, much weaker.\n"
                   + "Easy: fewer starred enemies, max 7 stars, weaker.\n"
                   + "Normal: values from the sections below.\n"
                   + "Hard: more starred enemies, stronger, affixes earlier.\n"
                   + "VeryHard: many starred enemies, much stronger, many affixes."));
            // Per its description, this switch only affects creatures loaded after the change, not
            // ones already spawned.
            Enabled = Config.Bind("1 - General", "Enabled", true,
                Desc("Enable extra stars and affixes for newly loaded creatures."));
            MaxStars = Config.Bind("1 - General", "MaxStars", 10,
                Desc("Highest possible star count (vanilla: 2).", new AcceptableValueRange<int>(0, 10)));
            AffectPassive = Config.Bind("1 - General", "AffectPassiveAnimals", false,
                Desc("Also give stars/affixes to passive animals (deer, hares ...)."));
            Excluded = Config.Bind("1 - General", "ExcludedCreatures",
                "Hen,Chicken,Lox_Calf,Wolf_cub,Asksvin_hatchling,Bat",
                Desc("Comma-separated prefab names that never get extra stars or affixes."));
            // From here to ShowLegend the entries use a plain ConfigDescription without the admin
            // attribute, so each player sets them locally.
            StarSymbol = Config.Bind("1 - General", "StarSymbol", "*", new ConfigDescription(
                "Symbol behind the star count above enemies with more than 2 stars (client only)."));
            ShowAffixNames = Config.Bind("1 - General", "ShowAffixNames", true, new ConfigDescription(
                "Show affix names next to the enemy name (client only)."));
            Glow = Config.Bind("1 - General", "AffixGlow", true, new ConfigDescription(
                "Coloured glow around enemies with affixes (client only)."));
            ElementParticles = Config.Bind("1 - General", "ElementParticles", true, new ConfigDescription(
                "Fiery/Frozen/Toxic/Shocking enemies show the vanilla burning/frost/poison/lightning particles (client only)."));
            ColoredName = Config.Bind("1 - General", "ColoredName", true, new ConfigDescription(
                "Show the whole name of enemies with affixes in the affix colour (client only)."));
            CustomStars = Config.Bind("1 - General", "CustomStars", true, new ConfigDescription(
                "Show real stars (1-10) at the enemy health bar, coloured by strength: 1-2 gold, 3-5 orange, 6-8 red, 9-10 violet. Replaces the star count text there (client only)."));
            AffixIcons = Config.Bind("1 - General", "AffixIcons", true, new ConfigDescription(
                "Show a small icon per affix next to the stars at the enemy health bar. Replaces the affix names in brackets there (client only)."));
            // BepInEx clamps values outside the given range, so a config file with 100 for this
            // entry ends up at 40.
            HudStarSize = Config.Bind("1 - General", "HudStarSize", 14f,
                new ConfigDescription("Size of the stars at the health bar in pixels (client only).", new AcceptableValueRange<float>(6f, 40f)));
            HudIconSize = Config.Bind("1 - General", "HudIconSize", 20f,
                new ConfigDescription("Size of the affix icons at the health bar in pixels (client only).", new AcceptableValueRange<float>(8f, 48f)));
            HudOffsetX = Config.Bind("1 - General", "HudOffsetX", 0f,
                new ConfigDescription("Moves stars and icons sideways in pixels (client only, for newly shown health bars).", new AcceptableValueRange<float>(-200f, 200f)));
            HudOffsetY = Config.Bind("1 - General", "HudOffsetY", 0f,
                new ConfigDescription("Moves stars and icons up/down in pixels (client only, for newly shown health bars).", new AcceptableValueRange<float>(-200f, 200f)));
            ShowLegend = Config.Bind("1 - General", "ShowLegend", true, new ConfigDescription(
                "Adds a legend of the star colours and affix icons to the compendium (inventory -> compendium, below the message log). Client only."));

            // The range limits a single setting to between 0 and 1. The cap on the combined chance
            // comes from MaxChance further below.
            BaseChance = Config.Bind("2 - Star Chances", "BaseChance", 0.05f,
                Desc("Chance for each additional star everywhere. Extra stars are added on top of "
                   + "the vanilla stars (a vanilla 2-star enemy with one extra star has 3).",
                    new AcceptableValueRange<float>(0f, 1f)));
            // With the default 0.03, a Plains creature at tier 4 gets 4 × 0.03 = 0.12 added, by
            // the tier table in the description.
            ChancePerBiome = Config.Bind("2 - Star Chances", "ChancePerBiomeTier", 0.03f,
                Desc("Extra chance per biome tier (Meadows 0, Black Forest 1, Swamp/Ocean 2, "
                   + "Mountain 3, Plains 4, Mistlands 5, Ashlands 6, Deep North 7).",
                    new AcceptableValueRange<float>(0f, 0.5f)));
            ChancePerKm = Config.Bind("2 - Star Chances", "ChancePerKm", 0.01f,
                Desc("Extra chance per 1000 m distance from the world centre.",
                    new AcceptableValueRange<float>(0f, 0.5f)));
            ChancePerBoss = Config.Bind("2 - Star Chances", "ChancePerBoss", 0.02f,
                Desc("Extra chance per defeated boss (global key).",
                    new AcceptableValueRange<float>(0f, 0.5f)));
            ChancePer10Days = Config.Bind("2 - Star Chances", "ChancePer10Days", 0.005f,
                Desc("Extra chance per 10 in-game days.",
                    new AcceptableValueRange<float>(0f, 0.5f)));
            // The upper bound of 0.95 keeps the cap below 1, so even with every bonus a further
            // star never becomes certain.
            MaxChance = Config.Bind("2 - Star Chances", "MaxChance", 0.6f,
                Desc("Upper limit for the chance per additional star.",
                    new AcceptableValueRange<float>(0f, 0.95f)));

            // Strength scaling starts only above 2 stars, so a vanilla 0 to 2 star creature is
            // unaffected by these four values apart from LootPerAffix.
            HealthPerExtraStar = Config.Bind("3 - Strength", "HealthPerExtraStar", 0.5f,
                Desc("Extra base health per star above 2 (vanilla 2 stars = 3x health).",
                    new AcceptableValueRange<float>(0f, 5f)));
            DamagePerExtraStar = Config.Bind("3 - Strength", "DamagePerExtraStar", 0.2f,
                Desc("Extra damage factor per star above 2 (vanilla 2 stars = 2x damage).",
                    new AcceptableValueRange<float>(0f, 5f)));
            LootPerExtraStar = Config.Bind("3 - Strength", "LootPerExtraStar", 0.5f,
                Desc("Extra loot per star above 2 (vanilla doubling is capped at 2 stars).",
                    new AcceptableValueRange<float>(0f, 5f)));
            LootPerAffix = Config.Bind("3 - Strength", "LootPerAffix", 0.25f,
                Desc("Extra loot per affix.",
                    new AcceptableValueRange<float>(0f, 5f)));

            // Each threshold is range-checked on its own; nothing here checks that First ≤ Second
            // ≤ Third. The second and third thresholds accept 11, one above the highest MaxStars
            // value of 10.
            FirstAffixStars = Config.Bind("4 - Affixes", "FirstAffixAtStars", 3,
                Desc("Star count from which an enemy always has 1 affix.",
                    new AcceptableValueRange<int>(1, 10)));
            SecondAffixStars = Config.Bind("4 - Affixes", "SecondAffixAtStars", 6,
                Desc("Star count from which an enemy has 2 affixes.",
                    new AcceptableValueRange<int>(1, 11)));
            ThirdAffixStars = Config.Bind("4 - Affixes", "ThirdAffixAtStars", 9,
                Desc("Star count from which an enemy has 3 affixes.",
                    new AcceptableValueRange<int>(1, 11)));
            LowStarAffixChance = Config.Bind("4 - Affixes", "LowStarAffixChance", 0.04f,
                Desc("Chance that an enemy below FirstAffixAtStars still gets 1 affix.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Binds one switch per affix. The key is "Enable" followed by the enum value's name,
            // so renaming an enum member changes the key and leaves the old entry behind in
            // existing config files.
            foreach (Affix a in Affixes.All)
            {
                AffixEnabled[a] = Config.Bind("4 - Affixes", "Enable" + a, true, Desc(Affixes.Description(a)));
            }

            // The affix-strength entries are all admin-only, like the chance and strength
            // sections.
            ElementalDamage = Config.Bind("5 - Affix Strength", "ElementalDamage", 0.4f,
                Desc("Fiery/Frozen/Toxic/Shocking: share of physical damage added as element.",
                    new AcceptableValueRange<float>(0f, 3f)));
            ElementalResist = Config.Bind("5 - Affix Strength", "ElementalResist", 0.75f,
                Desc("Elemental enemies take this much less damage of their own element.",
                    new AcceptableValueRange<float>(0f, 1f)));
            RegenPercent = Config.Bind("5 - Affix Strength", "RegenerationPerSecond", 0.02f,
                Desc("Regenerating: share of max health healed per second.",
                    new AcceptableValueRange<float>(0f, 0.2f)));
            ShieldReduction = Config.Bind("5 - Affix Strength", "ShieldedReduction", 0.35f,
                Desc("Shielded: damage reduction.",
                    new AcceptableValueRange<float>(0f, 0.9f)));
            ReflectPercent = Config.Bind("5 - Affix Strength", "ReflectPercent", 0.3f,
                Desc("Reflecting: share of physical damage reflected to the attacker.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // The lower bound of 1 means Swift can never make a creature slower.
            SwiftMultiplier = Config.Bind("5 - Affix Strength", "SwiftSpeed", 1.4f,
                Desc("Swift: movement speed multiplier.",
                    new AcceptableValueRange<float>(1f, 3f)));
            BerserkerMax = Config.Bind("5 - Affix Strength", "BerserkerMaxBonus", 1f,
                Desc("Berserker: extra damage at (almost) zero health, scales with missing health.",
                    new AcceptableValueRange<float>(0f, 5f)));
            VampiricPercent = Config.Bind("5 - Affix Strength", "VampiricPercent", 0.3f,
                Desc("Vampiric: share of dealt damage healed.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // With the defaults, a 5-star explosive enemy would reach 30 + 5 × 8 = 70, assuming
            // the per-star value is applied per star in full.
            ExplosionBaseDamage = Config.Bind("5 - Affix Strength", "ExplosionBaseDamage", 30f,
                Desc("Explosive: base damage of the death explosion.",
                    new AcceptableValueRange<float>(0f, 500f)));
            ExplosionPerStar = Config.Bind("5 - Affix Strength", "ExplosionDamagePerStar", 8f,
                Desc("Explosive: extra damage per star.",
                    new AcceptableValueRange<float>(0f, 100f)));
            ExplosionRadius = Config.Bind("5 - Affix Strength", "ExplosionRadius", 5f,
                Desc("Explosive: radius in metres.",
                    new AcceptableValueRange<float>(1f, 15f)));
            // The range of 1 to 5 means the affix always calls at least one helper.
            SummonCount = Config.Bind("5 - Affix Strength", "SummonCount", 2,
                Desc("Summoner: helpers called once below 50 % health.",
                    new AcceptableValueRange<int>(1, 5)));
            BlinkCooldown = Config.Bind("5 - Affix Strength", "BlinkCooldown", 12f,
                Desc("Blinking: seconds between teleports to its target.",
                    new AcceptableValueRange<float>(3f, 60f)));
            // With the defaults, a 4-star draining hit would take 15 + 4 × 2 = 23 stamina, if the
            // per-star value is added per star.
            DrainStamina = Config.Bind("5 - Affix Strength", "DrainingStamina", 15f,
                Desc("Draining: stamina drained per hit.",
                    new AcceptableValueRange<float>(0f, 100f)));
            DrainPerStar = Config.Bind("5 - Affix Strength", "DrainingStaminaPerStar", 2f,
                Desc("Draining: extra stamina drained per star.",
                    new AcceptableValueRange<float>(0f, 20f)));
            // With the defaults, a 5-star frozen enemy's slow would last 3 + 5 × 0.3 = 4.5
            // seconds, taken down to the resistant share against frost resistance.
            FrozenSlowSeconds = Config.Bind("5 - Affix Strength", "FrozenSlowSeconds", 3f,
                Desc("Frozen: every hit freezes (slows) the target for this many seconds (vanilla frost would last only a fraction of a second).",
                    new AcceptableValueRange<float>(0f, 20f)));
            FrozenSlowPerStar = Config.Bind("5 - Affix Strength", "FrozenSlowPerStar", 0.3f,
                Desc("Frozen: extra freeze seconds per star.",
                    new AcceptableValueRange<float>(0f, 5f)));
            FrozenSpeedFactor = Config.Bind("5 - Affix Strength", "FrozenSpeedFactor", 0.5f,
                Desc("Frozen: movement speed while frozen (0.5 = half speed).",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            FrozenResistantShare = Config.Bind("5 - Affix Strength", "FrozenResistantShare", 0.5f,
                Desc("Frozen: share of the slow that still applies with frost resistance (0 = none, 1 = full)." +
                     " Frost immunity always prevents it.", new AcceptableValueRange<float>(0f, 1f)));
            CrushingStagger = Config.Bind("5 - Affix Strength", "CrushingStagger", 2f,
                Desc("Crushing: multiplier for stagger and knockback of its hits.",
                    new AcceptableValueRange<float>(1f, 5f)));

            // Patching and command registration happen after every entry is bound, so code reached
            // through them finds the static fields already set.
            harmony = new Harmony(Guid);
            // Applies every Harmony patch class found in this plugin's own assembly.
            harmony.PatchAll(typeof(Plugin).Assembly);
            Commands.Register();
            Log.LogInfo("Viking's Starlevel " + Version + " loaded");
        }

        private void OnDestroy()
        {
            // Removes only the patches registered under this plugin's Harmony id.
            harmony?.UnpatchSelf();
        }

        /// <summary>
        /// The list is split again on every call, so an edited ExcludedCreatures value applies
        /// without a restart. Empty pieces from doubled commas are dropped, and each name is
        /// trimmed and compared ordinally, ignoring case. For example, "Hen, Chicken" and prefab
        /// "chicken": the second piece trims to "Chicken", matches, and the method returns true. An
        /// empty list or a null prefab gives false.
        /// </summary>
        internal static bool IsExcluded(string prefab)
        {
            foreach (string s in Excluded.Value.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.Equals(s.Trim(), prefab, System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
