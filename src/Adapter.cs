/*
 * Drives an EV2400 USB adapter to write, verify and burn ten configuration bytes into a device's
 * one-time-programmable EEPROM over I2C. Connect must succeed first because it stores the
 * transport that every other call uses; without it, both programming methods show a message box
 * and return false. Each programming method raises GPIO bit 4 around its I2C traffic, pulses bit 5
 * for the burn, and writes bit 4 low again on every return path. I2C_Write and I2C_Read retry each
 * transfer, and GpioWrite maps a byte onto per-pin levels for the two pins enabled in gpioMask.
 */
using System;
using System.Windows.Forms;
using UsbTransport;

namespace USB_Adapter_Test
{
    public class Adapter
    {

        #region Constants

        /// <summary>
        /// Bus address passed on every transport.i2cWrite and i2cRead call.
        /// </summary>
        private const short I2C_ADDR = 0x10;
        /// <summary>
        /// Total attempts per transfer. retryCnt goes 0→1→2→3 over three failures, and the loop
        /// stops at 3, so a transfer is tried at most three times.
        /// </summary>
        private const int RETRY_CNT = 3;
        /// <summary>
        /// Milliseconds slept after each failed attempt, including the last one.
        /// </summary>
        private const int RETRY_DLY = 1;

        /// <summary>
        /// Bit 4 (0x10) and bit 5 (0x20) are the only pins gpioMask lets through. GPIO4_ON |
        /// GPIO5_ON gives 0x30, which drives both pins high.
        /// </summary>
        private const byte GPIO4_ON  = 0x10;    // FORCE_OW_PROG
        private const byte GPIO4_OFF = 0x00;
        private const byte GPIO5_ON  = 0x20;    // FORCE_OW_CAN_TX
        private const byte GPIO5_OFF = 0x00;

        /// <summary>
        /// Control register that receives the three commands below: VOLATILE_READ before a
        /// read-back, PROG_USER to start programming, and EE_PROG after the pulse.
        /// </summary>
        public const byte EEPROM_CTRL = 0x0B;
        public const byte VOLATILE_READ = 0x62;
        private const byte PROG_USER = 0x41;
        private const byte EE_PROG = 0x00;

        #endregion Constants

        #region Variables

        public string Version;

        #endregion Variables

        #region Events

        /// <summary>Opens the EV2400 adapter and keeps it as the transport</summary>
        /// <returns>True when the adapter is connected</returns>
        public bool Connect()
        {
            // open returns a status where nonzero means failure. On failure the transport is
            // dropped, so later calls see null.
            transport = new UsbTransport.EV2400();
            usbStatus = transport.open();
            if (0 != usbStatus)
            {
                transport = null;
            }
            return (null != transport);
        }

        /// <summary>Writes the EEPROM registers, verifies them and programs the OTP EEPROM</summary>
        /// <returns>True for success</returns>
        public bool ProgramDeviceAll(byte[] EEPromData)
        {
            // EEPromData needs at least ten bytes: register i takes EEPromData[i - 1], so byte 0
            // goes to register 1 and byte 9 to register 10. A shorter array throws
            // IndexOutOfRangeException.
            byte u8_eeData = 0;

            if (null == transport)
            {
                MessageBox.Show("Device not connected, try to connect device", "bq77910-bq77908 Programmer V1.20");   
                return false;
            }
               
            GpioWrite(GPIO4_ON);

            //Write EEPRom Register
            for (int i = 1; i < 11; i++)
            {
                if (0 != I2C_Write((byte)(i), EEPromData[i - 1], false))
                {
                   GpioWrite(GPIO4_OFF);
                   return false;             
                }
            }

            //Verify EEPRom Content
            if (0 != I2C_Write(EEPROM_CTRL, VOLATILE_READ, false))
            {
                GpioWrite(GPIO4_OFF);
                return false;              
            }

            // Reads registers 1–10 back and compares them with the input. A failed read or any
            // mismatch returns before PROG_USER is written, so nothing is burned.
            for (int i = 1; i < 11; i++)
            {
                if (0 != I2C_Read((byte)(i), ref u8_eeData, false))
                {
                    GpioWrite(GPIO4_OFF);
                    return false;      
                }
                if (u8_eeData != EEPromData[i - 1])
                {
                    
                    GpioWrite(GPIO4_OFF);
                    return false;
                }
            }

            //Program OTP EEPRom
            if (0 != I2C_Write(EEPROM_CTRL, PROG_USER, false))
            {
                GpioWrite(GPIO4_OFF);
                
                return false;
            }

            // Burn timing: wait 10 ms, hold bit 5 high beside bit 4 for 25 ms, then drop bit 5 and
            // wait another 10 ms.
            System.Threading.Thread.Sleep(10);
            GpioWrite(GPIO4_ON | GPIO5_ON);//zede
            System.Threading.Thread.Sleep(25);
            GpioWrite(GPIO4_ON);
            System.Threading.Thread.Sleep(10);

            // After EE_PROG, a second read-back must match all ten input bytes before true is
            // returned.
            if (0 != I2C_Write(EEPROM_CTRL, EE_PROG, false))
            {
                GpioWrite(GPIO4_OFF);
                return false;             
            }

            for (int i = 1; i < 11; i++)
            {
                if (0 != I2C_Read((byte)(i), ref u8_eeData, false))
                {
                    
                    GpioWrite(GPIO4_OFF);
                    return false;      
                }
                if (u8_eeData != EEPromData[i - 1])
                {
                   
                    GpioWrite(GPIO4_OFF);
                    return false;
                }
            }

            GpioWrite(GPIO4_OFF);        
            return true;

        }



