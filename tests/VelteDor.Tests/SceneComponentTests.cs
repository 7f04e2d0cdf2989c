/*
 * Tests scene-placed components by building objects with Game.Do command strings (new, add with
 * field values, wait, click) and then reading transforms and component state once the given frames
 * have run. Each test looks its objects up again by name through Made, so the command that creates
 * an object must run before the lookup. Waits are measured in real frame time, so the assertions
 * use ranges or rounding rather than exact values.
 */
using TMPro;
using UnityEngine;
using VelteDor.Client.UI;
using VelteDor.Client.VFX;
using Xunit;

namespace VelteDor.Tests
{
    /// <summary>
    /// Components that only scenes place, set up with the start's editor commands and run frame by frame.
    /// </summary>
    public class SceneComponentTests
    {
        /// <summary>
        /// Resolves a scene object by name or by slash path, such as "Hull/Flame" for a child;
        /// every test here reads its objects through it after the commands have built them.
        /// </summary>
        private static GameObject Made(string path) => VelteDor.Player.PlayerHost.Find(path, false);

        [Fact]
        public void CompassFacesItsTargetWithYOnly()
        {
            Game.Do("new CompassTarget", "new CompassNeedle");
            // The target is moved after both objects exist but before the Compass is added, so the
            // compass's first update already sees the raised position.
            Made("CompassTarget").transform.position = new Vector3(10f, 10f, 0f);
            Game.Do("add CompassNeedle Compass Target=CompassTarget RotationIntensity=0,1,0", "wait 0.1");

            Vector3 euler = Made("CompassNeedle").transform.eulerAngles;
            // If the needle sits at the origin, the full look direction toward (10,10,0) is a yaw
            // of 90° and a pitch of 45°. RotationIntensity 0,1,0 keeps only the yaw, so y reads 90
            // and x stays 0, each checked to one decimal place.
            Assert.Equal(90f, euler.y, 1);
            Assert.Equal(0f, euler.x, 1);
        }

        [Fact]
        public void FloaterStaysStillUntilAnInteractionThenEasesUp()
        {
            Game.Do("new Rock", "add Rock Floater spinOnlyAfterInteraction=true spinUpSeconds=2 rotationVelocity=0,90,0", "wait 0.3");
            var floater = Made("Rock").GetComponent<Floater>();
            // With spinOnlyAfterInteraction set, 0.3 s of frames leaves the rotation untouched.
            Assert.Equal(Quaternion.identity, Made("Rock").transform.rotation);

            Floater.NotifyInteraction(Made("Rock").transform);
            Game.Do("wait 0.3");
            // The spin-up spans spinUpSeconds=2, so about 0.3 s after the notification a linear
            // factor is near 0.15, inside the 0.05 to 0.5 window that absorbs frame timing.
            Assert.InRange(floater.SpinFactor, 0.05f, 0.5f);
            Assert.True(floater.EasedSpinFactor < floater.SpinFactor, "the spin-up is eased, not linear, early on");
            Game.Do("wait 2");
            // About 2.3 s after the notification the 2 s ramp is over, and the eased factor has
            // reached exactly 1.
            Assert.Equal(1f, floater.EasedSpinFactor);
            Assert.NotEqual(0f, Made("Rock").transform.eulerAngles.y);
        }

        [Fact]
        public void RocketRotatorTurnsAtItsRate()
        {
            Game.Do("new Rotor", "add Rotor RocketRotator rotationAngle=0,90,0");
            float before = Made("Rotor").transform.eulerAngles.y;
            float start = Time.time;
            Game.Do("wait 0.5");
            // DeltaAngle gives the signed shortest difference, so a turn that wraps past 360°
            // still reads as a small positive angle.
            float turned = Mathf.DeltaAngle(before, Made("Rotor").transform.eulerAngles.y);
            // The expected angle comes from the elapsed Time.time rather than the nominal 0.5 s.
            // For example, 0.52 s at 90°/s gives 46.8°, compared to the nearest whole degree.
            Assert.Equal(90f * (Time.time - start), turned, 0);
        }

