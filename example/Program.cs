using System;
using CodeUP.Commom;

namespace CodeUP.Example
{
    /// <summary>
    /// Opens the port named by the argument as a window of the program does, makes a handshake,
    /// reads a reply, prints it and closes the port. Against stubs/loopback.sh every command comes
    /// straight back.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            PortCommuincation port = new PortCommuincation();
            port.ComName = args[0];
            port.NewSerialPort();
            port.openPort(new Model_Clase());
            port.sendReceiveByte(new byte[] { 0x55, 0xAA }, new byte[] { 0x55, 0xAA }, 1000);
            byte[] reply = port.ReciveMsg(new byte[] { 0x01, 0x02, 0x03 }, 3, 1000);
            Console.WriteLine(BitConverter.ToString(reply));
            port.closePort();
        }
    }
}
