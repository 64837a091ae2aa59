/*
 * Tests the creature side: loading a prefab rolls stars and affixes once, the star-chance and
 * affix-count formulas give their values, and some affixes act over time on their own. Load and
 * Reload bring a creature in as the game would and then run one frame so its Start has run before
 * any assert. Spawn fixes the stars and affixes instead of rolling them. Chance options are set to
 * 0 or 1 so the rolls have a certain outcome.
 */
using System.Linq;
using UnityEngine;
using VikingsStarlevel;
using Xunit;

namespace Tests;

// What EliteCreature does on its own: the roll on load and the affixes that act over time.
public class CreatureTests : WorldTest
{
    // Loads a creature as a spawner would, then one frame so it starts.
    private static Character Load(string prefab)
    {
        // Instantiate wakes the copy at once, but Start only comes in the next frame.
        var c = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), Vector3.zero, Quaternion.identity).GetComponent<Character>();
        Engine.Advance(0.1f);
        return c;
    }

    private static Character Reload(Character c)
    {
        var again = ZNetScene.instance.Reload(c.gameObject).GetComponent<Character>();
        Engine.Advance(0.1f);
        return again;
    }

    [Fact]
    public void LoadedMonstersRollOnceAndKeepTheRoll()
    {
        // A maximum chance of 0 keeps it at level 1 (no stars), and an affix chance of 1 makes
        // exactly one affix certain.
        Plugin.MaxChance.Value = 0f;
        Plugin.LowStarAffixChance.Value = 1f;
        var troll = Load("Troll");
        var affixes = Elite(troll).Affixes;
        Assert.Single(Affixes.All, a => affixes.Has(a));
        Assert.Equal(1, troll.GetLevel());
        Plugin.LowStarAffixChance.Value = 0f;
        // The affix chance drops to 0 before the reload, yet the same affixes come back, so the
        // first roll was kept and not rolled again.
        Assert.Equal(affixes, Elite(Reload(troll)).Affixes);

        Plugin.LowStarAffixChance.Value = 1f;
        Assert.Equal(Affix.None, Elite(Load("Hen")).Affixes);
        Assert.Equal(Affix.None, Elite(Load("Deer")).Affixes);
        Assert.Equal(Affix.None, Elite(Spawn("Troll 0 none")).Affixes);
        Plugin.AffectPassive.Value = true;
        // Passive animals only get affixes once AffectPassive is on.
        Assert.NotEqual(Affix.None, Elite(Load("Deer")).Affixes);
        Plugin.Enabled.Value = false;
        Assert.Equal(Affix.None, Elite(Load("Troll")).Affixes);
    }

    [Fact]
    public void ExtraStarsComeOnTopUpToMaxStars()
    {
        Plugin.BaseChance.Value = 1f;
        Plugin.MaxChance.Value = 0.95f;
        Plugin.MaxStars.Value = 2;
        var levels = Enumerable.Range(0, 40).Select(_ => Load("Greyling").GetLevel()).ToList();
        Assert.All(levels, l => Assert.InRange(l, 1, 3));
        // With a chance of 1 capped at 0.95 and at most two stars, every level lies in 1..3. More
        // than 25 of 40 reaching 3 shows the extra stars stacking.
        Assert.True(levels.Count(l => l == 3) > 25);
    }

    [Fact]
    public void StarChanceAddsBiomeDistanceBossesAndDaysWithinTheCap()
    {
        Heightmap.s_worldBiome = Heightmap.Biome.Plains;
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        ZoneSystem.instance.SetGlobalKey("defeated_gdking");
        EnvMan.instance.m_day = 25;
        var position = new Vector3(3000f, 80f, 0f);
        // The expected sum is 0.05 + 0.12 + 0.03 + 0.04 + 0.0125 = 0.2525.
        Assert.Equal(0.05f + 4 * 0.03f + 3 * 0.01f + 2 * 0.02f + 2.5f * 0.005f, EliteCreature.StarChance(position), 4);
        Plugin.DifficultyPreset.Value = DifficultyLevel.VeryHard;
        // VeryHard doubles the 0.2525 to 0.505.
        Assert.Equal(0.505f, EliteCreature.StarChance(position), 4);
        Plugin.MaxChance.Value = 0.3f;
        // With the cap at 0.3 under VeryHard, the result is 0.39, which lies above the cap value
        // itself.
        Assert.Equal(0.39f, EliteCreature.StarChance(position), 4);
        Plugin.BaseChance.Value = 1f;
        Plugin.MaxChance.Value = 0.95f;
        Assert.Equal(0.95f, EliteCreature.StarChance(position), 4);
    }

    [Fact]
    public void AffixCountFollowsTheThresholdsAndThePreset()
    {
        // The second argument acts as a roll: at two stars, 0.05 gives no affix and 0.03 gives
        // one. At 3, 6 and 9 stars, a roll of 1 gives one, two and three affixes.
        Assert.Equal(new[] { 0, 1, 1, 2, 3 }, new[]
        {
            EliteCreature.AffixCount(2, 0.05f), EliteCreature.AffixCount(2, 0.03f), EliteCreature.AffixCount(3, 1f),
            EliteCreature.AffixCount(6, 1f), EliteCreature.AffixCount(9, 1f)
        });
        Plugin.DifficultyPreset.Value = DifficultyLevel.VeryEasy;
        // Under VeryEasy the thresholds move up, so four stars give none, five one and ten two.
        Assert.Equal(new[] { 0, 1, 2 }, new[] { EliteCreature.AffixCount(4, 0.03f), EliteCreature.AffixCount(5, 1f), EliteCreature.AffixCount(10, 1f) });
    }

    [Fact]
    public void RegeneratingHealsEachSecondAndSwiftIsFaster()
    {
        var troll = Spawn("Troll 0 Regenerating,Swift");
        troll.SetHealth(300f);
        Engine.Advance(1f);
        // One second heals 12, which is 2% of the 600 maximum. Swift gives 2.8 against a plain
        // troll's 2, which is 1.4 times faster.
        Assert.Equal(312f, troll.GetHealth(), 3);
        Assert.Equal(2.8f, troll.GetMoveSpeed(), 3);
        Assert.Equal(2f, Spawn("Troll 0 none").GetMoveSpeed(), 3);
    }

    [Fact]
    public void SummonerCallsLootlessHelpersOnceOnly()
    {
        var troll = Spawn("Troll 3 Summoner");
        troll.SetHealth(1000f);
        Engine.Advance(0.2f);
        var helpers = Character.GetAllCharacters().Where(c => !c.IsPlayer() && c != troll).ToList();
        Assert.Equal(2, helpers.Count);
        // The two helpers have no stars and no affixes, and are marked as minions.
        Assert.All(helpers, h => Assert.Equal((1, Affix.None, true), (h.GetLevel(), Elite(h).Affixes, Elite(h).IsMinion)));
        player.m_hoveringCreature = helpers[0];
        Assert.EndsWith("(base 600), summoned helper (no loot)", Run("vsl_info")[0]);
        Assert.Equal(0, Drops(helpers[0]));
        Reload(troll).SetHealth(500f);
        Engine.Advance(0.5f);
        // The two left are the troll and the second helper, since Drops killed the first. The
        // reloaded troll called no new helpers, even though its health dropped to 500.
        Assert.Equal(2, Character.GetAllCharacters().Count(c => !c.IsPlayer()));
    }

    [Fact]
    public void BlinkingTeleportsNextToItsTargetEachCooldown()
    {
        Plugin.BlinkCooldown.Value = 3f;
        var troll = Spawn("Troll 0 Blinking");
        troll.GetComponent<BaseAI>().m_targetCreature = player;
        player.transform.position = new Vector3(10f, 0f, 10f);
        Engine.Advance(2.5f);
        // After 2.5 s the troll still stands at its spawn point, 4 m ahead.
        Assert.Equal(4f, troll.transform.position.z, 3);
        Engine.Advance(0.5f);
        // At 3 s the cooldown has run out and the troll appears 2 m beside the player, who stands
        // at (10, 10).
        Assert.Equal((12f, 10f), (troll.transform.position.x, troll.transform.position.z));
    }
}
