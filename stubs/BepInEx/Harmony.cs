// Stands in for HarmonyX's Harmony.UnpatchSelf, which the Lib.Harmony package lacks: removes this instance's patches only.
namespace HarmonyLib;

public static class HarmonyUnpatchSelf
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
