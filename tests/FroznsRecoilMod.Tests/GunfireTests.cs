/*
 * Fires guns in a running Game and checks the effects the mod adds. These are the view pitch kick
 * and its decay, the comfort vignette, the kick scaled by grip, aim, movement and height, streaks
 * of rapid shots, the push on the gun itself, and release of the gun after quick one-hand shots.
 * Most tests grab a gun by name and fire, then read Pitch, Game.VignetteAlpha, Game.Velocity or
 * Game.Held, sometimes after changing a setting through the menu helpers.
 */
using System;
using UnityEngine;
using Xunit;

namespace FroznsRecoilMod.Tests
{
    public class GunfireTests : GameTest
    {
        private static void Near(Vector3 expected, Vector3 actual)
        {
            // Two vectors count as equal when their difference is shorter than 0.001.
            Assert.True((expected - actual).magnitude < 1e-3f, $"({expected.x}, {expected.y}, {expected.z}) != ({actual.x}, {actual.y}, {actual.z})");
        }

        /// <summary>Sets the pistol class's randomization to 0, so kicks can be compared.</summary>
        private void StartSteadyPistols()
        {
            Start();
            Open("Garlador's Recoil", "03 · Weapon Profiles", "Pistol");
            Step("Randomization (± degrees)", -14);
        }

        /// <summary>One fresh pistol shot after the last kick and streak have died away.</summary>
        private float Kick(params string[] setup)
        {
            // Every call drops both guns, stands still at height 1.7 and waits 2 s before grabbing
            // the Glock. Each return value is therefore one shot from the same baseline, differing
            // only by the setup commands that follow.
            Do("drop both", "move 0", "height 1.7", "wait 2", "grab right Glock 17");
            Do(setup);
            Do("wait 0.1", "fire");
            return Pitch;
        }

        [Fact]
        public void CameraRecoil_PitchesTheViewForTheRenderAndDecaysAtTheGunsRecovery()
        {
            Start();
            Do("grab right M16 Rifle", "fire");

            float first = Pitch;
            // The kick shows in Pitch, while Head stays at Eye and faces straight forward.
            Assert.InRange(first, 1f, 11f);
            Near(Game.Head.position, Game.Eye);
            Near(Vector3.forward, Game.Head.forward);
            Do("wait 0.011");
            // The pitch must shrink by exp(-11/90) ≈ 0.885, within ±0.005. That is exponential
            // decay at rate 11 over a 1/90 s step.
            Assert.InRange(Pitch / first, MathF.Exp(-11f / 90f) - 0.005f, MathF.Exp(-11f / 90f) + 0.005f);
            Do("wait 1");
            Assert.Equal(0f, Pitch, 1);

            // A gun that no hand holds does nothing.
            Do("drop right", "wait 1", "fire");
            Assert.Equal(0f, Pitch, 3);
            Assert.Equal(0f, Game.VignetteAlpha.Value, 3);
        }

        [Fact]
        public void DynamicRecoil_FollowsGripAimMovementAndIntensity()
        {
            StartSteadyPistols();

            // All kicks start from the same reset, so two hands and a lower height must kick less,
            // while aim and movement kick more. Faster movement kicks more, and "move 0 2" kicks
            // more than "move 3".
            float still = Kick();
            float aimed = Kick("aim 40");
            Assert.True(Kick("grab both Glock 17") < still);
            Assert.True(aimed > still);
            Assert.True(Kick("move 1") > still);
            Assert.True(Kick("move 3") > Kick("move 1"));
            Assert.True(Kick("move 0 2") > Kick("move 3"));
            Assert.True(Kick("height 1.1") < still);

            Open("Garlador's Recoil", "01 · General & Dynamics");
            Step("Dynamic Intensity", 20);
            Assert.True(Kick("aim 40") > aimed);
            // With Dynamic Recoil toggled off, grip no longer changes the kick.
            Press("Dynamic Recoil");
            Assert.Equal(Kick("grab both Glock 17"), Kick(), 3);
        }

        [Fact]
        public void DynamicRecoil_AimRampIsFlatNearLevelAndCountsDownwardAim()
        {
            StartSteadyPistols();

            float level = Kick();
            // Aim 10 kicks the same as level and aim 13 kicks more, so the ramp starts between
            // them. Aiming 40 down matches aiming 40 up.
            Assert.Equal(level, Kick("aim 10"), 3);
            Assert.Equal(Kick("aim 40"), Kick("aim -40"), 3);
            Assert.True(Kick("aim 13") > level);
        }

        [Fact]
        public void ShotStreak_RapidShotsKickHarderThanTheFirst()
        {
            Start();
            Do("grab right Glock 17", "fire");
            // Backward push is negative z, so the sign is flipped to compare sizes.
            float single = -Game.Velocity("Glock 17").z;
            Do("grab right Glock 17", "fire 2 0.1");
            // Two shots 0.1 s apart push more than twice one shot, while 0.7 s apart push exactly
            // twice, so the streak has ended by then.
            Assert.True(-Game.Velocity("Glock 17").z > single * 2.05f);
            Do("grab right Glock 17", "fire 2 0.7");
            Assert.Equal(single * 2f, -Game.Velocity("Glock 17").z, 4);
        }

