// Stand-in for the game Valheim's own types (global namespace, as the game has them): plain versions of
// the behaviour that the plugin's patches sit in, with the member names, parameter names and field types
// that the plugin uses. Patched methods are kept from being inlined into their callers.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// The game mixes two running hashes, so a name's hash here does not match the game's.
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text)
                hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs)
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out var prefab) ? prefab : null;
    /// <summary>
    /// Destroys the object directly; the game's version also detaches the object's ZDO and, when
    /// this machine owns it, destroys that too.
    /// </summary>
    public void Destroy(GameObject go) => Object.Destroy(go);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>Takes over the other database's items and statuses.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = other.m_items;
        m_StatusEffects = other.m_StatusEffects;
        UpdateRegisters();
    }
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items)
            m_itemByHash[item.name.GetStableHashCode()] = item;
    }
    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out var item) ? item : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>Plain terrain: land 2 m above the water west of x = 100, sea floor 4 m below it east of there.</summary>
    public float GetGroundHeight(Vector3 p) => p.x < 100f ? m_waterLevel + 2f : m_waterLevel - 4f;
}

public enum LiquidType { Water, Tar }

public static class Floating
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water) =>
        ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
}

public class Skills
{
    public enum SkillType { None = 0, ElementalMagic = 9, BloodMagic = 10, All = 999 }
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        private float[] Values => new[] { m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit };
        private static readonly string[] Names = { "damage", "blunt", "slash", "pierce", "fire", "frost", "lightning", "poison", "spirit" };
        public float GetTotalDamage() => Values.Sum();
        public void Modify(float multiplier) => this = Zip(this, (a, _) => a * multiplier);
        public void Add(DamageTypes other, int multiplier = 1) => this = Zip(other, (a, b) => a + b * multiplier);
        private DamageTypes Zip(DamageTypes other, System.Func<float, float, float> f)
        {
            float[] a = Values, b = other.Values;
            return new DamageTypes { m_damage = f(a[0], b[0]), m_blunt = f(a[1], b[1]), m_slash = f(a[2], b[2]), m_pierce = f(a[3], b[3]),
                m_fire = f(a[4], b[4]), m_frost = f(a[5], b[5]), m_lightning = f(a[6], b[6]), m_poison = f(a[7], b[7]), m_spirit = f(a[8], b[8]) };
        }
        public override string ToString()
        {
            var values = Values;
            var parts = Names.Select((n, i) => values[i] != 0f ? values[i].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + n : null);
            return string.Join(", ", parts.Where(p => p != null).DefaultIfEmpty("none"));
        }
    }

    public DamageTypes m_damage;
    public short m_toolTier, m_itemLevel;
    public byte m_itemWorldLevel;
    public float m_skillLevel;
    public bool m_ranged, m_dodgeable, m_blockable;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    private Character m_attacker;
    public void SetAttacker(Character attacker) => m_attacker = attacker;
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot) =>
        m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null).Select(e => Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_ttl, m_time;
    public EffectList m_startEffects = new EffectList(), m_stopEffects = new EffectList();
    public int NameHash() => name.GetStableHashCode();
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
}

public class SE_Stats : StatusEffect
{
    public float m_speedModifier, m_damageModifier = 1f;
    public Skills.SkillType m_modifyAttackSkill;
    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (m_modifyAttackSkill == skill || m_modifyAttackSkill == Skills.SkillType.All)
            hitData.m_damage.Modify(m_damageModifier);
    }
}

