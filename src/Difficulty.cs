/*
 * Works out effective tuning values by combining Plugin config entries with a per-difficulty
 * preset of multipliers, caps and an affix-threshold shift. The preset is built again on every
 * property read from the current DifficultyPreset value, so a config change takes effect on the
 * next read. Any level not listed in the switch uses the neutral preset.
 */
using UnityEngine;

// Combines the config values with the selected difficulty level.
namespace VikingsStarlevel
{
    internal static class Difficulty
    {
        private struct Preset
        {
            public float Chance, MaxChance, LowAffix, Health, Damage, Loot;
            public int MaxStars;
            /// <summary>
            /// The shift is added to each affix star threshold. VeryEasy adds 2, so affixes need
            /// more stars; Hard and VeryHard subtract 1.
            /// </summary>
            public int AffixShift;        // affix thresholds move toward lower stars with higher difficulty
        }

        private static Preset Current
        {
            get
            {
                switch (Plugin.DifficultyPreset.Value)
                {
                    case DifficultyLevel.VeryEasy:
                        return new Preset { Chance = 0.4f, MaxChance = 0.6f, LowAffix = 0.5f, Health = 0.6f, Damage = 0.6f, Loot = 0.8f, MaxStars = 5, AffixShift = 2 };
                    case DifficultyLevel.Easy:
                        return new Preset { Chance = 0.7f, MaxChance = 0.8f, LowAffix = 0.75f, Health = 0.8f, Damage = 0.8f, Loot = 0.9f, MaxStars = 7, AffixShift = 1 };
                    case DifficultyLevel.Hard:
                        return new Preset { Chance = 1.4f, MaxChance = 1.15f, LowAffix = 1.5f, Health = 1.25f, Damage = 1.25f, Loot = 1.1f, MaxStars = 10, AffixShift = -1 };
                    case DifficultyLevel.VeryHard:
                        return new Preset { Chance = 2.0f, MaxChance = 1.3f, LowAffix = 2.5f, Health = 1.5f, Damage = 1.5f, Loot = 1.25f, MaxStars = 10, AffixShift = -1 };
                    default:
                        return new Preset { Chance = 1f, MaxChance = 1f, LowAffix = 1f, Health = 1f, Damage = 1f, Loot = 1f, MaxStars = 10 };
                }
            }
        }

        internal static float ChanceFactor { get { return Current.Chance; } }
        /// <summary>
        /// Capped at 0.95. For example, a config value of 0.8 times VeryHard's 1.3 gives 1.04,
        /// which becomes 0.95.
        /// </summary>
        internal static float MaxChance { get { return Mathf.Min(0.95f, Plugin.MaxChance.Value * Current.MaxChance); } }
        /// <summary>
        /// The smaller of the config value and the preset cap wins, so VeryEasy never goes above 5
        /// stars.
        /// </summary>
        internal static int MaxStars { get { return Mathf.Min(Plugin.MaxStars.Value, Current.MaxStars); } }
        internal static float HealthPerStar { get { return Plugin.HealthPerExtraStar.Value * Current.Health; } }
        internal static float DamagePerStar { get { return Plugin.DamagePerExtraStar.Value * Current.Damage; } }
        internal static float LootFactor { get { return Current.Loot; } }
        /// <summary>
        /// The product is clamped to the range 0 to 1.
        /// </summary>
        internal static float LowStarAffixChance { get { return Mathf.Clamp01(Plugin.LowStarAffixChance.Value * Current.LowAffix); } }
        /// <summary>
        /// Thresholds are clamped to the range 1 to 11. For example, a configured 3 becomes 5 on
        /// VeryEasy and 2 on Hard. Since vsl_spawn clamps stars to 10, a threshold of 11 is never
        /// reached through that command.
        /// </summary>
        internal static int FirstAffixStars { get { return Mathf.Clamp(Plugin.FirstAffixStars.Value + Current.AffixShift, 1, 11); } }
        internal static int SecondAffixStars { get { return Mathf.Clamp(Plugin.SecondAffixStars.Value + Current.AffixShift, 1, 11); } }
        internal static int ThirdAffixStars { get { return Mathf.Clamp(Plugin.ThirdAffixStars.Value + Current.AffixShift, 1, 11); } }
    }
}
