// Stand-in for the game Valheim (global namespace): the members the plugin calls, joined as the game joins them (an
// attack builds a hit and hands it to Damage, Damage to RPC_Damage, death to the drops), and World.Boot, which builds
// a small scene with one local peer. It is not the game: no physics, AI, network, rendering or saving.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

public static class World
{
    // Builds the scene, then loads the plugin as BepInEx does and lets the first frame run (the game starts).
    public static void Boot(Type plugin)
    {
        Engine.Reset();
        Console.m_cheat = false;
        MessageHud.s_log.Clear();
        Heightmap.s_worldBiome = Heightmap.Biome.Meadows;
        ZRoutedRpc.instance = new ZRoutedRpc();
        var main = new GameObject("_GameMain", typeof(ZNetScene), typeof(ObjectDB), typeof(ZoneSystem), typeof(EnvMan),
            typeof(Console), typeof(EnemyHud), typeof(Game));
        main.AddComponent<TextsDialog>().m_textArea = new GameObject("TextArea").AddComponent<TMP_Text>();
        foreach (var effect in new[] { "Burning", "Frost", "Poison", "Lightning" })
        {
            var se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = effect;
            se.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab("vfx_" + effect) } };
            ObjectDB.instance.m_StatusEffects.Add(se);
        }
        Prefab("vfx_FireballHit");
        Creature("Troll", typeof(Humanoid), typeof(BaseAI), 600f, 70f, "TrollHide", 2);
        Creature("Greyling", typeof(Humanoid), typeof(BaseAI), 20f, 5f, "Resin", 1);
        Creature("Deer", typeof(Character), typeof(AnimalAI), 10f, 0f, "DeerHide", 1);
        Creature("Hen", typeof(Character), typeof(BaseAI), 5f, 0f, "Feathers", 1);
        var player = new GameObject("Player", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
        player.m_health = 100f;
        player.SetMaxHealth(100f);
        Player.m_localPlayer = player;
        new GameObject("BepInEx_Manager").AddComponent(plugin);
        Engine.Advance(0.1f);
    }

    private static GameObject Prefab(string name, params Type[] components)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        foreach (var type in components) prefab.AddComponent(type);
        ZNetScene.instance.m_prefabs.Add(prefab);
        return prefab;
    }

    private static void Creature(string name, Type character, Type ai, float health, float attack, string drop, int amount)
    {
        var prefab = Prefab(name, typeof(ZNetView), character, ai, typeof(CharacterDrop), typeof(LevelEffects));
        var c = prefab.GetComponent<Character>();
        c.m_name = name;
        c.m_health = health;
        if (c is Humanoid h) h.m_attackDamage = attack;
        prefab.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Prefab(drop, typeof(ItemDrop)), m_amountMin = amount, m_amountMax = amount });
        prefab.GetComponent<LevelEffects>().m_levelSetups.AddRange(new[] { new LevelEffects.LevelSetup(), new LevelEffects.LevelSetup { m_scale = 1.2f } });
    }
}

public static class StringExtensionMethods
{
    /// <summary>
    /// One xor-multiply pass, unlike Valheim's hash, which mixes even and odd characters
    /// separately; hashes from this stub do not equal the game's, so they are only compared with
    /// each other here.
    /// </summary>
    public static int GetStableHashCode(this string text) => text.Aggregate(5381, (hash, c) => hash * 33 ^ c);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => gameObject.name.Replace("(Clone)", "");
}

public class Console : MonoBehaviour
{
    public static Console instance;
    public static bool m_cheat;
    private static readonly Dictionary<string, (bool cheat, Action<string[]> run, Func<List<string>> options)> s_commands = new();
    public readonly List<string> m_lines = new();

    private void Awake() => instance = this;

    public static void AddCommand(string name, bool isCheat, Action<string[]> run, Func<List<string>> options) =>
        s_commands[name] = (isCheat, run, options);

    public void Print(string text)
    {
        m_lines.Add(text);
        System.Console.WriteLine(text);
    }

    // The first word names the command, the rest are its arguments; a line ending in a tab lists its options.
    public void TryRunCommand(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) return;
        if (words[0] == "devcommands")
        {
            m_cheat = !m_cheat;
            Print("Dev commands: " + m_cheat);
        }
        else if (!s_commands.TryGetValue(words[0], out var command)) Print("Unknown command " + words[0]);
        else if (command.cheat && !m_cheat) Print("'" + words[0] + "' needs devcommands");
        else if (line.EndsWith("\t")) Print(string.Join(" ", command.options()));
        else command.run(words.Skip(1).ToArray());
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1 }
    internal static readonly List<string> s_log = new();
}

