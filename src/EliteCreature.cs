using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace VikingsStarlevel
{
    /// <summary>
    /// Added to every monster by the CharacterAwake patch. Stars and affixes live in the creature's ZDO, so every
    /// peer and every later load sees the same. The owner rolls them once on load and runs the affixes that act
    /// over time.
    /// </summary>
    internal class EliteCreature : MonoBehaviour
    {
        private static readonly AccessTools.FieldRef<Character, int> LevelField = AccessTools.FieldRefAccess<Character, int>("m_level");
        private static readonly string[] BossKeys =
            { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
        private Character character;
        private ZNetView nview;
        private float regenTimer, blinkTimer;

        internal static EliteCreature Of(Character c) => c == null ? null : c.GetComponent<EliteCreature>();
        internal static ZNetView NView(Character c) => c == null ? null : c.GetComponent<ZNetView>();
        internal static ref int Level(Character c) => ref LevelField(c);

        internal int Stars => character.GetLevel() - 1;
        internal Affix Affixes => (Affix)(nview.GetZDO()?.GetInt("vsl_aff") ?? 0);
        // A helper called by a summoner: never rolled, and it drops no loot.
        internal bool IsMinion => nview.GetZDO()?.GetBool("vsl_minion") ?? false;

        private void Awake()
        {
            character = GetComponent<Character>();
            nview = GetComponent<ZNetView>();
        }

        // Runs after a spawner or vsl_spawn has set the level, so extra stars come on top of it.
        private void Start()
        {
            if (nview.IsValid() && nview.IsOwner() && !nview.GetZDO().GetBool("vsl_init") && Plugin.Enabled.Value && !IsMinion
                && !Plugin.IsExcluded(Utils.GetPrefabName(gameObject)) && (Plugin.AffectPassive.Value || GetComponent<AnimalAI>() == null))
                Roll();
            if (IsMinion) GetComponent<CharacterDrop>()?.SetDropsEnabled(false);
            if (Affixes.Has(Affix.Swift))
            {
                character.m_walkSpeed *= Plugin.SwiftMultiplier.Value;
                character.m_speed *= Plugin.SwiftMultiplier.Value;
                character.m_runSpeed *= Plugin.SwiftMultiplier.Value;
            }
            Visuals.Show(this);
        }

        private void Roll()
        {
            var stars = Stars;
            var chance = StarChance(transform.position);
            while (stars < Difficulty.MaxStars && UnityEngine.Random.value < chance) stars++;
            if (stars != Stars) character.SetLevel(stars + 1);
            var rnd = new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
            nview.GetZDO().Set("vsl_aff", (int)VikingsStarlevel.Affixes.Roll(AffixCount(stars, (float)rnd.NextDouble()), rnd));
            nview.GetZDO().Set("vsl_init", true);
        }

        /// <summary>
        /// The chance of each further star at a position, with the preset's factor, capped by Difficulty.MaxChance.
        /// </summary>
        internal static float StarChance(Vector3 position)
        {
            var chance = Plugin.BaseChance.Value
                         + Plugin.ChancePerBiome.Value * BiomeTier(Heightmap.FindBiome(position))
                         + Plugin.ChancePerKm.Value * new Vector3(position.x, 0f, position.z).magnitude / 1000f
                         + Plugin.ChancePerBoss.Value * BossKeys.Count(ZoneSystem.instance.GetGlobalKey)
                         + Plugin.ChancePer10Days.Value * EnvMan.instance.GetCurrentDay() / 10f;
            return Mathf.Min(chance * Difficulty.ChanceFactor, Difficulty.MaxChance);
        }

        // The tiers listed in the ChancePerBiomeTier description.
        private static int BiomeTier(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.BlackForest: return 1;
                case Heightmap.Biome.Swamp: case Heightmap.Biome.Ocean: return 2;
                case Heightmap.Biome.Mountain: return 3;
                case Heightmap.Biome.Plains: return 4;
                case Heightmap.Biome.Mistlands: return 5;
                case Heightmap.Biome.AshLands: return 6;
                case Heightmap.Biome.DeepNorth: return 7;
                default: return 0;
            }
        }

        /// <summary>
        /// 3, 2 or 1 affixes from the thresholds; below the first, 1 when roll is under LowStarAffixChance.
        /// </summary>
        internal static int AffixCount(int stars, float roll)
        {
            if (stars >= Difficulty.ThirdAffixStars) return 3;
            if (stars >= Difficulty.SecondAffixStars) return 2;
            if (stars >= Difficulty.FirstAffixStars) return 1;
            return roll < Difficulty.LowStarAffixChance ? 1 : 0;
        }

        private void Update()
        {
            if (!nview.IsValid() || !nview.IsOwner() || character.IsDead()) return;
            var affixes = Affixes;
            if (affixes.Has(Affix.Regenerating) && (regenTimer += Time.deltaTime) >= 1f)
            {
                regenTimer -= 1f;
                if (character.GetHealth() < character.GetMaxHealth())
                    character.Heal(character.GetMaxHealth() * Plugin.RegenPercent.Value, true);
            }
            if (affixes.Has(Affix.Summoner) && !nview.GetZDO().GetBool("vsl_summoned")
                && character.GetHealth() < character.GetMaxHealth() * 0.5f)
                Summon();
            if (affixes.Has(Affix.Blinking) && (blinkTimer += Time.deltaTime) >= Plugin.BlinkCooldown.Value)
                Blink();
        }

        // Once only: the flag in the ZDO survives a reload.
        private void Summon()
        {
            nview.GetZDO().Set("vsl_summoned", true);
            var prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject));
            if (prefab == null) return;
            for (var i = 0; i < Plugin.SummonCount.Value; i++)
            {
                var helper = Instantiate(prefab, transform.position + transform.right * (2f * (i + 1)), transform.rotation);
                var zdo = helper.GetComponent<ZNetView>().GetZDO();
                zdo.Set("vsl_minion", true);
                zdo.Set("vsl_init", true);
            }
        }

        // Waits for a target once the cooldown is over.
        private void Blink()
        {
            var target = GetComponent<BaseAI>()?.GetTargetCreature();
            if (target == null) return;
            blinkTimer = 0f;
            transform.position = target.transform.position + target.transform.right * 2f;
        }
    }
}
