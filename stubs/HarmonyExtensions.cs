// Stand-in for the mod loader's fork of Harmony, which adds harmony.PatchAll(Type): Lib.Harmony
// 2.4.3 lacks that form, so this extension patches the annotated methods of one class.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
