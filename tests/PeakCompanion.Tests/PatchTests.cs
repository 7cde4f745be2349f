using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace PeakCompanion.Tests
{
    public class PatchTests
    {
        // Every class of the plug-in that carries [HarmonyPatch] itself.
        private static List<Type> PatchClasses() =>
            AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly)
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
                .ToList();

        // Patch methods of the given owner per patched game method.
        private static Dictionary<MethodBase, List<Patch>> PatchesOf(string owner)
        {
            var result = new Dictionary<MethodBase, List<Patch>>();
            foreach (MethodBase original in Harmony.GetAllPatchedMethods())
            {
                HarmonyLib.Patches info = Harmony.GetPatchInfo(original);
                List<Patch> mine = info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                    .Where(p => p.owner == owner).ToList();
                if (mine.Count > 0)
                {
                    result[original] = mine;
                }
            }
            return result;
        }

        [Fact]
        public void StartAppliesEveryPatchClassToTheGameOnce()
        {
            List<Type> classes = PatchClasses();
            Assert.NotEmpty(classes);

            using (var host = new TestHost())
            {
                Dictionary<MethodBase, List<Patch>> applied = PatchesOf(Plugin.GUID);
                var patching = new HashSet<Type>(applied.Values.SelectMany(l => l).Select(p => p.PatchMethod.DeclaringType));
                Assert.Empty(classes.Where(c => !patching.Contains(c)).Select(c => c.FullName));
            }

            // The plug-in started again in the same process (the next test, or the loader creating
            // it anew) leaves each patch method on its target once.
            using (var again = new TestHost())
            {
                foreach (KeyValuePair<MethodBase, List<Patch>> entry in PatchesOf(Plugin.GUID))
                {
                    Assert.Equal(1, entry.Value.Count(p => p.PatchMethod == entry.Value[0].PatchMethod));
                    Assert.Equal(entry.Value.Count, entry.Value.Select(p => p.PatchMethod).Distinct().Count());
                }
            }
        }
    }
}
