// Stand-in for TextMeshPro (TMPro): the sprite asset and text members the plugin calls. No text is laid out.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.TextCore;

namespace TMPro
{
    public class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_Sprite { }

    // Keeps only the index that the lookup table is built from; nothing is drawn.
    public class TMP_SpriteGlyph
    {
        public uint index;
        /// <summary>
        /// This stub drops the metrics, rect, scale and atlas index; TextMeshPro stores them on the
        /// glyph.
        /// </summary>
        public TMP_SpriteGlyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex) => this.index = index;
    }

    public class TMP_SpriteCharacter
    {
        public TMP_SpriteGlyph glyph;
        public string name;
        /// <summary>
        /// This stub drops the unicode value; TextMeshPro keeps it on the character.
        /// </summary>
        public TMP_SpriteCharacter(uint unicode, TMP_SpriteGlyph glyph) => this.glyph = glyph;
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
        private string m_Version;
        private List<TMP_SpriteGlyph> m_GlyphTable;
        private List<TMP_SpriteCharacter> m_SpriteCharacterTable;
        private Dictionary<uint, TMP_SpriteGlyph> m_GlyphLookup;
        public List<TMP_Sprite> spriteInfoList;
        public List<TMP_SpriteAsset> fallbackSpriteAssets;
        public Texture spriteSheet;
        public List<TMP_SpriteGlyph> spriteGlyphTable => m_GlyphTable;
        public List<TMP_SpriteCharacter> spriteCharacterTable => m_SpriteCharacterTable;

        public void UpdateLookupTables() => m_GlyphLookup = m_SpriteCharacterTable.ToDictionary(c => c.glyph.index, c => c.glyph);
        public bool HasSprite(int index) => m_GlyphLookup != null && m_GlyphLookup.ContainsKey((uint)index);
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text;
        public TMP_SpriteAsset spriteAsset;
    }
}