/// <summary>A character's statuses, each held for its m_ttl.</summary>
public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public SEMan(Character character) => m_character = character;
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false)
    {
        var have = m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
        if (have != null)
        {
            if (resetTime)
                have.m_time = 0f;
            return have;
        }
        var source = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (source == null)
            return null;
        var status = Object.Instantiate(source);
        status.name = source.name;
        m_statusEffects.Add(status);
        status.m_startEffects.Create(m_character.transform.position, Quaternion.identity);
        return status;
    }
    public void Update(float dt)
    {
        foreach (var status in m_statusEffects)
            status.m_time += dt;
        m_statusEffects.RemoveAll(s => s.m_ttl > 0f && s.m_time >= s.m_ttl);
    }
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (var status in m_statusEffects)
            status.ModifyAttack(skill, ref hitData);
    }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters, Undead, Boss }

    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction;
    public bool m_boss;
    public float m_health = 100f, m_eitr, m_stamina, m_noiseRange;
    private readonly Dictionary<Skills.SkillType, float> m_skills = new Dictionary<Skills.SkillType, float>();
    private SEMan m_seman;
    private void Awake()
    {
        s_characters.Add(this);
        m_seman = new SEMan(this);
    }
    private void Update() => m_seman.Update(Time.deltaTime);
    private void OnDestroy() => s_characters.Remove(this);
    public static List<Character> GetAllCharacters() => s_characters;
    public bool IsDead() => m_health <= 0f;
    public bool IsBoss() => m_boss;
    public SEMan GetSEMan() => m_seman;
    /// <summary>
    /// Health drops straight by the total damage here, with no resistances or blocking; in the
    /// game, damage passes through the character's damage modifiers.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (!IsDead())
            m_health -= hit.m_damage.GetTotalDamage();
    }
    public float GetSkillLevel(Skills.SkillType skill) => m_skills.TryGetValue(skill, out var level) ? level : 0f;
    public float GetSkillFactor(Skills.SkillType skill) => GetSkillLevel(skill) / 100f;
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills[skill] = Mathf.Min(100f, GetSkillLevel(skill) + value);
    public void AddNoise(float range) => m_noiseRange = Mathf.Max(m_noiseRange, range);
}

public class Humanoid : Character
{
    private ItemDrop.ItemData m_rightItem;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public void EquipItem(ItemDrop.ItemData item) => m_rightItem = item;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    /// <summary>Starts a copy of the equipped weapon's attack; a weapon without a secondary has none to start.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var shared = m_rightItem?.m_shared;
        if (shared == null || secondaryAttack && string.IsNullOrEmpty(shared.m_secondaryAttack.m_attackAnimation))
            return false;
        return (secondaryAttack ? shared.m_secondaryAttack : shared.m_attack).Clone().Start(this, m_rightItem);
    }
}

public class Player : Humanoid { }

public class BaseAI : MonoBehaviour
{
    public static bool IsEnemy(Character a, Character b) => a.m_faction != b.m_faction;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_quality = 1, m_worldLevel;
        public GameObject m_dropPrefab;
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;

        public class SharedData
        {
            public string m_name = "";
            public Skills.SkillType m_skillType = Skills.SkillType.ElementalMagic;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public EffectList m_startEffect = new EffectList();
        }
    }
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations, m_attackChainLevels, m_projectiles = 1, m_projectileBursts = 1;
    public float m_attackRange = 1.5f, m_attackHeight = 0.6f, m_speedFactor = 0.2f, m_speedFactorRotation = 0.2f, m_attackStartNoise = 10f,
        m_attackHitNoise = 30f, m_attackStamina = 20f, m_attackEitr, m_attackAdrenaline, m_damageMultiplier = 1f, m_forceMultiplier = 1f,
        m_raiseSkillAmount = 1f, m_reloadEitrDrain;
    public bool m_hitTerrain = true, m_requiresReload, m_perBurstResourceUsage;
    public GameObject m_spawnOnTrigger;
    public EffectList m_startEffect = new EffectList();
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon, m_lastUsedAmmo;
    public Attack Clone() => (Attack)MemberwiseClone();
    /// <summary>Pays stamina and Eitr (refused when short), plays the start effect and, for an area attack, hits.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        float eitr = GetAttackEitr(character, weapon);
        if (character.m_stamina < m_attackStamina || character.m_eitr < eitr)
            return false;
        character.m_stamina -= m_attackStamina;
        character.m_eitr -= eitr;
        m_startEffect.Create(character.transform.position, character.transform.rotation);
        if (m_attackType == AttackType.Area)
            DoAreaAttack();
        return true;
    }
    /// <summary>This attack's own Eitr, less 33% at full skill.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetAttackEitr(Character character, ItemDrop.ItemData weapon) =>
        m_attackEitr * (1f - 0.33f * character.GetSkillFactor(weapon.m_shared.m_skillType));
    /// <summary>Hits every enemy within the attack's range with the weapon's damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoAreaAttack()
    {
        foreach (var target in Character.GetAllCharacters().Where(c => c != m_character && !c.IsDead() && BaseAI.IsEnemy(m_character, c) &&
            Vector3.Distance(c.transform.position, m_character.transform.position) <= m_attackRange).ToList())
        {
            var hit = new HitData { m_damage = m_weapon.GetDamage(), m_skill = m_weapon.m_shared.m_skillType };
            hit.m_damage.Modify(m_damageMultiplier);
            hit.SetAttacker(m_character);
            target.Damage(hit);
        }
        m_character.AddNoise(m_attackHitNoise);
    }
}

