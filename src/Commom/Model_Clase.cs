using System.IO.Ports;
namespace CodeUP.Commom
{
    /// <summary>
    /// The port settings that openPort applies and xmlwr.SaveConfig saves.
    /// </summary>
    public class Model_Clase
    {
        public int raudrate = 9600;
        public Parity parity = Parity.None;
        public StopBits stopbits = StopBits.One;
        public int databits = 8;
        /// <summary>
        /// 0 selects the direct mode; any other value the echo mode.
        /// </summary>
        public int linesingle = 0;
    }
}
