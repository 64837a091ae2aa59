/*
 * Checks the console side: booting the plugin binds its config entries and applies its patches,
 * destroying its object removes them, and the vsl_spawn, vsl_info and vsl_affixes commands answer
 * with the lines Run returns. Each spawn command is followed by one frame of Engine.Advance before
 * the world is inspected.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using VikingsStarlevel;
using Xunit;

namespace Tests;

public class CommandTests : WorldTest
{
    [Fact]
    public void LoadBindsEveryEntryAppliesEveryPatchAndUnloadRemovesThem()
    {
        var file = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
        // The file is written before boot with MaxStars at 50, and after loading the value reads
        // 10, so the stored value is held to ten stars.
        File.WriteAllText(file, "[1 - General]\nMaxStars = 50\n");
        var log = new StringWriter();
        var stdout = System.Console.Out;
        // Console output is captured to find the load message. The finally block restores the real
        // output even if Boot throws.
        System.Console.SetOut(log);
        try { World.Boot(typeof(Plugin)); }
        finally { System.Console.SetOut(stdout); }

        Assert.Contains("Viking's Starlevel 1.0.0 loaded", log.ToString());
        Assert.Equal(10, Plugin.MaxStars.Value);
        var text = File.ReadAllText(file);
        foreach (var section in new[] { "0 - Difficulty", "1 - General", "2 - Star Chances", "3 - Strength", "4 - Affixes", "5 - Affix Strength" })
            Assert.Contains("[" + section + "]", text);
        Assert.All(Affixes.All, a => Assert.Contains("Enable" + a + " = True", text));
        Assert.Equal(16, Plugin.AffixEnabled.Count);
        // Every one of the 16 patched methods owned by the plugin's id is counted.
        Assert.Equal(16, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)));
        Run("devcommands");
        // A command followed by a tab asks for completion, and none of the three may answer as
        // unknown.
        Assert.All(new[] { "vsl_spawn", "vsl_info", "vsl_affixes" }, c => Assert.DoesNotContain("Unknown", Run(c + " \t")[0]));

        UnityEngine.Object.Destroy(Plugin.Instance.gameObject);
        // Destroy only queues the object, so one frame is needed for it to be removed and the
        // unpatching to take effect.
        Engine.Advance(0.1f);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
    }

    [Fact]
    public void AffixListNeedsDevcommandsAndShowsGermanNames()
    {
        Run("devcommands");
        // The same command flips the state: after the first call the listing is refused, and after
        // the second it is given.
        Assert.DoesNotContain(Run("vsl_affixes"), l => l.StartsWith("Fiery"));
        Run("devcommands");
        var lines = Run("vsl_affixes");
        Assert.Equal(16, lines.Count);
        // The second line is Frozen, with its German name in parentheses.
        Assert.Equal("Frozen (Eisig): Attacks deal extra frost damage (slows); resistant to frost. Blue glow.", lines[1]);
    }

    [Fact]
    public void SpawnGivesExactStarsAndAffixesInARow()
    {
        // Affixes may be joined with + and given by German name in any case; "flink" is read as
        // Swift.
        Assert.Equal(new[] { "Spawned 2x Troll with 5 stars, Fiery, Swift" }, Run("vsl_spawn troll 5 Fiery+flink 2"));
        Engine.Advance(0.1f);
        var trolls = Character.GetAllCharacters().Where(c => !c.IsPlayer()).ToList();
        Assert.All(trolls, t =>
        {
            Assert.Equal(6, t.GetLevel());
            Assert.Equal(Affix.Fiery | Affix.Swift, Elite(t).Affixes);
            // Two copies stand 4 m ahead, at x of −1 and 1, so a row is laid out 2 m apart around
            // the centre.
            Assert.Equal(4f, t.transform.position.z, 3);
        });
        Assert.Equal(new[] { -1f, 1f }, trolls.Select(t => t.transform.position.x).OrderBy(x => x));

        Run("vsl_spawn Greyling 12 none 50");
        Run("vsl_spawn Greyling 0 random");
        Engine.Advance(0.1f);
        var greylings = Character.GetAllCharacters().Where(c => c.m_name == "Greyling").ToList();
        // Twelve stars come out as level 11 (ten stars), and 50 copies are held to 20, so together
        // with the random one there are 21.
        Assert.Equal(21, greylings.Count);
        Assert.All(greylings.Take(20), g => Assert.Equal((11, Affix.None), (g.GetLevel(), Elite(g).Affixes)));
        // "random" gives exactly one affix.
        Assert.Single(Affixes.All, a => Elite(greylings[20]).Affixes.Has(a));
    }

    [Fact]
    public void SpawnExplainsBadInputAndCompletesNames()
    {
        Assert.StartsWith("Usage: vsl_spawn", Run("vsl_spawn")[0]);
        Assert.Equal("vsl_spawn: creature 'Wolf' not found (TAB shows names)", Run("vsl_spawn Wolf")[0]);
        Assert.Equal("vsl_spawn: stars must be a number 0-10", Run("vsl_spawn Troll many")[0]);
        Assert.Equal("vsl_spawn: unknown affix 'Bogus' (list: vsl_affixes)", Run("vsl_spawn Troll 3 Fiery,Bogus")[0]);
        // None of the rejected commands spawned anything, so only the player exists.
        Assert.Single(Character.GetAllCharacters());
        // Completion lists the known prefab names in alphabetical order, separated by spaces.
        Assert.Equal("Deer Greyling Hen Troll", Run("vsl_spawn \t")[0]);
    }

    [Fact]
    public void InfoShowsTheLookedAtOrNearestCreature()
    {
        Assert.Equal("vsl_info: no creature in sight or within 15 m", Run("vsl_info")[0]);
        Spawn("Troll 4 Shielded").transform.position = new Vector3(0f, 0f, 16f);
        // A creature 16 m away is out of the 15 m reach.
        Assert.Equal("vsl_info: no creature in sight or within 15 m", Run("vsl_info")[0]);
        Spawn("Troll 4 Shielded");
        // A creature spawned without a position set is found. 2400 is 600 × (3 + 1 × 0.5) for four
        // stars.
        Assert.Equal("Troll: 4 stars, affixes: Shielded, health 2400/2400 (base 600)", Run("vsl_info")[0]);
        player.m_hoveringCreature = Spawn("Deer 0 none");
        // The creature being hovered is chosen over the troll, even though the troll is also in
        // reach.
        Assert.Equal("Deer: 0 stars, affixes: none, health 10/10 (base 10)", Run("vsl_info")[0]);
    }
}
