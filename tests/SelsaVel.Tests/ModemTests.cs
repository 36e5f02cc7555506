/*
 * Checks that a serial port that cannot be opened is rejected and gives an empty answer.
 */
using Xunit;

namespace SelsaVel.Tests
{
    public class ModemTests
    {
        [Fact]
        public void PortThatCannotOpen()
        {
            clsModemRS232 lModem = new clsModemRS232();
            Assert.False(lModem.SetSerialPort("/dev/ttyNONE"));
            Assert.Equal("", lModem.SendCommandInt("ATI"));
        }
    }
}