public class Game : MonoBehaviour
{
    // The game registers its routed RPCs here.
    [MethodImpl(NoInlining)]
    private void Start() { }
}

// One peer: every routed RPC reaches this one, and it owns every object.
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Delegate> m_functions = new();

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out var f)) f.DynamicInvoke(parameters.Prepend(0L).ToArray());
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);

    // Unloads the object and loads it again from its ZDO, as when a player leaves and comes back.
    public GameObject Reload(GameObject go)
    {
        ZNetView.m_initZDO = go.GetComponent<ZNetView>().GetZDO();
        UnityEngine.Object.Destroy(go);
        return UnityEngine.Object.Instantiate(GetPrefab(ZNetView.m_initZDO.m_prefab), go.transform.position, go.transform.rotation);
    }
}

public class ZNetView : MonoBehaviour
{
    internal static ZDO m_initZDO;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = m_initZDO ?? new ZDO { m_prefab = Utils.GetPrefabName(gameObject) };
        m_initZDO = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => true;
}

public class ZDO
{
    private readonly Dictionary<string, object> m_values = new();
    public string m_prefab;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, bool value) => m_values[name] = value;
    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name, out var v) ? (int)v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => m_values.TryGetValue(name, out var v) ? (float)v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name, out var v) ? (bool)v : defaultValue;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new();
    private void Awake() => instance = this;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s.NameHash() == nameHash);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new();
    private void Awake() => instance = this;
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public int m_day;
    private void Awake() => instance = this;
    public int GetCurrentDay() => m_day;
}

