using System;

namespace VikingsStarlevel
{
    /// <summary>
    /// Stored as int in the ZDO key "vsl_aff". Bits follow the order of Affixes.Name, not of Affixes.All.
    /// </summary>
    [Flags]
    public enum Affix
    {
        None = 0,
        Fiery = 1 << 0, Frozen = 1 << 1, Toxic = 1 << 2, Shocking = 1 << 3, Regenerating = 1 << 4, Shielded = 1 << 5,
        Reflecting = 1 << 6, Unstoppable = 1 << 7, Swift = 1 << 8, Berserker = 1 << 9, Vampiric = 1 << 10, Explosive = 1 << 11,
        Summoner = 1 << 12, Blinking = 1 << 13, Draining = 1 << 14, Crushing = 1 << 15
    }

    public enum DifficultyLevel { VeryEasy, Easy, Normal, Hard, VeryHard }

    /// <summary>
    /// Read by the configuration manager and by Jotunn, which pushes admin-only entries from the server.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}
