using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VikingsStarlevel;

// Sprite sheet for the legend: icons go into rich text (sprite index=N color=#..).
internal static class Legend
{
    private const int Cell = 128;
    private static TMP_SpriteAsset _asset;
    private static bool _tried;
    private static readonly Dictionary<Affix, int> _index = new();
    private static int _starIndex = -1;

    private static string DescDe(Affix a)
    {
        switch (a)
        {
            case Affix.Fiery: return "Treffer machen zusätzlich Feuerschaden, kaum Schaden durch Feuer.";
            case Affix.Frozen: return "Treffer machen Frostschaden und verlangsamen dich, kaum Schaden durch Frost.";
            case Affix.Toxic: return "Treffer machen zusätzlich Giftschaden, kaum Schaden durch Gift.";
            case Affix.Shocking: return "Treffer machen zusätzlich Blitzschaden, kaum Schaden durch Blitz.";
            case Affix.Regenerating: return "Heilt sich jede Sekunde.";
            case Affix.Shielded: return "Nimmt weniger Schaden.";
            case Affix.Reflecting: return "Wirft einen Teil des Schadens auf den Angreifer zurück.";
            case Affix.Unstoppable: return "Lässt sich nicht taumeln oder zurückstoßen.";
            case Affix.Swift: return "Bewegt sich schneller.";
            case Affix.Berserker: return "Je verletzter, desto mehr Schaden.";
            case Affix.Vampiric: return "Heilt sich mit einem Teil des verursachten Schadens.";
            case Affix.Explosive: return "Explodiert kurz nach dem Tod – Abstand halten!";
            case Affix.Summoner: return "Ruft schwer verletzt einmal Helfer seiner Art.";
            case Affix.Blinking: return "Springt ab und zu direkt neben sein Ziel.";
            case Affix.Draining: return "Jeder Treffer kostet Ausdauer, auch beim Blocken.";
            case Affix.Crushing: return "Angriffe lassen sich nicht blocken oder parieren und werfen dich stark zurück.";
            default: return "";
        }
    }

    private static void Build()
    {
        // Build runs at most once. After a failure or when no sprites exist, _asset stays null and
        // every Icon call returns an empty string.
        if (_tried) return;
        _tried = true;
        try
        {
            HudMarks.Load();
            var sprites = new List<Sprite>();
            foreach (var a in Affixes.All)
                if (HudMarks._icons.TryGetValue(a, out var s))
                {
                    // Only affixes that have an icon get an entry. The star is appended after
                    // them, so its index follows the last affix icon.
                    _index[a] = sprites.Count;
                    sprites.Add(s);
                }

            if (HudMarks._star != null)
            {
                _starIndex = sprites.Count;
                sprites.Add(HudMarks._star);
            }

            if (sprites.Count == 0) return;

            var cols = 5;
            // This is ceiling division. For example, 17 sprites in 5 columns need 4 rows.
            var rows = (sprites.Count + cols - 1) / cols;
            var sheet = new Texture2D(cols * Cell, rows * Cell, TextureFormat.RGBA32, false);
            // A zero-filled Color32 array makes unused cells fully transparent.
            sheet.SetPixels32(new Color32[sheet.width * sheet.height]);

            _asset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
            _asset.name = "VSL_Icons";
            _asset.spriteInfoList = new List<TMP_Sprite>();
            var t = Traverse.Create(_asset);
            t.Field("m_Version").SetValue("1.1.0");
            // The tables are created here because glyphs and characters are added to them in the
            // loop below.
            if (t.Field("m_GlyphTable").GetValue() == null) t.Field("m_GlyphTable").SetValue(new List<TMP_SpriteGlyph>());
            if (t.Field("m_SpriteCharacterTable").GetValue() == null)
                t.Field("m_SpriteCharacterTable").SetValue(new List<TMP_SpriteCharacter>());
            if (_asset.fallbackSpriteAssets == null) _asset.fallbackSpriteAssets = new List<TMP_SpriteAsset>();

            for (var i = 0; i < sprites.Count; i++)
            {
                var src = sprites[i].texture;
                var px = (i % cols) * Cell;
                // Example: with 17 sprites and 5 columns there are 4 rows, so sprite 0 lands at py
                // = 384, the top row of the 640×512 sheet.
                var py = (rows - 1 - i / cols) * Cell; // TMP UVs count from the bottom
                var scaled = Scale(src, Cell);
                sheet.SetPixels(px, py, Cell, Cell, scaled);
                // The glyph index equals the sprite's position in the list, which is the number
                // written into "<sprite index=N>" by Icon. Metrics: 128 wide and high, bearing Y
                // 108.8, advance 140.8, so icons sit slightly raised with a gap after them.
                var glyph = new TMP_SpriteGlyph((uint)i,
                    new UnityEngine.TextCore.GlyphMetrics(Cell, Cell, 0, 0.85f * Cell, Cell * 1.1f),
                    new UnityEngine.TextCore.GlyphRect(px, py, Cell, Cell), 1f, 0);
                _asset.spriteGlyphTable.Add(glyph);
                // Characters start at 0xE000, the Unicode private use area, so they never clash
                // with real text.
                var ch = new TMP_SpriteCharacter((uint)(0xE000 + i), glyph) { name = "vsl" + i };
                _asset.spriteCharacterTable.Add(ch);
            }

            // Upload the pixel changes before the sheet is used by the material.
            sheet.Apply(false, false);
            _asset.spriteSheet = sheet;
            // If the TextMeshPro sprite shader is not found, the plain UI shader is used instead.
            var shader = Shader.Find("TextMeshPro/Sprite") ?? Shader.Find("UI/Default");
            ((TMP_Asset)_asset).material = new Material(shader) { mainTexture = sheet };
            // Lookup tables must be rebuilt after both tables are filled, or sprite indices will
            // not resolve.
            _asset.UpdateLookupTables();
        }
        catch (Exception e)
        {
            // Drop a half-built asset. _tried stays true, so no rebuild is attempted later.
            _asset = null;
            Plugin.Log.LogWarning("Legend icons unavailable: " + e);
        }
    }

