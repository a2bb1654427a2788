// Stand-in for HarmonyX's Harmony.UnpatchID, which the served Lib.Harmony lacks: it hands on to
// Lib.Harmony's UnpatchAll for that id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        extension(Harmony)
        {
            public static void UnpatchID(string harmonyID) => new Harmony(harmonyID).UnpatchAll(harmonyID);
        }
    }
}
