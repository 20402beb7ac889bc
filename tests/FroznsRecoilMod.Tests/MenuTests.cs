/*
 * Drives the mod's menu pages by item name and checks both the values the menu lists and the lines
 * saved to the cfg file. Class pages under Weapon Profiles hold values per gun class. Individual
 * gun pages exist for guns that were fired, held for customizing, or saved, so tests usually fire
 * a gun before OpenGun. Presets write fixed values into the sliders, and moving a slider
 * afterwards shows the preset as Custom. Several tests check that changing one gun or class leaves
 * the others untouched.
 */
using System.Linq;
using Xunit;

namespace FroznsRecoilMod.Tests
{
    public class MenuTests : GameTest
    {
        [Fact]
        public void ClassPresets_RewriteTheClassAndItsSavedGuns()
        {
            Start();
            // Firing the M16 first gives it a saved profile, which the class preset must rewrite
            // as well.
            Do("grab right M16 Rifle", "fire");
            Open("Garlador's Recoil", "03 · Weapon Profiles", "Rifle");
            Press("Quick Apply RifleLight");

            // Light: snap 0.69 × 0.48, recovery 11 / 0.5 (the floor of the scale).
            Assert.Equal("0.3312", Value("Snap Up"));
            Assert.Equal("22", Value("Recovery Speed"));
            Assert.Contains("Applied Light preset to Rifle.", Log);
            Assert.Contains("RifleSnap = 0.3312", Cfg);
            OpenGun("M16 Rifle", "01 · Recoil");
            Assert.Equal("0.3312", Value("Snap Up"));
            Assert.Equal("Light", Value("Gun Recoil Preset"));

            Open("Garlador's Recoil", "03 · Weapon Profiles", "Rifle");
            // One step right applies Hard, which puts snap back to the unscaled 0.69.
            Step("Profile Preset", 1);
            Assert.Equal("0.69", Value("Snap Up"));
            Assert.Contains("Applied Hard preset to Rifle.", Log);
        }

        [Fact]
        public void ClassSliders_SaveAndSeedGunsFirstFiredAfterwards()
        {
            Start();
            Do("grab right AK47", "fire");
            Open("Garlador's Recoil", "03 · Weapon Profiles", "Rifle");
            // Two right steps take the class snap from 0.69 to 0.79. The AK47 was fired before
            // this and the M16 after, so only the M16 starts from the new value.
            Step("Snap Up", 2);
            Assert.Contains("RifleSnap = 0.79", Cfg);

            Do("grab right M16 Rifle", "fire");
            OpenGun("M16 Rifle", "01 · Recoil");
            Assert.Equal("0.79", Value("Snap Up"));
            OpenGun("AK47", "01 · Recoil");
            Assert.Equal("0.69", Value("Snap Up"));
        }

        [Fact]
        public void AllGunsPresets_RewriteEveryClassAndSavedGunButCustomChangesNothing()
        {
            Start();
            Do("grab right Glock 17", "fire");
            Open("Garlador's Recoil", "02 · Presets & Reset");
            // One left step moves the all-guns preset from Medium, saved as 2, to 1.
            Step("All-Guns Preset", -1);
            Press("Apply Preset To Every Gun");
            Assert.Contains("AllGunsPreset = 1", Cfg);
            Open("Garlador's Recoil", "03 · Weapon Profiles", "SMG");
            Assert.Equal("0.26", Value("Snap Up"));
            OpenGun("Glock 17", "01 · Recoil");
            // The Glock's snap is the pistol snap 0.48 times the Light scale 0.52, which gives
            // 0.2496.
            Assert.Equal("0.2496", Value("Snap Up"));

            Open("Garlador's Recoil", "02 · Presets & Reset");
            Press("Apply Hard To All");
            Assert.Equal("Hard", Value("All-Guns Preset"));
            // Three left steps from Hard (3) reach Custom (0). Applying Custom leaves the shotgun
            // at its Hard value.
            Step("All-Guns Preset", -3);
            Press("Apply Preset To Every Gun");
            Assert.Equal("Custom", Value("All-Guns Preset"));
            Open("Garlador's Recoil", "03 · Weapon Profiles", "Shotgun");
            Assert.Equal("1.1904", Value("Snap Up"));
        }