    private static Color[] Scale(Texture2D src, int size)
    {
        // Other sizes are resampled at texel centres. For example, with size 128, x = 0 samples u
        // = 0.5/128.
        if (src.width == size && src.height == size) return src.GetPixels();
        var px = new Color[size * size];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
                px[y * size + x] = src.GetPixelBilinear((x + 0.5f) / size, (y + 0.5f) / size);
        return px;
    }

    /// <summary>
    /// The trailing space separates the icon from the label that follows.
    /// </summary>
    private static string Icon(int index, string color = null)
    {
        if (_asset == null || index < 0) return "";
        return color != null
            ? "<sprite index=" + index + " color=" + color + "> "
            : "<sprite index=" + index + "> ";
    }

    private static Color IconColor(Affix a)
    {
        switch (a)
        {
            case Affix.Fiery: return new Color32(255, 120, 30, 255);
            case Affix.Frozen: return new Color32(120, 200, 255, 255);
            case Affix.Toxic: return new Color32(110, 230, 70, 255);
            case Affix.Shocking: return new Color32(190, 120, 255, 255);
            case Affix.Regenerating: return new Color32(80, 220, 120, 255);
            case Affix.Shielded: return new Color32(200, 205, 215, 255);
            case Affix.Reflecting: return new Color32(240, 240, 250, 255);
            case Affix.Unstoppable: return new Color32(190, 140, 95, 255);
            case Affix.Swift: return new Color32(255, 220, 60, 255);
            case Affix.Berserker: return new Color32(235, 50, 40, 255);
            case Affix.Vampiric: return new Color32(210, 40, 60, 255);
            case Affix.Draining: return new Color32(185, 230, 50, 255);
            case Affix.Crushing: return new Color32(210, 120, 50, 255);
            case Affix.Explosive: return new Color32(255, 200, 50, 255);
            case Affix.Summoner: return new Color32(235, 225, 205, 255);
            case Affix.Blinking: return new Color32(170, 110, 255, 255);
            default: return Color.white;
        }
    }

