/*
 * Starts the game either with no cfg file or with prepared cfg text, then checks what the mod
 * saves, migrates and shows at load. Start writes the text before the Game is built, so each test
 * controls exactly what the mod reads first.
 */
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
            // A first start saves these defaults, including release behavior version 1.
            foreach (string line in new[] { "[FroznsRecoil]", "Enabled = true", "AllGunsPreset = 2", "RifleSnap = 0.69", "ReleaseBehaviorVersion = 1" })
                Assert.Contains(line, Cfg);
        }

        [Fact]
        public void OldSettings_MoveIntoTheNewCategoryAndStalePresetsAreRewritten()
        {
            // Pistol values of the old Light preset (typeFactor 0.7, multiplier 0.43), and 0.65s.
            Start("[BodyCamRecoil]\nEnabled = false\nAllGunsPreset = 3\nRifleSnap = 1.2\n" +
                "PistolSnap = 0.283\nPistolShake = 0.126\nPistolRecovery = 14.0\nPistolVignette = 0.937\n" +
                "PistolVignetteDuration = 0.2\nPistolRandomization = 0.602\n" +
                "[FroznsRecoil]\nDynamicIntensity = 0.65\nSMGRandomization = 0.65\n");

            // The old section is gone from the file while its values survive in the new one. The
            // stale SMG randomization of 0.65 is rewritten to 1.65.
            Assert.Contains("Migrated existing recoil settings to the Garlador's Recoil category.", Log);
            Assert.DoesNotContain("[BodyCamRecoil]", Cfg);
            foreach (string line in new[] { "Enabled = false", "AllGunsPreset = 3", "RifleSnap = 1.2", "SMGRandomization = 1.65" })
                Assert.Contains(line, Cfg);
            Open("Garlador's Recoil", "01 · General & Dynamics");
            Assert.Equal("off", Value("Recoil Enabled"));
            // The stale intensity of 0.65 comes back as 1.
            Assert.Equal("1", Value("Dynamic Intensity"));
            Open("Garlador's Recoil", "02 · Presets & Reset");
            Assert.Equal("Hard", Value("All-Guns Preset"));
            // The matched old Light set becomes today's Pistol Light: scale 0.52.
            Open("Garlador's Recoil", "03 · Weapon Profiles", "Pistol");
            // 0.2496 is the pistol snap 0.48 times the scale 0.52.
            Assert.Equal("0.2496", Value("Snap Up"));
            Assert.Equal("28.8462", Value("Recovery Speed"));
        }

        [Fact]
        public void SavedGunProfiles_ComeBackWithTheirPagesAndTheReleaseMigrationRunsOnce()
        {
            Start("[FroznsRecoil]\nReleaseBehaviorVersion = 0\nGun_m16_rifle_ShotsBeforeRelease = 4.0\n" +
                "GunProfileIndex = '[{\"Id\":\"m16_rifle\",\"Name\":\"M16 Rifle\",\"Type\":2},{\"Id\":\"glock_17\",\"Name\":\"Glock 17\",\"Type\":2}]'\n");

            // The version-0 profile is migrated, and the saved version is raised to 1.
            Assert.Contains("ReleaseBehaviorVersion = 1", Cfg);
            Open("Garlador's Recoil", "04 · Gun Handling", "Individual Gun Profiles");
            // Gun pages follow the order of the saved index, listed after Customize Gun In Hand.
            Assert.Equal(new[] { "Customize Gun In Hand", "M16 Rifle", "Glock 17" }, Menu().Select(item => item.Name));
            OpenGun("M16 Rifle", "02 · Handling");
            // The M16's saved 4 shots come back as 8.
            Assert.Equal("8", Value("Rapid Shots Before Release"));
            // Saved as a rifle, the Glock's name makes it a pistol again, and pistols stop releasing.
            OpenGun("Glock 17", "02 · Handling");
            Assert.Equal("off", Value("Allow This Gun To Release"));
            Assert.Equal("4", Value("Rapid Shots Before Release"));
        }

        [Fact]
        public void SavedGunProfiles_BadJsonIsLoggedAndTheModStillWorks()
        {
            Start("[FroznsRecoil]\nGunProfileIndex = 'not json'\n");

            // An unreadable index only logs a warning, and the mod still loads and kicks.
            Assert.Contains("[Warning] Could not restore saved individual gun profiles", Log);
            Assert.Contains("Garlador's Recoil v1.3.5 loaded.", Log);
            Do("grab right M16 Rifle", "fire");
            Assert.True(Pitch > 1f);
        }

        [Fact]
        public void GeneralSettings_AreSavedAndInForceAtTheNextStart()
        {
            Start();
            Open("Garlador's Recoil", "01 · General & Dynamics");
            Press("Recoil Enabled");
            // Two steps raise intensity from 1 to 1.1.
            Step("Dynamic Intensity", 2);
            Do("quit");

            Assert.Contains("Enabled = false", Cfg);
            // Starting again in the same folder rereads the saved file. With recoil off, a shot
            // leaves the pitch at 0.
            Start();
            Open("Garlador's Recoil", "01 · General & Dynamics");
            Assert.Equal("off", Value("Recoil Enabled"));
            Assert.Equal("1.1", Value("Dynamic Intensity"));
            Do("grab right M16 Rifle", "fire");
            Assert.Equal(0f, Pitch, 3);
        }
    }
}
