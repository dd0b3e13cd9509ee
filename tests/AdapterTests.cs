/*
 * Checks Adapter's programming, I2C and GPIO calls by reading the results back through the same
 * adapter: register contents over I2C and the levels of GPIO4 and GPIO5. xUnit builds a new
 * AdapterTests for each test, so every test gets its own Adapter, connected in the constructor.
 * Only the failure-path test uses an Adapter that is never connected.
 */
using System.Diagnostics;
using System.Windows.Forms;
using UsbTransport;
using Xunit;

namespace USB_Adapter_Test.Tests
{
    public class AdapterTests
    {
        /// <summary>
        /// Initialised before the constructor body runs; if Connect returns false there, every test
        /// in the class fails.
        /// </summary>
        private readonly Adapter adapter = new Adapter();

        public AdapterTests()
        {
            Assert.True(adapter.Connect());
        }

        private EV2400.LogicLevel[] ReadPins()
        {
            EV2400.LogicLevel[] level = new EV2400.LogicLevel[8];
            // GpioRead fills the eight-entry array through ref and must return 0.
            Assert.Equal(0, adapter.GpioRead(ref level));
            return level;
        }

        private void AssertGpio4And5(EV2400.LogicLevel expected)
        {
            EV2400.LogicLevel[] level = ReadPins();
            Assert.Equal(expected, level[4]);
            Assert.Equal(expected, level[5]);
        }

        [Fact]
        public void ProgramDeviceAll_WritesBurnsAndVerifiesTheTenRegisters()
        {
            byte[] eePromData = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A };

            Assert.True(adapter.ProgramDeviceAll(eePromData));

            byte data = 0;
            // Registers 1 to 10 hold the ten bytes in order, so register i is compared with
            // eePromData[i - 1]; for example, register 10 must read 0x0A.
            for (int i = 1; i < 11; i++)
            {
                Assert.Equal(0, adapter.I2C_Read((byte)i, ref data, false));
                Assert.Equal(eePromData[i - 1], data);
            }
            AssertGpio4And5(EV2400.LogicLevel.Lo);
        }

        [Fact]
        public void ProgramDevice_WritesProgUserAndDropsThePins()
        {
            Stopwatch watch = Stopwatch.StartNew();
            Assert.True(adapter.ProgramDevice());
            // 10 ms settle, 25 ms pulse, 10 ms after it
            Assert.True(watch.ElapsedMilliseconds >= 45);

            byte data = 0;
            Assert.Equal(0, adapter.I2C_Read(Adapter.EEPROM_CTRL, ref data, false));
            Assert.Equal(0x41, data);
            AssertGpio4And5(EV2400.LogicLevel.Lo);
        }

        [Fact]
        public void ProgramDeviceAndProgramDeviceAll_WithNoAdapter_ShowTheBoxAndReturnFalse()
        {
            Adapter unconnected = new Adapter();
            int boxes = 0;
            // This Windows Forms timer ticks on the test thread's message loop, so it fires only
            // while something pumps messages; each tick that finds an open form closes the first
            // one and counts it.
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    if (0 != Application.OpenForms.Count)
                    {
                        boxes++;
                        Application.OpenForms[0].Close();
                    }
                };
                timer.Start();

                Assert.False(unconnected.ProgramDevice());
                Assert.False(unconnected.ProgramDeviceAll(new byte[10]));
            }
            // Each failing call must produce exactly one close, so the two calls give two.
            Assert.Equal(2, boxes);
        }

        [Fact]
        public void I2C_WriteAndRead_OneRegisterWithAutoControlZede()
        {
            byte data = 0;
            Assert.Equal(0, adapter.I2C_Write(0x05, 0xA5, true));
            Assert.Equal(EV2400.LogicLevel.Lo, ReadPins()[4]);
            Assert.Equal(0, adapter.I2C_Read(0x05, ref data, true));

            Assert.Equal(0xA5, data);
            Assert.Equal(EV2400.LogicLevel.Lo, ReadPins()[4]);
        }

        [Fact]
        public void GpioWrite_DrivesGpio4AndGpio5()
        {
            // 0x30 is 0x10 | 0x20, which sets bits 4 and 5, so both pins must read Hi.
            Assert.Equal(0, adapter.GpioWrite(0x30));

            AssertGpio4And5(EV2400.LogicLevel.Hi);
        }
    }
}
