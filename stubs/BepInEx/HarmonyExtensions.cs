// Stand-in for the plug-in loader (BepInEx): the loader ships a Harmony build with UnpatchSelf; Lib.Harmony has UnpatchAll(id).
namespace BepInEx
{
    public static class LoaderHarmonyExtensions
    {
        public static void UnpatchSelf(this HarmonyLib.Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
