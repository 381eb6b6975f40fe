// Stand-in for the Harmony extension that src/Main.cs calls and Lib.Harmony 2.4.3 does not have:
// UnpatchSelf removes every patch this Harmony instance made.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