        [Fact]
        public void DropdownSampleWritesTheValuesOrItsError()
        {
            Game.Do("new DdCanvas", "add DdCanvas Canvas sortingOrder=100", "add DdCanvas GraphicRaycaster",
                "new DdLabel DdCanvas", "add DdLabel TextMeshProUGUI",
                "new DdPlain DdCanvas", "add DdPlain TMP_Dropdown", "new DdPlaceholder DdCanvas", "add DdPlaceholder TMP_Dropdown m_Value=-1",
                "new DdSample", "add DdSample DropdownSample text=DdLabel dropdownWithoutPlaceholder=DdPlain dropdownWithPlaceholder=DdPlaceholder",
                "new DdButton DdCanvas", "add DdButton Image", "add DdButton Button m_OnClick=DdSample:DropdownSample.OnButtonClick",
                "click DdButton");
            // On the first click neither dropdown has options and the placeholder one still holds
            // m_Value=-1, and the sample writes this error instead of the values.
            Assert.Equal("Error: Please make a selection", Made("DdLabel").GetComponent<TMP_Text>().text);

            var plain = Made("DdPlain").GetComponent<TMP_Dropdown>();
            plain.AddOptions(new System.Collections.Generic.List<string> { "a", "b", "c" });
            // The values are set in code rather than through the dropdown UI, so the next click
            // reads indices 2 and 1 and writes them as "2 - 1".
            plain.value = 2;
            var withPlaceholder = Made("DdPlaceholder").GetComponent<TMP_Dropdown>();
            withPlaceholder.AddOptions(new System.Collections.Generic.List<string> { "x", "y" });
            withPlaceholder.value = 1;
            Game.Do("click DdButton");
            Assert.Equal("Selected values:\n2 - 1", Made("DdLabel").GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void FlameScalerFollowsTheShipsSpeed()
        {
            // transitionSpeed=20 lets the flame's scale settle within the half-second waits below.
            // The flame is a child of the hull that carries the ThrusterSpeedProvider.
            Game.Do("new Hull", "add Hull ThrusterSpeedProvider", "new Flame Hull", "add Flame ThrusterFlameScaler transitionSpeed=20", "wait 0.2");
            var flame = Made("Hull/Flame").GetComponent<ThrusterFlameScaler>();
            Assert.Equal(ThrusterFlameScaler.FlameState.Stopped, flame.CurrentState);

            Made("Hull").GetComponent<ThrusterSpeedProvider>().SetSpeed(40f);
            Game.Do("wait 0.5");
            Assert.Equal(ThrusterFlameScaler.FlameState.Fast, flame.CurrentState);
            // After 0.5 s at speed 40, the scale's y has reached fastScale.y to one decimal place.
            Assert.Equal(flame.fastScale.y, Made("Hull/Flame").transform.localScale.y, 1);

            Made("Hull").GetComponent<ThrusterSpeedProvider>().SetSpeed(10f);
            Game.Do("wait 0.5");
            Assert.Equal(ThrusterFlameScaler.FlameState.Slow, flame.CurrentState);
        }

        [Fact]
        public void TheSectorSceneHasItsDustAroundTheCameraAndPlaysItsMusic()
        {
            Game.EnterSector();
            var dust = Made("Main Camera/SpaceDust").GetComponent<ParticleSystem>();
            // Dust and music start some time after the scene loads, so both are polled with
            // WaitFor instead of asserted at once. The dust must reach exactly DustParticleCount
            // particles.
            Assert.True(Game.WaitFor(() => dust.particleCount == GamePerformance.DustParticleCount), "the dust was not spawned");
            var music = Made("SectorMusic").GetComponent<AudioSource>();
            Assert.True(Game.WaitFor(() => music.clip != null), "the music did not start");
            Assert.Equal("Calm", music.clip.name);
        }
    }
}
