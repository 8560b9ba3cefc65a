/*
 * Loads the plugin, runs 30 engine steps and checks that the load banner and a non-zero
 * enemy-script count are logged and that no engine exception was added. It then checks that every
 * patch method declared in the plugin assembly's [HarmonyPatch] classes is registered as a prefix,
 * postfix, transpiler or finalizer on some patched method.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Hunted.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadsAppliesEveryPatchAndTicks()
        {
            var plugin = Plugin.Instance;
            World.Clear();
            // The count is read before stepping, so the later equality shows that the 30 steps
            // added no exception.
            var exceptions = EngineLoop.Exceptions;
            EngineLoop.Steps(30);

            Assert.Contains(Plugin.Log, line => line.EndsWith("Fernwood.Hunted v0.3.1 has loaded!"));
            Assert.Contains(Plugin.Log, line => line.StartsWith("Info: Enemy scripts: ") && line.EndsWith(" methods now ignore the killer (0 failed)."));
            // Rules out a count of zero, so at least one enemy-script method was changed.
            Assert.DoesNotContain(Plugin.Log, line => line.StartsWith("Info: Enemy scripts: 0 "));
            Assert.Equal(exceptions, EngineLoop.Exceptions);

            // Every patch method of every [HarmonyPatch] class is on its target.
            var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                .Select(patch => patch.PatchMethod).ToHashSet();
            // Only classes with a class-level [HarmonyPatch] attribute are checked; a patch class
            // without one is skipped.
            var patchClasses = plugin.GetType().Assembly.GetTypes()
                .Where(type => type.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
            Assert.NotEmpty(patchClasses);
            foreach (var type in patchClasses)
            {
                var methods = type.GetMethods(AccessTools.all).Where(IsPatchMethod).ToList();
                // A patch class with no recognisable patch method fails here rather than passing
                // with nothing to check.
                Assert.NotEmpty(methods);
                Assert.All(methods, method => Assert.Contains(method, applied));
            }
        }

        /// <summary>
        /// Covers both attribute-marked patches and Harmony's conventional method names, so either
        /// style is compared against the applied set.
        /// </summary>
        private static bool IsPatchMethod(MethodInfo method) =>
            method.GetCustomAttributes().Any(attribute => attribute is HarmonyPrefix or HarmonyPostfix or HarmonyTranspiler or HarmonyFinalizer)
            || method.Name is "Prefix" or "Postfix" or "Transpiler" or "Finalizer"
            || method.GetCustomAttributes<HarmonyPatch>().Any();
    }
}