        [Fact]
        public void Vignette_DarkensAfterAShotAndFades()
        {
            Start();
            Do("grab right M16 Rifle", "fire");
            // Right after a shot the alpha lies between 0.01 and 0.78, and one second later it is
            // exactly 0.
            Assert.InRange(Game.VignetteAlpha.Value, 0.01f, 0.78f);
            Do("wait 1");
            Assert.Equal(0f, Game.VignetteAlpha.Value);

            Open("Garlador's Recoil", "01 · General & Dynamics");
            Press("Comfort Vignette");
            Do("fire");
            Assert.Equal(0f, Game.VignetteAlpha.Value);
        }

        [Fact]
        public void Vignette_IsAbsentOnAndroidWhileTheKickWorks()
        {
            Start(android: true);
            Do("grab right M16 Rifle", "fire");
            // On Android VignetteAlpha is null rather than 0.
            Assert.Null(Game.VignetteAlpha);
            Assert.True(Pitch > 1f);
        }

        [Fact]
        public void FastFireRelease_RifleLeavesTheHandOnItsEighthQuickOneHandShot()
        {
            Start();
            Do("grab right M16 Rifle", "fire 7 0.1");
            // Seven quick one-hand shots keep the rifle in hand, and the eighth drops it.
            Assert.Equal("M16 Rifle", Game.Held("right"));
            float held = Game.Velocity("M16 Rifle").z;
            Do("fire");
            Assert.Equal("empty", Game.Held("right"));
            // The release pushes it along the barrel, well past the shot's own arm kick.
            Assert.True(Game.Velocity("M16 Rifle").z - held > 0.3f);
            Assert.Contains("Released M16 Rifle after 8 one-hand shot(s).", Log);
        }

        /// <summary>
        /// Each row keeps the gun: shots 0.5 s apart, a two-hand grip, nine quick SMG shots, or ten
        /// pistol shots.
        /// </summary>
        [Theory]
        [InlineData("grab right M16 Rifle", "fire 8 0.5")]
        [InlineData("grab both M16 Rifle", "fire 8 0.1")]
        [InlineData("grab right MP5 SMG", "fire 9 0.1")]
        [InlineData("grab right Glock 17", "fire 10 0.1")]
        public void FastFireRelease_SlowShotsTwoHandsShortChainsAndPistolsKeepTheGun(string grab, string fire)
        {
            Start();
            Do(grab, fire);
            Assert.NotEqual("empty", Game.Held("right"));
        }

        [Fact]
        public void FastFireRelease_ShotgunAlwaysLeavesTheHandAndSmgOnItsTenth()
        {
            Start();
            Do("grab right SPAS-12 Shotgun", "fire");
            Assert.Equal("empty", Game.Held("right"));
            // Nine quick SMG shots keep it, as the theory shows, so the immediate tenth is the one
            // that releases.
            Do("grab right MP5 SMG", "fire 9 0.1", "fire");
            Assert.Equal("empty", Game.Held("right"));
        }

        [Fact]
        public void FastFireRelease_FollowsTheGlobalToggleAndThePistolsOwnToggle()
        {
            Start();
            Open("Garlador's Recoil", "04 · Gun Handling", "Handling Settings");
            // The first press turns the global release off, and the second turns it back on.
            Press("Enable Fast-Fire Rifle/SMG Release");
            Do("grab right M16 Rifle", "fire 8 0.1");
            Assert.Equal("M16 Rifle", Game.Held("right"));

            Press("Enable Fast-Fire Rifle/SMG Release");
            // Firing the Glock once gives it a profile page for OpenGun. The 1 s wait lets that
            // shot's streak end before the four quick shots.
            Do("grab right Glock 17", "fire");
            OpenGun("Glock 17", "02 · Handling");
            Press("Allow This Gun To Release");
            Do("wait 1", "fire 4 0.1");
            Assert.Equal("empty", Game.Held("right"));
        }

        [Fact]
        public void ArmKick_PushesTheGunBackAndUpByItsProfile()
        {
            Start();
            Do("grab right Glock 17", "fire");
            Vector3 velocity = Game.Velocity("Glock 17");
            Assert.True(velocity.z < 0f && velocity.y > 0f);

            OpenGun("Glock 17", "01 · Recoil");
            // Three steps down reach no arm kick, so the next shot leaves the gun still.
            Step("Physical Arm Kick", -3);
            Do("grab right Glock 17", "fire");
            Near(Vector3.zero, Game.Velocity("Glock 17"));
        }

        [Fact]
        public void CameraTracking_TheNewLevelsHeadsetGetsTheKickAndVignette()
        {
            Start();
            // "level" loads a new level between two shots, and the second shot must still pitch
            // the view and darken the vignette there.
            Do("grab right M16 Rifle", "fire", "level", "wait 1", "grab right M16 Rifle", "fire");
            Assert.True(Pitch > 1f);
            Assert.True(Game.VignetteAlpha > 0f);
            Near(Game.Head.position, Game.Eye);
        }

        [Fact]
        public void Unload_PutsTheCameraBackRemovesTheOverlayAndStopsListening()
        {
            Start();
            // Quitting removes the vignette and straightens the head at once. Later shots move
            // neither the view nor the gun.
            Do("grab right M16 Rifle", "fire", "quit");
            Assert.Null(Game.VignetteAlpha);
            Near(Vector3.forward, Game.Head.forward);
            Do("wait 0.5", "grab right M16 Rifle", "fire");
            Assert.Equal(0f, Pitch, 3);
            Assert.Equal(0f, Game.Velocity("M16 Rifle").z);
        }
    }
}
