// Stand-in for the UsbTransport library and an EV2400 adapter with a chip on its I2C bus: the
// chip's registers and the adapter's GPIO levels are kept in memory, so the program runs without
// the device. Only the members that the program calls are here.

namespace UsbTransport
{
    public enum UsbTransportStatus : int
    {
        Success = 0,
    }

    public class EV2400
    {
        public enum LogicLevel : int
        {
            Lo = 0,
            Hi = 1,
        }

        private byte[] registers = new byte[256];
        private LogicLevel[] pins = new LogicLevel[8];

        /// <summary>Opens the adapter</summary>
        public UsbTransportStatus open()
        {
            return UsbTransportStatus.Success;
        }

        /// <summary>Stores the bytes after the register address at that register and the ones after it</summary>
        public UsbTransportStatus i2cWrite(short addr, int len, byte[] data)
        {
            for (int i = 1; i < len; i++)
            {
                registers[(byte)(data[0] + i - 1)] = data[i];
            }
            return UsbTransportStatus.Success;
        }

        /// <summary>Sends back what was last stored at the register that is written and the ones after it</summary>
        public UsbTransportStatus i2cRead(short addr, int writeLen, byte[] writeData, int readLen, ref byte[] readData)
        {
            for (int i = 0; i < readLen; i++)
            {
                readData[i] = registers[(byte)(writeData[0] + i)];
            }
            return UsbTransportStatus.Success;
        }

        /// <summary>Sets the pins that the mask selects</summary>
        public UsbTransportStatus gpioWrite(bool[] mask, LogicLevel[] level)
        {
            for (int i = 0; i < mask.Length; i++)
            {
                if (mask[i])
                {
                    pins[i] = level[i];
                }
            }
            return UsbTransportStatus.Success;
        }

        /// <summary>Gives back the levels of the pins that the mask selects</summary>
        public UsbTransportStatus gpioRead(bool[] mask, ref LogicLevel[] level)
        {
            for (int i = 0; i < mask.Length; i++)
            {
                if (mask[i])
                {
                    level[i] = pins[i];
                }
            }
            return UsbTransportStatus.Success;
        }
    }
}
