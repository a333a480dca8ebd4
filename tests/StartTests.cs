/*
 * Checks that an unstarted stage logs the assembly hash refusal and that no Harmony patch exists
 * under the plugin's id.
 */
using HarmonyLib;
using ScavlandCombatHUD;
using Xunit;

namespace Tests;

public class StartTests {
    [Fact]
    public void StandInBuildIsRefusedAndNothingPatched() {
        using var stage = new Stage(start: false);
        Assert.Contains("Assembly hash differs; no hooks installed.", stage.Log.ToString());
        Assert.False(Harmony.HasAnyPatches(Plugin.PluginId));
    }
}
