// Stand-in for the game's scene content: the donor prefabs, staves and status that the plugin reads, as
// plain objects under an inactive holder (as prefabs are), and the scene objects ObjectDB, ZNetScene and
// ZoneSystem, which wake in that order when the returned scene root is activated.
using System.Linq;
using UnityEngine;

public static class StandInScene
{
    /// <summary>
    /// One prefab a line: name|root kind|child:kind|... where A is a networked Aoe (with a collider), P a
    /// particle system and S a sound (ZSFX and AudioSource).
    /// </summary>
    private static readonly string[] Donors = {
        "DvergerStaffFire_fire_aoe|A|low_flames:P|flames (2):P|smoke:P|sfx_fire_loop:S",
        "DvergerStaffNova_aoe|A",
        "fx_fireball_staff_explosion|P|Sparks:P|sfx:S",
        "fx_DvergerMage_Nova_ring|P|ground_poof:P|poff sparks:P|flames_world:P|sfx_shockwave:S",
        "lightningAOE||Lighting:P|Lighting_rod:P|shockwave_plane:P|shockwave:P|lightning:P|Sparcs:P",
        "vfx_lever||Sparks:P",
        "fx_greenroots_projectile_hit|P",
        "staff_thunderblood_projectile||Clouds:P",
        "fx_tick_death||Blood Cloud:P",
        "fx_redlightning_burst|P|Lightning:P|sfx:S",
        "vfx_Slimed|P",
        "sfx_weapons_lightning_chain|S", "sfx_StaffLightning_fire|S", "sfx_staff_elder_grow|S", "sfx_staff_elder_burst|S",
        "sfx_staffthunderblood_thunder|S", "sfx_firestaff_launch|S", "sfx_StaffLightning_charge|S", "sfx_icestaff_start|S",
    };

    public static readonly string[] Staves = { "StaffFireball", "StaffIceShards", "StaffLightning", "StaffGreenRoots", "StaffThunderBlood" };

    /// <summary>Builds the content and returns the scene root, still inactive.</summary>
    public static GameObject Build()
    {
        var holder = new GameObject("prefabs");
        holder.SetActive(false);
        var prefabs = Donors.Select(line => line.Split('|')).Select(parts =>
        {
            var root = Make(parts[0], parts[1], holder.transform);
            foreach (var child in parts.Skip(2).Select(p => p.Split(':')))
                Make(child[0], child[1], root.transform);
            return root;
        }).ToList();
        GameObject Find(string name) => prefabs.First(p => p.name == name);
        EffectList Effect(string name) => new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Find(name) } } };

        var atgeir = new GameObject("AtgeirIron");
        atgeir.transform.SetParent(holder.transform, false);
        var trail = Make("trail", "", atgeir.transform).AddComponent<MeleeWeaponTrail>();
        trail._material = new Material("trail");
        trail._colors = new[] { Color.white };
        trail._base = Make("base", "", trail.transform).transform;
        trail._tip = Make("tip", "", trail.transform).transform;
        trail._tip.localPosition = new Vector3(0f, 2f, 0f);
        prefabs.Add(atgeir);

        var staves = new[] {
            Staff(holder, "StaffFireball", "$item_stafffireball", new HitData.DamageTypes { m_blunt = 20f, m_fire = 80f },
                new Attack { m_attackEitr = 20f, m_attackStamina = 10f, m_startEffect = Effect("sfx_firestaff_launch") }),
            Staff(holder, "StaffIceShards", "$item_stafficeshards", new HitData.DamageTypes { m_pierce = 5f, m_frost = 10f },
                new Attack { m_attackEitr = 13f, m_attackStamina = 10f, m_projectiles = 3, m_projectileBursts = 2 }),
            Staff(holder, "StaffLightning", "$item_stafflightning", new HitData.DamageTypes { m_lightning = 40f },
                new Attack { m_attackEitr = 0f, m_reloadEitrDrain = 13f, m_attackStamina = 0f, m_projectiles = 2, m_projectileBursts = 3, m_perBurstResourceUsage = true }),
            Staff(holder, "StaffGreenRoots", "$item_staffgreenroots", new HitData.DamageTypes { m_blunt = 10f, m_poison = 30f },
                new Attack { m_attackEitr = 60f, m_attackStamina = 0f, m_startEffect = Effect("sfx_staff_elder_grow") }),
            Staff(holder, "StaffThunderBlood", "$item_staff_thunderblood", new HitData.DamageTypes { m_lightning = 100f },
                new Attack { m_attackEitr = 35f, m_attackStamina = 10f, m_startEffect = Effect("sfx_staffthunderblood_thunder") }),
        };
        staves[2].GetComponent<ItemDrop>().m_itemData.m_shared.m_startEffect = Effect("sfx_StaffLightning_charge");
        Make("Clouds", "P", staves[2].transform);
        Make("Spores", "P", staves[3].transform);
        Make("Spores_World", "P", staves[3].transform);
        var glow = Make("UpgraderGlow", "", staves[0].transform.Find("attach"));
        glow.transform.SetSiblingIndex(0);
        glow.AddComponent<Light>();

        var scene = new GameObject("_GameMain");
        scene.SetActive(false);
        var db = Make("_ObjectDB", "", scene.transform).AddComponent<ObjectDB>();
        db.m_items = staves.ToList();
        db.m_StatusEffects.Add(new SE_Stats { name = "Slimed", m_name = "$se_slimed_name", m_ttl = 5f, m_speedModifier = -0.3f,
            m_startEffects = Effect("vfx_Slimed") });
        Make("_NetScene", "", scene.transform).AddComponent<ZNetScene>().m_prefabs = prefabs.Concat(staves).ToList();
        Make("_ZoneSystem", "", scene.transform).AddComponent<ZoneSystem>();
        return scene;
    }

    private static GameObject Make(string name, string kind, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        if (kind == "A")
        {
            go.AddComponent<ZNetView>();
            go.AddComponent<Aoe>();
            go.AddComponent<Collider>();
        }
        else if (kind == "P")
        {
            go.AddComponent<ParticleSystem>().lights.enabled = true;
            go.AddComponent<ParticleSystemRenderer>();
        }
        else if (kind == "S")
        {
            go.AddComponent<ZSFX>().m_minVol = 0.8f;
            go.AddComponent<AudioSource>();
        }
        return go;
    }

    /// <summary>A staff item: ItemDrop and an attach child holding the staff-head light 2 m up.</summary>
    private static GameObject Staff(GameObject holder, string prefab, string name, HitData.DamageTypes damage, Attack attack)
    {
        var go = new GameObject(prefab);
        go.transform.SetParent(holder.transform, false);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_damages = damage, m_attack = attack };
        var head = Make("light", "", Make("attach", "", go.transform).transform);
        head.transform.localPosition = new Vector3(0f, 2f, 0f);
        head.AddComponent<Light>();
        return go;
    }
}
