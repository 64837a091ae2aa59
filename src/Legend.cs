/*
 * Builds a TextMeshPro sprite asset from the icons HudMarks loads and shows a legend of star tiers
 * and affixes, in German or English, as a page of the game's texts dialog. The AddLog postfix
 * calls Build, which runs at most once and fills _asset, _index and _starIndex; it then hands the
 * asset to the dialog's text area and inserts the page from Text. Text turns each icon into a
 * sprite tag whose index comes from _index or _starIndex. If Build has found no sprites or failed,
 * Icon returns empty strings and the page shows text only.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace VikingsStarlevel;

// Sprite sheet for the legend: icons go into rich text (sprite index=N color=#..).
internal static class Legend
{
    /// <summary>
    /// Every icon is scaled into a square of this many pixels on the sheet, and the glyph metrics
    /// below derive from it.
    /// </summary>
    private const int Cell = 128;
    private static TMP_SpriteAsset _asset;
    /// <summary>
    /// Set before any work, so a failed or empty build is not retried each time the dialog opens.
    /// </summary>
    private static bool _tried;
    private static readonly Dictionary<Affix, int> _index = new();
    /// <summary>
    /// Stays -1 without a star sprite; Icon returns an empty string for any negative index.
    /// </summary>
    private static int _starIndex = -1;

    /// <summary>
    /// German counterpart of Affixes.Description, used when Affixes.German is set; any other value
    /// gives an empty string.
    /// </summary>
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
        if (_tried) return;
        _tried = true;
        try
        {
            HudMarks.Load();
            var sprites = new List<Sprite>();
            // Sprites are numbered in the order of Affixes.All, skipping affixes without an icon,
            // and the star comes last; with all 16 icons present the star gets index 16.
            foreach (var a in Affixes.All)
                if (HudMarks._icons.TryGetValue(a, out var s))
                {
                    _index[a] = sprites.Count;
                    sprites.Add(s);
                }

            if (HudMarks._star != null)
            {
                _starIndex = sprites.Count;
                sprites.Add(HudMarks._star);
            }

            // Without sprites _asset stays null and the legend is built without icons.
            if (sprites.Count == 0) return;

            var cols = 5;
            // Rows round up: 17 sprites in 5 columns give (17 + 4) / 5 = 4 rows, a 640 × 512
            // sheet.
            var rows = (sprites.Count + cols - 1) / cols;
            var sheet = new Texture2D(cols * Cell, rows * Cell, TextureFormat.RGBA32, false);
            // Fills every pixel with a zeroed Color32, transparent black, so the unused cells of
            // the last row stay empty.
            sheet.SetPixels32(new Color32[sheet.width * sheet.height]);

            _asset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
            _asset.name = "VSL_Icons";
            _asset.spriteInfoList = new List<TMP_Sprite>();
            var t = Traverse.Create(_asset);
            t.Field("m_Version").SetValue("1.1.0");
            // Makes sure the glyph and character tables exist before the loop adds to them through
            // the public properties.
            if (t.Field("m_GlyphTable").GetValue() == null) t.Field("m_GlyphTable").SetValue(new List<TMP_SpriteGlyph>());
            if (t.Field("m_SpriteCharacterTable").GetValue() == null)
                t.Field("m_SpriteCharacterTable").SetValue(new List<TMP_SpriteCharacter>());
            if (_asset.fallbackSpriteAssets == null) _asset.fallbackSpriteAssets = new List<TMP_SpriteAsset>();

            for (var i = 0; i < sprites.Count; i++)
            {
                var src = sprites[i].texture;
                // Sprite i fills cells left to right from the top row; with 4 rows, i = 7 lands at
                // px = 256, py = (3 - 1) × 128 = 256.
                var px = (i % cols) * Cell;
                var py = (rows - 1 - i / cols) * Cell; // TMP UVs count from the bottom
                var scaled = Scale(src, Cell);
                sheet.SetPixels(px, py, Cell, Cell, scaled);
                // The glyph index equals i, the number written in <sprite index=N>; the metrics
                // give a 128-pixel square, a top bearing of 108.8 and an advance of 140.8, so
                // icons sit slightly raised with a gap after them.
                var glyph = new TMP_SpriteGlyph((uint)i,
                    new UnityEngine.TextCore.GlyphMetrics(Cell, Cell, 0, 0.85f * Cell, Cell * 1.1f),
                    new UnityEngine.TextCore.GlyphRect(px, py, Cell, Cell), 1f, 0);
                _asset.spriteGlyphTable.Add(glyph);
                // Each glyph gets its own character code counting up from U+E000, the Unicode
                // Private Use Area.
                var ch = new TMP_SpriteCharacter((uint)(0xE000 + i), glyph) { name = "vsl" + i };
                _asset.spriteCharacterTable.Add(ch);
            }

            // Uploads the pixels written with SetPixels to the texture, without mipmaps, and keeps
            // it readable.
            sheet.Apply(false, false);
            _asset.spriteSheet = sheet;
            var shader = Shader.Find("TextMeshPro/Sprite") ?? Shader.Find("UI/Default");
            _asset.material = new Material(shader) { mainTexture = sheet };
            // Rebuilds the asset's lookup tables from the glyph and character tables filled above.
            _asset.UpdateLookupTables();
        }
        catch (Exception e)
        {
            // Clearing _asset makes Icon emit nothing, so the legend still shows its text.
            _asset = null;
            Plugin.Log.LogWarning("Legend icons unavailable: " + e);
        }
    }

    private static Color[] Scale(Texture2D src, int size)
    {
        // A source of exactly Cell × Cell is used as is; any other is sampled bilinearly at pixel
        // centres, so x = 0 reads u = 0.5 / 128.
        if (src.width == size && src.height == size) return src.GetPixels();
        var px = new Color[size * size];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
                px[y * size + x] = src.GetPixelBilinear((x + 0.5f) / size, (y + 0.5f) / size);
        return px;
    }

    /// <summary>
    /// The trailing space separates the icon from the text that follows it.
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

    private static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);

    internal static string Topic => Affixes.German ? "Viking's Starlevel – Symbole" : "Viking's Starlevel – Icons";

    internal static string Text()
    {
        var de = Affixes.German;
        var sb = new System.Text.StringBuilder();
        sb.Append(de ? "<b>Sterne am Lebensbalken</b>\n" : "<b>Stars at the health bar</b>\n");
        // The same star ranges as HudMarks.StarColor; each tier takes its colour from its lowest
        // count, so 3–5 is drawn with StarColor(3).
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
        // Parallel to groups: one row of affixes per heading, 16 affixes in all, each listed once.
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
                _index.TryGetValue(a, out var iconIndex);
                // TryGetValue leaves iconIndex at 0 for an affix without an icon. The ContainsKey check
                // turns that into -1, so it shows no icon instead of glyph 0.
                sb.Append(Icon(_index.ContainsKey(a) ? iconIndex : -1))
                    .Append("<color=").Append(Hex(IconColor(a))).Append("><b>").Append(Affixes.Name(a, de))
                    .Append("</b></color>  ").Append(de ? DescDe(a) : Affixes.Description(a)).Append('\n');
            }

            sb.Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Runs after the dialog builds its list of texts, adding the legend page each time it is
    /// built.
    /// </summary>
    [HarmonyPatch(typeof(TextsDialog), "AddLog")]
    private static class AddLegend
    {
        /// <summary>
        /// Direct access to the dialog's private list of pages, which the postfix changes in place.
        /// </summary>
        private static readonly AccessTools.FieldRef<TextsDialog, List<TextsDialog.TextInfo>> Texts =
            AccessTools.FieldRefAccess<TextsDialog, List<TextsDialog.TextInfo>>("m_texts");

        private static void Postfix(TextsDialog __instance)
        {
            if (!Plugin.ShowLegend.Value) return;
            try
            {
                Build();
                // The text area must carry this asset, or the sprite tags in Text find no glyphs.
                if (_asset != null && __instance.m_textArea != null)
                    __instance.m_textArea.spriteAsset = _asset;
                var list = Texts(__instance);
                // Puts the legend second, or first when the list is empty: Min(1, 0) gives 0.
                list.Insert(Mathf.Min(1, list.Count), new TextsDialog.TextInfo(Topic, Text()));
            }
            catch (Exception e)
            {
                // Any failure is logged and the dialog opens without the legend.
                Plugin.Log.LogWarning("Legend: " + e.Message);
            }
        }
    }
}
