/*
 * These tests load the StaffWhirls plugin through Host, spawn a player and three enemies, cast
 * staffs and advance time, then check results through game state, prefabs, Harmony patch owners,
 * the settings file and captured console output. Each test builds its world through Load or
 * Host.LoadPlugins, and Dispose unloads it again afterwards. Tests share the settings file, the
 * console and Unity's static scene state, so the assembly attribute runs them one at a time.
 * Expected numbers are worked out from costs, damage, skill level and modifiers, so a change to
 * any of these shows up here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using StaffWhirls;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The plugin as the start joins it: loaded with Jotunn, in the stand-in scene, observed through the game's
/// state and the log. Each test unloads the plugin and resets the world.
/// </summary>
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// The plugin writes this file on load. Tests delete it, read it, or write it in advance to
    /// drive the Visuals settings.
    /// </summary>
    private const string Settings = "BepInEx/config/calvetro.staffwhirls.cfg";
    private const Skills.SkillType Magic = Skills.SkillType.ElementalMagic;
    /// <summary>
    /// Collects everything written to the console, which includes the plugin's warnings and info
    /// lines, so Logged can count them.
    /// </summary>
    private readonly StringWriter _log = new StringWriter();
    private Player _player;
    private Character _near, _boss, _far;

    public PluginTests()
    {
        // This must happen before any plugin code runs, or early log lines would not be captured.
        Console.SetOut(_log);
        // Deleting the file makes the plugin write its defaults again, so one test's settings
        // never carry into the next.
        if (File.Exists(Settings))
            File.Delete(Settings);
        // A fixed seed makes random choices repeat from run to run, such as which targets each
        // storm bolt picks.
        UnityEngine.Random.InitState(3);
    }

    /// <summary>
    /// xUnit creates a new instance for each test and disposes it, so every test ends with the
    /// plugin unloaded.
    /// </summary>
    public void Dispose() => Host.Unload();

    /// <summary>
    /// The optional callback edits the scene after it is built but before it loads. This lets a
    /// test remove prefabs before the plugin looks for them.
    /// </summary>
    private void Load(Action<GameObject> editScene = null)
    {
        Host.LoadPlugins();
        var scene = StandInScene.Build();
        editScene?.Invoke(scene);
        Host.LoadScene(scene);
        // The player starts with 1000 Eitr, the base used in every cost assertion below.
        _player = Host.SpawnPlayer(1000f);
        // The three enemies are placed so the near one and the boss are inside the whirl's reach
        // and the far one is outside it. The far one is still inside the storm's nine metres, so
        // only the storm can hurt it.
        _near = Host.Spawn<Character>("Greyling", Character.Faction.ForestMonsters, 3f, 0f, 5000f);
        _boss = Host.Spawn<Character>("Bonemass", Character.Faction.Boss, 0f, -6f, 5000f);
        // The boss flag is what makes the boss get the weaker FrostSlowBoss instead of FrostSlow.
        _boss.m_boss = true;
        _far = Host.Spawn<Character>("Deathsquito", Character.Faction.ForestMonsters, 8f, 0f, 5000f);
    }

    /// <summary>
    /// Reads the shared item data of the prefab, so it shows the secondary attack as the plugin
    /// rewrote it.
    /// </summary>
    private static Attack Secondary(string staff) =>
        ObjectDB.instance.GetItemPrefab(staff).GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack;

    /// <summary>
    /// Matches by prefix because Unity gives instantiated copies a "(Clone)" suffix.
    /// FindObjectsOfType returns only active objects, so destroyed or expired AoEs drop out.
    /// </summary>
    private static Aoe[] Live(string name) => UnityEngine.Object.FindObjectsOfType<Aoe>().Where(a => a.name.StartsWith(name)).ToArray();

    private static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

    /// <summary>
    /// Counts matching lines rather than occurrences, so a result of 1 proves a warning was logged
    /// exactly once.
    /// </summary>
    private int Logged(string text) => _log.ToString().Split('\n').Count(l => l.Contains(text));

    private static string[] Statuses(Character c) => c.GetSEMan().GetStatusEffects().Select(s => s.name).ToArray();

    [Fact]
    public void Load_BindsFourSettingsPatchesAndSubscribesToJotunnEvents()
    {
        Host.LoadPlugins();
        var text = File.ReadAllText(Settings);
        foreach (var entry in new[] { "[Visuals]", "Ring = true", "Trail = true", "Centre burst = true", "Effects brightness = 1" })
            Assert.Contains(entry, text);
        foreach (var method in new[] { AccessTools.Method(typeof(Aoe), "Setup"), AccessTools.Method(typeof(Attack), "DoAreaAttack"),
            AccessTools.Method(typeof(ObjectDB), "CopyOtherDB"), AccessTools.Method(typeof(Aoe), "GetDamage") })
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(method).Owners);
        // Without its own patches, only the Jotunn events reach Apply.
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        // Loading the scene after unpatching still has to produce the whirl, which proves the
        // Jotunn event path alone calls Apply.
        Host.LoadScene();
        Assert.Equal("StaffWhirls_fire_whirl", Secondary("StaffFireball").m_spawnOnTrigger.name);
    }

    [Fact]
    public void WorldReady_BuildsRegisteredAoesSlowsAndSpinSecondaries()
    {
        Load();
        foreach (var id in new[] { "fire", "frost", "lightning", "poison" })
            foreach (var part in new[] { "_whirl", "_field" })
                Assert.NotNull(Prefab("StaffWhirls_" + id + part).GetComponent<Aoe>());
        Assert.All(new[] { "StaffWhirls_storm", "StaffWhirls_storm_strike", "StaffWhirls_storm_flash" }, n => Assert.NotNull(Prefab(n)));
        var slow = (SE_Stats)ObjectDB.instance.GetStatusEffect("StaffWhirls_FrostSlow".GetStableHashCode());
        var bossSlow = (SE_Stats)ObjectDB.instance.GetStatusEffect("StaffWhirls_FrostSlowBoss".GetStableHashCode());
        // The slows cut speed by 50% for normal enemies and 20% for bosses, last 1.5 s, and have
        // no start effects.
        Assert.Equal((-0.5f, -0.2f, 1.5f), (slow.m_speedModifier, bossSlow.m_speedModifier, slow.m_ttl));
        Assert.Empty(slow.m_startEffects.m_effectPrefabs);
        var spin = Secondary("StaffFireball");
        Assert.Equal((Attack.AttackType.Area, "atgeir_secondary", 46f, 15f), (spin.m_attackType, spin.m_attackAnimation, spin.m_attackEitr, spin.m_attackStamina));
        var storm = Secondary("StaffThunderBlood");
        Assert.Equal(("StaffWhirls_storm", 88f, 100f), (storm.m_spawnOnTrigger.name, storm.m_attackEitr, storm.m_attackStamina));
        // Each of the four staffs logs its primary-cost line once, which shows Apply did not
        // process them twice.
        Assert.All(new[] { "StaffFireball", "StaffIceShards", "StaffLightning", "StaffGreenRoots" }, s => Assert.Equal(1, Logged(s + ": primary per cast")));
    }

    [Fact]
    public void WhirlCast_HitsEnemiesInReachThreeTimesThenTheFieldEightTimesAndSlowsThem()
    {
        Load();
        Assert.True(Host.Cast(_player, "StaffIceShards"));
        // At the starting skill level, the 0.33 skill reduction times 0.2 removes 6.6% of the 30
        // cost, so 971.98 Eitr remains.
        Assert.Equal(1000f - 30f * (1f - 0.33f * 0.2f), _player.m_eitr, 3);
        // A single frame is enough for the first whirl hit to apply the slows.
        Host.Run(Host.Frame);
        Assert.Equal(new[] { "StaffWhirls_FrostSlow" }, Statuses(_near));
        Assert.Equal(new[] { "StaffWhirls_FrostSlowBoss" }, Statuses(_boss));
        Host.Run(12f);
        // Three whirl hits of 102.6 plus eight field hits of 62.1 give 307.8 + 496.8 = 804.6
        // damage on each target in reach.
        Assert.Equal(3 * 102.6f + 8 * 62.1f, 5000f - _near.m_health, 2);
        Assert.Equal(3 * 102.6f + 8 * 62.1f, 5000f - _boss.m_health, 2);
        Assert.Equal(5000f, _far.m_health);
        // After 12 s both the whirl and the field have expired.
        Assert.Empty(Live("StaffWhirls_"));
    }

    [Fact]
    public void ThunderStorm_BoltsEverySecondForTenSecondsAtSeventyFivePercentAfterStatusModifiers()
    {
        Load();
        // Slimed is cloned to serve as an SE_Stats template. A ttl of 0 keeps the boost on for the
        // whole test, and the 1.2 modifier scales Elemental Magic damage.
        var boost = UnityEngine.Object.Instantiate((SE_Stats)ObjectDB.instance.GetStatusEffect("Slimed".GetStableHashCode()));
        boost.name = "Boost";
        boost.m_ttl = 0f;
        boost.m_modifyAttackSkill = Magic;
        boost.m_damageModifier = 1.2f;
        ObjectDB.instance.m_StatusEffects.Add(boost);
        _player.GetSEMan().AddStatusEffect("Boost".GetStableHashCode());
        Assert.True(Host.Cast(_player, "StaffThunderBlood"));
        Assert.Equal(1000f - 88f * (1f - 0.33f * 0.2f), _player.m_eitr, 3);
        Assert.Equal(300f, _player.m_stamina);
        // The cast itself raises the skill slightly above its starting level.
        Assert.Equal(20.44f, _player.GetSkillLevel(Magic), 3);
        var strikes = new HashSet<Aoe>();
        var pulses = new HashSet<float>();
        // Runs every frame. strikes.Add is true only for a strike not seen before, and recording
        // Time.time merges strikes spawned in the same frame into one pulse.
        Host.Run(12f, () =>
        {
            foreach (var strike in Live("StaffWhirls_storm_strike").Where(strikes.Add))
            {
                pulses.Add(Time.time);
                // 75% of 100 lightning, multiplied by the 1.2 boost, gives 90 per strike.
                Assert.Equal(0.75f * 100f * 1.2f, strike.m_damage.m_lightning, 3);
            }
        });
        Assert.Equal(10, pulses.Count);
        // Twenty to thirty strikes over ten pulses means two or three bolts each pulse.
        Assert.InRange(strikes.Count, 20, 30);
        // The far enemy can only be hit by storm bolts, so its lost health must be a whole number
        // of 90-point strikes.
        Assert.Equal(0f, (5000f - _far.m_health) % 90f, 3);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<ThunderStorm>());
        // The storm object is still present at 12 s and gone by 16 s.
        Host.Run(4f);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<ThunderStorm>());
    }

    [Fact]
    public void Visuals_SettingsFileSwitchesRingTrailAndBurstAndScalesBrightness()
    {
        Load();
        var whirl = Prefab("StaffWhirls_fire_whirl");
        // At brightness 1 the ring colour has 0.4 alpha.
        Assert.Equal(0.4f, whirl.GetComponent<GroundRing>().Color.a, 3);
        Assert.NotNull(whirl.transform.Find("local_element_effects/fx_fireball_staff_explosion"));
        var trail = ObjectDB.instance.GetItemPrefab("StaffFireball").transform.Find("attach/StaffWhirls_trail");
        // The tip goes to the staff-head light, not to the UpgraderGlow light.
        Assert.Equal(2f, trail.Find("tip").localPosition.y, 3);
        Assert.Equal(1.55f, trail.Find("base").localPosition.y, 3);
        Host.Unload();

        // Settings written before loading are the values the plugin binds.
        File.WriteAllText(Settings, "[Visuals]\nRing = false\nTrail = false\nCentre burst = false\nEffects brightness = 5\n");
        Load();
        // A brightness of 5 is clamped to 2, and the clamped value is saved back to the file.
        Assert.Contains("Effects brightness = 2", File.ReadAllText(Settings));
        whirl = Prefab("StaffWhirls_fire_whirl");
        Assert.Null(whirl.GetComponent<GroundRing>());
        Assert.Null(whirl.transform.Find("local_element_effects/fx_fireball_staff_explosion"));
        Assert.Null(ObjectDB.instance.GetItemPrefab("StaffFireball").transform.Find("attach/StaffWhirls_trail"));
        // The clamped brightness of 2 shows up as the flame particles' start alpha.
        Assert.Equal(2f, whirl.transform.Find("local_element_effects/low_flames").GetComponent<ParticleSystem>().main.startColor.color.a);
    }

    [Fact]
    public void PassiveTree_ItsStaffGetsTheWhirlAndItsOwnSecondaryIsKept()
    {
        Load();
        // The passive-tree staffs are added only after the plugin loaded. PT_StaffRime still gets
        // the frost whirl, while PT_Unique_StormStaff keeps its own charge secondary.
        Host.PassiveTree(_player);
        Assert.Equal("StaffWhirls_frost_whirl", Secondary("PT_StaffRime").m_spawnOnTrigger.name);
        Assert.Equal("staff_charge", Secondary("PT_Unique_StormStaff").m_attackAnimation);
        Assert.True(Host.Cast(_player, "PT_StaffRime"));
        Assert.Single(Live("StaffWhirls_frost_whirl"));
    }

    [Fact]
    public void Unload_RemovesPatchesSoACastIsTheGamesOwn()
    {
        Load();
        // Destroying the manager unloads the plugin, and with it the Harmony patches.
        UnityEngine.Object.DestroyImmediate(Host.Manager);
        Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(Aoe), "Setup")).Owners);
        Assert.True(Host.Cast(_player, "StaffFireball"));
        // The secondary's cost rewritten at load still applies. No whirl spawns, though, and no
        // damage is dealt.
        Assert.Equal(1000f - 46f * (1f - 0.33f * 0.2f), _player.m_eitr, 3);
        Host.Run(1f);
        Assert.Empty(Live("StaffWhirls_"));
        Assert.Equal(5000f, _near.m_health);
    }

    [Fact]
    public void MissingContent_IsWarnedOncePerKeyAndTheRestIsBuilt()
    {
        // Removing vfx_lever and AtgeirIron from the scene's prefab list makes the Sparks part,
        // the ring material and the staff trail unavailable.
        Load(scene => scene.GetComponentsInChildren<ZNetScene>(true)[0].m_prefabs.RemoveAll(p => p.name == "vfx_lever" || p.name == "AtgeirIron"));
        Assert.Equal(1, Logged("[Warning:StaffWhirls] missing/Sparks: visual part missing"));
        Assert.Equal(1, Logged("[Warning:StaffWhirls] ring: AtgeirIron trail material missing"));
        Assert.Equal(1, Logged("[Warning:StaffWhirls] StaffFireball/trail: staff mesh or AtgeirIron trail missing"));
        // The lightning field is built without its LightningField visual, yet the staff is still
        // wired to its whirl.
        Assert.Null(Prefab("StaffWhirls_lightning_field").GetComponentsInChildren<LightningField>(true).FirstOrDefault());
        Assert.Equal("StaffWhirls_lightning_whirl", Secondary("StaffLightning").m_spawnOnTrigger.name);
    }

    [Theory]
    [InlineData("StaffFireball", 46f)] // 20 * 30 / 13
    [InlineData("StaffLightning", 30f)] // no primary Eitr: the reload drain, 13 * 30 / 13
    [InlineData("StaffGreenRoots", 60f)] // its own primary cost
    [InlineData("StaffThunderBlood", 88f)] // 35 * 2.5
    public void EitrCost_FollowsTheStaffKindLessTheSkillReduction(string staff, float spin)
    {
        // Raising Elemental Magic by 30 makes the expected reduction 0.33 × 0.5, so a 46 cost
        // becomes 46 × 0.835 = 38.41.
        Load();
        _player.RaiseSkill(Magic, 30f);
        Assert.True(Host.Cast(_player, staff));
        Assert.Equal(1000f - spin * (1f - 0.33f * 0.5f), _player.m_eitr, 3);
    }

    [Theory]
    [InlineData("StaffFireball", "22.8 blunt, 91.2 fire", "69 fire")]
    [InlineData("StaffIceShards", "102.6 frost", "62.1 frost")] // 3 projectiles in 2 bursts: 6 a cast
    [InlineData("StaffLightning", "91.2 lightning", "55.2 lightning")] // per-burst usage: 2 a cast
    [InlineData("StaffGreenRoots", "11.4 blunt, 34.2 poison", "27.6 poison")]
    public void Damage_IsConvertedPerElementForWhirlAndField(string staff, string whirl, string field)
    {
        Load();
        // The comparison uses the damage's text form, so both the values and the order of the
        // element names matter.
        Host.Cast(_player, staff);
        Assert.Equal(whirl, Live("StaffWhirls_").Single(a => a.name.Contains("_whirl")).m_damage.ToString());
        Assert.Equal(field, Live("StaffWhirls_").Single(a => a.name.Contains("_field")).m_damage.ToString());
    }

    [Fact]
    public void RadiusChangedBeforeSetup_RescalesTopParticlesAndResetsRadius()
    {
        Load();
        // The prefab radius is changed before the cast, so Setup sees a radius different from
        // Plugin.Radius.
        Prefab("StaffWhirls_fire_whirl").GetComponent<Aoe>().m_radius = 10.125f;
        Host.Cast(_player, "StaffFireball");
        var whirl = Live("StaffWhirls_fire_whirl").Single();
        Assert.Equal(Plugin.Radius, whirl.m_radius);
        // A scale of 1/1.5 means the prefab radius was 1.5 times Plugin.Radius. Only the top-level
        // particle systems are rescaled to compensate.
        Assert.Equal(1f / 1.5f, whirl.transform.Find("local_element_effects/low_flames").localScale.x, 4);
        Assert.Equal(1f / 1.5f, whirl.transform.Find("local_element_effects/fx_fireball_staff_explosion").localScale.x, 4);
        // A particle system under another one follows its parent.
        Assert.Equal(1f, whirl.transform.Find("local_element_effects/fx_fireball_staff_explosion/Sparks").localScale.x);
        // The field's prefab was left unchanged, so it keeps a scale of 1.
        Assert.Equal(1f, Live("StaffWhirls_fire_field").Single().transform.Find("local_element_effects/low_flames").localScale.x);
    }

    [Fact]
    public void CopyOtherDB_ReaddsTheSlows()
    {
        Load();
        var copy = new GameObject("other");
        // Keeping the object inactive means the added ObjectDB's Awake does not run.
        copy.SetActive(false);
        var other = copy.AddComponent<ObjectDB>();
        other.m_items = ObjectDB.instance.m_items.ToList();
        // The copied list holds only Slimed, so the slows exist afterwards only if the CopyOtherDB
        // patch adds them back.
        other.m_StatusEffects = ObjectDB.instance.m_StatusEffects.Where(s => s.name == "Slimed").ToList();
        ObjectDB.instance.CopyOtherDB(other);
        Assert.NotNull(ObjectDB.instance.GetStatusEffect("StaffWhirls_FrostSlow".GetStableHashCode()));
        Assert.NotNull(ObjectDB.instance.GetStatusEffect("StaffWhirls_FrostSlowBoss".GetStableHashCode()));
    }

    [Fact]
    public void Storm_OnePerCasterTargetingEnemiesWithinNineMetresHorizontally()
    {
        Load();
        // The bat is about 8.5 m away horizontally but raised 12 m. It must still be targeted,
        // because reach is measured horizontally only.
        var high = Host.Spawn<Character>("Bat", Character.Faction.ForestMonsters, -6f, 6f, 5000f);
        high.transform.position += Vector3.up * 12f;
        // The neck, at 9.5 m, is just outside the nine-metre reach.
        var outside = Host.Spawn<Character>("Neck", Character.Faction.ForestMonsters, 0f, 9.5f, 5000f);
        var targeted = new HashSet<string>();
        Host.Cast(_player, "StaffThunderBlood");
        Host.Run(2f);
        // A second cast two seconds later must not start another storm for the same caster.
        Host.Cast(_player, "StaffThunderBlood");
        Host.Run(Host.Frame);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<ThunderStorm>());
        Host.Run(9f, () =>
        {
            foreach (var strike in Live("StaffWhirls_storm_strike"))
                foreach (var c in new[] { _near, _boss, _far, high, outside })
                    if (Mathf.Approximately(strike.transform.position.x, c.transform.position.x) && Mathf.Approximately(strike.transform.position.z, c.transform.position.z))
                        targeted.Add(c.m_name);
        });
        Assert.Contains("Bat", targeted);
        Assert.DoesNotContain("Neck", targeted);
    }

    [Fact]
    public void Phases_VisualsShowForTheAoeDelayAndLifetimeAndStormVisualsRun()
    {
        Load();
        Host.Cast(_player, "StaffLightning");
        Host.Run(Host.Frame);
        var whirl = Live("StaffWhirls_lightning_whirl").Single().transform.Find("local_element_effects");
        var field = Live("StaffWhirls_lightning_field").Single().transform.Find("local_element_effects");
        // The field's visuals stay hidden while the whirl phase runs, then appear once its delay
        // has passed.
        Assert.Equal((true, false), (whirl.gameObject.activeSelf, field.gameObject.activeSelf));
        var pulse = field.GetComponent<LightningField>();
        Host.Run(3f);
        Assert.True(field.gameObject.activeSelf);
        // While active, the lightning field emits arcs and plays its sound.
        Assert.True(pulse.Arcs.particleCount > 0 && pulse.Sounds.Single().GetComponent<AudioSource>().isPlaying);

        Host.Cast(_player, "StaffThunderBlood");
        Host.Run(Host.Frame);
        var storm = UnityEngine.Object.FindObjectsOfType<ThunderStorm>().Single().transform;
        var ring = storm.Find("reach_ring").GetComponent<LineRenderer>();
        // The reach ring is drawn at the nine-metre storm radius.
        Assert.Equal(9f, ring.GetPosition(0).x, 3);
        var flash = UnityEngine.Object.FindObjectsOfType<LightPulse>().First().GetComponent<Light>();
        float peak = 0f;
        // Samples the cloud light every frame and keeps the highest intensity seen over the first
        // 2 s.
        Host.Run(2f, () => peak = Mathf.Max(peak, storm.Find("cloud_deck/cloud_light").GetComponent<Light>().intensity));
        // The cloud light peaks at 3, and the flash has faded back to 0 by then.
        Assert.Equal((3f, 0f), (peak, flash.intensity));
        Assert.True(storm.Find("cloud_deck/Clouds").GetComponent<ParticleSystem>().isEmitting);
        Host.Run(8.5f);
        // After 10.5 s the clouds have stopped emitting and the reach ring has been removed.
        Assert.False(storm.Find("cloud_deck/Clouds").GetComponent<ParticleSystem>().isEmitting);
        Assert.Null(storm.Find("reach_ring"));
    }

    [Fact]
    public void Surface_IsTheGroundOrTheWaterAboveIt()
    {
        Load();
        // At the origin the ground at 32 is returned. At x = 150 the water surface at 30 lies
        // above the ground and is returned instead.
        Assert.Equal(32f, GroundRing.Surface(new Vector3(0f, 50f, 0f)).y);
        Assert.Equal(30f, GroundRing.Surface(new Vector3(150f, 50f, 0f)).y);
    }
}
