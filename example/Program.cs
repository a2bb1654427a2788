// The start: plays the host's part (BepInEx loads Jotunn and the plugin, the game loads its scene) in the
// stand-in world, then for each staff named on the command line equips it, casts its secondary attack and
// prints what the world shows. --passive-tree first plays the passive-tree mod's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>The host's part, shared by the start and the tests.</summary>
public static class Host
{
    /// <summary>
    /// Each Engine.Step advances 1/16 s, so Run(12f) takes 12 / 0.0625 = 192 steps and Main's 30 s
    /// tail at most 480.
    /// </summary>
    public const float Frame = 1f / 16f;
    public static GameObject Manager;

    /// <summary>As BepInEx's loader: each plugin a component of one manager object, dependencies first.</summary>
    public static void LoadPlugins()
    {
        // Jotunn.Main is added before StaffWhirls.Plugin, so the library's component is already on
        // the manager when the plugin's is added.
        Manager = new GameObject("BepInEx_Manager");
        Manager.AddComponent<Jotunn.Main>();
        Manager.AddComponent<StaffWhirls.Plugin>();
    }

    /// <summary>
    /// With no scene passed, StandInScene.Build makes one, and activating its root wakes its
    /// components.
    /// </summary>
    public static void LoadScene(GameObject scene = null) => (scene ?? StandInScene.Build()).SetActive(true);

    public static void Unload()
    {
        UnityEngine.Object.DestroyImmediate(Manager);
        Engine.Reset();
    }

    /// <summary>
    /// The height comes from ZoneSystem.instance, which must already be set, so Main loads the
    /// scene first; AddComponent wakes the character, so it is listed by Character.GetAllCharacters
    /// before its name, faction and health are filled in.
    /// </summary>
    public static T Spawn<T>(string name, Character.Faction faction, float x, float z, float health) where T : Character
    {
        var go = new GameObject(name);
        go.transform.position = new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);
        var character = go.AddComponent<T>();
        character.m_name = name;
        character.m_faction = faction;
        character.m_health = health;
        return character;
    }

    /// <summary>A player with Elemental Magic 20 carrying the staves.</summary>
    public static Player SpawnPlayer(float eitr)
    {
        // Health 300, stamina 400 and Elemental Magic raised from 0 to 20; every name in
        // StandInScene.Staves must be in ObjectDB, since Carry reads the prefab's ItemDrop.
        var player = Spawn<Player>("Player", Character.Faction.Players, 0f, 0f, 300f);
        player.m_eitr = eitr;
        player.m_stamina = 400f;
        player.RaiseSkill(Skills.SkillType.ElementalMagic, 20f);
        foreach (var staff in StandInScene.Staves)
            Carry(player, ObjectDB.instance.GetItemPrefab(staff));
        return player;
    }

    /// <summary>
    /// The carried item holds the prefab's own SharedData object, so later changes to the prefab's
    /// attacks reach it too; m_dropPrefab is what Cast matches by name.
    /// </summary>
    public static void Carry(Humanoid owner, GameObject prefab) =>
        owner.m_inventory.Add(new ItemDrop.ItemData { m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared, m_dropPrefab = prefab });

    /// <summary>Equips the carried staff and starts its secondary attack; null when the owner carries no such staff.</summary>
    public static bool? Cast(Humanoid owner, string staff)
    {
        var item = owner.m_inventory.FirstOrDefault(i => i.m_dropPrefab.name == staff);
        if (item == null)
            return null;
        owner.EquipItem(item);
        // False when Humanoid.StartAttack refuses: an empty secondary animation, or too little
        // stamina or Eitr for Attack.Start.
        return owner.StartAttack(null, true);
    }

    public static void Run(float seconds, Action each = null)
    {
        for (int frame = 0; frame < seconds / Frame; frame++)
        {
            Engine.Step(Frame);
            each?.Invoke();
        }
    }

    /// <summary>
    /// The passive-tree mod's part: it hands the game two of its staves, one frost staff with no secondary
    /// and one whose secondary it made.
    /// </summary>
    public static void PassiveTree(Humanoid owner)
    {
        // PassiveTreeStaff gives both clones an empty secondary, so the rime staff is refused; the
        // storm staff then gets a projectile secondary with 5 stamina and no Eitr.
        var rime = PassiveTreeStaff("StaffIceShards", "PT_StaffRime", "$item_pt_staffrime");
        var storm = PassiveTreeStaff("StaffLightning", "PT_Unique_StormStaff", "$item_pt_stormstaff");
        storm.GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack =
            new Attack { m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "staff_charge", m_attackStamina = 5f };
        foreach (var staff in new[] { rime, storm })
        {
            // global:: is needed because inside Host the name PassiveTree means this method.
            global::PassiveTree.Content.Item(staff);
            Carry(owner, staff);
        }
    }

    private static GameObject PassiveTreeStaff(string vanilla, string prefab, string name)
    {
        var source = ObjectDB.instance.GetItemPrefab(vanilla);
        // Renamed because Instantiate adds "(Clone)" to the name, and Cast finds staves by the
        // prefab name.
        var staff = UnityEngine.Object.Instantiate(source, source.transform.parent, false);
        staff.name = prefab;
        var data = staff.GetComponent<ItemDrop>().m_itemData;
        data.m_dropPrefab = staff;
        data.m_shared.m_name = name;
        // A fresh Attack has an empty m_attackAnimation, which Humanoid.StartAttack treats as no
        // secondary.
        data.m_shared.m_secondaryAttack = new Attack();
        return staff;
    }
}

