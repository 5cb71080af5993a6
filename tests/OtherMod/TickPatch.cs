/*
 * Test data: a mod that patches the game's tick with a prefix that always throws.
 */
namespace OtherMod
{
    using System;
    using HarmonyLib;
    using Verse;

    [StaticConstructorOnStartup]
    [HarmonyPatch(typeof(TickManager), nameof(TickManager.DoSingleTick))]
    public static class TickPatch
    {
        static TickPatch() => new Harmony("test.othermod").PatchAll();

        public static void Prefix(TickManager __instance) => throw new InvalidOperationException("Other mod broke the tick");
    }
}
