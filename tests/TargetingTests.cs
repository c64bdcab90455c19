using Xunit;
using State = JPOGTrex.JPOGTrexAI.State;

namespace JPOGTrex.Tests {
    public class TargetingTests {
        [Theory]
        [InlineData(true, "player 0 0 10  0 0 0")]       // close, in sight
        [InlineData(true, "player 0 0 -4  0 0 0")]       // very close, unseen
        [InlineData(false, "player 0 0 -8  0 0 0")]      // close, unseen
        [InlineData(false, "player 0 0 10  0 0 0 ship")] // in the ship
        [InlineData(false, "player 0 8 10  0 0 0")]      // up on a ledge it cannot path to
        public void AReachablePlayerCloseByBecomesTheTargetAtOnce(bool noticed, string player) {
            var scene = Scenes.Load(player);
            scene.RunFor(0.3f);
            Assert.Equal(noticed, scene.Trex.CurrentState != State.RoamingBase);
            Assert.Equal(noticed, scene.Trex.targetPlayer == scene.Players[0]);
        }
    }
}
