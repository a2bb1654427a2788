/*
 * Turns the secondary attack of a fixed list of elemental staves into an area attack centred on
 * the caster, and gives one thunder staff a lingering storm instead. Apply builds networked Aoe
 * templates once, registers them with ZNetScene, and rewrites each staff's secondary Attack. It is
 * re-run from several registration and Awake hooks, and it skips work already done. At cast time
 * the DoAreaAttack prefix spawns the whirl or storm in place of the game's own area attack; the
 * Aoe.Setup postfix derives its damage from the staff's per-cast primary damage and spawns the
 * delayed field, and the GetDamage prefix makes the game use that value. Shared state is the
 * static Instance plus template fields that are created lazily under one hidden holder object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace StaffWhirls
{
    /// <summary>
    /// Jotunn's network check requires every peer to run this mod at a matching version down to the
    /// minor number. The soft dependency only makes BepInEx load this plugin after the passive-tree
    /// mod when that mod is present.
    /// </summary>
    [BepInPlugin(Guid, "StaffWhirls", "1.7.0")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony id, so UnpatchID in OnDestroy removes both the attribute
        /// patches and the manual Content.Item postfix.
        /// </summary>
        public const string Guid = "calvetro.staffwhirls";
        /// <summary>
        /// Hit radius in metres of every whirl and field. OnSetup forces Aoes back to this value,
        /// and AddGround lays ground particles out on a disc of the same size.
        /// </summary>
        public const float Radius = 6.75f;
        /// <summary>
        /// Names of the cloned slow status effects. EnsureStatuses looks them up by stable hash,
        /// and frost Aoes refer to them by these names, using the boss variant for bosses.
        /// </summary>
        private const string Slow = "StaffWhirls_FrostSlow";
        private const string BossSlow = "StaffWhirls_FrostSlowBoss";

        /// <summary>
        /// Order matters: Apply indexes _elements with (int)Kind, so this enum and the _elements
        /// array must list the elements in the same order.
        /// </summary>
        private enum ElementKind { Fire, Frost, Lightning, Poison }

        /// <summary>
        /// Per-element template data. Apply fills Whirl and Field lazily, and they stay null while
        /// the donor prefab is missing.
        /// </summary>
        private sealed class Element
        {
            public readonly string Id;
            public readonly string Source;
            public readonly string Prefix;
            public readonly string FieldName;
            public readonly ElementKind Kind;
            public readonly Color Color;
            public GameObject Whirl;
            public GameObject Field;

            public Element(ElementKind kind, string source, Color color)
            {
                Kind = kind;
                // Lower-cased enum name. For example, Frost gives Prefix "StaffWhirls_frost_" and
                // FieldName "StaffWhirls_frost_field". MakeAura names its templates to match,
                // which is how OnSetup and Own recognise the instances, including clones with the
                // "(Clone)" suffix.
                Id = kind.ToString().ToLowerInvariant();
                Prefix = "StaffWhirls_" + Id + "_";
                FieldName = Prefix + "field";
                Source = source;
                Color = color;
            }
        }

        /// <summary>
        /// One staff prefab to patch. PatchedPrefab remembers the prefab object already rewritten,
        /// so repeated Apply calls leave it alone, while a different prefab object under the same
        /// name is patched again.
        /// </summary>
        private sealed class StaffSpec
        {
            public readonly string Prefab;
            public readonly ElementKind Kind;
            public GameObject PatchedPrefab;

            public StaffSpec(string prefab, ElementKind kind)
            {
                Prefab = prefab;
                Kind = kind;
            }
        }

        /// <summary>
        /// Source is the vanilla Aoe prefab cloned for the element's network and hit logic, and
        /// Color tints the ring and the trail. Frost and Lightning share one donor, and so do Fire
        /// and Poison.
        /// </summary>
        private readonly Element[] _elements = {
            new Element(ElementKind.Fire, "DvergerStaffFire_fire_aoe", new Color(0.95f, 0.43f, 0.16f)),
            new Element(ElementKind.Frost, "DvergerStaffNova_aoe", new Color(0.6f, 0.79f, 0.91f)),
            new Element(ElementKind.Lightning, "DvergerStaffNova_aoe", new Color(0.7f, 0.8f, 1f)),
            new Element(ElementKind.Poison, "DvergerStaffFire_fire_aoe", new Color(0.54f, 0.76f, 0.31f))
        };

        /// <summary>
        /// Names that are absent from the current ObjectDB are skipped by Apply, because no
        /// ItemDrop is found for them.
        /// </summary>
        private readonly StaffSpec[] _staves = {
            new StaffSpec("StaffFireball", ElementKind.Fire),
            new StaffSpec("StaffIceShards", ElementKind.Frost),
            new StaffSpec("StaffLightning", ElementKind.Lightning),
            new StaffSpec("StaffGreenRoots", ElementKind.Poison),
            new StaffSpec("PT_StaffKindling", ElementKind.Fire),
            new StaffSpec("PT_StaffCinder", ElementKind.Fire),
            new StaffSpec("PT_StaffRot", ElementKind.Poison),
            new StaffSpec("PT_StaffRime", ElementKind.Frost),
            new StaffSpec("PT_StaffStorm", ElementKind.Lightning),
            new StaffSpec("PT_Unique_StormStaff", ElementKind.Lightning)
        };

        /// <summary>
        /// Static handle used by the Harmony patch classes and the reflection-hooked postfix to
        /// reach instance members. It is cleared in OnDestroy, so late patch calls do nothing
        /// thanks to their null checks.
        /// </summary>
        private static Plugin Instance;
        private GameObject _holder;
        private ConfigEntry<bool> _ring;
        private ConfigEntry<bool> _trail;
        private ConfigEntry<bool> _burst;
        private ConfigEntry<float> _brightness;
        /// <summary>
        /// Keys already warned about, so each distinct problem is logged once per session even
        /// though Apply runs many times.
        /// </summary>
        private readonly HashSet<string> _warnings = new HashSet<string>();
        /// <summary>
        /// Direct accessors for private game fields: the scene's hash-to-prefab map used by
        /// Register, and the atgeir trail's material, colours, lifetime and endpoints used for
        /// rings and staff trails.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> Named =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");
        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, Material> TrailMaterial =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, Material>("_material");
        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, Color[]> TrailColors =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, Color[]>("_colors");
        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, float> TrailLife =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, float>("_lifeTime");
        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, Transform> TrailBase =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, Transform>("_base");
        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, Transform> TrailTip =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, Transform>("_tip");
        /// <summary>
        /// Storm palette: BloodRed colours the shockwave plane and the reach ring, and BoltRed
        /// colours the bolts and lights.
        /// </summary>
        private static readonly Color BloodRed = new Color(0.9f, 0.18f, 0.3f);
        private static readonly Color BoltRed = new Color(1f, 0.32f, 0.36f);
        /// <summary>
        /// Slow effects cloned from the game's Slimed effect. They stay null until an ObjectDB
        /// containing that effect is seen.
        /// </summary>
        private SE_Stats _slow;
        private SE_Stats _bossSlow;
        /// <summary>
        /// Optional delegate into the passive-tree mod. A non-null result means that mod owns the
        /// staff's secondary attack, so the attack is not replaced.
        /// </summary>
        private Func<Attack, object> _povProvider;

        private const string ThunderStaff = "StaffThunderBlood";
        private const string ThunderDonor = "staff_thunderblood_projectile";
        private const string StormName = "StaffWhirls_storm";
        private const string StrikeName = "StaffWhirls_storm_strike";
        private const string FlashName = "StaffWhirls_storm_flash";
        /// <summary>
        /// Each storm bolt deals this fraction of the staff's per-cast primary damage. For example,
        /// 120 per cast becomes 90 per bolt, after the caster's status-effect modifiers.
        /// </summary>
        private const float StrikeShare = 0.75f;
        /// <summary>
        /// Radius of each bolt's Aoe. OnSetup leaves it untouched, because no element prefix
        /// matches the storm names.
        /// </summary>
        private const float StrikeRadius = 3f;
        /// <summary>
        /// Storm reach in metres, measured horizontally (see Flat), used both for enemy targeting
        /// and for random ground bolts. StormLife is the number of seconds the cloud deck emits,
        /// flickers and shows its ring.
        /// </summary>
        internal const float StormRadius = 9f;
        internal const float StormLife = 10f;
        /// <summary>
        /// In this class, StormInterval appears only in the log line of ApplyThunder.
        /// GroundBoltsMin..GroundBoltsMax is an inclusive range used by Pulse.
        /// </summary>
        internal const float StormInterval = 1f;
        /// <summary>
        /// Multiplier on the thunder staff's primary eitr in SpinCost, rounded. For example, 40
        /// eitr gives 100.
        /// </summary>
        internal const float StormEitrFactor = 2.5f;
        internal const float StormStamina = 100f;
        internal const int GroundBoltsMin = 1;
        internal const int GroundBoltsMax = 2;
        /// <summary>
        /// Elemental Magic skill gained per point of spin cost when a player casts a storm. For
        /// example, 100 eitr gives 0.5.
        /// </summary>
        private const float SkillPerEitr = 0.005f;
        private const string BurstFx = "fx_redlightning_burst";
        /// <summary>
        /// Storm templates are built once by ApplyThunder. _activeStorm is the last storm this
        /// client spawned, and it is replaced on the next cast.
        /// </summary>
        private GameObject _storm;
        private GameObject _strike;
        private GameObject _flash;
        private GameObject _thunderPatched;
        private GameObject _activeStorm;

        /// <summary>
        /// Config values are read only while templates and trails are built, and that happens once
        /// per prefab, which is why the descriptions ask for a restart. Harmony patches are applied
        /// before the Jotunn events are hooked. The direct Apply call covers a scene and database
        /// that already exist; otherwise Apply returns early and a later hook completes the work.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            _ring = Config.Bind("Visuals", "Ring", true, "Show the reach ring. Local appearance only; restart the game after changes.");
            _trail = Config.Bind("Visuals", "Trail", true, "Show a trail at the staff head during the swing. Local appearance only; restart required.");
            _burst = Config.Bind("Visuals", "Centre burst", true,
                "Show one visual-only elemental burst. Local appearance only; restart required.");
            _brightness = Config.Bind("Visuals", "Effects brightness", 1f,
                new ConfigDescription("Local particle, trail and ring brightness; restart required.", new AcceptableValueRange<float>(0f, 2f)));
            var h = new Harmony(Guid);
            h.PatchAll();
            // Uses the same Harmony instance as PatchAll, so UnpatchID also removes this extra
            // patch.
            PatchPovRegistration(h);
            PrefabManager.OnPrefabsRegistered += Apply;
            ItemManager.OnItemsRegistered += Apply;
            Apply();
        }

        /// <summary>
        /// Mirrors Awake: unhooks the events, removes every patch under the plugin id, and clears
        /// Instance so the static patches stop acting.
        /// </summary>
        private void OnDestroy()
        {
            PrefabManager.OnPrefabsRegistered -= Apply;
            ItemManager.OnItemsRegistered -= Apply;
            Harmony.UnpatchID(Guid);
            Instance = null;
        }

        /// <summary>
        /// Lazily creates an inactive, scene-persistent parent. Clones made under it are inactive
        /// in the hierarchy, so components such as ZNetView and Aoe do not wake on the templates
        /// while they are stripped and configured.
        /// </summary>
        private GameObject Holder()
        {
            if (_holder != null)
                return _holder;
            _holder = new GameObject("StaffWhirls_prefabs");
            _holder.SetActive(false);
            DontDestroyOnLoad(_holder);
            return _holder;
        }

        /// <summary>
        /// Resolves the passive-tree mod's types by name at runtime, so nothing fails when that mod
        /// is absent. Each missing piece only disables the matching feature.
        /// </summary>
        private void PatchPovRegistration(Harmony harmony)
        {
            var type = AccessTools.TypeByName("PassiveTree.AltAttacks");
            var provider = type == null ? null : AccessTools.Method(type, "MadeBy", new[] { typeof(Attack) });
            if (provider != null)
                _povProvider = (Func<Attack, object>)Delegate.CreateDelegate(typeof(Func<Attack, object>), provider);
            var content = AccessTools.TypeByName("PassiveTree.Content");
            if (content == null)
                return;
            var item = AccessTools.Method(content, "Item", new[] { typeof(GameObject) });
            if (item == null)
            {
                Warn("PoV registration", "Content.Item hook unavailable; using late database/scene hooks");
                return;
            }
            // Runs after other postfixes, so that mod's own item changes are already in place when
            // Apply re-checks the staff.
            harmony.Patch(item, postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterPovItem)) { priority = Priority.Last });
        }

        /// <summary>
        /// Only prefab names listed in _staves trigger a full Apply. Other items passing through
        /// the hook are ignored.
        /// </summary>
        private static void AfterPovItem(GameObject go)
        {
            if (Instance == null || go == null)
                return;
            var name = go.name;
            foreach (var staff in Instance._staves)
                if (staff.Prefab == name)
                {
                    Instance.Apply();
                    return;
                }
        }

        /// <summary>
        /// Needs both the live ZNetScene and the ObjectDB. Statuses only need the database, so they
        /// are ensured first. Templates are built before staves because Assign needs each element's
        /// Whirl; an element whose donor is missing leaves its staves unpatched until a later call
        /// succeeds. Every step skips what is already done, so repeat calls only fill gaps.
        /// </summary>
        private void Apply()
        {
            var scene = ZNetScene.instance;
            var db = ObjectDB.instance;
            if (db != null)
                EnsureStatuses(db);
            if (scene == null || db == null)
                return;
            foreach (var element in _elements)
            {
                if (element.Whirl == null)
                    element.Whirl = MakeAura(scene, element, false);
                if (element.Field == null)
                    element.Field = MakeAura(scene, element, true);
                // Registration is retried on every call. Register itself skips names whose hash
                // this scene already knows.
                Register(scene, element.Whirl);
                Register(scene, element.Field);
            }
            foreach (var staff in _staves)
            {
                var prefab = db.GetItemPrefab(staff.Prefab);
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Skips staves that are not in this database and prefabs that were already
                // rewritten.
                if (drop == null || staff.PatchedPrefab == prefab)
                    continue;
                // Leave secondaries made by the passive-tree mod alone.
                if (_povProvider != null && _povProvider(drop.m_itemData.m_shared.m_secondaryAttack) != null)
                    continue;
                // Relies on _elements following the ElementKind order.
                var element = _elements[(int)staff.Kind];
                if (element.Whirl == null || element.Field == null)
                    continue;
                // AddTrail checks for an existing trail child, so the trail is added once per
                // prefab even when the staff is patched again.
                AddTrail(scene, prefab, element.Color);
                Assign(drop.m_itemData, element);
                staff.PatchedPrefab = prefab;
                // The logged figures are the totals of the primary damage per cast and of the
                // whirl and field damage. They use the same helpers as OnSetup, applied to the
                // prefab's own item data.
                var damage = PrimaryDamage(drop.m_itemData);
                Logger.LogInfo(string.Format("{0}: primary per cast {1:0.##}, whirl {2:0.##}, field {3:0.##}; eitr {4}, stamina {5}",
                    staff.Prefab, damage.GetTotalDamage(), Damage(damage, element.Kind, false).GetTotalDamage(),
                    Damage(damage, element.Kind, true).GetTotalDamage(), SpinCost(drop.m_itemData), SpinStamina(drop.m_itemData)));
            }
            // Runs even when no elemental staff was patched, because the storm has its own donor
            // checks.
            ApplyThunder(scene, db);
        }

        /// <summary>
        /// Clones the donor's root to keep its networked Aoe, strips the children, other scripts
        /// and colliders, and resets every Aoe setting, so none of the donor's hits or effects
        /// remain. Field templates wait 3 s and then live 8 s; whirls start at once and live 3 s;
        /// both hit every second. Damage stays zero here and is filled in per instance by OnSetup.
        /// </summary>
        private GameObject MakeAura(ZNetScene scene, Element e, bool field)
        {
            var donor = Find(scene, e.Source);
            if (donor == null || donor.GetComponent<Aoe>() == null || donor.GetComponent<ZNetView>() == null)
            {
                 Warn(e.Source, "networked vanilla Aoe source missing");
                 return null;
            }
            var root = UnityEngine.Object.Instantiate(donor, Holder().transform, false);
            // These names must start with the element's Prefix, and for fields with FieldName, or
            // OnSetup and Own will not recognise the clones.
            root.name = "StaffWhirls_" + e.Id + (field ? "_field" : "_whirl");
            // ToArray takes a snapshot, so destroying children does not disturb the enumeration.
            foreach (Transform child in root.transform.Cast<Transform>().ToArray())
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            foreach (var script in root.GetComponents<MonoBehaviour>())
                if (!(script is Aoe) && !(script is ZNetView))
                    UnityEngine.Object.DestroyImmediate(script);
            foreach (var collider in root.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(collider);

            var a = root.GetComponent<Aoe>();
            // With attack settings off and damage zeroed, the Aoe deals only the damage that
            // OnSetup writes and that the GetDamage prefix returns.
            a.m_useAttackSettings = false;
            a.m_damage = new HitData.DamageTypes();
            a.m_damagePerLevel = new HitData.DamageTypes();
            a.m_scaleDamageByDistance = false;
            a.m_dodgeable = true;
            a.m_blockable = false;
            a.m_attackForce = 0f;
            a.m_knockBackForce = 0f;
            a.m_hitOwner = false;
            a.m_hitParent = false;
            a.m_hitSame = false;
            a.m_hitFriendly = false;
            a.m_hitEnemy = true;
            a.m_hitCharacters = true;
            a.m_hitProps = false;
            a.m_hitTerrain = false;
            a.m_useTriggers = false;
            a.m_useCollider = null;
            a.m_attachToCaster = false;
            a.m_skill = Skills.SkillType.ElementalMagic;
            a.m_canRaiseSkill = true;
            a.m_radius = Radius;
            // These timings must match the PhaseEffects Delay and Lifetime set in AddPresentation,
            // or the visuals and the damage drift apart.
            a.m_activationDelay = field ? 3f : 0f;
            a.m_ttl = field ? 8f : 3f;
            a.m_ttlMax = 0f;
            a.m_hitAfterTtl = false;
            a.m_hitInterval = 1f;
            a.m_hitOnEnable = false;
            a.m_spawnOnHitTerrain = null;
            a.m_chainObj = null;
            a.m_chainStartChance = 0f;
            a.m_damageSelf = 0f;
            // Only frost applies a status effect. Bosses get the milder -0.2 speed slow instead of
            // -0.5.
            a.m_statusEffect = e.Kind == ElementKind.Frost ? Slow : "";
            a.m_statusEffectIfBoss = e.Kind == ElementKind.Frost ? BossSlow : "";
            a.m_statusEffectIfPlayer = "";
            a.m_hitEffects = new EffectList();
            a.m_initiateEffect = new EffectList();
            AddPresentation(scene, root, e.Kind, field, e.Color);
            return root;
        }

        /// <summary>
        /// Replaces the whole secondary Attack with an area attack that uses the atgeir spin
        /// animation. Its own damage and force multipliers are zero, so all damage comes from the
        /// spawned whirl. TriggerPatch recognises the attack by the whirl name in m_spawnOnTrigger.
        /// </summary>
        private void Assign(ItemDrop.ItemData item, Element e)
        {
            if (e.Whirl == null)
                return;
            // Stamina and eitr costs are captured from the primary attack at this point, and
            // EitrPatch rescales the eitr cost at cast time. The start sound is empty when the
            // item already has a shared start effect, the primary attack's own for poison, and
            // otherwise a launch or charge sound chosen by element. Effects turns a missing sound
            // prefab into an empty list.
            item.m_shared.m_secondaryAttack = new Attack
            {
                m_attackType = Attack.AttackType.Area,
                m_attackAnimation = "atgeir_secondary",
                m_attackRandomAnimations = 0,
                m_attackChainLevels = 0,
                m_attackRange = 0f,
                m_attackHeight = 0.6f,
                m_speedFactor = 0.2f,
                m_speedFactorRotation = 0.2f,
                m_attackStartNoise = 10f,
                m_attackHitNoise = 30f,
                m_attackStamina = SpinStamina(item),
                m_attackEitr = SpinCost(item),
                m_attackAdrenaline = 0f,
                m_damageMultiplier = 0f,
                m_forceMultiplier = 0f,
                m_raiseSkillAmount = 0f,
                m_hitTerrain = false,
                m_requiresReload = false,
                m_spawnOnTrigger = e.Whirl,
                m_startEffect = item.m_shared.m_startEffect.m_effectPrefabs.Length > 0
                    ? new EffectList() : e.Kind == ElementKind.Poison ? item.m_shared.m_attack.m_startEffect :
                    Effects(Find(ZNetScene.instance, e.Kind == ElementKind.Fire ? "sfx_firestaff_launch" :
                        e.Kind == ElementKind.Lightning ? "sfx_StaffLightning_charge" : "sfx_icestaff_start"))
            };
            Logger.LogInfo(string.Format("Assigned {0}: atgeir_secondary, eitr {1}, stamina {2}, {3}",
                item.m_dropPrefab?.name ?? item.m_shared.m_name, SpinCost(item), SpinStamina(item), e.Whirl.name));
        }

        /// <summary>
        /// Counts how many projectiles one resource payment buys: projectiles times bursts, unless
        /// each burst is charged separately. For example, 4 projectiles in 3 bursts gives 12, but
        /// only 4 with per-burst usage. Zero counts are treated as 1.
        /// </summary>
        private static int ProjectilesPerCast(ItemDrop.ItemData item)
        {
            var attack = item.m_shared.m_attack;
            return Mathf.Max(1, attack.m_projectiles) *
                (attack.m_perBurstResourceUsage ? 1 : Mathf.Max(1, attack.m_projectileBursts));
        }
        /// <summary>
        /// Spin eitr is derived from the primary attack. The roots staff pays its primary cost
        /// unchanged, and the thunder staff pays 2.5 times it. Every other staff pays 30/13 of its
        /// eitr, or of its reload drain when the eitr is zero, rounded; for example, 13 gives 30
        /// and 5 gives round(11.54) = 12.
        /// </summary>
        private static float SpinCost(ItemDrop.ItemData item)
        {
            var attack = item.m_shared.m_attack;
            if (item.m_shared.m_name == "$item_staffgreenroots")
                return attack.m_attackEitr;
            if (item.m_shared.m_name == "$item_staff_thunderblood")
                return Mathf.Round(attack.m_attackEitr * StormEitrFactor);
            return Mathf.Round((attack.m_attackEitr > 0f ? attack.m_attackEitr :
                attack.m_reloadEitrDrain) * 30f / 13f);
        }
        /// <summary>
        /// One and a half times the primary stamina, rounded. For example, 4 gives 6; zero stays
        /// zero.
        /// </summary>
        private static float SpinStamina(ItemDrop.ItemData item) =>
            Mathf.Round(item.m_shared.m_attack.m_attackStamina * 1.5f);
        /// <summary>
        /// Damage for the whole cast: the item's GetDamage scaled by ProjectilesPerCast. For
        /// example, 30 per projectile with 4 projectiles gives 120.
        /// </summary>
        private static HitData.DamageTypes PrimaryDamage(ItemDrop.ItemData item)
        {
            var primary = item.GetDamage();
            primary.Modify(ProjectilesPerCast(item));
            return primary;
        }

        /// <summary>
        /// Whirls deal 114% and fields 69% of the cast total. Fire whirls keep the blunt share as
        /// blunt and turn everything else into fire; for example, 10 blunt + 90 fire gives 11.4
        /// blunt + 102.6 fire, and the field deals 69 fire. Frost and lightning convert the whole
        /// total. Poison whirls scale the primary mix as it is, and poison fields are pure poison.
        /// </summary>
        private static HitData.DamageTypes Damage(HitData.DamageTypes primary, ElementKind kind, bool field)
        {
            // Preserve element and physical mix.
            float total = primary.GetTotalDamage(), scale = field ? 0.69f : 1.14f;
            switch (kind)
            {
                case ElementKind.Fire:
                    return field ? new HitData.DamageTypes { m_fire = total * scale } :
                        new HitData.DamageTypes { m_blunt = primary.m_blunt * scale,
                            m_fire = (total - primary.m_blunt) * scale };
                case ElementKind.Frost: return new HitData.DamageTypes { m_frost = total * scale };
                case ElementKind.Poison:
                    if (field)
                        return new HitData.DamageTypes { m_poison = total * scale };
                    primary.Modify(scale);
                    return primary;
                // With four enum values, this branch handles Lightning.
                default: return new HitData.DamageTypes { m_lightning = total * scale };
            }
        }

        /// <summary>
        /// Each of these three hooks reruns Apply after the passive-tree mod's own postfixes. A
        /// fresh or copied database, or a new scene, then gets the templates, statuses and staff
        /// rewrites again.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPriority(Priority.Last), HarmonyAfter("treextr.pathofvalheiman")]
        private static class DatabaseReady
        {
            private static void Postfix() => Instance?.Apply();
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB)), HarmonyPriority(Priority.Last), HarmonyAfter("treextr.pathofvalheiman")]
        private static class DatabaseCopied
        {
            private static void Postfix() => Instance?.Apply();
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPriority(Priority.Last), HarmonyAfter("treextr.pathofvalheiman")]
        private static class SceneReady
        {
            private static void Postfix() => Instance?.Apply();
        }

        /// <summary>
        /// Forwards every Aoe setup. OnSetup ignores Aoes whose names are not this plugin's.
        /// </summary>
        [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup)), HarmonyPriority(Priority.Last)]
        private static class SetupPatch
        {
            private static void Postfix(Aoe __instance, Character owner, Vector3 velocity, float hitNoise,
                HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) =>
                Instance?.OnSetup(__instance, owner, velocity, hitNoise, hitData, item, ammo);
        }

        /// <summary>
        /// For this plugin's Aoes, the original method is skipped and m_damage is returned as it
        /// is, ignoring the level argument and per-level damage. m_damage must therefore already
        /// hold the value written by OnSetup or Strike.
        /// </summary>
        [HarmonyPatch(typeof(Aoe), "GetDamage", new Type[] { typeof(int) })]
        private static class DamagePatch
        {
            private static bool Prefix(Aoe __instance, ref HitData.DamageTypes __result)
            {
                if (!Own(__instance))
                    return true;
                __result = __instance.m_damage;
                return false;
            }
        }

        /// <summary>
        /// Rescales the eitr cost the game computed for spin attacks to the SpinCost of the current
        /// weapon.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "GetAttackEitr", new[] { typeof(Character), typeof(ItemDrop.ItemData) })]
        private static class EitrPatch
        {
            // Priority is above Priority.First and ahead of the passive-tree mod's patch, so other
            // postfixes see the already-rescaled cost.
            [HarmonyPriority(Priority.First + 1), HarmonyBefore("treextr.pathofvalheiman")]
            private static void Postfix(Attack __instance, Character character, ItemDrop.ItemData weapon, ref float __result)
            {
                if (!Spin(__instance))
                    return;
                // Keep the game's own multi-cast and skill reductions.
                var baseCost = __instance.m_attackEitr;
                var cost = SpinCost(weapon);
                __result = baseCost > 0f ? __result * cost / baseCost :
                    cost * (1f - 0.33f * character.GetSkillFactor(weapon.m_shared.m_skillType));
            }
        }

        /// <summary>
        /// Replaces the game's area attack for spin attacks. Returning false skips the original
        /// method.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
        private static class TriggerPatch
        {
            private static bool Prefix(Attack __instance, Humanoid ___m_character,
                ItemDrop.ItemData ___m_weapon, ItemDrop.ItemData ___m_lastUsedAmmo)
            {
                if (!Spin(__instance))
                    return true;
                // The thunder staff's storm is recognised by template identity and handled
                // entirely by CastStorm.
                if (Instance != null && __instance.m_spawnOnTrigger == Instance._storm)
                {
                    Instance.CastStorm(___m_character, ___m_weapon);
                    ___m_character.AddNoise(__instance.m_attackHitNoise);
                    return false;
                }
                // Forward is passed as the velocity and no HitData is given. OnSetup then moves
                // the whirl again and spawns its field.
                var position = GroundRing.Surface(___m_character.transform.position);
                UnityEngine.Object.Instantiate(__instance.m_spawnOnTrigger, position, Quaternion.identity)
                    .GetComponent<Aoe>().Setup(___m_character, ___m_character.transform.forward,
                    __instance.m_attackHitNoise, null, ___m_weapon, ___m_lastUsedAmmo);
                ___m_character.AddNoise(__instance.m_attackHitNoise);
                return false;
            }
        }

        /// <summary>
        /// Runs after each Aoe.Setup. Without an owner or an item no damage can be derived, so the
        /// instance is zeroed. The element comes from the name prefix. Storm strikes pass the check
        /// in Own but match no element, so they leave here with their radius and damage untouched.
        /// </summary>
        private void OnSetup(Aoe aoe, Character owner, Vector3 velocity, float noise,
            HitData hit, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            if (!Own(aoe))
                return;
            if (item == null || owner == null)
            {
                Warn("setup", "whirl setup has no attacker/item; damage disabled");
                aoe.m_damage = new HitData.DamageTypes();
                return;
            }
            Element element = null;
            var name = aoe.name;
            foreach (var candidate in _elements)
                if (name.StartsWith(candidate.Prefix, StringComparison.Ordinal))
                {
                    element = candidate;
                    break;
                }
            if (element == null)
                return;
            // Whirl clones are named "..._whirl(Clone)", so only fields match FieldName.
            var field = name.StartsWith(element.FieldName, StringComparison.Ordinal);
            var primary = PrimaryDamage(item);
            aoe.m_damage = Damage(primary, element.Kind, field);
            aoe.m_skill = Skills.SkillType.ElementalMagic;
            // If the radius is no longer Radius at this point, each top-level particle system (one
            // with no particle system between it and the Aoe root) has its scale divided by the
            // ratio, so nested systems are not scaled twice. The radius is then reset. For
            // example, 13.5 m gives a ratio of 2 and halves those scales.
            var radiusRatio = aoe.m_radius / Radius;
            if (!Mathf.Approximately(radiusRatio, 1f) && radiusRatio > 0f)
                foreach (var particles in aoe.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var scaledRoot = particles.transform.parent;
                    while (scaledRoot != null && scaledRoot != aoe.transform &&
                        scaledRoot.GetComponent<ParticleSystem>() == null)
                        scaledRoot = scaledRoot.parent;
                    if (scaledRoot == aoe.transform)
                        particles.transform.localScale /= radiusRatio;
                }
            aoe.m_radius = Radius;
            // Fields stop here. Only whirls spawn a field, so a field never spawns another field.
            if (field)
                return;

            // The whirl is moved under the owner and its ZDO position updated to match. The field
            // is created at the same point with the same Setup arguments, and it passes through
            // this method again as a field.
            var position = GroundRing.Surface(owner.transform.position);
            aoe.transform.position = position;
            aoe.GetComponent<ZNetView>()?.GetZDO()?.SetPosition(position);
            UnityEngine.Object.Instantiate(element.Field, position, Quaternion.identity)
                .GetComponent<Aoe>().Setup(owner, velocity, noise, hit, item, ammo);
        }

        /// <summary>
        /// Builds the slows once, then adds them to whichever database is passed when that database
        /// lacks them, so a new or copied ObjectDB gets them too.
        /// </summary>
        private void EnsureStatuses(ObjectDB db)
        {
            if (_slow == null)
                _slow = MakeSlow(db, Slow, -0.5f);
            if (_bossSlow == null)
                _bossSlow = MakeSlow(db, BossSlow, -0.2f);
            if (_slow != null && db.GetStatusEffect(Slow.GetStableHashCode()) == null)
                db.m_StatusEffects.Add(_slow);
            if (_bossSlow != null && db.GetStatusEffect(BossSlow.GetStableHashCode()) == null)
                db.m_StatusEffects.Add(_bossSlow);
        }

        /// <summary>
        /// Clones Slimed to keep its SE_Stats behaviour, shows the clone as frost, sets it to last
        /// 1.5 s and clears the slime start and stop effects. The speed argument is the modifier,
        /// for example -0.5, which the log shows as a percentage. DontUnloadUnusedAsset keeps the
        /// runtime clone from being unloaded as unused.
        /// </summary>
        private SE_Stats MakeSlow(ObjectDB db, string name, float speed)
        {
            if (!(db.GetStatusEffect("Slimed".GetStableHashCode()) is SE_Stats source))
            {
                Warn("Slimed", "slow source unavailable");
                return null;
            }
            var e = UnityEngine.Object.Instantiate(source);
            e.name = name;
            e.m_name = "$se_frost";
            e.m_ttl = 1.5f;
            e.m_speedModifier = speed;
            e.m_startEffects = new EffectList();
            e.m_stopEffects = new EffectList();
            e.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Logger.LogInfo(string.Format("Status {0}: speed {1:P0}, 1.5 s, no slime visuals", name, speed));
            return e;
        }

        /// <summary>
        /// Matches by name prefix, so clones carrying the "(Clone)" suffix also match. The storm
        /// prefix ends in an underscore, which covers strikes and flashes but not the storm shell
        /// itself.
        /// </summary>
        private static bool Own(Aoe aoe)
        {
            var n = aoe.name;
            return n.StartsWith("StaffWhirls_fire_", StringComparison.Ordinal)
                || n.StartsWith("StaffWhirls_frost_", StringComparison.Ordinal)
                || n.StartsWith("StaffWhirls_lightning_", StringComparison.Ordinal)
                || n.StartsWith("StaffWhirls_poison_", StringComparison.Ordinal)
                || n.StartsWith("StaffWhirls_storm_", StringComparison.Ordinal);
        }

        /// <summary>
        /// True for attacks whose trigger prefab is any of this plugin's templates, that is, the
        /// element whirls and the storm.
        /// </summary>
        private static bool Spin(Attack attack)
        {
            return attack.m_spawnOnTrigger != null && attack.m_spawnOnTrigger.name.StartsWith("StaffWhirls_", StringComparison.Ordinal);
        }

        /// <summary>
        /// Looks in the scene's prefabs first, then in Jotunn's registered prefabs. Returns null
        /// when there is no scene.
        /// </summary>
        private static GameObject Find(ZNetScene scene, string name)
        {
            if (scene == null)
                return null;
            return scene.GetPrefab(name) ?? PrefabManager.Instance.GetPrefab(name);
        }

        /// <summary>
        /// Returns an empty list for a missing prefab, otherwise one enabled entry with variant -1.
        /// </summary>
        private static EffectList Effects(GameObject prefab)
        {
            var effects = new EffectList();
            effects.m_effectPrefabs = prefab == null ? new EffectList.EffectData[0] : new[] {
                new EffectList.EffectData { m_prefab = prefab, m_enabled = true, m_variant = -1 }
            };
            return effects;
        }

        /// <summary>
        /// HashSet.Add returns false for a key already present, which suppresses repeat warnings.
        /// </summary>
        private void Warn(string key, string message)
        {
            if (_warnings.Add(key))
                Logger.LogWarning(key + ": " + message);
        }

        /// <summary>
        /// Adds the template to the scene's prefab list and hash map unless its name hash is
        /// already there, so instances can be resolved by hash. If another prefab already uses that
        /// name, the existing entry is kept.
        /// </summary>
        private static void Register(ZNetScene scene, GameObject prefab)
        {
            if (prefab == null)
                return;
            var hash = prefab.name.GetStableHashCode();
            if (Named(scene).ContainsKey(hash))
                return;
            scene.m_prefabs.Add(prefab);
            Named(scene)[hash] = prefab;
        }

        /// <summary>
        /// Clamped again on read in case the config file holds a value outside the declared range.
        /// </summary>
        private float Brightness => Mathf.Clamp(_brightness.Value, 0f, 2f);

        /// <summary>
        /// Builds the local-only look of one aura under an inactive child. PhaseEffects receives
        /// that child together with the same delay and lifetime as the Aoe. Each element copies
        /// named particle parts and sounds from vanilla prefabs; whirls also get a one-off burst
        /// and a louder sound. The optional ring reuses the atgeir trail material, with alpha 0.40
        /// for whirls and 0.22 for fields, times Brightness.
        /// </summary>
        private void AddPresentation(ZNetScene scene, GameObject aura, ElementKind kind, bool field, Color color)
        {
            var local = new GameObject("local_element_effects");
            local.transform.SetParent(aura.transform, false);
            local.SetActive(false);
            var phase = aura.AddComponent<PhaseEffects>();
            phase.Visuals = local;
            phase.Delay = field ? 3f : 0f;
            phase.Lifetime = field ? 8f : 3f;

            switch (kind)
            {
                case ElementKind.Fire:
                    // Fire staff's own fire and smoke.
                    AddGround(scene, "DvergerStaffFire_fire_aoe", "low_flames", local.transform, field, 95f, 0.9f, 1.6f, 1.4f, 0.05f);
                    AddGround(scene, "DvergerStaffFire_fire_aoe", "flames (2)", local.transform, field, 20f, 1f, 1.6f, 1.8f, 0.08f);
                    AddGround(scene, "DvergerStaffFire_fire_aoe", "smoke", local.transform, field, 10f, 1.8f, 2.8f, 4f, 0.15f);
                    AddGround(scene, "fx_fireball_staff_explosion", "Sparks", local.transform, field, 14f, 0.05f, 0.12f, 1.6f, 0.30f);
                    CopySound(Find(scene, "DvergerStaffFire_fire_aoe"), "sfx_fire_loop", local.transform, field ? 0.4f : 0.65f);
                    if (!field)
                    {
                        AddBurst(scene, "fx_fireball_staff_explosion", local.transform);
                        CopySound(Find(scene, "fx_fireball_staff_explosion"), "sfx", local.transform, 1f);
                    }
                    break;
                case ElementKind.Frost:
                    AddGround(scene, "fx_DvergerMage_Nova_ring", "ground_poof", local.transform, field, 24f, 1.6f, 2.4f, 2f, 0.06f);
                    AddGround(scene, "fx_DvergerMage_Nova_ring", "poff sparks", local.transform, field, 14f, 0.09f, 0.18f, 1.8f, 0.08f);
                    if (!field)
                    {
                        AddGround(scene, "fx_DvergerMage_Nova_ring", "flames_world", local.transform, false, 18f, 0.35f, 0.7f, 1.6f, 0.08f);
                        AddBurst(scene, "fx_DvergerMage_Nova_ring", local.transform);
                        CopySound(Find(scene, "fx_DvergerMage_Nova_ring"), "sfx_shockwave", local.transform, 1f);
                    }
                    break;
                case ElementKind.Lightning:
                    // Lightning gets arcs that LightningField pulses instead of steady particles.
                    // The burst and the cast sound are added for whirls only.
                    AddGround(scene, "StaffLightning", "Clouds", local.transform, field, 12f, 1.5f, 4f, 3f, 0.02f);
                    AddLightningField(scene, local.transform, field);
                    if (!field)
                    {
                        AddLightningBurst(scene, local.transform);
                        CopySound(Find(scene, "sfx_StaffLightning_fire"), "sfx_StaffLightning_fire", local.transform, 1f);
                    }
                    break;
                case ElementKind.Poison:
                    AddGround(scene, "StaffGreenRoots", "Spores", local.transform, field, 12f, 0.06f, 0.13f, 3f, 0.08f);
                    AddGround(scene, "StaffGreenRoots", "Spores_World", local.transform, field, 6f, 0.05f, 0.1f, 4f, 0.02f);
                    AddGround(scene, "fx_greenroots_projectile_hit", "fx_greenroots_projectile_hit", local.transform, field, 9f, 1.2f, 2.1f, 2.6f, 0.05f);
                    if (field)
                        CopySound(Find(scene, "sfx_staff_elder_grow"), "sfx_staff_elder_grow", local.transform, 0.4f);
                    else
                    {
                        AddBurst(scene, "fx_greenroots_projectile_hit", local.transform);
                        CopySound(Find(scene, "sfx_staff_elder_burst"), "sfx_staff_elder_burst", local.transform, 1f);
                    }
                    break;
            }

            if (_ring.Value)
            {
                var weapon = Find(scene, "AtgeirIron");
                var trail = weapon?.GetComponentsInChildren<MeleeWeaponTrail>(true).FirstOrDefault();
                if (trail == null)
                    Warn("ring", "AtgeirIron trail material missing");
                else
                {
                    var ring = aura.AddComponent<GroundRing>();
                    ring.Material = TrailMaterial(trail);
                    // color is a local copy of the element colour, so changing its alpha here does
                    // not alter the Element.
                    color.a = (field ? 0.22f : 0.40f) * Brightness;
                    ring.Color = color;
                    ring.Delay = phase.Delay;
                    ring.Lifetime = phase.Lifetime;
                }
            }
        }

        /// <summary>
        /// The burst part keeps its children and is switched to a single run, without looping or
        /// prewarm. Nothing is added when bursts are turned off or the part is missing.
        /// </summary>
        private void AddBurst(ZNetScene scene, string name, Transform phase)
        {
            if (!_burst.Value)
                return;
            var copy = CopyPart(Find(scene, name), name, phase, true);
            if (copy == null)
                return;
            // It is one visual pass, not part of the lingering elemental phase.
            foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.loop = false;
                main.prewarm = false;
            }
        }

        /// <summary>
        /// Copies four parts of the game's lightning Aoe, and the bolt parts are cut to 0.45 s.
        /// Missing parts are skipped one by one, with one warning each.
        /// </summary>
        private void AddLightningBurst(ZNetScene scene, Transform phase)
        {
            if (!_burst.Value)
                return;
            var source = Find(scene, "lightningAOE");
            string[] original = { "Lighting", "Lighting_rod", "shockwave_plane", "shockwave" };
            foreach (var name in original)
            {
                var copy = CopyPart(source, name, phase, true);
                if (copy == null)
                    continue;
                foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    main.loop = false;
                    main.prewarm = false;
                    if (name == "Lighting" || name == "Lighting_rod")
                        main.startLifetime = 0.45f;
                }
            }
        }

        /// <summary>
        /// Copies a spark system and turns off its emission and shape modules, so it emits nothing
        /// on its own. LightningField gets the system, the chain sounds, and a pulse interval of
        /// 0.65 s for whirls or 1.1 s for fields. The sounds are set not to play, fade in or loop
        /// on their own.
        /// </summary>
        private void AddLightningField(ZNetScene scene, Transform phase, bool field)
        {
            var source = Find(scene, "vfx_lever");
            var copy = CopyPart(source, "Sparks", phase, true);
            if (copy == null)
                return;
            var system = copy.GetComponent<ParticleSystem>();
            if (system == null)
            {
                Warn("lightning/arcs", "vfx_lever/Sparks has no particle system");
                return;
            }
            var main = system.main;
            main.loop = false;
            main.prewarm = false;
            main.startLifetime = 0.25f;
            main.startSize = new ParticleSystem.MinMaxCurve(1f, 1.6f);
            main.startSpeed = 0f;
            main.maxParticles = 4;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = system.emission;
            emission.enabled = false;
            var shape = system.shape;
            shape.enabled = false;
            var sound = CopySound(Find(scene, "sfx_weapons_lightning_chain"), "sfx_weapons_lightning_chain", phase, field ? 0.25f : 0.4f);
            var sounds = sound != null ? sound.GetComponentsInChildren<ZSFX>(true) : new ZSFX[0];
            foreach (var fx in sounds)
            {
                fx.m_playOnAwake = false;
                fx.m_fadeOutOnAwake = false;
                fx.m_fadeInDuration = 0f;
                var audio = fx.GetComponent<AudioSource>();
                if (audio != null)
                    audio.loop = false;
            }
            var pulse = phase.gameObject.AddComponent<LightningField>();
            pulse.Arcs = system;
            pulse.Sounds = sounds;
            pulse.Interval = field ? 1.1f : 0.65f;
        }

        /// <summary>
        /// Copies a particle part without its children and reshapes every system into a flat disc
        /// of radius Radius that loops for the phase length. Fields get 45% of the rate, half the
        /// speed and 70% of the size. The particle cap is ceil(rate*lifetime)+8; for example, 12
        /// per second for 3 s gives 44.
        /// </summary>
        private void AddGround(ZNetScene scene, string prefab, string part, Transform phase,
            bool field, float rate, float sizeMin, float sizeMax, float lifetime, float speed)
        {
            var copy = CopyPart(Find(scene, prefab), part, phase, false);
            if (copy == null)
                return;
            // Keep clear of ground mesh and staff models.
            copy.transform.localPosition = new Vector3(0f, 0.12f, 0f);
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one;
            foreach (var system in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = system.main;
                main.loop = true;
                main.prewarm = true;
                main.duration = field ? 8f : 3f;
                main.startDelay = 0f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime * 0.75f, lifetime);
                main.startSpeed = speed * (field ? 0.5f : 1f);
                main.gravityModifier = 0f;
                main.startSize3D = false;
                var m = field ? 0.7f : 1f;
                main.startSize = new ParticleSystem.MinMaxCurve(sizeMin * m, sizeMax * m);
                main.maxParticles = Mathf.CeilToInt(rate * lifetime) + 8;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.scalingMode = ParticleSystemScalingMode.Local;
                var emission = system.emission;
                emission.enabled = true;
                emission.SetBursts(new ParticleSystem.Burst[0]);
                emission.rateOverTime = rate * (field ? 0.45f : 1f);
                emission.rateOverDistance = 0f;
                var shape = system.shape;
                shape.enabled = true;
                // Rotating the circle 90 degrees about x lays it flat, and a thickness of 1 fills
                // the whole disc.
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = Radius;
                shape.radiusThickness = 1f;
                shape.position = Vector3.zero;
                shape.rotation = new Vector3(90f, 0f, 0f);
                shape.scale = Vector3.one;
                var velocity = system.velocityOverLifetime;
                velocity.enabled = false;
                var force = system.forceOverLifetime;
                force.enabled = false;
                var noise = system.noise;
                noise.enabled = false;
            }
        }

        /// <summary>
        /// Copies the first descendant with the given name, including inactive ones, and keeps only
        /// Transform, ParticleSystem and ParticleSystemRenderer components. Every system is reset
        /// to a plain playing state, with its alpha scaled by Brightness. Scripts are removed
        /// first, then other components, each in reverse order; the null check skips components
        /// that are already gone. The copy stays inactive until it has been stripped.
        /// </summary>
        private GameObject CopyPart(GameObject source, string name, Transform parent, bool children = true)
        {
            var found = source != null ? source.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name) : null;
            if (found == null)
            {
                Warn((source != null ? source.name : "missing") + "/" + name, "visual part missing");
                return null;
            }
            var child = CopyChild(found.gameObject, parent, false);
            if (!children)
                foreach (Transform c in child.transform.Cast<Transform>().ToArray())
                    UnityEngine.Object.DestroyImmediate(c.gameObject);
            foreach (var s in child.GetComponentsInChildren<MonoBehaviour>(true).Reverse())
                UnityEngine.Object.DestroyImmediate(s);
            // Remove every remaining component that is not part of the particle effect.
            foreach (var component in child.GetComponentsInChildren<Component>(true).Reverse())
                if (component != null && !(component is Transform) && !(component is ParticleSystem) &&
                    !(component is ParticleSystemRenderer))
                    UnityEngine.Object.DestroyImmediate(component);
            foreach (var system in child.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Stop and clear empty any state carried over from the donor. The lights,
                // sub-emitter, collision and trigger modules are switched off on the copy.
                system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                var lights = system.lights;
                lights.enabled = false;
                var subEmitters = system.subEmitters;
                subEmitters.enabled = false;
                var collision = system.collision;
                collision.enabled = false;
                var trigger = system.trigger;
                trigger.enabled = false;
                var main = system.main;
                main.playOnAwake = true;
                system.gameObject.SetActive(true);
                main.stopAction = ParticleSystemStopAction.None;
                ScaleAlpha(system, Brightness);
            }
            child.SetActive(true);
            return child;
        }

        /// <summary>
        /// Works like CopyPart, but keeps ZSFX and AudioSource and multiplies each ZSFX volume
        /// range by volume. For example, 0.4 turns 0.5-1.0 into 0.2-0.4.
        /// </summary>
        private GameObject CopySound(GameObject source, string name, Transform parent, float volume)
        {
            var found = source != null ? source.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name) : null;
            if (found == null)
            {
                Warn("sound/" + name, "element sound missing");
                return null;
            }
            var child = CopyChild(found.gameObject, parent, false);
            foreach (var script in child.GetComponentsInChildren<MonoBehaviour>(true).Reverse())
                if (!(script is ZSFX))
                    UnityEngine.Object.DestroyImmediate(script);
            foreach (var component in child.GetComponentsInChildren<Component>(true).Reverse())
                if (component != null && !(component is Transform) && !(component is ZSFX) && !(component is AudioSource))
                    UnityEngine.Object.DestroyImmediate(component);
            foreach (var sound in child.GetComponentsInChildren<ZSFX>(true))
            {
                sound.m_minVol *= volume;
                sound.m_maxVol *= volume;
            }
            child.SetActive(true);
            return child;
        }

        /// <summary>
        /// Instantiates under the inactive Holder so nothing wakes, and keeps the source name
        /// without the clone suffix. It then moves the copy to the local origin of parent and sets
        /// it active or inactive as requested; callers that strip components pass false.
        /// </summary>
        private GameObject CopyChild(GameObject source, Transform parent, bool active = true)
        {
            var copy = UnityEngine.Object.Instantiate(source, Holder().transform, false);
            copy.SetActive(false);
            copy.name = source.name;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.SetActive(active);
            return copy;
        }

        /// <summary>
        /// Multiplies the start-colour alpha in whichever mode the system uses, and the default
        /// branch covers the remaining gradient-based modes. A multiplier of 1 returns early, and 0
        /// makes the particles fully transparent.
        /// </summary>
        private static void ScaleAlpha(ParticleSystem ps, float multiplier)
        {
            if (multiplier == 1f)
                return;
            var main = ps.main;
            var color = main.startColor;
            switch (color.mode)
            {
                case ParticleSystemGradientMode.Color:
                    var single = color.color; single.a *= multiplier; color.color = single; break;
                case ParticleSystemGradientMode.TwoColors:
                    var min = color.colorMin; var max = color.colorMax; min.a *= multiplier; max.a *= multiplier;
                    color.colorMin = min; color.colorMax = max; break;
                case ParticleSystemGradientMode.TwoGradients:
                    color.gradientMin = ScaleAlpha(color.gradientMin, multiplier);
                    color.gradientMax = ScaleAlpha(color.gradientMax, multiplier); break;
                default:
                    color.gradient = ScaleAlpha(color.gradient, multiplier); break;
            }
            main.startColor = color;
        }

        /// <summary>
        /// Builds a new gradient with the same mode and colour keys and with scaled alpha keys. For
        /// example, a key of 0.8 at brightness 0.5 becomes 0.4.
        /// </summary>
        private static Gradient ScaleAlpha(Gradient source, float multiplier)
        {
            var alphas = source.alphaKeys;
            for (int i = 0; i < alphas.Length; i++)
                alphas[i].alpha *= multiplier;
            var gradient = new Gradient { mode = source.mode };
            gradient.SetKeys(source.colorKeys, alphas);
            return gradient;
        }

        /// <summary>
        /// Adds a copy of the atgeir trail under the staff mesh, with its endpoints at the staff
        /// head and a short fading colour. The copy is rejected when the donor trail's endpoints do
        /// not lie inside it. An existing StaffWhirls_trail child prevents a second copy.
        /// </summary>
        private void AddTrail(ZNetScene scene, GameObject staff, Color color)
        {
            if (!_trail.Value)
                return;
            var donor = Find(scene, "AtgeirIron");
            var trail = donor?.GetComponentsInChildren<MeleeWeaponTrail>(true).FirstOrDefault();
            // Tries the deepest known mesh node first, then falls back to attach itself.
            var attach = staff.transform.Find("attach/default (1)") ??
                staff.transform.Find("attach/default") ?? staff.transform.Find("attach");
            if (trail == null || attach == null)
            {
                Warn(staff.name + "/trail", "staff mesh or AtgeirIron trail missing");
                return;
            }
            if (attach.Find("StaffWhirls_trail") != null)
                return;
            var copy = CopyChild(trail.gameObject, attach, true);
            copy.name = "StaffWhirls_trail";
            copy.transform.localScale = Vector3.one;
            var meleeTrail = copy.GetComponent<MeleeWeaponTrail>();
            var baseEnd = TrailBase(meleeTrail);
            var tip = TrailTip(meleeTrail);
            if (baseEnd == null || tip == null || !baseEnd.IsChildOf(copy.transform) || !tip.IsChildOf(copy.transform))
            {
                UnityEngine.Object.DestroyImmediate(copy);
                Warn(staff.name + "/trail-ends", "invalid donor trail endpoints");
                return;
            }
            // Place the sliding endpoints at the staff head's light.
            var upgradeGlow = staff.transform.Find("attach/UpgraderGlow");
            // Uses the first light under attach that does not belong to UpgraderGlow. Its world
            // position, converted to attach space, becomes the tip; without such a light the tip
            // is 1.8 m up.
            var light = attach.GetComponentsInChildren<Light>(true).FirstOrDefault(
                l => upgradeGlow == null || !l.transform.IsChildOf(upgradeGlow));
            var local = light != null ? attach.InverseTransformPoint(light.transform.position) :
                new Vector3(0f, 1.8f, 0f);
            tip.localPosition = local;
            // The base sits 0.45 m closer to attach along the same line; for example, a tip at (0,
            // 2, 0) gives a base at (0, 1.55, 0). Tips within 0.5 m of attach use a fixed base
            // instead.
            baseEnd.localPosition = local.magnitude > 0.5f
                ? local * (1f - 0.45f / local.magnitude)
                : new Vector3(0f, 1.35f, 0f);
            // Keep the supplied/element colour but fade the end to nothing.
            color.a = 0.30f * Brightness;
            var clear = color;
            clear.a = 0f;
            // The two keys fade from 30% alpha times Brightness down to zero over 0.35 s. Emit
            // starts off, so the trail is not drawn until something switches it on.
            TrailColors(meleeTrail) = new[] { color, clear };
            TrailLife(meleeTrail) = 0.35f;
            meleeTrail.Emit = false;
        }

        /// <summary>
        /// Builds the flash, strike and storm templates once, registers them, and rewrites the
        /// thunder staff's secondary into a storm cast costing 100 stamina and 2.5 times the
        /// primary eitr. Stops early when the donor projectile or any template is missing, or when
        /// this prefab has already been rewritten.
        /// </summary>
        private void ApplyThunder(ZNetScene scene, ObjectDB db)
        {
            var donor = Find(scene, ThunderDonor);
            if (donor == null)
            {
                Warn(ThunderDonor, "Lightning Strike projectile missing; no storm");
                return;
            }
            if (_flash == null)
                _flash = MakeFlash(scene);
            if (_strike == null)
                _strike = MakeStrike(scene);
            if (_storm == null)
                _storm = MakeStorm(scene, donor);
            foreach (var prefab in new[] { _flash, _strike, _storm })
                Register(scene, prefab);
            if (_flash == null || _strike == null || _storm == null)
                return;
            var staffPrefab = db.GetItemPrefab(ThunderStaff);
            var staff = staffPrefab != null ? staffPrefab.GetComponent<ItemDrop>() : null;
            if (staff == null || _thunderPatched == staffPrefab)
                return;
            // Same passive-tree check as for the elemental staves.
            if (_povProvider != null && _povProvider(staff.m_itemData.m_shared.m_secondaryAttack) != null)
                return;
            var shared = staff.m_itemData.m_shared;
            // Damage and force multipliers are zero; bolt damage comes from StormDamage when the
            // storm is cast. TriggerPatch recognises the storm by m_spawnOnTrigger.
            shared.m_secondaryAttack = new Attack
            {
                m_attackType = Attack.AttackType.Area,
                m_attackAnimation = "staff_summon",
                m_attackRange = 0f,
                m_attackHeight = 1f,
                m_speedFactor = 0.2f,
                m_speedFactorRotation = 0.2f,
                m_attackStartNoise = 10f,
                m_attackHitNoise = 30f,
                m_attackStamina = StormStamina,
                m_attackEitr = SpinCost(staff.m_itemData),
                m_damageMultiplier = 0f,
                m_forceMultiplier = 0f,
                m_raiseSkillAmount = 0f,
                m_hitTerrain = false,
                m_spawnOnTrigger = _storm,
                m_startEffect = shared.m_attack.m_startEffect
            };
            _thunderPatched = staffPrefab;
            var primary = PrimaryDamage(staff.m_itemData);
            Logger.LogInfo(string.Format("{0}: storm {1} s, every {2} s one bolt at a random enemy and ",
                    ThunderStaff, StormLife, StormInterval) +
                string.Format("{0}-{1} at the ground within {2} m, {3} eitr + {4} stamina; ",
                    GroundBoltsMin, GroundBoltsMax, StormRadius, SpinCost(staff.m_itemData), StormStamina) +
                string.Format("quality-1 bolt {0:0.#} before Path of Valheiman bonuses; block unchanged",
                    primary.GetTotalDamage() * StrikeShare));
        }

        /// <summary>
        /// Builds a networked empty shell: the nova Aoe prefab stripped down to its root with only
        /// ZNetView left. The Aoe is removed too, because it is a MonoBehaviour.
        /// </summary>
        private GameObject NetworkedShell(ZNetScene scene, string name)
        {
            var donor = Find(scene, "DvergerStaffNova_aoe");
            if (donor == null || donor.GetComponent<ZNetView>() == null)
            {
                Warn("shell", "networked shell source missing");
                return null;
            }
            var root = UnityEngine.Object.Instantiate(donor, Holder().transform, false);
            root.name = name;
            foreach (Transform child in root.transform.Cast<Transform>().ToArray())
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            foreach (var script in root.GetComponents<MonoBehaviour>())
                if (!(script is ZNetView))
                    UnityEngine.Object.DestroyImmediate(script);
            foreach (var collider in root.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(collider);
            return root;
        }

        // Copy one named particle child, with its editor transform,
        // onto a runtime parent and shorten its lifetime.
        private ParticleSystem Part(ZNetScene scene, string prefab, string part,
            Transform parent, Color? colour, float life = 1f)
        {
            var source = Find(scene, prefab);
            var copy = CopyPart(source, part, parent, false);
            var system = copy?.GetComponent<ParticleSystem>();
            if (system == null)
                return null;
            // Preserve editor transforms of source hierarchy between parts.
            var found = source.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == part);
            if (found != null && found != source.transform)
            {
                copy.transform.localPosition = found.localPosition;
                copy.transform.localRotation = found.localRotation;
                copy.transform.localScale = found.localScale;
            }
            var main = system.main;
            main.loop = false;
            main.prewarm = false;
            // life scales the donor's lifetime; for example, 0.15 keeps 15% of it.
            main.startLifetimeMultiplier *= life;
            if (colour != null)
            {
                // The tint takes its alpha from the current start colour, which already includes
                // Brightness, and any trails follow the particle colour.
                var tint = colour.Value;
                tint.a = main.startColor.color.a;
                main.startColor = tint;
                var trails = system.trails;
                if (trails.enabled)
                    trails.inheritParticleColor = true;
            }
            return system;
        }

        /// <summary>
        /// Builds a visual-only strike flash: short red bolts and a ground ring copied from the
        /// lightning Aoe, a burst effect, a point light that LightPulse receives with a 0.35 s
        /// duration, and two sounds.
        /// </summary>
        private GameObject MakeFlash(ZNetScene scene)
        {
            var root = NetworkedShell(scene, FlashName);
            if (root == null)
                return null;
            // Lightning's own forked bolt and contact ring; the whole
            // instance is destroyed after a fixed timeout.
            Part(scene, "lightningAOE", "Lighting", root.transform, BoltRed, 0.15f);
            Part(scene, "lightningAOE", "Lighting_rod", root.transform, BoltRed, 0.1f);
            Part(scene, "lightningAOE", "lightning", root.transform, BoltRed, 0.4f);
            Part(scene, "lightningAOE", "Sparcs", root.transform, BoltRed, 0.6f);
            var plane = Part(scene, "lightningAOE", "shockwave_plane", root.transform, BloodRed, 0.6f);
            if (plane != null)
            {
                var main = plane.main;
                // Shrinks the ring to 30% of its donor size.
                main.startSizeMultiplier *= 0.3f;
            }
            var burst = CopyPart(Find(scene, BurstFx),
                BurstFx, root.transform, true);
            if (burst != null)
            {
                burst.transform.localPosition = Vector3.up * 0.5f;
                foreach (var ps in burst.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    main.loop = false;
                }
            }
            var lightGo = new GameObject("flash");
            lightGo.transform.SetParent(root.transform, false);
            lightGo.transform.localPosition = Vector3.up * 2f;
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = BoltRed;
            light.intensity = 4f * Brightness;
            light.range = 14f;
            light.shadows = LightShadows.None;
            lightGo.AddComponent<LightPulse>().Duration = 0.35f;
            CopySound(Find(scene, "sfx_staffthunderblood_thunder"), "sfx_staffthunderblood_thunder", root.transform, 0.55f);
            CopySound(Find(scene, BurstFx), "sfx", root.transform, 0.8f);
            var timeout = root.AddComponent<TimedDestruction>();
            timeout.m_timeout = 4f;
            timeout.m_triggerOnAwake = true;
            return root;
        }

        /// <summary>
        /// Builds the bolt Aoe template with the same stripping and reset as MakeAura, but with a 3
        /// m radius, a 1.2 s life, no skill gain, no status effect and no visuals. Strike writes
        /// the damage after Setup.
        /// </summary>
        private GameObject MakeStrike(ZNetScene scene)
        {
            // Shares the same Aoe area/trigger contract as the whirls, but
            // deliberately does not spawn another field.
            var donor = Find(scene, "DvergerStaffNova_aoe");
            if (donor == null || donor.GetComponent<Aoe>() == null)
            {
                Warn("strike", "Aoe source missing");
                return null;
            }
            var root = UnityEngine.Object.Instantiate(donor, Holder().transform, false);
            root.name = StrikeName;
            foreach (Transform child in root.transform.Cast<Transform>().ToArray())
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            foreach (var script in root.GetComponents<MonoBehaviour>())
                if (!(script is Aoe) && !(script is ZNetView))
                    UnityEngine.Object.DestroyImmediate(script);
            foreach (var collider in root.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(collider);
            var a = root.GetComponent<Aoe>();
            a.m_useAttackSettings = false;
            a.m_damage = new HitData.DamageTypes();
            a.m_damagePerLevel = new HitData.DamageTypes();
            a.m_scaleDamageByDistance = false;
            a.m_dodgeable = true;
            a.m_blockable = false;
            a.m_attackForce = 0f;
            a.m_knockBackForce = 0f;
            a.m_hitOwner = false;
            a.m_hitParent = false;
            a.m_hitSame = false;
            a.m_hitFriendly = false;
            a.m_hitEnemy = true;
            a.m_hitCharacters = true;
            a.m_hitProps = false;
            a.m_hitTerrain = false;
            a.m_useTriggers = false;
            a.m_useCollider = null;
            a.m_attachToCaster = false;
            a.m_skill = Skills.SkillType.ElementalMagic;
            a.m_canRaiseSkill = false;
            a.m_radius = StrikeRadius;
            a.m_activationDelay = 0f;
            a.m_ttl = 1.2f;
            a.m_ttlMax = 0f;
            a.m_hitAfterTtl = false;
            a.m_hitInterval = 0f;
            a.m_hitOnEnable = false;
            a.m_spawnOnHitTerrain = null;
            a.m_chainObj = null;
            a.m_chainStartChance = 0f;
            a.m_damageSelf = 0f;
            a.m_statusEffect = "";
            a.m_statusEffectIfBoss = "";
            a.m_statusEffectIfPlayer = "";
            a.m_hitEffects = new EffectList();
            a.m_initiateEffect = new EffectList();
            return root;
        }

        // Turn is the orbital speed per second.
        private void CloudLayer(ZNetScene scene, string prefab, string part, Transform deck,
            Color colour, float rate, Vector2 size, Vector2 life, float radius, float turn)
        {
            var copy = CopyPart(Find(scene, prefab), part, deck, false);
            var system = copy != null ? copy.GetComponent<ParticleSystem>() : null;
            if (system == null)
                return;
            var main = system.main;
            main.loop = true;
            main.prewarm = false;
            main.duration = 5f;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startSize3D = false;
            main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            main.startLifetime = new ParticleSystem.MinMaxCurve(life.x, life.y);
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            colour.a *= Mathf.Clamp(Brightness, 0f, 1.5f);
            main.startColor = colour;
            main.maxParticles = Mathf.CeilToInt(rate * life.y) + 30;
            var emission = system.emission;
            emission.enabled = true;
            emission.rateOverTime = rate;
            emission.rateOverDistance = 0f;
            emission.SetBursts(new[] {
                new ParticleSystem.Burst(0f, (short)Mathf.CeilToInt(rate * 1.5f))
            });
            var shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            shape.radiusThickness = 1f;
            shape.rotation = new Vector3(90f, 0f, 0f);
            shape.position = Vector3.zero;
            var velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.x = 0f;
            velocity.y = 0f;
            velocity.z = 0f;
            velocity.orbitalX = 0f;
            velocity.orbitalY = turn;
            velocity.orbitalZ = 0f;
            velocity.radial = 0f;
            var noise = system.noise;
            noise.enabled = false;
            var fade = system.colorOverLifetime;
            fade.enabled = true;
            var ramp = new Gradient();
            ramp.SetKeys(new[] {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f)
            }, new[] {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.25f),
                new GradientAlphaKey(1f, 0.7f),
                new GradientAlphaKey(0f, 1f)
            });
            fade.color = ramp;
        }

        /// <summary>
        /// Builds the storm template: a networked shell with position sync, and a cloud deck 8 m up
        /// with three orbiting layers, the last turning the other way. Arcs and a light are handed
        /// to StormFlicker, a reach ring is added when the atgeir trail exists, and a ThunderStorm
        /// controller is attached. EmitFor, the flicker and the ring all receive StormLife.
        /// </summary>
        private GameObject MakeStorm(ZNetScene scene, GameObject donor)
        {
            var root = NetworkedShell(scene, StormName);
            if (root == null)
                return null;
            var sync = root.GetComponent<ZSyncTransform>() ?? root.AddComponent<ZSyncTransform>();
            sync.m_syncPosition = true;
            sync.m_syncRotation = false;
            var deck = new GameObject("cloud_deck");
            deck.transform.SetParent(root.transform, false);
            deck.transform.localPosition = new Vector3(0f, 8f, 0f);
            CloudLayer(scene, ThunderDonor, "Clouds", deck.transform,
                new Color(0.16f, 0.12f, 0.17f, 0.9f), 22f, new Vector2(7f, 11f), new Vector2(3f, 4.5f), 8.5f, 0.25f);
            CloudLayer(scene, "fx_tick_death", "Blood Cloud", deck.transform,
                new Color(0.45f, 0.06f, 0.10f, 0.8f), 14f, new Vector2(6f, 9f), new Vector2(2.5f, 4f), 7f, 0.35f);
            CloudLayer(scene, ThunderDonor, "Clouds", deck.transform,
                new Color(0.30f, 0.07f, 0.10f, 0.7f), 10f, new Vector2(4f, 6f), new Vector2(2f, 3f), 4f, -0.3f);
            deck.AddComponent<EmitFor>().Seconds = StormLife;
            var lightning = CopyPart(Find(scene, BurstFx),
                "Lightning", deck.transform, false);
            var arcs = lightning?.GetComponent<ParticleSystem>();
            if (arcs != null)
            {
                var main = arcs.main;
                main.loop = false;
                // The arcs emit only when something triggers them, in world space and at four
                // times their size.
                main.startSizeMultiplier *= 4f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                var emission = arcs.emission;
                emission.enabled = false;
            }
            var cloudLight = new GameObject("cloud_light");
            cloudLight.transform.SetParent(deck.transform, false);
            var light = cloudLight.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = BoltRed;
            light.intensity = 0f;
            light.range = 26f;
            light.shadows = LightShadows.None;
            var flicker = deck.AddComponent<StormFlicker>();
            flicker.Arcs = arcs;
            flicker.Light = light;
            flicker.Peak = 3f * Brightness;
            flicker.Radius = StormRadius;
            flicker.Until = StormLife;
            var weapon = Find(scene, "AtgeirIron");
            var trail = weapon?.GetComponentsInChildren<MeleeWeaponTrail>(true).FirstOrDefault();
            if (trail != null)
            {
                var reach = root.AddComponent<ReachRing>();
                reach.Material = TrailMaterial(trail);
                var red = BloodRed;
                red.a = 0.30f * Brightness;
                reach.Color = red;
                reach.Radius = StormRadius;
                reach.Until = StormLife;
            }
            root.AddComponent<ThunderStorm>();
            return root;
        }

        /// <summary>
        /// Allows one storm per client: a previous storm is destroyed when this client owns it. The
        /// new storm is placed at the caster's position and given the owner, the weapon and damage
        /// that is fixed at cast time.
        /// </summary>
        private void CastStorm(Humanoid character, ItemDrop.ItemData weapon)
        {
            if (_storm == null || character == null || weapon == null)
                return;
            if (_activeStorm != null)
            {
                var view = _activeStorm.GetComponent<ZNetView>();
                if (view != null && view.IsOwner())
                    ZNetScene.instance.Destroy(_activeStorm);
            }
            var position = GroundRing.Surface(character.transform.position);
            var storm = UnityEngine.Object.Instantiate(_storm, position, Quaternion.identity);
            var controller = storm.GetComponent<ThunderStorm>();
            controller.Owner = character;
            controller.Item = weapon;
            controller.Damage = StormDamage(character, weapon);
            _activeStorm = storm;
            // Only players raise the skill, by the Eitr spent on the cast.
            if (character is Player player)
                player.RaiseSkill(Skills.SkillType.ElementalMagic, SkillPerEitr * SpinCost(weapon));
        }

        /// <summary>
        /// Builds a HitData like a ranged Elemental Magic hit from the weapon and lets the caster's
        /// status effects modify it. It then keeps StrikeShare of the result as the damage of each
        /// bolt for the storm's whole life.
        /// </summary>
        private static HitData.DamageTypes StormDamage(Humanoid character, ItemDrop.ItemData weapon)
        {
            var hit = new HitData
            {
                m_toolTier = (short)weapon.m_shared.m_toolTier,
                m_skill = Skills.SkillType.ElementalMagic,
                m_skillLevel = character.GetSkillLevel(Skills.SkillType.ElementalMagic),
                m_itemLevel = (short)weapon.m_quality,
                m_itemWorldLevel = (byte)weapon.m_worldLevel,
                m_ranged = true,
                m_hitType = character is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
            };
            hit.m_damage.Add(PrimaryDamage(weapon), 1);
            hit.SetAttacker(character);
            character.GetSEMan().ModifyAttack(Skills.SkillType.ElementalMagic, ref hit);
            var damage = hit.m_damage;
            damage.Modify(StrikeShare);
            return damage;
        }

        /// <summary>
        /// Static entry point for other classes. It does nothing once OnDestroy has cleared
        /// Instance.
        /// </summary>
        internal static void StormPulse(Character owner, ItemDrop.ItemData item, HitData.DamageTypes damage, Vector3 centre)
        {
            Instance?.Pulse(owner, item, damage, centre);
        }

        /// <summary>
        /// One storm tick: if any living enemy of the owner is within StormRadius horizontally, a
        /// bolt hits one of them at random. One or two more bolts land at random points in the
        /// disc. Nothing happens without an owner.
        /// </summary>
        private void Pulse(Character owner, ItemDrop.ItemData item, HitData.DamageTypes damage, Vector3 centre)
        {
            if (owner == null)
                return;
            var targets = Character.GetAllCharacters().Where(c =>
                c != null && c != owner && !c.IsDead() && BaseAI.IsEnemy(owner, c) &&
                Flat(c.transform.position, centre) <= StormRadius).ToList();
            if (targets.Count > 0)
                Strike(owner, item, damage, targets[UnityEngine.Random.Range(0, targets.Count)].transform.position);
            // Random.Range with int arguments excludes the maximum, hence the +1, so the result is
            // 1 or 2.
            int bolts = UnityEngine.Random.Range(GroundBoltsMin, GroundBoltsMax + 1);
            for (int i = 0; i < bolts; i++)
            {
                // Scaling insideUnitCircle gives a point in the horizontal disc, with y kept at
                // the centre's height.
                var offset = UnityEngine.Random.insideUnitCircle * StormRadius;
                Strike(owner, item, damage, centre + new Vector3(offset.x, 0f, offset.y));
            }
        }

        /// <summary>
        /// Each bolt is a local flash plus a strike Aoe. The damage is written after Setup; because
        /// OnSetup leaves storm names alone, this value survives and the GetDamage prefix returns
        /// it.
        /// </summary>
        private void Strike(Character owner, ItemDrop.ItemData item, HitData.DamageTypes damage, Vector3 at)
        {
            var position = GroundRing.Surface(at);
            UnityEngine.Object.Instantiate(_flash, position, Quaternion.identity);
            var b = UnityEngine.Object.Instantiate(_strike, position, Quaternion.identity).GetComponent<Aoe>();
            b.Setup(owner, Vector3.zero, 30f, null, item, null);
            b.m_damage = damage;
            b.m_skill = Skills.SkillType.ElementalMagic;
        }

        /// <summary>
        /// Horizontal distance only; for example, (0, 10, 0) to (3, 0, 4) is 5.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f; b.y = 0f;
            return Vector3.Distance(a, b);
        }
    }
}
