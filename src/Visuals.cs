/*
 * Sends an explosion to all peers and decorates an elite with light and particles.
 * BroadcastExplosion passes position, damage and radius through the routed RPC that the Game.Start
 * postfix registers. Each peer then runs Explode as a coroutine on the plugin: it waits half a
 * second, spawns the fireball-hit effect if ZNetScene has it, and deals the damage as blunt to
 * characters within the radius. Show works locally from the elite's Affixes and two config
 * switches, adding a child light and the start effects of the matching status effects.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace VikingsStarlevel
{
    /// <summary>
    /// The death explosion, sent to every peer, and the glow and element particles that each peer shows for itself
    /// from the creature's ZDO.
    /// </summary>
    internal static class Visuals
    {
        private const string ExplosionRpc = "vsl_Explosion";
        /// <summary>
        /// Maps each element affix to the status effect whose start effects Show plays for it; an
        /// affix not listed here gets no particles.
        /// </summary>
        private static readonly (Affix affix, int effect)[] Elements =
        {
            (Affix.Fiery, SEMan.s_statusEffectBurning), (Affix.Frozen, SEMan.s_statusEffectFrost),
            (Affix.Toxic, SEMan.s_statusEffectPoison), (Affix.Shocking, SEMan.s_statusEffectLightning)
        };

        internal static void BroadcastExplosion(Vector3 position, float damage, float radius)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, ExplosionRpc, position, damage, radius);
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class RegisterRpc
        {
            private static void Postfix()
            {
                // The sender id is ignored; the coroutine runs on the plugin because a static
                // class has no MonoBehaviour to start it.
                ZRoutedRpc.instance.Register<Vector3, float, float>(ExplosionRpc,
                    (sender, position, damage, radius) => Plugin.Instance.StartCoroutine(Explode(position, damage, radius)));
            }
        }

        // Each peer damages the characters it owns, so every character is hit once.
        private static IEnumerator Explode(Vector3 position, float damage, float radius)
        {
            yield return new WaitForSeconds(0.5f);
            var effect = ZNetScene.instance.GetPrefab("vfx_FireballHit");
            if (effect != null) Object.Instantiate(effect, position, Quaternion.identity);
            foreach (var c in Character.GetAllCharacters())
            {
                var view = EliteCreature.NView(c);
                // A character exactly radius away is still hit, since only a distance above radius
                // skips it.
                if (c.IsDead() || view == null || !view.IsValid() || !view.IsOwner()
                    || Vector3.Distance(c.transform.position, position) > radius) continue;
                var hit = new HitData { m_point = c.GetCenterPoint(), m_dir = (c.transform.position - position).normalized };
                hit.m_damage.m_blunt = damage;
                c.Damage(hit);
            }
        }

        internal static void Show(EliteCreature elite)
        {
            var affixes = elite.Affixes;
            if (affixes == Affix.None) return;
            if (Plugin.Glow.Value)
            {
                var light = new GameObject("vsl_glow").AddComponent<Light>();
                light.transform.SetParent(elite.transform);
                light.transform.position = elite.transform.position + Vector3.up;
                light.color = Affixes.GlowColor(affixes);
                light.range = 3f;
                light.intensity = 1.5f;
            }
            if (!Plugin.ElementParticles.Value) return;
            foreach (var (affix, effect) in Elements)
                if (affixes.Has(affix))
                    ObjectDB.instance.GetStatusEffect(effect)?.m_startEffects.Create(elite.transform.position, elite.transform.rotation, elite.transform);
        }
    }
}
