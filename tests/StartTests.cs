/*
 * Starts the plugin host and checks that no error line was logged. It also checks that 18 skill
 * ids each map to a SkillState subtype, that the dash id maps to RiftDashState, and that the book,
 * its element, three outfits and the medal are registered. It then compares Harmony's applied
 * patches against the plugin's patch classes.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using TelveNia;
using Xunit;

[Collection("game")]
public class StartTests
{
    [Fact]
    public void StartingThePluginRegistersAllContentAndAppliesEveryPatch()
    {
        Host.Start();
        Assert.DoesNotContain(ManualLogSource.Lines, l => l.Contains("[Error"));
        Assert.Equal(18, TelveNiaPlugin.SkillIds.Length);
        foreach (string id in TelveNiaPlugin.SkillIds)
        {
            Assert.True(Player.skillStateTypes.TryGetValue(id, out var type), id);
            Assert.True(typeof(Player.SkillState).IsAssignableFrom(type), id);
        }
        Assert.Equal(typeof(RiftDashState), Player.skillStateTypes[TelveNiaPlugin.DashId]);
        Assert.True(TimeBook.Registered);
        Assert.Contains(TimeBook.Element, LegendAPI.Elements.ElementCatalog.Keys);
        Assert.Equal(3, LegendAPI.Outfits.OutfitCatalog.Count);
        Assert.Contains(TimeMedal.Id, LootManager.itemDict.Keys);
        // Collects the declaring class of every prefix, postfix, transpiler and finalizer that
        // Harmony has applied in this process.
        var applied = HarmonyLib.Harmony.GetAllPatchedMethods().Select(HarmonyLib.Harmony.GetPatchInfo)
            .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
            .Select(p => p.PatchMethod.DeclaringType).ToHashSet();
        // Classes in the plugin assembly marked HarmonyPatch, leaving out any class with a
        // reverse-patch method.
        var patchClasses = typeof(TelveNiaPlugin).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes(typeof(HarmonyLib.HarmonyPatch), false).Length > 0)
            .Where(t => !t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Any(m => m.GetCustomAttributes(typeof(HarmonyLib.HarmonyReversePatch), false).Length > 0)).ToList();
        // Any patch class that never got applied is reported by its full name in the failure.
        Assert.Empty(patchClasses.Where(t => !applied.Contains(t)).Select(t => t.FullName));
    }
}