        [Fact]
        public void ResetAll_ReturnsEverySettingClassAndGunToItsDefault()
        {
            Start();
            Do("grab right M16 Rifle", "fire");
            Open("Garlador's Recoil", "01 · General & Dynamics");
            Press("Comfort Vignette");
            Step("Dynamic Intensity", -4);
            Open("Garlador's Recoil", "03 · Weapon Profiles", "Pistol");
            Step("Snap Up", 3);
            OpenGun("M16 Rifle", "01 · Recoil");
            Step("Recoil Scale", 2);
            Open("Garlador's Recoil", "02 · Presets & Reset");
            // One step right moves the all-guns preset to Hard without applying it, and the reset
            // must still show Medium afterwards.
            Step("All-Guns Preset", 1);
            Press("Reset All Recoil & Gun Settings");

            Assert.Contains("All recoil and comfort settings reset to defaults.", Log);
            Assert.Equal("Medium", Value("All-Guns Preset"));
            Open("Garlador's Recoil", "01 · General & Dynamics");
            // The four general items come back as on, on, on and 1.
            Assert.Equal(new[] { "on", "on", "on", "1" }, Menu().Select(item => item.Value));
            Open("Garlador's Recoil", "03 · Weapon Profiles", "Pistol");
            Assert.Equal("0.48", Value("Snap Up"));
            OpenGun("M16 Rifle", "01 · Recoil");
            Assert.Equal("1", Value("Recoil Scale"));
            // The defaults are also written to the cfg file, not only shown in the menu.
            foreach (string line in new[] { "ComfortVignette = true", "DynamicIntensity = 1.0", "PistolSnap = 0.48", "Gun_m16_rifle_HandlingMultiplier = 1.0" })
                Assert.Contains(line, Cfg);
        }

        [Fact]
        public void CustomizeGunInHand_WarnsWithEmptyHandsAndOpensTheHeldGunsPage()
        {
            Start();
            Open("Garlador's Recoil", "04 · Gun Handling", "Handling Settings");
            Press("Customize Gun In Hand");
            // With empty hands, only a warning is logged.
            Assert.Contains("[Warning] Hold a gun, then select Customize Gun In Hand in the Gun Handling menu.", Log);

            // The left hand counts too. The Desert Eagle gets a page without being fired, and as a
            // pistol its release starts off.
            Do("grab left Desert Eagle 50");
            Press("Customize Gun In Hand");
            Assert.Contains("Opened saved handling and recoil properties for Desert Eagle 50.", Log);
            OpenGun("Desert Eagle 50", "02 · Handling");
            Assert.Equal("off", Value("Allow This Gun To Release"));
        }

