/*
 * Checks what each peer draws for a spawned creature: the marks and name text on its enemy health
 * bar, and the glow light and particles on the creature itself. Each spawn string gives the
 * creature, its star count and its affixes. The tests then read back the HUD or child objects
 * built for it. They change config values partway through and spawn fresh creatures to see the
 * effect.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingsStarlevel;
using Xunit;

namespace Tests;

// What each peer draws for itself: marks at the enemy health bars, glow and particles on the creature.
public class HudTests : WorldTest
{
    private static Image[] Marks(Character c) => EnemyHud.instance.GetHud(c).GetComponentsInChildren<Image>();
    /// <summary>
    /// The first text component under the bar is read as the name label.
    /// </summary>
    private static string NameText(Character c) => EnemyHud.instance.GetHud(c).GetComponentsInChildren<TMP_Text>()[0].text;

    [Fact]
    public void HealthBarShowsStarsAndIconsInsteadOfText()
    {
        var troll = Spawn("Troll 5 Swift,Fiery");
        var marks = Marks(troll);
        // Seven images are expected: five stars followed by two affix icons.
        Assert.Equal(7, marks.Length);
        Assert.All(marks.Take(5), m => Assert.Equal((HudMarks._star, HudMarks.StarColor(5), 14f), (m.sprite, m.color, m.rectTransform.sizeDelta.x)));
        // Fiery's icon comes before Swift's, even though the spawn string lists Swift first.
        Assert.Equal(new[] { HudMarks._icons[Affix.Fiery], HudMarks._icons[Affix.Swift] }, marks.Skip(5).Select(m => m.sprite));
        Assert.Equal(20f, marks[6].rectTransform.sizeDelta.y);
        Assert.Equal("<color=#FF731A>Troll</color>", NameText(troll));
        Assert.Contains("5*", troll.GetHoverName());

        // Turning custom stars off moves the star count into the name text as "5*", and the affix
        // icon stays.
        Plugin.CustomStars.Value = false;
        var plain = Spawn("Troll 5 Fiery");
        Assert.Equal(new[] { HudMarks._icons[Affix.Fiery] }, Marks(plain).Select(m => m.sprite));
        Assert.Equal("<color=#FF731A>Troll</color> <color=#FFC832>5*</color>", NameText(plain));
        // With icons also off, no images remain and the affix is named in brackets.
        Plugin.AffixIcons.Value = false;
        var named = Spawn("Troll 5 Fiery");
        Assert.Empty(Marks(named));
        Assert.EndsWith("[Fiery]</color>", NameText(named));
    }

    [Fact]
    public void OffsetsMoveOnlyBarsShownAfterTheChange()
    {
        var first = Spawn("Troll 3 none");
        var before = Marks(first)[0].rectTransform.anchoredPosition;
        Plugin.HudOffsetX.Value = 50f;
        Plugin.HudOffsetY.Value = -10f;
        var moved = Marks(Spawn("Troll 3 none"))[0].rectTransform.anchoredPosition;
        Assert.Equal((before.x + 50f, before.y - 10f), (moved.x, moved.y));
        // A bar drawn before the change keeps its old position.
        Assert.Equal(before, Marks(first)[0].rectTransform.anchoredPosition);
    }

    [Fact]
    public void AffixesGlowAndElementsShowTheirParticles()
    {
        var troll = Spawn("Troll 3 Draining,Swift");
        Assert.Equal(Affixes.GlowColor(Affix.Draining | Affix.Swift), troll.gameObject.GetComponentsInChildren<Light>().Single().color);
        foreach (var (affix, effect) in new[] { ("Fiery", "vfx_Burning"), ("Frozen", "vfx_Frost"), ("Toxic", "vfx_Poison"), ("Shocking", "vfx_Lightning") })
            Assert.Equal(effect + "(Clone)", Spawn("Troll 3 " + affix).gameObject.GetComponentsInChildren<Transform>().Last().name);
        Assert.Empty(Spawn("Troll 3 none").gameObject.GetComponentsInChildren<Light>());

        Plugin.Glow.Value = false;
        Plugin.ElementParticles.Value = false;
        // With glow and particles off, only the creature's root transform remains.
        Assert.Single(Spawn("Troll 3 Fiery").gameObject.GetComponentsInChildren<Transform>());
    }
}
