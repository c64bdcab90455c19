using JPOGTrex.Example;
using UnityEngine;
using Xunit;

namespace JPOGTrex.Tests {
    public class FootIkTests {
        // Sees the toe after the Trex's Update in each frame, before the animator and LateUpdate.
        private sealed class ToeProbe : MonoBehaviour {
            public Transform toe = null!;
            public float heightInUpdate;

            private void Update() => heightInUpdate = toe.position.y;
        }

        [Theory]
        [InlineData(0.4f, 0.4f)]
        [InlineData(-0.4f, -0.4f)]
        [InlineData(-0.9f, -0.65f)]   // fitted only as far as its limit
        public void APlantedHindFootIsFittedToTheGroundBeneathIt(float step, float toeHeight) {
            // The left foot stands on ground of its own, the body and the right foot on ground at 0.
            var scene = TrexScene.Load(new[] {
                "ground 19.7 -0.5 0  40 1 40", $"ground -20.3 {step - 0.5f} 0  40 1 40",
                "trex 0 0 0  0", "player 0 0 -500  0 0 0",
            });
            var probe = new GameObject("probe").AddComponent<ToeProbe>();
            probe.toe = scene.Trex.transform.Find("TRex/Scene_Root/D/D_Thigh.L/D_Calf.L/D_HorseLink.L/D_Foot.L/D_Toe0.L")!;

            scene.RunFor(1f);
            Assert.Equal(toeHeight, scene.ToeHeight("L", out float leftGround) + leftGround, 2);
            Assert.Equal(0f, scene.ToeHeight("R", out float rightGround) + rightGround, 2);
            Assert.Equal(0f, probe.heightInUpdate, 3);
        }
    }
}
