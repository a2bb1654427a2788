// Stand-in for the passive-tree mod (treextr.pathofvalheiman), which the plugin reaches only by reflection:
// Content.Item adds one of that mod's staves to the game's database and scene, and AltAttacks.MadeBy names
// the maker of a secondary attack that mod made.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class AltAttacks
    {
        internal static readonly Dictionary<Attack, object> Made = new Dictionary<Attack, object>();
        public static object MadeBy(Attack attack) => attack != null && Made.TryGetValue(attack, out var maker) ? maker : null;
    }

    public static class Content
    {
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> Named =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");

        /// <summary>A secondary attack that the staff already carries is this mod's own.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Item(GameObject go)
        {
            var secondary = go.GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack;
            if (!string.IsNullOrEmpty(secondary.m_attackAnimation))
                AltAttacks.Made[secondary] = "treextr.pathofvalheiman";
            ObjectDB.instance.m_items.Add(go);
            ObjectDB.instance.UpdateRegisters();
            ZNetScene.instance.m_prefabs.Add(go);
            Named(ZNetScene.instance)[go.name.GetStableHashCode()] = go;
        }
    }
}
