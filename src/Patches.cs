/*
 * Harmony patches that let creature levels go past three stars and give elite creatures their
 * affix effects. Character Awake attaches an EliteCreature to every non-player character that has
 * a BaseAI. The other patches look that component up with EliteCreature.Of to scale health, damage
 * and loot, decorate the hover name, and change hits, stagger and death. The Frozen slow is split
 * across two patches: an RPC_Damage prefix records an expiry time in FrozenUntil, and the
 * speed-mod postfix reads that entry and later removes it. The drop patches pass the real level
 * from prefix to postfix through __state.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VikingsStarlevel;

internal static class Patches
{
    /// <summary>
    /// Maps each slowed character to the Time.time at which its slow ends. FrozenSlow writes the
    /// entries, and FrozenSpeed reads them; an entry is removed only when speed mods are applied
    /// for that character after it has expired or died.
    /// </summary>
    internal static readonly Dictionary<Character, float> FrozenUntil = new();
    /// <summary>
    /// Reads SEMan's private m_character so the speed postfix can tell which character a status
    /// manager belongs to.
    /// </summary>
    private static readonly AccessTools.FieldRef<SEMan, Character> SemanCharacter =
        AccessTools.FieldRefAccess<SEMan, Character>("m_character");

    // Every monster gets an elite component.
    [HarmonyPatch(typeof(Character), "Awake")]
    private static class CharacterAwake
    {
        private static void Postfix(Character __instance)
        {
            // Players and characters without a BaseAI are skipped, and the existence check keeps a
            // second EliteCreature from being added.
            if (__instance is Player || __instance.GetComponent<BaseAI>() == null) return;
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
            // Levels 1 to 3 and players keep the original calculation, because returning true lets
            // it run.
            if (level <= 3 || __instance.IsPlayer()) return true;
            // With HealthPerStar at 1, a level 5 creature gets 3 + 2 * 1 = 5 times its base
            // health; returning false keeps the original from overwriting this.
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
            // The curve continues from level 3's factor of 2. With DamagePerStar at 0.5, level 5
            // gives 2 + 2 * 0.5 = 3.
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
            // If the field is missing or the collection is empty, the level is left unchanged.
            if (Setups?.GetValue(__instance) is not System.Collections.ICollection setups ||
                setups.Count <= 0) return;
            // With two prepared setups, a requested level 7 becomes 3, so the lookup stays within
            // the setups that exist.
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
            // __state carries the original level to the postfix. Zero means the level was not
            // changed.
            __state = 0;
            if (___m_character == null) return;
            var level = ___m_character.GetLevel();
            if (level > 3)
            {
                __state = level;
                // Temporarily lowers the stored level to 3 so the drop table rolls as it would for
                // a three-star creature.
                EliteCreature.Level(___m_character) = 3;
            }
        }

        private static void Postfix(Character ___m_character, int __state,
            List<KeyValuePair<GameObject, int>> __result)
        {
            if (___m_character == null) return;
            // The real level is restored before any loot scaling, so the creature keeps its stars
            // after drops are generated.
            if (__state > 0) EliteCreature.Level(___m_character) = __state;
            var elite = EliteCreature.Of(___m_character);
            if (elite == null || __result == null) return;

            var affixes = 0;
            // Counts how many of the affixes in Affixes.All are set on this elite.
            foreach (var a in Affixes.All) if (Affixes.Has(elite.Affixes, a)) affixes++;
            // Example: Stars 5, LootPerExtraStar 0.5, two affixes at LootPerAffix 0.25 and
            // LootFactor 1 give 1 + (3 * 0.5 + 2 * 0.25) * 1 = 3. Two stars or fewer add nothing
            // for stars.
            var factor = 1f + (Mathf.Max(0, elite.Stars - 2) * Plugin.LootPerExtraStar.Value +
                               affixes * Plugin.LootPerAffix.Value) * Difficulty.LootFactor;
            // A factor at or just above 1 leaves the list untouched.
            if (factor <= 1.001f) return;

            for (var i = 0; i < __result.Count; i++)
            {
                // Stochastic rounding: an amount of 3 at factor 1.5 gives 4.5, so the result is 4
                // plus one more half the time. The Max below never lets an amount drop under the
                // rolled one.
                var scaled = __result[i].Value * factor;
                var n = Mathf.FloorToInt(scaled);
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

            // The whole name is tinted with the glow color of the affixes when colored names are
            // enabled.
            if (elite.Affixes != Affix.None && Plugin.ColoredName.Value)
                __result = "<color=#" + ColorUtility.ToHtmlStringRGB(Affixes.GlowColor(elite.Affixes)) + ">" +
                           __result + "</color>";

            // When the name is requested during a HUD update and HudMarks is showing stars or
            // icons, the matching text suffix is left out so the information does not appear
            // twice.
            var hudDrawing = HudMarks.InHudUpdate;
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
        /// <summary>
        /// Runs on the character being hit and changes the hit according to the attacker's affixes.
        /// Self-hits are ignored.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || !hit.HaveAttacker()) return;
            var attacker = hit.GetAttacker();
            if (attacker == null || attacker == __instance) return;
            var elite = EliteCreature.Of(attacker);
            if (elite == null || elite.Affixes == Affix.None) return;

            var a = elite.Affixes;
            if (Affixes.Has(a, Affix.Berserker))
            {
                // Missing-health fraction, with Max(1) guarding against a zero max health. At half
                // health and a BerserkerMax of 1, damage is scaled by 1.5.
                var missing = 1f - attacker.GetHealth() / Mathf.Max(1f, attacker.GetMaxHealth());
                hit.m_damage.Modify(1f + Plugin.BerserkerMax.Value * Mathf.Clamp01(missing));
            }

            // Physical damage is measured after the Berserker scaling, so the elemental bonus
            // grows with it. Each elemental affix adds the same amount, so two affixes add it
            // twice.
            var physical = hit.GetTotalPhysicalDamage();
            var elemental = physical * Plugin.ElementalDamage.Value;
            if (Affixes.Has(a, Affix.Fiery)) hit.m_damage.m_fire += elemental;
            if (Affixes.Has(a, Affix.Frozen)) hit.m_damage.m_frost += elemental;
            if (Affixes.Has(a, Affix.Toxic)) hit.m_damage.m_poison += elemental;
            if (Affixes.Has(a, Affix.Shocking)) hit.m_damage.m_lightning += elemental;

            // The heal uses total damage including the added elemental parts, taken before the
            // target's resistances are applied.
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
            // Only living players who are not dodge-invincible lose stamina.
            if (hit == null || __instance is not Player player || player.IsDead() || player.IsDodgeInvincible() ||
                !hit.HaveAttacker()) return;
            var elite = EliteCreature.Of(hit.GetAttacker());
            if (elite == null || !Affixes.Has(elite.Affixes, Affix.Draining)) return;
            // The cost is DrainStamina plus DrainPerStar for each star of the attacker.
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
            // Returning false skips the original stagger for Unstoppable elites.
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
            // Reports that no stagger happened while skipping the original.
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
            // Only the owner of the target's network view applies the Frost effect and records the
            // expiry, so the speed penalty works from that entry.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            // Example: base 2, 0.5 per star and 4 stars give 4 seconds. A total of zero or less
            // applies nothing.
            var seconds = Plugin.FrozenSlowSeconds.Value + Plugin.FrozenSlowPerStar.Value * Mathf.Max(0, elite.Stars);
            if (seconds <= 0f) return;
            var status = __instance.GetSEMan().AddStatusEffect(SEMan.s_statusEffectFrost, resetTime: true);
            if (status != null)
            {
                // The status TTL is overwritten with the computed duration, and ResetTime restarts
                // its timer.
                status.m_ttl = seconds;
                status.ResetTime();
            }

            // The expiry is recorded even when AddStatusEffect returns null.
            FrozenUntil[__instance] = Time.time + seconds;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
    private static class FrozenSpeed
    {
        private static void Postfix(SEMan __instance, ref float speed)
        {
            // Cheap early exit while nothing is slowed.
            if (FrozenUntil.Count == 0) return;
            var character = SemanCharacter(__instance);
            if (character == null || !FrozenUntil.TryGetValue(character, out var until))
                return;
            // Expired or dead entries are removed here, lazily, the next time speed mods are
            // applied for that character.
            if (Time.time >= until || character.IsDead())
            {
                FrozenUntil.Remove(character);
                return;
            }

            // With FrozenSpeedFactor 0.6 the penalty is 0.4. For a resistant target with a share
            // of 0.5 it becomes 0.2, so speed is multiplied by 0.8.
            var penalty = 1f - Plugin.FrozenSpeedFactor.Value;
            var frost = character.GetDamageModifiers().m_frost;
            // Immune and ignoring targets are not slowed; resistant ones only partly.
            if (frost is HitData.DamageModifier.Immune or HitData.DamageModifier.Ignore) return;
            // Weak and normal frost modifiers take the full penalty.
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
            // Physical damage is captured before the Shielded reduction, so any reflection is
            // based on the unreduced amount.
            var physical = hit.GetTotalPhysicalDamage();
            // Each matching elemental part is multiplied by 1 - ElementalResist.
            var f = 1f - Plugin.ElementalResist.Value;
            if (Affixes.Has(a, Affix.Fiery)) hit.m_damage.m_fire *= f;
            if (Affixes.Has(a, Affix.Frozen)) hit.m_damage.m_frost *= f;
            if (Affixes.Has(a, Affix.Toxic)) hit.m_damage.m_poison *= f;
            if (Affixes.Has(a, Affix.Shocking)) hit.m_damage.m_lightning *= f;
            if (Affixes.Has(a, Affix.Shielded)) hit.m_damage.Modify(1f - Plugin.ShieldReduction.Value);
            if (Affixes.Has(a, Affix.Unstoppable))
            {
                // Incoming hits lose all push and stagger, which works together with the two
                // stagger patches above.
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
            }

            if (Affixes.Has(a, Affix.Reflecting) && physical > 0f && hit.HaveAttacker())
            {
                var attacker = hit.GetAttacker();
                if (attacker != null && attacker != __instance && !attacker.IsDead())
                {
                    // The reflected hit carries only plain damage and no attacker. It cannot be
                    // blocked or dodged and is sent back toward the attacker.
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
            // Only elites with the Explosive affix explode on death.
            if (elite == null || !Affixes.Has(elite.Affixes, Affix.Explosive)) return;
            var nview = EliteCreature.NView(__instance);
            // Only the owner of the dying creature's network view broadcasts the explosion, so one
            // client triggers it.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            // Damage is base plus per-star times stars. For example, 20 + 5 * 4 = 40 for a
            // four-star elite.
            Visuals.BroadcastExplosion(__instance.transform.position,
                Plugin.ExplosionBaseDamage.Value + Plugin.ExplosionPerStar.Value * elite.Stars,
                Plugin.ExplosionRadius.Value);
        }
    }
}