    /// <summary>
    /// The alpha channel is dropped. Rich-text colours here are always opaque.
    /// </summary>
    private static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);

    internal static string Topic => Affixes.German ? "Viking's Starlevel – Symbole" : "Viking's Starlevel – Icons";

    internal static string Text()
    {
        var de = Affixes.German;
        var sb = new System.Text.StringBuilder();
        sb.Append(de ? "<b>Sterne am Lebensbalken</b>\n" : "<b>Stars at the health bar</b>\n");
        // Each tier's star colour is taken from its lowest star count.
        var tiers = new[] { new[] { 1, 2 }, new[] { 3, 5 }, new[] { 6, 8 }, new[] { 9, 10 } };
        var wordsDe = new[] { "wie Vanilla", "stark", "sehr stark", "tödlich" };
        var wordsEn = new[] { "like vanilla", "strong", "very strong", "deadly" };
        for (var t = 0; t < tiers.Length; t++)
        {
            var col = Hex(HudMarks.StarColor(tiers[t][0]));
            sb.Append(Icon(_starIndex, col)).Append("<color=").Append(col).Append(">").Append(tiers[t][0])
                .Append("–").Append(tiers[t][1]).Append(de ? " Sterne" : " stars").Append("</color>  ")
                .Append(de ? wordsDe[t] : wordsEn[t]).Append('\n');
        }

        sb.Append(de
            ? "\nAb 3 Sternen eine Eigenschaft, ab 6 zwei, ab 9 drei.\n\n"
            : "\nOne affix from 3 stars, two from 6, three from 9.\n\n");
        var groups = de
            ? new[] { "Elementar", "Defensiv", "Offensiv", "Spezial" }
            : new[] { "Elemental", "Defensive", "Offensive", "Special" };
        var order = new[]
        {
            new[] { Affix.Fiery, Affix.Frozen, Affix.Toxic, Affix.Shocking },
            new[] { Affix.Regenerating, Affix.Shielded, Affix.Reflecting, Affix.Unstoppable },
            new[] { Affix.Swift, Affix.Berserker, Affix.Vampiric, Affix.Draining, Affix.Crushing },
            new[] { Affix.Explosive, Affix.Summoner, Affix.Blinking }
        };
        for (var g = 0; g < groups.Length; g++)
        {
            sb.Append("<b>").Append(groups[g]).Append("</b>\n");
            foreach (var a in order[g])
            {
                _index.TryGetValue(a, out var ii);
                // TryGetValue leaves ii at 0 for an affix without an icon. The ContainsKey check
                // turns that into -1, so it shows no icon instead of glyph 0.
                sb.Append(Icon(_index.ContainsKey(a) ? ii : -1))
                    .Append("<color=").Append(Hex(IconColor(a))).Append("><b>").Append(Affixes.Name(a, de))
                    .Append("</b></color>  ").Append(de ? DescDe(a) : Affixes.Description(a)).Append('\n');
            }

            sb.Append('\n');
        }

        return sb.ToString();
    }

    [HarmonyPatch(typeof(TextsDialog), "AddLog")]
    private static class AddLegend
    {
        private static readonly AccessTools.FieldRef<TextsDialog, List<TextsDialog.TextInfo>> Texts =
            AccessTools.FieldRefAccess<TextsDialog, List<TextsDialog.TextInfo>>("m_texts");

        private static void Postfix(TextsDialog __instance)
        {
            // The setting is checked on every AddLog, so toggling it applies the next time the log
            // is built.
            if (!Plugin.ShowLegend.Value) return;
            try
            {
                Build();
                // The dialog's text area must use this sheet for the sprite tags in the legend
                // text to resolve.
                if (_asset != null && __instance.m_textArea != null)
                    __instance.m_textArea.spriteAsset = _asset;
                var list = Texts(__instance);
                // The legend becomes the second log entry. Min keeps the insert valid on an empty
                // list.
                list.Insert(Mathf.Min(1, list.Count), new TextsDialog.TextInfo(Topic, Text()));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Legend: " + e.Message);
            }
        }
    }
}

internal static class Patches
{
    /// <summary>
    /// Entries are removed only in FrozenSpeed, once the deadline has passed or the character is
    /// dead.
    /// </summary>
    internal static readonly Dictionary<Character, float> FrozenUntil = new();
    private static readonly AccessTools.FieldRef<SEMan, Character> SemanCharacter =
        AccessTools.FieldRefAccess<SEMan, Character>("m_character");

    // Every monster gets an elite component.
    [HarmonyPatch(typeof(Character), "Awake")]
    private static class CharacterAwake
    {
        private static void Postfix(Character __instance)
        {
            // Players and characters without BaseAI never become elites.
            if (__instance is Player || __instance.GetComponent<BaseAI>() == null) return;
            // Awake may run for an object that already has the component, so it is never added
            // twice.
            if (__instance.GetComponent<EliteCreature>() == null)
                __instance.gameObject.AddComponent<EliteCreature>();
        }
    }

