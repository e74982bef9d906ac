// Stand-in for HarmonyX's Harmony.CreateAndPatchAll(Assembly), which Lib.Harmony lacks: a
// static extension member that hands on to Lib.Harmony's PatchAll.
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Assembly assembly)
            {
                Harmony harmony = new Harmony(assembly.GetName().Name);
                harmony.PatchAll(assembly);
                return harmony;
            }
        }
    }
}