public static class Program
{
    /// <summary>
    /// Every ZNetView seen so far, flash ones included; an entry leaves when its view is destroyed.
    /// </summary>
    private static readonly HashSet<ZNetView> Seen = new HashSet<ZNetView>();
    /// <summary>
    /// Last printed state of each view's local_element_effects child, so a line appears only on a
    /// change.
    /// </summary>
    private static readonly Dictionary<ZNetView, bool> Shown = new Dictionary<ZNetView, bool>();
    private static readonly Dictionary<Character, string> Statuses = new Dictionary<Character, string>();

    public static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // A fixed seed makes draws from UnityEngine.Random, such as ZSFX volumes, repeat between
        // runs.
        UnityEngine.Random.InitState(7);
        Host.LoadPlugins();
        Host.LoadScene();
        var player = Host.SpawnPlayer(250f);
        // With the player at the origin and level ground, the enemies stand 3, about 5.66, 6 and 8
        // m away.
        var enemies = new[] {
            Host.Spawn<Character>("Greyling", Character.Faction.ForestMonsters, 3f, 0f, 3000f),
            Host.Spawn<Character>("Draugr", Character.Faction.Undead, -4f, 4f, 3000f),
            Host.Spawn<Character>("Bonemass", Character.Faction.Boss, 0f, -6f, 6000f),
            Host.Spawn<Character>("Deathsquito", Character.Faction.ForestMonsters, 8f, 0f, 3000f),
        };
        // Makes Aoe give Bonemass m_statusEffectIfBoss when that is set.
        enemies[2].m_boss = true;
        if (args.Contains("--passive-tree"))
            Host.PassiveTree(player);
        // Staves are cast in the given order on the same player and enemies; Eitr, stamina, skill,
        // health and statuses carry over, since nothing refills between casts.
        foreach (var staff in args.Where(a => !a.StartsWith("--")))
        {
            Console.WriteLine("== " + staff + " ==");
            float eitr = player.m_eitr, stamina = player.m_stamina, skill = player.GetSkillLevel(Skills.SkillType.ElementalMagic);
            var health = enemies.Select(e => e.m_health).ToArray();
            var cast = Host.Cast(player, staff);
            if (cast == null)
            {
                Console.WriteLine("not a staff the player carries; skipped");
                continue;
            }
            var secondary = player.GetCurrentWeapon().m_shared.m_secondaryAttack;
            Console.WriteLine("secondary: {0}, {1}, eitr {2}, stamina {3}{4}", secondary.m_attackAnimation, secondary.m_attackType,
                secondary.m_attackEitr, secondary.m_attackStamina, secondary.m_spawnOnTrigger != null ? ", spawns " + secondary.m_spawnOnTrigger.name : "");
            // On refusal the format uses arguments 0 and 2, the before-values of Eitr and stamina.
            Console.WriteLine(cast.Value ? "cast: eitr {0:0.##} -> {1:0.##}, stamina {2:0.##} -> {3:0.##}" : "refused: eitr {0:0.##}, stamina {2:0.##}",
                eitr, player.m_eitr, stamina, player.m_stamina);
            Host.Run(12f, () => Watch(enemies));
            Console.WriteLine("Elemental Magic {0:0.###} -> {1:0.###}", skill, player.GetSkillLevel(Skills.SkillType.ElementalMagic));
            for (int i = 0; i < enemies.Length; i++)
                Console.WriteLine("{0} at {1:0.#} m: health {2:0.##} -> {3:0.##}", enemies[i].m_name,
                    Vector3.Distance(enemies[i].transform.position, player.transform.position), health[i], enemies[i].m_health);
        }
        // After the last staff, up to 30 s more are stepped, one frame per Run, ending early once
        // Seen is empty.
        for (int frame = 0; frame < 30f / Host.Frame && Seen.Count > 0; frame++)
            Host.Run(Host.Frame, () => Watch(enemies));
        return 0;
    }

    /// <summary>Prints networked objects appearing and going, visuals switching, and status changes.</summary>
    private static void Watch(Character[] enemies)
    {
        var now = UnityEngine.Object.FindObjectsOfType<ZNetView>();
        // Seen.Add runs first in the condition, so flash views are recorded too but never printed,
        // and each view prints once.
        foreach (var view in now.Where(v => Seen.Add(v) && !v.name.Contains("flash")))
        {
            var aoe = view.GetComponent<Aoe>();
            Console.WriteLine("  t={0,5:0.00} + {1} at {2}{3}", Time.time, view.name, view.transform.position, aoe == null ? "" :
                string.Format(": {0}, radius {1}, delay {2} s, ttl {3} s{4}", aoe.m_damage, aoe.m_radius, aoe.m_activationDelay, aoe.m_ttl,
                    aoe.m_statusEffect != "" ? ", slows (boss: " + aoe.m_statusEffectIfBoss + ")" : ""));
        }
        // A destroyed Unity object compares equal to null; ToList copies because Seen changes
        // inside the loop.
        foreach (var gone in Seen.Where(v => v == null).ToList())
        {
            Seen.Remove(gone);
            Shown.Remove(gone);
            if (!gone.name.Contains("flash") && !gone.name.Contains("strike"))
                Console.WriteLine("  t={0,5:0.00} - {1}", Time.time, gone.name);
        }
        foreach (var view in now)
        {
            var visuals = view.transform.Find("local_element_effects");
            // Prints when the child is first found or its activeSelf changed; the assignment
            // inside the call stores the new state.
            if (visuals != null && (!Shown.TryGetValue(view, out var was) || was != visuals.gameObject.activeSelf))
                Console.WriteLine("  t={0,5:0.00}   {1} visuals {2}", Time.time, view.name, (Shown[view] = visuals.gameObject.activeSelf) ? "on" : "off");
        }
        foreach (var enemy in enemies)
        {
            // Name and speed modifier in percent per status, e.g. -0.5 gives "-50 %"; each status
            // is expected to be an SE_Stats.
            var list = string.Join(", ", enemy.GetSEMan().GetStatusEffects().Select(s => s.name + " " + ((SE_Stats)s).m_speedModifier.ToString("P0")));
            if ((Statuses.TryGetValue(enemy, out var had) ? had : "") != list)
                Console.WriteLine("  t={0,5:0.00}   {1}: {2}", Time.time, enemy.m_name, (Statuses[enemy] = list) == "" ? "no status" : list);
        }
    }
}
