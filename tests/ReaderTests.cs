using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Dalsavan.RFID.LF;
using Xunit;

namespace Dalsavan.RFID.LF.Tests
{
    // Starts the stand-in reader on COM1: with two tags and on COM2: with an empty field,
    // in the folder where the tests run, and ends both when the tests are done.
    public class StandIns : IDisposable
    {
        /// <summary>
        /// Index 0 serves COM1: and index 1 serves COM2:.
        /// </summary>
        Process[] _arrProcess;

        public StandIns()
        {
            _arrProcess = new Process[] { Start("COM1: 0A1B2C3D4E:4D494B52 1122334455"), Start("COM2:") };
        }

        Process Start(string strArgs)
        {
            ProcessStartInfo clsInfo = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ReaderStandIn.dll") + " " + strArgs);
            clsInfo.WorkingDirectory = Directory.GetCurrentDirectory();
            clsInfo.RedirectStandardInput = true;
            clsInfo.RedirectStandardOutput = true;
            Process clsProcess = Process.Start(clsInfo);
            clsProcess.StandardOutput.ReadLine();
            Task.Run(() => clsProcess.StandardOutput.ReadToEnd());
            return clsProcess;
        }

        public void Dispose()
        {
            foreach (Process clsProcess in _arrProcess)
            {
                clsProcess.StandardInput.Close();
                clsProcess.WaitForExit();
            }
        }
    }

    public class ReaderTests : IClassFixture<StandIns>, IDisposable
    {
        Reader _clsReader = new Reader();

        public ReaderTests(StandIns clsStandIns)
        {
            Assert.Equal(EERROR.ER_OK, _clsReader.OpenReader(1));
        }

        public void Dispose()
        {
            _clsReader.CloseReader();
        }

        static string Text(byte[] arrData)
        {
            return Encoding.ASCII.GetString(arrData);
        }

        [Fact]
        public void OpenCloseAndOpenAgain()
        {
            byte[] arrVer = null;
            _clsReader.CloseReader();
            Assert.Equal(EERROR.ER_OPEN, _clsReader.GetReaderVersion(ref arrVer));
            Assert.Equal(EERROR.ER_OK, _clsReader.OpenReader(1));
            Assert.Equal(EERROR.ER_OK, _clsReader.GetReaderVersion(ref arrVer));
        }

        [Fact]
        public void ReaderVersion()
        {
            byte[] arrVer = null;
            Assert.Equal(EERROR.ER_OK, _clsReader.GetReaderVersion(ref arrVer));
            Assert.Equal("LF reader stand-in 1.0", Text(arrVer));
        }

        [Fact]
        public void SerialNumberIsEepromPagesZeroToFour()
        {
            byte[] arrSerial = null;
            Assert.Equal(EERROR.ER_OK, _clsReader.GetSerialNumber(ref arrSerial));
            Assert.Equal(new byte[] { 0x20, 0x26, 0x12, 0x11, 0x01 }, arrSerial);
        }

        [Fact]
        public void ResetLeavesContinuousReadMode()
        {
            bool bStatus = false;
            Assert.Equal(EERROR.ER_OK, _clsReader.SetContinuesReadMode(true));
            Assert.Equal(EERROR.ER_OK, _clsReader.ResetReader());
            Assert.Equal(EERROR.ER_OK, _clsReader.IsContinuesReadMode(ref bStatus));
            Assert.False(bStatus);
        }

        [Fact]
        public void Led()
        {
            for (byte bLed = 0; bLed < 3; bLed++)
            {
                // Values 0, 1 and 2 are accepted; InvalidLed shows that 3 is refused.
                Assert.Equal(EERROR.ER_OK, _clsReader.SetReaderLed(bLed));
            }
        }

        [Fact]
        public void CardID()
        {
            byte[] arrCardID = null;
            Assert.Equal(EERROR.ER_OK, _clsReader.GetCardID(ref arrCardID));
            Assert.Equal("0A1B2C3D4E", Text(arrCardID));
        }

        [Fact]
        public void ContinuousReadMode()
        {
            bool bStatus = false;
            byte[] arrData = null;
            Assert.Equal(EERROR.ER_OK, _clsReader.SetContinuesReadMode(true));
            Assert.Equal(EERROR.ER_OK, _clsReader.IsContinuesReadMode(ref bStatus));
            Assert.True(bStatus);
            Assert.Equal(EERROR.ER_OK, _clsReader.ReadContinuesModeData(ref arrData));
            Assert.Equal("0A1B2C3D4E", Text(arrData));
            Assert.Equal(EERROR.ER_OK, _clsReader.ReadContinuesModeData(ref arrData));
            Assert.Equal("1122334455", Text(arrData));
            Assert.Equal(EERROR.ER_OK, _clsReader.SetContinuesReadMode(false));
            Assert.Equal(EERROR.ER_OK, _clsReader.IsContinuesReadMode(ref bStatus));
            Assert.False(bStatus);
        }

        [Fact]
        public void EepromPageWrittenThenRead()
        {
            byte bData = 0;
            Assert.Equal(EERROR.ER_OK, _clsReader.WriteEPROM(0x80, 0x5a));
            Assert.Equal(EERROR.ER_OK, _clsReader.ReadEPROM(0x80, ref bData));
            Assert.Equal(0x5a, bData);
        }

        [Fact]
        public void LoginWithPassword()
        {
            Assert.Equal(EERROR.ER_OK, _clsReader.Login(new byte[] { 0x4d, 0x49, 0x4b, 0x52 }));
            Assert.Equal(EERROR.ER_EXEC_CMD, _clsReader.Login(new byte[] { 0x4d, 0x49, 0x4b, 0x53 }));
        }

        [Fact]
        public void UserDataWrittenOverTwoBlocksThenRead()
        {
            byte[] arrData = new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xab, 0xcd, 0xef };
            byte[] arrRead = null;
            Assert.Equal(EERROR.ER_OK, _clsReader.WriteData(1, 2, arrData));
            Assert.Equal(EERROR.ER_OK, _clsReader.ReadData(1, 2, ref arrRead));
            Assert.Equal(arrData, arrRead);
        }

        [Fact]
        public void ProtocolExchange()
        {
            byte[] arrDataOut = null;
            Assert.Equal(EERROR.ER_OK, _clsReader.Protocol(Encoding.ASCII.GetBytes("rp"), Encoding.ASCII.GetBytes("01"), ref arrDataOut, 10));
            Assert.Equal("26", Text(arrDataOut));
        }

        [Fact]
        public void PortWithNoReaderOrNeverOpened()
        {
            byte[] arrVer = null;
            Assert.Equal(EERROR.ER_OPEN, new Reader().OpenReader(9));
            Assert.Equal(EERROR.ER_OPEN, new Reader().GetReaderVersion(ref arrVer));
        }

        [Fact]
        public void InvalidLed()
        {
            Assert.Equal(EERROR.ER_INVALID_DATA, _clsReader.SetReaderLed(3));
        }

        [Fact]
        public void EmptyField()
        {
            Reader clsReader = new Reader();
            byte[] arrData = null;
            Assert.Equal(EERROR.ER_OK, clsReader.OpenReader(2));
            Assert.Equal(EERROR.ER_OK, clsReader.GetCardID(ref arrData));
            Assert.Equal("N", Text(arrData));
            Assert.Equal(EERROR.ER_READ, clsReader.ReadData(0, 1, ref arrData));
            Assert.Equal(EERROR.ER_WRITE, clsReader.WriteData(0, 1, new byte[4]));
            clsReader.CloseReader();
        }
    }
}
