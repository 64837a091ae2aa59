/*
 * Provides helpers for the Affix flag set: display names, descriptions, a glow colour, a
 * comma-joined tag list, parsing from text and random rolling. Display names are German or English
 * depending on the game's language preference, which is cached and read again at most every 5
 * seconds of game time. The All array sets the order that Tags, TryParse and Roll walk, so tag
 * lists and roll pools follow that order. Roll reads each affix's enable flag from the Plugin
 * config and keeps at most one elemental affix in its result.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VikingsStarlevel
{
    internal static class Affixes
    {
        private static float nextLangCheck;
        private static bool german;

        // German vs English display names depending on the game language (re-checked every 5 s).
        internal static bool German
        {
            get
            {
                // nextLangCheck starts at 0, so the first read always queries PlayerPrefs. After
                // that, PlayerPrefs is only read again once Time.time reaches the cached deadline.
                if (Time.time >= nextLangCheck)
                {
                    nextLangCheck = Time.time + 5f;
                    german = PlayerPrefs.GetString("language", "English") == "German";
                }
                return german;
            }
        }

        internal static string Name(Affix a)
        {
            return Name(a, German);
        }

        /// <summary>
        /// Matches after trimming, ignoring case, against the enum identifier or the German display
        /// name. Every English display name equals its enum identifier, so English names match too.
        /// For example, "eisig" gives Frozen and " swift " gives Swift.
        /// </summary>
        internal static bool TryParse(string text, out Affix result)
        {
            text = text.Trim();
            foreach (Affix a in All)
            {
                if (string.Equals(text, a.ToString(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(text, Name(a, true), StringComparison.OrdinalIgnoreCase))
                {
                    result = a;
                    return true;
                }
            }
            // When nothing matches, result is Affix.None and the method returns false.
            result = Affix.None;
            return false;
        }

        /// <summary>
        /// The de flag picks German. Values not listed in the switch fall back to their enum text.
        /// </summary>
        internal static string Name(Affix a, bool de)
        {
            switch (a)
            {
                case Affix.Fiery: return de ? "Feurig" : "Fiery";
                case Affix.Frozen: return de ? "Eisig" : "Frozen";
                case Affix.Toxic: return de ? "Giftig" : "Toxic";
                case Affix.Shocking: return de ? "Blitzend" : "Shocking";
                case Affix.Regenerating: return de ? "Regenerierend" : "Regenerating";
                case Affix.Shielded: return de ? "Geschützt" : "Shielded";
                case Affix.Reflecting: return de ? "Spiegelnd" : "Reflecting";
                case Affix.Unstoppable: return de ? "Unaufhaltsam" : "Unstoppable";
                case Affix.Swift: return de ? "Flink" : "Swift";
                case Affix.Berserker: return de ? "Berserker" : "Berserker";
                case Affix.Vampiric: return de ? "Blutsaugend" : "Vampiric";
                case Affix.Explosive: return de ? "Explosiv" : "Explosive";
                case Affix.Summoner: return de ? "Rudelführer" : "Summoner";
                case Affix.Blinking: return de ? "Springend" : "Blinking";
                case Affix.Draining: return de ? "Zehrend" : "Draining";
                case Affix.Crushing: return de ? "Durchschlagend" : "Crushing";
                default: return a.ToString();
            }
        }

        /// <summary>
        /// Descriptions exist only in English. Values not listed in the switch give an empty
        /// string.
        /// </summary>
        internal static string Description(Affix a)
        {
            switch (a)
            {
                case Affix.Fiery: return "Attacks deal extra fire damage; resistant to fire. Orange glow.";
                case Affix.Frozen: return "Attacks deal extra frost damage (slows); resistant to frost. Blue glow.";
                case Affix.Toxic: return "Attacks deal extra poison damage; resistant to poison. Green glow.";
                case Affix.Shocking: return "Attacks deal extra lightning damage; resistant to lightning. Violet glow.";
                case Affix.Regenerating: return "Regenerates health every second.";
                case Affix.Shielded: return "Takes less damage from all sources.";
                case Affix.Reflecting: return "Reflects part of the physical damage back to the attacker.";
                case Affix.Unstoppable: return "Cannot be staggered or knocked back.";
                case Affix.Swift: return "Moves faster.";
                case Affix.Berserker: return "Deals more damage the more health it has lost.";
                case Affix.Vampiric: return "Heals itself for part of the damage it deals.";
                case Affix.Draining: return "Every hit also drains stamina, even when blocked. Yellow-green glow.";
                case Affix.Crushing: return "Attacks cannot be blocked or parried and stagger and push much harder. Brown-orange glow.";
                case Affix.Explosive: return "Explodes shortly after death.";
                case Affix.Summoner: return "Calls helpers of its own kind once when badly hurt.";
                case Affix.Blinking: return "Teleports next to its target from time to time.";
                default: return "";
            }
        }

        /// <summary>
        /// Checks run in a fixed priority order and the first match decides the colour. A set
        /// holding both Frozen and Vampiric glows blue. A set with none of the checked affixes,
        /// such as Swift alone, gets the pale warm fallback colour.
        /// </summary>
        internal static Color GlowColor(Affix set)
        {
            if (set.Has(Affix.Fiery)) return new Color(1f, 0.45f, 0.1f);
            if (set.Has(Affix.Frozen)) return new Color(0.35f, 0.7f, 1f);
            if (set.Has(Affix.Toxic)) return new Color(0.4f, 1f, 0.25f);
            if (set.Has(Affix.Shocking)) return new Color(0.75f, 0.45f, 1f);
            if (set.Has(Affix.Vampiric) || set.Has(Affix.Berserker)) return new Color(0.9f, 0.1f, 0.15f);
            if (set.Has(Affix.Explosive)) return new Color(1f, 0.8f, 0.2f);
            if (set.Has(Affix.Crushing)) return new Color(0.8f, 0.45f, 0.2f);
            if (set.Has(Affix.Draining)) return new Color(0.7f, 0.9f, 0.2f);
            return new Color(1f, 0.95f, 0.8f);
        }

        /// <summary>
        /// Walks All rather than the bits of the set, so names come out in All's order and in the
        /// current language. An empty set gives an empty string.
        /// </summary>
        internal static string Tags(Affix set)
        {
            var names = new List<string>();
            foreach (Affix a in All)
            {
                if (set.Has(a))
                {
                    names.Add(Name(a));
                }
            }
            return string.Join(", ", names);
        }

        // at most one elemental affix
        internal const Affix Elemental = Affix.Fiery | Affix.Frozen | Affix.Toxic | Affix.Shocking;

        /// <summary>
        /// This order decides tag order, which affix TryParse matches first, and the pool indices
        /// that Roll draws from.
        /// </summary>
        internal static readonly Affix[] All = new[]
        {
            Affix.Fiery, Affix.Frozen, Affix.Toxic, Affix.Shocking, Affix.Regenerating, Affix.Shielded,
            Affix.Reflecting, Affix.Unstoppable, Affix.Swift, Affix.Berserker, Affix.Vampiric, Affix.Draining, Affix.Crushing, Affix.Explosive,
            Affix.Summoner, Affix.Blinking
        };

        /// <summary>
        /// True when any bit of a is in set. With a multi-bit mask such as Elemental, this tests
        /// for overlap, not for containment.
        /// </summary>
        internal static bool Has(this Affix set, Affix a)
        {
            return (set & a) != 0;
        }

        // picks `count` distinct random affixes (at most one elemental one) that are enabled in the config
        internal static Affix Roll(int count, System.Random rnd)
        {
            // Each pass rebuilds the pool from the enabled affixes not yet chosen, so the picks
            // are distinct.
            Affix result = Affix.None;
            var pool = new List<Affix>();
            for (int i = 0; i < count; i++)
            {
                pool.Clear();
                foreach (Affix a in All)
                {
                    if (result.Has(a) || !Plugin.AffixEnabled[a].Value)
                    {
                        continue;
                    }
                    // Once one elemental affix is in the result, every other elemental affix is
                    // left out of later pools.
                    if ((a & Elemental) != 0 && (result & Elemental) != 0)
                    {
                        continue;
                    }
                    pool.Add(a);
                }
                // Stops early when nothing is left, so the result can hold fewer than count
                // affixes. For example, with count 2 and only Fiery and Frozen enabled, picking
                // Fiery first leaves an empty pool. A count of 0 or less returns None.
                if (pool.Count == 0)
                {
                    break;
                }
                result |= pool[rnd.Next(pool.Count)];
            }
            return result;
        }
    }
}
