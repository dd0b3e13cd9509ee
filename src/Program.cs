/*
 * Converts each command-line argument from hex to a byte, connects the adapter and passes all the
 * bytes to ProgramDeviceAll, then prints whether it reported success.
 */
using System;

namespace USB_Adapter_Test
{
    static class Program
    {
        /// <summary>Connects the adapter and programs the device with the ten hex bytes given</summary>
        [STAThread]
        static void Main(string[] args)
        {
            Adapter adapter = new Adapter();
            adapter.Connect();

            byte[] eePromData = new byte[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                // Base 16 throws FormatException on non-hex text and OverflowException on values
                // above 0xFF.
                eePromData[i] = Convert.ToByte(args[i], 16);
            }

            if (adapter.ProgramDeviceAll(eePromData))
            {
                Console.WriteLine("Device programmed");
            }
            else
            {
                Console.WriteLine("Programming failed");
            }
        }
    }
}
