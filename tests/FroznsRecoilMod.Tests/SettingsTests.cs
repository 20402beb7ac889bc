using System.Linq;
using Xunit;

namespace FroznsRecoilMod.Tests
{
    public class SettingsTests : GameTest
    {
        [Fact]
        public void Load_StartsTheModSavesDefaultsAndBuildsItsMenu()
        {
            Start();

            Assert.Contains("[Garlador's Recoil] Garlador's Recoil v1.3.5 loaded.", Log);
            Assert.Equal("Garlador's Recoil", Menu().Single().Name);
            Open("Garlador's Recoil");
            Assert.Equal(new[] { "01 · General & Dynamics", "02 · Presets & Reset", "03 · Weapon Profiles", "04 · Gun Handling" },
                Menu().Select(item => item.Name));
            foreach (string line in new[] { "[FroznsRecoil]", "Enabled = true", "AllGunsPreset = 2", "RifleSnap = 0.69", "ReleaseBehaviorVersion = 1" })
                Assert.Contains(line, Cfg);
        }
    }
}