/// <summary>
/// Waits m_activationDelay after it wakes, then every m_hitInterval (once when 0) until m_ttl hits each live
/// character within m_radius that its flags allow, never its owner, and destroys itself.
/// </summary>
public class Aoe : MonoBehaviour
{
    public bool m_useAttackSettings = true, m_scaleDamageByDistance, m_dodgeable, m_blockable, m_hitOwner, m_hitParent = true, m_hitSame,
        m_hitFriendly = true, m_hitEnemy = true, m_hitCharacters = true, m_hitProps = true, m_hitTerrain, m_useTriggers, m_attachToCaster,
        m_canRaiseSkill = true, m_hitAfterTtl, m_hitOnEnable;
    public HitData.DamageTypes m_damage, m_damagePerLevel;
    public float m_attackForce, m_knockBackForce, m_radius = 4f, m_activationDelay, m_ttl = 4f, m_ttlMax, m_hitInterval = 1f,
        m_chainStartChance, m_damageSelf;
    public Skills.SkillType m_skill;
    public Collider m_useCollider;
    public GameObject m_spawnOnHitTerrain, m_chainObj;
    public string m_statusEffect = "", m_statusEffectIfBoss = "", m_statusEffectIfPlayer = "";
    public EffectList m_hitEffects = new EffectList(), m_initiateEffect = new EffectList();
    private Character m_owner;
    private ItemDrop.ItemData m_itemData;
    private float m_age, m_hitTimer;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_itemData = item;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private HitData.DamageTypes GetDamage(int itemQuality)
    {
        var damage = m_damage;
        damage.Add(m_damagePerLevel, itemQuality - 1);
        return damage;
    }
    private void Update()
    {
        m_age += Time.deltaTime;
        if (m_age < m_activationDelay)
            return;
        if (m_age - m_activationDelay >= m_ttl)
        {
            ZNetScene.instance.Destroy(gameObject);
            return;
        }
        if ((m_hitTimer -= Time.deltaTime) > 0f)
            return;
        m_hitTimer = m_hitInterval > 0f ? m_hitInterval : float.MaxValue;
        bool hitAny = false;
        foreach (var target in Character.GetAllCharacters().ToList())
        {
            if (target == m_owner || target.IsDead() || !m_hitCharacters || Vector3.Distance(target.transform.position, transform.position) > m_radius ||
                m_owner != null && !(BaseAI.IsEnemy(m_owner, target) ? m_hitEnemy : m_hitFriendly))
                continue;
            var hit = new HitData { m_damage = GetDamage(m_itemData != null ? m_itemData.m_quality : 1), m_skill = m_skill, m_dodgeable = m_dodgeable, m_blockable = m_blockable };
            hit.SetAttacker(m_owner);
            target.Damage(hit);
            var status = target.IsBoss() && m_statusEffectIfBoss != "" ? m_statusEffectIfBoss : m_statusEffect;
            if (status != "")
                target.GetSEMan().AddStatusEffect(status.GetStableHashCode(), true);
            hitAny = true;
        }
        if (hitAny && m_canRaiseSkill && m_owner != null)
            m_owner.RaiseSkill(m_skill);
    }
}

public class ZDO
{
    /// <summary>This machine's session: it owns what it spawns.</summary>
    public static long s_sessionID = 1;
    public long m_owner = s_sessionID;
    public Vector3 m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public bool IsOwner() => m_owner == s_sessionID;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private void Awake() => m_zdo = new ZDO { m_position = transform.position };
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true, m_syncRotation = true;
}

public class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true, m_fadeOutOnAwake;
    public float m_fadeInDuration, m_minVol = 1f, m_maxVol = 1f;
    private void Awake()
    {
        if (m_playOnAwake)
            Play();
    }
    public void Play()
    {
        var audio = GetComponent<AudioSource>();
        if (audio == null)
            return;
        audio.volume = Random.Range(m_minVol, m_maxVol);
        audio.Play();
    }
}

public class MeleeWeaponTrail : MonoBehaviour
{
    internal Material _material;
    internal Color[] _colors = new Color[0];
    internal float _lifeTime = 1f;
    internal Transform _base, _tip;
    public bool Emit { get; set; } = true;
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;
    private float m_age = -1f;
    private void Awake()
    {
        if (m_triggerOnAwake)
            Trigger();
    }
    public void Trigger() => m_age = 0f;
    private void Update()
    {
        if (m_age >= 0f && (m_age += Time.deltaTime) >= m_timeout)
            ZNetScene.instance.Destroy(gameObject);
    }
}
