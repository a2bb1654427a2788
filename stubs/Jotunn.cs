// Stand-in for Jotunn (the mod library): its plugin raises the two registration events as Jotunn does,
// after the game's ZNetScene wakes and after its ObjectDB wakes holding items, and PrefabManager looks
// prefabs up in the game's scene and database.
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.20.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        private void Awake()
        {
            var harmony = new Harmony(ModGuid);
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(PrefabManager), nameof(PrefabManager.Registered)));
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(ItemManager), nameof(ItemManager.Registered)));
        }
        private void OnDestroy() => Harmony.UnpatchID(ModGuid);
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnPrefabsRegistered;
        internal static void Registered() => OnPrefabsRegistered?.Invoke();
        /// <summary>
        /// Searches only the scene and then the database, giving null if neither has the name;
        /// Jotunn's PrefabManager also finds prefabs it registered itself.
        /// </summary>
        public GameObject GetPrefab(string name) =>
            (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null) ?? (ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null);
    }

    public class ItemManager
    {
        public static event Action OnItemsRegistered;
        internal static void Registered(ObjectDB __instance)
        {
            if (__instance.m_items.Count > 0)
                OnItemsRegistered?.Invoke();
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        /// <summary>
        /// Here the attribute only holds the two values; in Jotunn, the library compares them when
        /// peers connect.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}
