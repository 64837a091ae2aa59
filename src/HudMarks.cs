using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VikingsStarlevel
{
    /// <summary>
    /// Star and affix icons at the enemy health bars, from the PNG files embedded in the plugin.
    /// </summary>
    internal static class HudMarks
    {
        internal static readonly Dictionary<Affix, Sprite> _icons = new();
        internal static Sprite _star;
        private static bool _loaded;

        // True while the game updates its enemy health bars, so HoverName leaves out what they draw.
        internal static bool InHudUpdate;
        internal static bool StarsOn => Plugin.CustomStars.Value;
        internal static bool IconsOn => Plugin.AffixIcons.Value;

        /// <summary>
        /// Loads once. An absent file is skipped.
        /// </summary>
        internal static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            foreach (var a in Affixes.All)
            {
                var icon = LoadSprite(a.ToString());
                if (icon != null) _icons[a] = icon;
            }
            _star = LoadSprite("Star");
        }

        private static Sprite LoadSprite(string name)
        {
            using var stream = typeof(HudMarks).Assembly.GetManifestResourceStream("VikingsStarlevel.Icons." + name + ".png");
            if (stream == null) return null;
            var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            var tex = new Texture2D(2, 2);
            tex.LoadImage(bytes.ToArray());
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        // The tiers of the CustomStars description: 1-2 gold, 3-5 orange, 6-8 red, 9-10 violet.
        internal static Color StarColor(int stars)
        {
            if (stars <= 2) return new Color32(255, 200, 50, 255);
            if (stars <= 5) return new Color32(255, 140, 20, 255);
            if (stars <= 8) return new Color32(235, 45, 35, 255);
            return new Color32(180, 90, 255, 255);
        }

        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        private static class HudUpdate
        {
            private static void Prefix() => InHudUpdate = true;
            private static void Finalizer() => InHudUpdate = false;
        }

        // The offsets are read here, when a bar is shown, so bars already on screen keep their place.
        [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
        private static class Draw
        {
            private static void Postfix(EnemyHud __instance, Character c)
            {
                var elite = EliteCreature.Of(c);
                if (elite == null) return;
                var hud = Traverse.Create(__instance).Field("m_huds").GetValue<IDictionary>()[c];
                var gui = Traverse.Create(hud).Field("m_gui").GetValue<GameObject>();
                Load();
                var marks = new List<(Sprite sprite, Color color, float size)>();
                if (StarsOn && _star != null)
                    for (var i = 0; i < Mathf.Min(elite.Stars, 10); i++) marks.Add((_star, StarColor(elite.Stars), Plugin.HudStarSize.Value));
                if (IconsOn)
                    foreach (var a in Affixes.All)
                        if (elite.Affixes.Has(a) && _icons.TryGetValue(a, out var icon)) marks.Add((icon, Color.white, Plugin.HudIconSize.Value));
                // One centred row above the bar.
                var x = Plugin.HudOffsetX.Value - marks.Sum(m => m.size) / 2f;
                foreach (var (sprite, color, size) in marks)
                {
                    var image = new GameObject("vsl_mark", typeof(RectTransform)).AddComponent<Image>();
                    image.transform.SetParent(gui.transform, false);
                    image.sprite = sprite;
                    image.color = color;
                    image.rectTransform.sizeDelta = new Vector2(size, size);
                    image.rectTransform.anchoredPosition = new Vector2(x + size / 2f, Plugin.HudOffsetY.Value + 20f);
                    x += size;
                }
            }
        }
    }
}
