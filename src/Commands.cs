/*
 * Registers three cheat-only console commands through Jotunn's CommandManager and holds shared
 * helpers for output and prefab lookup. vsl_spawn finds a creature prefab, parses stars, affixes
 * and count, and places copies in a row in front of the player. For each copy it sets the level
 * and writes "vsl_aff" and "vsl_init" to the copy's ZDO. vsl_info picks the hovered creature, or
 * else the nearest living non-player one, and reports its stars, affixes from EliteCreature and
 * health. vsl_affixes prints each affix with its German name and description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

// Console commands for testing (enabled by cheats).
namespace VikingsStarlevel
{
    internal static class Commands
    {
        internal static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new SpawnCommand());
            CommandManager.Instance.AddConsoleCommand(new InfoCommand());
            CommandManager.Instance.AddConsoleCommand(new AffixListCommand());
        }

        internal static void Print(string text)
        {
            // Output goes to both the console and the top-left HUD message. Either one is skipped
            // when its instance is null.
            Console.instance?.Print(text);
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, text);
        }

        /// <summary>
        /// Tries an exact GetPrefab lookup first, then a case-insensitive scan of all prefabs. Only
        /// prefabs with a Character component count as a match. Returns null when the scene is not
        /// loaded or nothing matches.
        /// </summary>
        internal static GameObject FindCreaturePrefab(string name)
        {
            if (ZNetScene.instance == null)
            {
                return null;
            }
            GameObject direct = ZNetScene.instance.GetPrefab(name);
            if (direct != null && direct.GetComponent<Character>() != null)
            {
                return direct;
            }
            foreach (GameObject p in ZNetScene.instance.m_prefabs)
            {
                if (p != null && string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase)
                    && p.GetComponent<Character>() != null)
                {
                    return p;
                }
            }
            return null;
        }

        internal static List<string> CreatureNames()
        {
            if (ZNetScene.instance == null)
            {
                return new List<string>();
            }
            // Feeds tab completion for vsl_spawn. Keeps prefabs that have a Character but no
            // Player component, sorted by name.
            return ZNetScene.instance.m_prefabs
                .Where(p => p != null && p.GetComponent<Character>() != null && p.GetComponent<Player>() == null)
                .Select(p => p.name)
                .OrderBy(n => n)
                .ToList();
        }
    }

    internal class SpawnCommand : ConsoleCommand
    {
        public override string Name => "vsl_spawn";
        public override string Help => "[creature] [stars 0-10] [affixes: Fiery,Swift | random | none] [count] - spawn an enemy with exact stars and affixes";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Commands.Print("vsl_spawn: no local player");
                return;
            }
            if (args.Length < 1)
            {
                Commands.Print("Usage: vsl_spawn Troll 5 Explosive,Swift 1   (affixes: vsl_affixes)");
                return;
            }
            GameObject prefab = Commands.FindCreaturePrefab(args[0]);
            if (prefab == null)
            {
                Commands.Print("vsl_spawn: creature '" + args[0] + "' not found (TAB shows names)");
                return;
            }
            // Stars default to 3 when not given. A non-numeric value stops the command, and a
            // value out of range is clamped, so "15" becomes 10.
            int stars = 3;
            if (args.Length >= 2 && !int.TryParse(args[1], out stars))
            {
                Commands.Print("vsl_spawn: stars must be a number 0-10");
                return;
            }
            stars = Mathf.Clamp(stars, 0, 10);

            Affix affix = Affix.None;
            bool randomAffix = false;
            if (args.Length >= 3)
            {
                string a = args[2].Trim();
                // "zufall" and "keine" are accepted as synonyms for "random" and "none".
                if (a.Equals("random", StringComparison.OrdinalIgnoreCase) || a.Equals("zufall", StringComparison.OrdinalIgnoreCase))
                {
                    randomAffix = true;
                }
                else if (!a.Equals("none", StringComparison.OrdinalIgnoreCase) && !a.Equals("keine", StringComparison.OrdinalIgnoreCase))
                {
                    // Affix names may be separated by commas, semicolons or plus signs. A single
                    // unknown name stops the command before anything is spawned.
                    foreach (string part in a.Split(new[] { ',', ';', '+' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (!Affixes.TryParse(part, out Affix one))
                        {
                            Commands.Print("vsl_spawn: unknown affix '" + part + "' (list: vsl_affixes)");
                            return;
                        }
                        affix |= one;
                    }
                }
            }

            int count = 1;
            // Unlike stars, an unreadable count silently becomes 1. It is then clamped to the
            // range 1 to 20.
            if (args.Length >= 4 && !int.TryParse(args[3], out count))
            {
                count = 1;
            }
            count = Mathf.Clamp(count, 1, 20);

            for (int i = 0; i < count; i++)
            {
                // Each copy is placed 4 m ahead and 0.5 m up. Copies are spaced 2 m apart
                // sideways, centred on the player: with count 3, the offsets are -2, 0 and +2 m.
                // Each copy is rotated to face the player.
                Vector3 pos = player.transform.position + player.transform.forward * 4f
                              + player.transform.right * ((i - (count - 1) * 0.5f) * 2f)
                              + Vector3.up * 0.5f;
                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-player.transform.forward));
                Character ch = go.GetComponent<Character>();
                ZNetView view = go.GetComponent<ZNetView>();
                // A copy without a Character, a ZNetView or a ZDO is skipped, but it is still
                // counted in the final message.
                if (ch == null || view == null || view.GetZDO() == null)
                {
                    continue;
                }
                Affix set = affix;
                // Each copy rolls its own affixes. It gets 3 at or above ThirdAffixStars, 2 at or
                // above SecondAffixStars, and otherwise 1, even at 0 stars.
                if (randomAffix)
                {
                    set = Affixes.Roll(stars >= Difficulty.ThirdAffixStars ? 3 : stars >= Difficulty.SecondAffixStars ? 2 : 1,
                        new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue)));
                }
                // The game level is stars plus one, so 5 stars means level 6.
                ch.SetLevel(stars + 1);
                // The affix flags are stored as an int, and the init flag is set alongside them on
                // the networked object.
                view.GetZDO().Set("vsl_aff", (int)set);
                view.GetZDO().Set("vsl_init", true);
            }

            // The message shows the affixes that were asked for; it does not list the ones rolled
            // for each copy.
            string affLabel = randomAffix ? "random affixes" : (affix == Affix.None ? "no affixes" : Affixes.Tags(affix));
            Commands.Print("Spawned " + count + "x " + prefab.name + " with " + stars + " stars, " + affLabel);
        }

        public override List<string> CommandOptionList()
        {
            return Commands.CreatureNames();
        }
    }

    internal class InfoCommand : ConsoleCommand
    {
        public override string Name => "vsl_info";
        public override string Help => "show stars, affixes and health of the enemy you look at (or the nearest within 15 m)";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // A hovered creature comes first. Otherwise the nearest living non-player creature
            // strictly within 15 m is used.
            Character target = player.GetHoverCreature();
            if (target == null)
            {
                float best = 15f;
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c == player || c.IsPlayer() || c.IsDead())
                    {
                        continue;
                    }
                    float d = Vector3.Distance(c.transform.position, player.transform.position);
                    if (d < best)
                    {
                        best = d;
                        target = c;
                    }
                }
            }
            if (target == null)
            {
                Commands.Print("vsl_info: no creature in sight or within 15 m");
                return;
            }
            // EliteCreature.Of can return null, which is shown as "-". Stars are shown as level
            // minus one.
            EliteCreature e = EliteCreature.Of(target);
            string aff = e == null ? "-" : (e.Affixes == Affix.None ? "none" : Affixes.Tags(e.Affixes));
            string minion = e != null && e.IsMinion ? ", summoned helper (no loot)" : "";
            Commands.Print(Utils.GetPrefabName(target.gameObject) + ": " + (target.GetLevel() - 1) + " stars, affixes: " + aff
                + ", health " + Mathf.RoundToInt(target.GetHealth()) + "/" + Mathf.RoundToInt(target.GetMaxHealth())
                + " (base " + Mathf.RoundToInt(target.GetMaxHealthBase()) + ")" + minion);
        }
    }

    internal class AffixListCommand : ConsoleCommand
    {
        public override string Name => "vsl_affixes";
        public override string Help => "list all affix names for vsl_spawn";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            foreach (Affix a in Affixes.All)
            {
                // Lists affixes in All's order, with the enum name and the German name, whatever
                // the game language is.
                Console.instance?.Print(a + " (" + Affixes.Name(a, true) + "): " + Affixes.Description(a));
            }
        }
    }
}