        [Fact]
        public void GunPage_ChangesThatGunAloneAndSlidersTurnTheirPresetCustom()
        {
            Start();
            Do("grab right M16 Rifle", "fire", "grab right AK47", "fire");
            OpenGun("M16 Rifle", "01 · Recoil");
            Press("Quick Apply RifleHard");
            // One left step lowers snap by 0.05, from 0.69 to 0.64, and turns the gun's recoil
            // preset to Custom.
            Step("Snap Up", -1);
            Assert.Equal("Custom", Value("Gun Recoil Preset"));
            Step("Recoil Scale", 1);
            Assert.Contains("Gun_m16_rifle_Snap = 0.64", Cfg);
            // Recoil Scale is saved under the HandlingMultiplier key, and one step takes it from 1
            // to 1.05.
            Assert.Contains("Gun_m16_rifle_HandlingMultiplier = 1.05", Cfg);
            OpenGun("M16 Rifle", "02 · Handling");
            Step("Gun Handling Preset", 1);
            // One step right on the handling preset sets 8 shots and a release force of 0.9.
            Assert.Equal("8", Value("Rapid Shots Before Release"));
            Assert.Equal("0.9", Value("Release Force"));
            Step("Release Force", -1);
            Assert.Equal("Custom", Value("Gun Handling Preset"));
            OpenGun("M16 Rifle", "01 · Recoil");
            Assert.Equal("Custom", Value("Gun Recoil Preset"));

            OpenGun("AK47", "01 · Recoil");
            // The AK47 and the Rifle class keep the default snap 0.69 and scale 1.
            Assert.Equal("0.69", Value("Snap Up"));
            Assert.Equal("1", Value("Recoil Scale"));
            Open("Garlador's Recoil", "03 · Weapon Profiles", "Rifle");
            Assert.Equal("0.69", Value("Snap Up"));
        }

        [Fact]
        public void GunPage_HandlingPresetShotsFollowTheClass()
        {
            Start();
            Do("grab right Glock 17", "fire", "grab right M16 Rifle", "fire", "grab right SPAS-12 Shotgun", "fire");
            OpenGun("Glock 17", "02 · Handling");
            Step("Gun Handling Preset", -1);
            // One step left gives the pistol 6 shots with release off, and the rifle 10, so the
            // shot count follows the gun's class.
            Assert.Equal("6", Value("Rapid Shots Before Release"));
            Assert.Equal("off", Value("Allow This Gun To Release"));
            OpenGun("M16 Rifle", "02 · Handling");
            Step("Gun Handling Preset", -1);
            Assert.Equal("10", Value("Rapid Shots Before Release"));
            OpenGun("SPAS-12 Shotgun", "02 · Handling");
            // A shotgun page has no shot count or per-gun release toggle, because one-hand shotgun
            // fire always releases.
            Assert.Equal(new[] { "Gun Handling Preset", "One-Hand Shotgun Fire Always Releases", "Release Force", "Reset This Gun's Handling" },
                Menu().Select(item => item.Name));
            Step("Gun Handling Preset", 2);
            // Two steps right give the shotgun a release force of 1.2.
            Assert.Equal("1.2", Value("Release Force"));
        }

        [Fact]
        public void GunPage_ResetsAndLoadRestoreItsValues()
        {
            Start();
            Do("grab right M16 Rifle", "fire", "grab right AK47", "fire");
            OpenGun("M16 Rifle", "01 · Recoil");
            Step("Snap Up", 2);
            Step("Physical Arm Kick", -2);
            Press("Reset This Gun's Recoil");
            // The reset restores the class values: 0.69 snap and 0.05 arm kick.
            Assert.Equal("0.69", Value("Snap Up"));
            Assert.Equal("0.05", Value("Physical Arm Kick"));
            OpenGun("M16 Rifle", "02 · Handling");
            Step("Rapid Shots Before Release", -3);
            Press("Allow This Gun To Release");
            Press("Reset This Gun's Handling");
            // The handling reset brings back 8 shots and release on.
            Assert.Equal("8", Value("Rapid Shots Before Release"));
            Assert.Equal("on", Value("Allow This Gun To Release"));

            OpenGun("AK47", "01 · Recoil");
            Step("Snap Up", 1);
            Open("Garlador's Recoil", "04 · Gun Handling", "Handling Settings");
            // This reset undoes the AK47's snap change, and Load Gun Properties then logs the AK47
            // profile as loaded.
            Press("Reset Every Saved Gun Profile");
            OpenGun("AK47", "01 · Recoil");
            Assert.Equal("0.69", Value("Snap Up"));
            Open("Garlador's Recoil", "04 · Gun Handling", "Individual Gun Profiles", "AK47");
            Press("Load Gun Properties");
            Assert.Contains("Loaded saved gun properties for AK47.", Log);
        }
    }
}