        /// <summary>
        /// Runs only the burn pulse, without writing or verifying the registers first; the result
        /// is false with no device connected, else it reports only whether the PROG_USER write
        /// succeeded.
        /// </summary>
        public bool ProgramDevice()
        {
            if (null == transport)
            {
                MessageBox.Show("Device not connected, try to connect device", "bq77910-bq77908 Programmer V1.20");
                return false;
            }

            GpioWrite(GPIO4_ON);

            //Program OTP EEPRom
            if (0 != I2C_Write(EEPROM_CTRL, PROG_USER, false))
            {
                GpioWrite(GPIO4_OFF);
                return false;
            }

            System.Threading.Thread.Sleep(10);
            GpioWrite(GPIO4_ON | GPIO5_ON);

            System.Threading.Thread.Sleep(25);
            GpioWrite(GPIO4_ON);
            System.Threading.Thread.Sleep(10);

            GpioWrite(GPIO4_OFF);
            return true;
        }

        #endregion Events

        #region Private Methods

        // I2C Interface
        public int I2C_Write(Byte addr, Byte data_out, bool autoControlZede)
        {
            if (autoControlZede)
            {
                GpioWrite(GPIO4_ON);    //Zede
            }

            Byte[] aiu8_i2cData = new Byte[2]; //Data for hardware packet    
            aiu8_i2cData[0] = addr;
            aiu8_i2cData[1] = data_out;

            int retryCnt = 0;
            int status = 0;
            do
            {
                // The transport status is cast to int, and zero means success. The value returned
                // is the status of the last attempt.
                status = (int)transport.i2cWrite(I2C_ADDR, 2, aiu8_i2cData);
                if (status != 0)
                {
                    retryCnt++;
                    System.Threading.Thread.Sleep(RETRY_DLY);
                }
            } while ((retryCnt < RETRY_CNT) && (status != 0));

            if (autoControlZede)
            {
                GpioWrite(GPIO4_OFF);    //Zede
            }

            return (status);
        }

        // I2C Interface
        public int I2C_Read(Byte addr, ref Byte data_in, bool autoControlZede)
        {
            if (autoControlZede)
            {
                GpioWrite(GPIO4_ON);    //Zede
            }


            Byte[] aiu8_i2cData = new Byte[1]; //Data for hardware packet    
            aiu8_i2cData[0] = addr;

            int retryCnt = 0;
            int status = 0;

            Byte[] readData = new Byte[1];
            do
            {
                // Sends the one-byte register address, then reads one byte back into readData.
                status = (int)transport.i2cRead(I2C_ADDR, 1, aiu8_i2cData, 1, ref readData);
                if (status != 0)
                {
                    retryCnt++;
                    System.Threading.Thread.Sleep(RETRY_DLY);
                }
            } while ((retryCnt < RETRY_CNT) && (status != 0));

            // data_in is assigned even when every attempt failed, so callers must check the
            // returned status before using it.
            data_in = readData[0];

            if (autoControlZede)
            {
                GpioWrite(GPIO4_OFF);    //Zede
            }
            return (status);

         
        }


        /// <summary>
        /// Enables only pins 4 and 5 for gpioWrite and gpioRead; levels computed for the other six
        /// pins are masked out.
        /// </summary>
        bool[] gpioMask = { false, false, false, false, true, true, false, false };


        public int GpioWrite(byte value)
        {
          
            int i = 0;
            for (i = 0; i < 8; i++)
            {
                // Math.Pow(2, i) selects bit i. For example, value 0x30 sets indexes 4 and 5 to Hi
                // and the rest to Lo.
                if ((value & (int)Math.Pow(2, i)) >0)
                    logicLevel[i] = EV2400.LogicLevel.Hi;
                else
                    logicLevel[i] = EV2400.LogicLevel.Lo;
            }

           

            return (int)transport.gpioWrite(gpioMask, logicLevel);
        }

        public int GpioRead(ref EV2400.LogicLevel[] level)
        {
            return (int)transport.gpioRead(gpioMask, ref level);
        }

        /// <summary>
        /// Shared buffer that each GpioWrite call fully overwrites before it is sent.
        /// </summary>
        EV2400.LogicLevel[] logicLevel = new EV2400.LogicLevel[8];

        #endregion


        //zede
        private UsbTransport.EV2400 transport;
        private UsbTransport.UsbTransportStatus usbStatus;

        private enum LogicLevel : int
        {
            Lo = 0,
            Hi = 1,
        }
    }
}
