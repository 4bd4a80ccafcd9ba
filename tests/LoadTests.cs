/*
 * Checks that loading binds eight options, all defaulting to true, in three sections in this
 * order. It also checks that Risk of Options gets a description, a 256 × 256 icon and one option
 * per entry, in the same order.
 */
using RiskOfOptions;
using System.Linq;
using Xunit;

namespace WhereToDie.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Awake_binds_the_eight_options_and_registers_them_with_Risk_of_Options()
        {
            var entries = Host.Plugin.Config.GetConfigEntries();
            Assert.Equal(new[] { "Indicators", "Indicators", "Page fixes", "Page fixes", "New zones", "New zones", "New zones", "New zones" },
                entries.Select(e => e.Definition.Section));
            Assert.All(entries, e => Assert.Equal(true, e.DefaultValue));

            var mod = ModSettingsManager.Mods[WhereToDiePlugin.PluginGUID];
            Assert.Contains("Page of Reincarnation", mod.Description);
            Assert.Equal((256, 256), (mod.Icon.texture.width, mod.Icon.texture.height));
            Assert.Equal(entries, mod.Options.Select(o => o.GetConfigEntry()));
        }
    }
}