// The whole world is one biome.
public class Heightmap
{
    [Flags]
    public enum Biome { Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    public static Biome s_worldBiome;
    public static Biome FindBiome(Vector3 point) => s_worldBiome;
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_poison, m_lightning;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_poison *= multiplier; m_lightning *= multiplier;
        }
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_fire, m_frost, m_poison, m_lightning;
    }

    public DamageTypes m_damage;
    public bool m_blockable, m_dodgeable;
    public float m_staggerMultiplier = 1f, m_pushForce;
    public Vector3 m_point, m_dir;
    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public bool HaveAttacker() => m_attacker != null;
    public Character GetAttacker() => m_attacker;
    public float GetTotalPhysicalDamage() => m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce;
    public float GetTotalDamage() => m_damage.m_damage + GetTotalPhysicalDamage() + m_damage.m_fire + m_damage.m_frost + m_damage.m_poison + m_damage.m_lightning;

    public void ApplyResistance(DamageModifiers mods)
    {
        m_damage.m_blunt *= Factor(mods.m_blunt); m_damage.m_slash *= Factor(mods.m_slash); m_damage.m_pierce *= Factor(mods.m_pierce);
        m_damage.m_fire *= Factor(mods.m_fire); m_damage.m_frost *= Factor(mods.m_frost);
        m_damage.m_poison *= Factor(mods.m_poison); m_damage.m_lightning *= Factor(mods.m_lightning);
    }

    private static float Factor(DamageModifier mod) => mod switch
    {
        DamageModifier.Resistant => 0.5f, DamageModifier.VeryResistant => 0.25f, DamageModifier.SlightlyResistant => 0.75f,
        DamageModifier.Weak => 1.5f, DamageModifier.VeryWeak => 2f, DamageModifier.SlightlyWeak => 1.25f,
        DamageModifier.Immune or DamageModifier.Ignore => 0f, _ => 1f
    };
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new();
    public string m_name = "";
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f, m_speed = 2f, m_runSpeed = 4f;
    public float m_staggerDamageFactor = 0.5f;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_staggers;
    protected int m_level = 1;
    private bool m_dead;
    private float m_staggerDamage;
    private SEMan m_seman;
    private ZNetView m_nview;

    [MethodImpl(NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
        s_characters.Add(this);
        m_level = m_nview.GetZDO().GetInt("level", m_level);
        SetupMaxHealth();
    }

    private void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        m_level = level;
        m_nview.GetZDO().Set("level", level);
        SetupMaxHealth();
        GetComponent<LevelEffects>()?.SetupLevelVisualization(level);
    }

    [MethodImpl(NoInlining)]
    private void SetupMaxHealth() => SetMaxHealth(GetMaxHealthBase() * m_level);

    public float GetMaxHealthBase() => m_health;
    public float GetMaxHealth() => m_nview.GetZDO().GetFloat("max_health", m_health);
    public float GetHealth() => m_nview.GetZDO().GetFloat("health", GetMaxHealth());
    public void SetHealth(float health) => m_nview.GetZDO().Set("health", Mathf.Clamp(health, 0f, GetMaxHealth()));

    public void SetMaxHealth(float health)
    {
        m_nview.GetZDO().Set("max_health", health);
        if (GetHealth() > health) SetHealth(health);
    }

    /// <summary>
    /// showText is ignored here; in Valheim, Heal shows the healed amount as floating text when it
    /// is true.
    /// </summary>
    public void Heal(float amount, bool showText = true)
    {
        if (!IsDead()) SetHealth(GetHealth() + amount);
    }

    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    public virtual bool IsDodgeInvincible() => false;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public SEMan GetSEMan() => m_seman;
    public HitData.DamageModifiers GetDamageModifiers() => m_damageModifiers;

    [MethodImpl(NoInlining)]
    public string GetHoverName() => m_name;

    // Where the game works out how fast the character walks this frame.
    public float GetMoveSpeed()
    {
        var speed = m_speed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed);
        return speed;
    }

    [MethodImpl(NoInlining)]
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    [MethodImpl(NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || (hit.m_dodgeable && IsDodgeInvincible())) return;
        // A blocked hit loses all its damage here, with no stamina cost, block power or parry as
        // in the game.
        if (hit.m_blockable && this is Humanoid { m_blocking: true }) hit.m_damage.Modify(0f);
        hit.ApplyResistance(m_damageModifiers);
        SetHealth(GetHealth() - hit.GetTotalDamage());
        AddStaggerDamage(hit.GetTotalPhysicalDamage() * hit.m_staggerMultiplier, hit.m_dir);
        if (GetHealth() <= 0f) OnDeath();
    }

    [MethodImpl(NoInlining)]
    public bool AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        m_staggerDamage += damage;
        // Stagger damage never decays here; in the game it falls off over time.
        if (damage <= 0f || m_staggerDamage < m_staggerDamageFactor * GetMaxHealth()) return false;
        m_staggerDamage = 0f;
        RPC_Stagger(0L, forceDirection);
        return true;
    }

    [MethodImpl(NoInlining)]
    private void RPC_Stagger(long sender, Vector3 forceDirection) => m_staggers++;

    [MethodImpl(NoInlining)]
    private void OnDeath()
    {
        m_dead = true;
        GetComponent<CharacterDrop>()?.OnDeath();
        if (!IsPlayer()) Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public float m_attackDamage;
    public bool m_blocking;

    // A melee hit on the target, scaled by the attacker's level.
    public HitData StartAttack(Character target)
    {
        var hit = new HitData { m_blockable = true, m_dodgeable = true, m_pushForce = 10f, m_point = target.GetCenterPoint() };
        hit.m_damage.m_blunt = m_attackDamage * new Attack(this).GetLevelDamageFactor();
        hit.m_dir = (target.transform.position - transform.position).normalized;
        hit.SetAttacker(this);
        target.Damage(hit);
        return hit;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Character m_hoveringCreature;
    public bool m_dodgeInvincible;
    public float m_stamina = 100f;

    public override bool IsPlayer() => true;
    public override bool IsDodgeInvincible() => m_dodgeInvincible;
    public Character GetHoverCreature() => m_hoveringCreature;
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    public float GetStamina() => m_stamina;
    /// <summary>
    /// Only appends to MessageHud.s_log; the game's Player.Message shows the text on the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => MessageHud.s_log.Add(msg);
}

public class Attack
{
    private Humanoid m_character;
    public Attack(Humanoid character) => m_character = character;

    [MethodImpl(NoInlining)]
    public float GetLevelDamageFactor() => 1f + Mathf.Max(0, m_character.GetLevel() - 1) * 0.5f;
}

public class BaseAI : MonoBehaviour
{
    public Character m_targetCreature;
    public Character GetTargetCreature() => m_targetCreature;
}

public class AnimalAI : BaseAI { }

public class ItemDrop : MonoBehaviour { }

public class StatusEffect : ScriptableObject
{
    public float m_ttl;
    public EffectList m_startEffects = new();
    public int NameHash() => name.GetStableHashCode();
    // Status effects here never run out, so there is no time to reset.
    public void ResetTime() { }
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// scale and variant are ignored and every entry is created here; the game's EffectList applies
    /// those arguments and skips disabled entries.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) =>
        m_effectPrefabs.Select(e =>
        {
            var go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            go.transform.SetParent(baseParent);
            return go;
        }).ToArray();
}

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectLightning = "Lightning".GetStableHashCode();
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new();

    public SEMan(Character character) => m_character = character;

    /// <summary>
    /// resetTime, itemLevel and skillLevel are ignored, and an effect already present is returned
    /// unchanged, while the game restarts its time when resetTime is set.
    /// </summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var se = m_statusEffects.Find(s => s.NameHash() == nameHash);
        if (se == null && ObjectDB.instance.GetStatusEffect(nameHash) is { } prototype) m_statusEffects.Add(se = prototype.Clone());
        return se;
    }

    // The vanilla effects of this stand-in change no speed.
    [MethodImpl(NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed) { }
}