    [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
    private static class MaxHealth
    {
        private static bool Prefix(Character __instance)
        {
            var level = __instance.GetLevel();
            // Players and levels up to 3 keep the game's own health setup. Returning false below
            // skips it for higher levels.
            if (level <= 3 || __instance.IsPlayer()) return true;
            // The formula gives 3 at level 3, so each extra star adds HealthPerStar from there.
            // Example: level 5 with HealthPerStar 1 gives ×5.
            var factor = 3f + (level - 3) * Difficulty.HealthPerStar;
            __instance.SetMaxHealth(__instance.GetMaxHealthBase() * factor);
            return false;
        }
    }

    // Above level 3 the level damage factor keeps growing per extra star.
    [HarmonyPatch(typeof(Attack), "GetLevelDamageFactor")]
    private static class DamageFactor
    {
        private static void Postfix(Humanoid ___m_character, ref float __result)
        {
            if (___m_character == null) return;
            var level = ___m_character.GetLevel();
            // This gives 2 at level 3 and adds DamagePerStar per extra star. Example: level 6 with
            // DamagePerStar 0.5 gives 3.5.
            if (level > 3) __result = 2f + (level - 3) * Difficulty.DamagePerStar;
        }
    }

    // Clamp the level visualization to the highest prepared setup.
    [HarmonyPatch(typeof(LevelEffects), "SetupLevelVisualization")]
    private static class LevelVisual
    {
        private static readonly System.Reflection.FieldInfo Setups =
            AccessTools.Field(typeof(LevelEffects), "m_levelSetups");

        private static void Prefix(LevelEffects __instance, ref int level)
        {
            if (level <= 3) return;
            if (Setups?.GetValue(__instance) is not System.Collections.ICollection setups ||
                setups.Count <= 0) return;
            // The level is capped one above the number of setups. Example: 2 setups allow at most
            // level 3.
            level = Mathf.Min(level, setups.Count + 1);
        }
    }

    // Loot scaling: the drop table rolls as a level-3 monster, then the amounts are scaled
    // up for higher stars and affixes.
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    private static class Drops
    {
        private static void Prefix(Character ___m_character, out int __state)
        {
            __state = 0;
            if (___m_character == null) return;
            var level = ___m_character.GetLevel();
            if (level > 3)
            {
                __state = level;
                // GenerateDropList rolls the drop table as a level-3 monster. The real level is
                // kept in __state and written back in the postfix, where 0 means it was never
                // changed.
                EliteCreature.Level(___m_character) = 3;
            }
        }

        private static void Postfix(Character ___m_character, int __state,
            List<KeyValuePair<GameObject, int>> __result)
        {
            if (___m_character == null) return;
            // The level must be restored before EliteCreature.Of, so elite.Stars below sees the
            // true level again.
            if (__state > 0) EliteCreature.Level(___m_character) = __state;
            var elite = EliteCreature.Of(___m_character);
            if (elite == null || __result == null) return;

            var affixes = 0;
            foreach (var a in Affixes.All) if (Affixes.Has(elite.Affixes, a)) affixes++;
            // Example: 5 stars, LootPerExtraStar 0.2, two affixes, LootPerAffix 0.1 and LootFactor
            // 1 give 1 + (3·0.2 + 2·0.1) = 1.8.
            var factor = 1f + (Mathf.Max(0, elite.Stars - 2) * Plugin.LootPerExtraStar.Value +
                               affixes * Plugin.LootPerAffix.Value) * Difficulty.LootFactor;
            // Factors barely above 1 leave the drops unchanged.
            if (factor <= 1.001f) return;

            for (var i = 0; i < __result.Count; i++)
            {
                var scaled = __result[i].Value * factor;
                var n = Mathf.FloorToInt(scaled);
                // The fractional part becomes one extra item with that probability. For example, 3
                // items × 1.8 = 5.4 gives 5, or 6 with a 40% chance.
                if (UnityEngine.Random.value < scaled - n) n++;
                __result[i] = new KeyValuePair<GameObject, int>(__result[i].Key,
                    Mathf.Max(__result[i].Value, n));
            }
        }
    }

    // Show the star value and affix names on the creature's name / health bar.
    [HarmonyPatch(typeof(Character), "GetHoverName")]
    private static class HoverName
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            var elite = EliteCreature.Of(__instance);
            if (elite == null) return;

            if (elite.Affixes != Affix.None && Plugin.ColoredName.Value)
                __result = "<color=#" + ColorUtility.ToHtmlStringRGB(Affixes.GlowColor(elite.Affixes)) + ">" +
                           __result + "</color>";

            var hudDrawing = HudMarks.InHudUpdate;
            // While the HUD draws its own star or icon marks, the text versions are left out, so
            // nothing is shown twice.
            if (elite.Stars > 2 && !(hudDrawing && HudMarks.StarsOn))
                __result += " <color=#FFC832>" + elite.Stars + Plugin.StarSymbol.Value + "</color>";
            if (elite.Affixes != Affix.None && Plugin.ShowAffixNames.Value && !(hudDrawing && HudMarks.IconsOn))
                __result += " <color=#" + ColorUtility.ToHtmlStringRGB(Affixes.GlowColor(elite.Affixes)) + ">[" +
                            Affixes.Tags(elite.Affixes) + "]</color>";
        }
    }

    // Outgoing damage modifiers of elite attackers.
    [HarmonyPatch(typeof(Character), "Damage")]
    private static class OutgoingDamage
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || !hit.HaveAttacker()) return;
            var attacker = hit.GetAttacker();
            if (attacker == null || attacker == __instance) return;
            var elite = EliteCreature.Of(attacker);
            if (elite == null || elite.Affixes == Affix.None) return;

            var a = elite.Affixes;
            // Berserker scales the hit first, so the elemental bonus below is derived from the
            // boosted physical damage. Example: half health missing with BerserkerMax 1 gives
            // ×1.5.
            if (Affixes.Has(a, Affix.Berserker))
            {
                // Max(1) keeps the division defined when max health is 0.
                var missing = 1f - attacker.GetHealth() / Mathf.Max(1f, attacker.GetMaxHealth());
                hit.m_damage.Modify(1f + Plugin.BerserkerMax.Value * Mathf.Clamp01(missing));
            }

            var physical = hit.GetTotalPhysicalDamage();
            var es = physical * Plugin.ElementalDamage.Value;
            if (Affixes.Has(a, Affix.Fiery)) hit.m_damage.m_fire += es;
            if (Affixes.Has(a, Affix.Frozen)) hit.m_damage.m_frost += es;
            if (Affixes.Has(a, Affix.Toxic)) hit.m_damage.m_poison += es;
            if (Affixes.Has(a, Affix.Shocking)) hit.m_damage.m_lightning += es;

            if (Affixes.Has(a, Affix.Vampiric) && !attacker.IsDead())
                attacker.Heal(hit.GetTotalDamage() * Plugin.VampiricPercent.Value, true);

            if (Affixes.Has(a, Affix.Crushing))
            {
                hit.m_blockable = false;
                hit.m_staggerMultiplier *= Plugin.CrushingStagger.Value;
                hit.m_pushForce *= Plugin.CrushingStagger.Value;
            }
        }
    }

    // Draining: every hit on a player costs stamina.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class StaminaDrain
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Hits during a dodge's invincibility cost no stamina.
            if (hit == null || __instance is not Player player || player.IsDead() || player.IsDodgeInvincible() ||
                !hit.HaveAttacker()) return;
            var elite = EliteCreature.Of(hit.GetAttacker());
            if (elite == null || !Affixes.Has(elite.Affixes, Affix.Draining)) return;
            // Example: DrainStamina 5, DrainPerStar 1 and 4 stars cost 9 stamina per hit.
            player.UseStamina(Plugin.DrainStamina.Value + Plugin.DrainPerStar.Value * Mathf.Max(0, elite.Stars));
        }
    }

    // Unstoppable: no stagger and no stagger damage.
    [HarmonyPatch(typeof(Character), "RPC_Stagger")]
    private static class UnstoppableNoStagger
    {
        private static bool Prefix(Character __instance)
        {
            var elite = EliteCreature.Of(__instance);
            // Returning false skips the game's stagger for Unstoppable elites.
            return elite == null || !Affixes.Has(elite.Affixes, Affix.Unstoppable);
        }
    }

    [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
    private static class UnstoppableNoStaggerDamage
    {
        private static bool Prefix(Character __instance, ref bool __result)
        {
            var elite = EliteCreature.Of(__instance);
            if (elite == null || !Affixes.Has(elite.Affixes, Affix.Unstoppable)) return true;
            // Reports the stagger damage as not applied and skips the original.
            __result = false;
            return false;
        }
    }

    // Frozen: a Frost status effect whose duration grows with the attacker's stars; the
    // speed penalty is applied per target in the ApplyStatusEffectSpeedMods postfix.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class FrozenSlow
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || __instance.IsDead() || !hit.HaveAttacker() || __instance.IsDodgeInvincible()) return;
            var attacker = hit.GetAttacker();
            if (attacker == null || attacker == __instance) return;
            var elite = EliteCreature.Of(attacker);
            if (elite == null || !Affixes.Has(elite.Affixes, Affix.Frozen)) return;
            var nview = EliteCreature.NView(__instance);
            // Only the owner of the hit character applies the effect, so it is added once.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            var seconds = Plugin.FrozenSlowSeconds.Value + Plugin.FrozenSlowPerStar.Value * Mathf.Max(0, elite.Stars);
            if (seconds <= 0f) return;
            // The frost effect is restarted, then given the star-scaled lifetime. ResetTime makes
            // that lifetime count from now.
            var status = __instance.GetSEMan().AddStatusEffect(SEMan.s_statusEffectFrost, resetTime: true);
            if (status != null)
            {
                status.m_ttl = seconds;
                status.ResetTime();
            }

            // The slow itself comes from this deadline, read in FrozenSpeed, not from the status
            // effect.
            FrozenUntil[__instance] = Time.time + seconds;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
    private static class FrozenSpeed
    {
        private static void Postfix(SEMan __instance, ref float speed)
        {
            // This is the fast path while no character is slowed.
            if (FrozenUntil.Count == 0) return;
            var character = SemanCharacter(__instance);
            if (character == null || !FrozenUntil.TryGetValue(character, out var until))
                return;
            if (Time.time >= until || character.IsDead())
            {
                FrozenUntil.Remove(character);
                return;
            }

            // Example: FrozenSpeedFactor 0.6 gives a penalty of 0.4. With FrozenResistantShare 0.5
            // that drops to 0.2, so speed is multiplied by 0.8.
            var penalty = 1f - Plugin.FrozenSpeedFactor.Value;
            var frost = character.GetDamageModifiers().m_frost;
            // Immune and ignoring targets are not slowed; resistant ones only partly.
            if (frost is HitData.DamageModifier.Immune or HitData.DamageModifier.Ignore) return;
            if (frost is HitData.DamageModifier.Resistant or HitData.DamageModifier.VeryResistant
                or HitData.DamageModifier.SlightlyResistant)
                penalty *= Plugin.FrozenResistantShare.Value;
            speed *= 1f - penalty;
        }
    }

    // Incoming damage resistances of elites.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class IncomingDamage
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null) return;
            var elite = EliteCreature.Of(__instance);
            if (elite == null || elite.Affixes == Affix.None || __instance.IsDead()) return;
            var a = elite.Affixes;
            // Physical damage is read before Shielded reduces the hit, so reflection is based on
            // the unreduced amount.
            var physical = hit.GetTotalPhysicalDamage();
            // Example: ElementalResist 0.8 lets 20% of matching elemental damage through.
            var f = 1f - Plugin.ElementalResist.Value;
            if (Affixes.Has(a, Affix.Fiery)) hit.m_damage.m_fire *= f;
            if (Affixes.Has(a, Affix.Frozen)) hit.m_damage.m_frost *= f;
            if (Affixes.Has(a, Affix.Toxic)) hit.m_damage.m_poison *= f;
            if (Affixes.Has(a, Affix.Shocking)) hit.m_damage.m_lightning *= f;
            if (Affixes.Has(a, Affix.Shielded)) hit.m_damage.Modify(1f - Plugin.ShieldReduction.Value);
            if (Affixes.Has(a, Affix.Unstoppable))
            {
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
            }

            if (Affixes.Has(a, Affix.Reflecting) && physical > 0f && hit.HaveAttacker())
            {
                var attacker = hit.GetAttacker();
                if (attacker != null && attacker != __instance && !attacker.IsDead())
                {
                    // No attacker is set on the reflected hit, so the attacker checks in the
                    // damage patches return early.
                    var reflected = new HitData();
                    reflected.m_damage.m_damage = physical * Plugin.ReflectPercent.Value;
                    reflected.m_point = attacker.GetCenterPoint();
                    reflected.m_dir = (attacker.transform.position - __instance.transform.position).normalized;
                    reflected.m_blockable = false;
                    reflected.m_dodgeable = false;
                    attacker.Damage(reflected);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    private static class Death
    {
        private static void Prefix(Character __instance)
        {
            var elite = EliteCreature.Of(__instance);
            if (elite == null || !Affixes.Has(elite.Affixes, Affix.Explosive)) return;
            var nview = EliteCreature.NView(__instance);
            // Only the owner broadcasts, so one explosion is triggered per death.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            // Example: base 30, 10 per star and 5 stars give 80 damage.
            Visuals.BroadcastExplosion(__instance.transform.position,
                Plugin.ExplosionBaseDamage.Value + Plugin.ExplosionPerStar.Value * elite.Stars,
                Plugin.ExplosionRadius.Value);
        }
    }
}
