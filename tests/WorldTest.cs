using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using VikingsStarlevel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// Each test starts in a fresh stand-in world with the plugin loaded, its config in a new folder, and devcommands on.
public abstract class WorldTest
{
    protected readonly Player player;

    protected WorldTest()
    {
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        World.Boot(typeof(Plugin));
        player = Player.m_localPlayer;
        player.SetMaxHealth(10000f);
        Run("devcommands");
    }

    protected static List<string> Run(string line)
    {
        var lines = global::Console.instance.m_lines;
        var count = lines.Count;
        global::Console.instance.TryRunCommand(line);
        return lines.Skip(count).ToList();
    }

    // vsl_spawn, then one frame so the new creature starts.
    protected static Character Spawn(string args)
    {
        var before = Character.GetAllCharacters().ToList();
        Run("vsl_spawn " + args);
        Engine.Advance(0.1f);
        return Character.GetAllCharacters().Except(before).First();
    }

    internal static EliteCreature Elite(Character c) => EliteCreature.Of(c);

    protected static HitData Hit(float blunt, float generic = 0f)
    {
        var hit = new HitData();
        hit.m_damage.m_blunt = blunt;
        hit.m_damage.m_damage = generic;
        return hit;
    }

    // Kills the creature and counts the items it drops.
    protected static int Drops(Character c)
    {
        var before = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Length;
        c.Damage(Hit(0f, 1e6f));
        Assert.True(c.IsDead());
        return UnityEngine.Object.FindObjectsOfType<ItemDrop>().Length - before;
    }
}