public class LevelEffects : MonoBehaviour
{
    public class LevelSetup
    {
        public float m_scale = 1.1f;
    }

    public List<LevelSetup> m_levelSetups = new();
    public float m_appliedScale = 1f;

    private void Start() => SetupLevelVisualization(GetComponent<Character>().GetLevel());

    [MethodImpl(NoInlining)]
    public void SetupLevelVisualization(int level)
    {
        if (level <= 1) return;
        m_appliedScale = m_levelSetups[level - 2].m_scale;
    }
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
    }

    public List<Drop> m_drops = new();
    private Character m_character;
    private bool m_dropsEnabled = true;

    private void Awake() => m_character = GetComponent<Character>();
    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    // Amounts double per star.
    [MethodImpl(NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList() => m_drops.Select(d => new KeyValuePair<GameObject, int>(d.m_prefab,
        UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1) * (1 << (m_character.GetLevel() - 1)))).ToList();

    internal void OnDeath()
    {
        if (!m_dropsEnabled) return;
        foreach (var drop in GenerateDropList())
            for (var i = 0; i < drop.Value; i++) UnityEngine.Object.Instantiate(drop.Key, transform.position, Quaternion.identity);
    }
}

public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic, m_text;
        public TextInfo(string topic, string text) { m_topic = topic; m_text = text; }
    }

    private List<TextInfo> m_texts = new();
    public TMP_Text m_textArea;

    // Opening the compendium builds its list.
    public void UpdateTextsList()
    {
        m_texts.Clear();
        AddLog();
    }

    [MethodImpl(NoInlining)]
    private void AddLog() => m_texts.Add(new TextInfo("Log", string.Join("\n", MessageHud.s_log)));
}

// The enemy health bars: a bar with the name text for each creature near the local player.
public class EnemyHud : MonoBehaviour
{
    private class HudData
    {
        public GameObject m_gui;
    }

    public static EnemyHud instance;
    public float m_maxShowDistance = 15f;
    private readonly Dictionary<Character, HudData> m_huds = new();

    private void Awake() => instance = this;

    private void Update()
    {
        if (Player.m_localPlayer != null) UpdateHuds(Player.m_localPlayer, Time.deltaTime);
    }

    [MethodImpl(NoInlining)]
    private void UpdateHuds(Player player, float dt)
    {
        // Huds are removed only for dead or destroyed characters here; the game also hides them
        // when the creature leaves the range and refreshes each bar's health every frame.
        foreach (var c in Character.GetAllCharacters())
            if (!c.IsPlayer() && !c.IsDead() && !m_huds.ContainsKey(c) && Vector3.Distance(c.transform.position, player.transform.position) <= m_maxShowDistance)
                ShowHud(c, false);
        foreach (var c in m_huds.Keys.Where(c => c == null || c.IsDead()).ToList())
        {
            Destroy(m_huds[c].m_gui);
            m_huds.Remove(c);
        }
    }

    [MethodImpl(NoInlining)]
    private void ShowHud(Character c, bool isMount)
    {
        // Builds only an empty object with a name text; the game instantiates its HUD prefab with
        // health bar and level stars.
        var gui = new GameObject("EnemyHud", typeof(RectTransform));
        gui.transform.SetParent(transform);
        var name = new GameObject("Name", typeof(RectTransform)).AddComponent<TMP_Text>();
        name.transform.SetParent(gui.transform);
        name.text = c.GetHoverName();
        m_huds[c] = new HudData { m_gui = gui };
    }

    public GameObject GetHud(Character c) => m_huds.TryGetValue(c, out var hud) ? hud.m_gui : null;
}
