/*
 * Checks the cart's start: a normal rig reads State 0 and its drives reach state 0x27 under manual
 * scans. A bad or empty MCU port leaves State -1. Ghost mode starts with no bridge yet runs every
 * routine once without throwing.
 */
using Xunit;

namespace Tests.Cart
{
    public class CartStartTests
    {
        [Fact]
        public void CommunicationInitOpensResetsConfiguresAndReadiesTheMcu()
        {
            using var cart = new CartRig(scan: false);
            Assert.Equal("0", cart.Do("get State"));
            Assert.True(cart.ScanUntilEnabled());
        }

        [Fact]
        public void AnUnknownOrEmptyPortLeavesStateMinusOneAndGhostModeSkipsTheMcu()
        {
            using (var cart = new CartRig(false, "MCUPort COM9"))
                Assert.Equal("-1", cart.Do("get State"));

            var empty = new MedullaHost.MedullaHostRunner();
            empty.Cart.MCUPort = "";
            empty.Start(false, false);
            Assert.Equal(-1, empty.Cart.State);

            var ghost = new MedullaHost.MedullaHostRunner();
            ghost.Start(true, false);
            Assert.Null(ghost.Cart.Bridge);
            foreach (var routine in ghost.Routines) routine.Operation(1);
        }
    }
}
