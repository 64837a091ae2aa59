/*
 * Drives spawned trolls through attacks, incoming hits and deaths, and checks the numbers that
 * come out: health, damage, stamina, speed, drops and the hover name. Each test builds creatures
 * with Spawn, whose text gives the prefab, the stars and the affixes (or none), and uses the
 * shared player as the target. Plugin options are set directly on Plugin's entries in the middle
 * of a test. Engine.Advance moves game time where an effect is delayed or timed, and after German
 * checks the language is set back to English so later reads see English text.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingsStarlevel;
using Xunit;

namespace Tests;

// The Harmony patches in the game's own flow: an attack hands its hit to Damage, Damage to RPC_Damage, death to the drops.
public class CombatTests : WorldTest
{
    [Fact]
    public void StrengthGrowsAboveTwoStarsAndWithThePreset()
    {
        var troll = (Humanoid)Spawn("Troll 5 none");
        // At five stars the factor is 4.5, which equals 3 + 3 × 0.5; the one-star case below
        // expects 1200, twice the base 600.
        Assert.Equal(600f * 4.5f, troll.GetMaxHealth());
        Assert.Equal(70f * 2.6f, troll.StartAttack(player).m_damage.m_blunt, 3);
        // Ten stars give a scale of 1.2.
        Assert.Equal(1.2f, Spawn("Troll 10 none").GetComponent<LevelEffects>().m_appliedScale);
        Assert.Equal(1200f, Spawn("Troll 1 none").GetMaxHealth());
        Plugin.DifficultyPreset.Value = DifficultyLevel.Hard;
        // Only the step per star above two changes under Hard, from 0.5 to 0.625, so the expected
        // health is 600 × 4.875 = 2925.
        Assert.Equal(600f * (3f + 3 * 0.625f), Spawn("Troll 5 none").GetMaxHealth());
    }

    [Fact]
    public void LootGrowsWithStarsAndAffixesAndTheLevelIsRestored()
    {
        var troll = Spawn("Troll 5 Fiery");
        // Drops kills the creature and counts what falls. A five-star Fiery troll gives 22,
        // against 4 for a one-star troll with no affix.
        Assert.Equal(22, Drops(troll));
        // The level is still six (five stars plus one) after the death, which is the restored
        // level the test name refers to.
        Assert.Equal(6, troll.GetLevel());
        Assert.Equal(4, Drops(Spawn("Troll 1 none")));
    }

    [Fact]
    public void HoverNameShowsStarsAndAffixesInTheAffixColour()
    {
        var troll = Spawn("Troll 5 Fiery,Swift");
        Assert.Equal("<color=#FF731A>Troll</color> <color=#FFC832>5*</color> <color=#FF731A>[Fiery, Swift]</color>", troll.GetHoverName());
        PlayerPrefs.SetString("language", "German");
        // Six seconds of game time pass before the name is read again, giving the plugin time to
        // pick up the changed language setting.
        Engine.Advance(6f);
        Assert.EndsWith("[Feurig, Flink]</color>", troll.GetHoverName());
        PlayerPrefs.SetString("language", "English");
        Engine.Advance(6f);
        Plugin.ShowAffixNames.Value = false;
        Plugin.ColoredName.Value = false;
        Assert.Equal("Troll <color=#FFC832>5*</color>", troll.GetHoverName());
        // With both options off, two stars show no star tag at all, while five stars keep theirs.
        Assert.Equal("Troll", Spawn("Troll 2 Fiery").GetHoverName());
    }

    [Fact]
    public void CompendiumHoldsTheLegendAsSecondEntry()
    {
        var dialog = UnityEngine.Object.FindObjectsOfType<TextsDialog>()[0];
        // The private list is read once through Harmony's Traverse. The later asserts depend on
        // UpdateTextsList refilling this same list and not replacing it.
        var texts = Traverse.Create(dialog).Field("m_texts").GetValue<List<TextsDialog.TextInfo>>();
        dialog.UpdateTextsList();
        Assert.Equal("Viking's Starlevel – Icons", texts[1].m_topic);
        Assert.Contains("<sprite index=0> <color=#FF781E><b>Fiery</b></color>  Attacks deal extra fire damage", texts[1].m_text);
        Assert.Contains("<sprite index=16 color=#FF8C14> <color=#FF8C14>3–5 stars</color>  strong", texts[1].m_text);
        Assert.True(dialog.m_textArea.spriteAsset.HasSprite(16));
        PlayerPrefs.SetString("language", "German");
        Engine.Advance(6f);
        dialog.UpdateTextsList();
        Assert.Equal("Viking's Starlevel – Symbole", texts[1].m_topic);
        Assert.Contains("<b>Feurig</b></color>  Treffer machen zusätzlich Feuerschaden", texts[1].m_text);
        PlayerPrefs.SetString("language", "English");
        Engine.Advance(6f);
        Plugin.ShowLegend.Value = false;
        dialog.UpdateTextsList();
        // With the legend turned off, only the first entry is left.
        Assert.Single(texts);
    }

    [Theory]
    [InlineData("Fiery")]
    [InlineData("Frozen")]
    [InlineData("Toxic")]
    [InlineData("Shocking")]
    public void ElementalCreaturesHitWithAndResistTheirElement(string affix)
    {
        var troll = (Humanoid)Spawn("Troll 0 " + affix);
        var dealt = troll.StartAttack(player).m_damage;
        // The attacker's own element carries 28 and the other three carry nothing.
        Assert.Equal(new[] { 0f, 0f, 0f, 28f }, ElementsFirst(dealt, affix));
        var hit = new HitData();
        // All four elements are set on the same hit, so one Damage call shows which element is
        // resisted: the own element drops from 100 to 25 and the rest pass unchanged.
        hit.m_damage.m_fire = hit.m_damage.m_frost = hit.m_damage.m_poison = hit.m_damage.m_lightning = 100f;
        troll.Damage(hit);
        Assert.Equal(new[] { 100f, 100f, 100f, 25f }, ElementsFirst(hit.m_damage, affix));
    }

    // The element damages, the affix's own element last.
    private static float[] ElementsFirst(HitData.DamageTypes d, string affix)
    {
        // Only the last slot's position matters, because the other three values are always
        // expected to be equal. Rounding to three decimals lets an exact array comparison pass
        // despite float error.
        var all = new Dictionary<string, float> { ["Fiery"] = d.m_fire, ["Frozen"] = d.m_frost, ["Toxic"] = d.m_poison, ["Shocking"] = d.m_lightning };
        var own = all[affix];
        all.Remove(affix);
        return all.Values.Append(own).Select(v => (float)System.Math.Round(v, 3)).ToArray();
    }

    [Fact]
    public void BerserkerHitsHarderWhenHurtAndVampiricHeals()
    {
        var berserker = (Humanoid)Spawn("Troll 0 Berserker");
        berserker.SetHealth(300f);
        // At half of its 600 health, the berserker's blunt hit is 105, 1.5 times the 70 of a plain
        // troll.
        Assert.Equal(105f, berserker.StartAttack(player).m_damage.m_blunt, 3);
        var vampire = (Humanoid)Spawn("Troll 0 Vampiric");
        vampire.SetHealth(100f);
        vampire.StartAttack(player);
        // One attack from 100 health leaves 121, so the hit healed 21.
        Assert.Equal(121f, vampire.GetHealth(), 3);
    }

    [Fact]
    public void CrushingBreaksTheBlockAndStaggersHarder()
    {
        player.m_blocking = true;
        ((Humanoid)Spawn("Troll 0 none")).StartAttack(player);
        // A blocked plain troll takes nothing from the 10000 player health, while a crushing one
        // gets 70 through the block.
        Assert.Equal(10000f, player.GetHealth());
        var hit = ((Humanoid)Spawn("Troll 0 Crushing")).StartAttack(player);
        Assert.Equal(9930f, player.GetHealth(), 3);
        Assert.Equal((2f, 20f), (hit.m_staggerMultiplier, hit.m_pushForce));
    }

    [Fact]
    public void DrainingCostsStaminaEvenWhenBlockedButNotInADodge()
    {
        var troll = (Humanoid)Spawn("Troll 4 Draining");
        player.m_blocking = true;
        troll.StartAttack(player);
        // Four stars drain 15 + 4 × 2 = 23 stamina from 100, even though the attack is blocked.
        Assert.Equal(100f - 15f - 4 * 2f, player.GetStamina(), 3);
        player.m_dodgeInvincible = true;
        troll.StartAttack(player);
        // The stamina is still 77 after the second attack, so nothing was drained during the
        // dodge.
        Assert.Equal(77f, player.GetStamina(), 3);
    }

    [Fact]
    public void UnstoppableIsNeverStaggered()
    {
        var troll = Spawn("Troll 0 none");
        var unstoppable = Spawn("Troll 0 Unstoppable");
        troll.Damage(Hit(400f));
        unstoppable.Damage(Hit(400f));
        Assert.Equal((1, 0), (troll.m_staggers, unstoppable.m_staggers));
    }

    [Fact]
    public void FrozenSlowsForItsTimeLessWhenResistantNotWhenImmune()
    {
        var troll = (Humanoid)Spawn("Troll 2 Frozen");
        troll.StartAttack(player);
        // The slow halves the player's speed from 2 to 1. After 3.5 s it still holds and after 3.7
        // s it is gone, so for two stars it lasts between the two.
        Assert.Equal(1f, player.GetMoveSpeed(), 3);
        Engine.Advance(3.5f);
        Assert.Equal(1f, player.GetMoveSpeed(), 3);
        Engine.Advance(0.2f);
        Assert.Equal(2f, player.GetMoveSpeed(), 3);
        player.m_damageModifiers.m_frost = HitData.DamageModifier.Resistant;
        troll.StartAttack(player);
        // With frost resistance, the slow is halved to 1.5.
        Assert.Equal(1.5f, player.GetMoveSpeed(), 3);
        player.m_damageModifiers.m_frost = HitData.DamageModifier.Immune;
        // Setting Immune after the slow was applied restores full speed, so the modifier is
        // checked when the speed is read, not when the slow is applied.
        Assert.Equal(2f, player.GetMoveSpeed(), 3);
    }

    [Fact]
    public void ShieldedTakesLessAndReflectingHitsBack()
    {
        var shielded = Spawn("Troll 0 Shielded");
        shielded.Damage(Hit(100f));
        // 600 − 535 = 65 of a 100 hit gets through the shield.
        Assert.Equal(535f, shielded.GetHealth(), 3);
        player.m_attackDamage = 100f;
        player.StartAttack(Spawn("Troll 0 Reflecting"));
        // The reflecting troll sends 30 of the player's 100 damage back, taking the player from
        // 10000 to 9970.
        Assert.Equal(9970f, player.GetHealth(), 3);
    }

    [Fact]
    public void ExplosiveDeathHurtsOnlyWithinTheRadiusShortlyAfter()
    {
        var troll = Spawn("Troll 5 Explosive");
        var near = Spawn("Troll 0 none");
        var far = Spawn("Troll 0 none");
        near.transform.position = troll.transform.position + new Vector3(4f, 0f, 0f);
        far.transform.position = troll.transform.position + new Vector3(6f, 0f, 0f);
        troll.Damage(Hit(0f, 1e6f));
        // The explosion does not happen on the death itself. A second later the troll 4 m away has
        // lost 70 and the one at 6 m nothing, so the radius lies between 4 and 6 m.
        Assert.Equal(600f, near.GetHealth());
        Engine.Advance(1f);
        Assert.Equal((530f, 600f), (near.GetHealth(), far.GetHealth()));
    }
}
