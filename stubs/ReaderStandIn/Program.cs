// Stand-in for the low-frequency RFID reader device that Dalsavan.RFID.LF.Reader drives.
// It is no real reader: it serves the reader's ASCII commands on a pseudo-terminal linked as
// COMn: in its working directory, so that a Reader opened there talks to it through SerialPort.
// Usage: ReaderStandIn COM1: [ID[:PASSWORD] ...]   (hex; the first tag is the one s, l, rb and wb act on)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Dalsavan.RFID.LF
{
    class ReaderStandIn
    {
        #region Declaration

        const int O_RDWR = 2, O_NOCTTY = 0x100;

        [DllImport("libc")] static extern int posix_openpt(int nFlags);
        [DllImport("libc")] static extern int grantpt(int nFd);
        [DllImport("libc")] static extern int unlockpt(int nFd);
        [DllImport("libc")] static extern IntPtr ptsname(int nFd);
        [DllImport("libc")] static extern int open(string strPath, int nFlags);

        static FileStream _clsMaster;
        static BlockingCollection<byte> _queRecv = new BlockingCollection<byte>();
        static List<string> _lstIDs = new List<string>();
        static byte[] _arrPassword;
        static byte[] _arrEEPROM = new byte[256];
        static byte[] _arrBlocks = new byte[16 * 4];
        static bool _bContinues;
        static List<string> _lstPending = new List<string>();

        #endregion

        static void Main(string[] args)
        {
            int nMaster = posix_openpt(O_RDWR | O_NOCTTY);
            grantpt(nMaster);
            unlockpt(nMaster);
            string strSlave = Marshal.PtrToStringAnsi(ptsname(nMaster));
            // Keep the slave side open, so that the master stays up while no Reader has the port.
            open(strSlave, O_RDWR | O_NOCTTY);

            // pages 0-4 of the EEPROM hold the reader's serial number
            new byte[5] { 0x20, 0x26, 0x12, 0x11, 0x01 }.CopyTo(_arrEEPROM, 0);
            for (int i = 1; i < args.Length; i++)
            {
                string[] arrTag = args[i].Split(':');
                _lstIDs.Add(arrTag[0]);
                if (i == 1 && arrTag.Length > 1)
                {
                    _arrPassword = Convert.FromHexString(arrTag[1]);
                }
            }

            File.Delete(args[0]);
            File.CreateSymbolicLink(args[0], strSlave);
            _clsMaster = new FileStream(new SafeFileHandle((IntPtr)nMaster, true), FileAccess.ReadWrite, 1);

            new Thread(Receive) { IsBackground = true }.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            Console.WriteLine("reader on " + args[0] + " with " + _lstIDs.Count + " tag(s); Enter ends it");
            Console.ReadLine();
            File.Delete(args[0]);
        }

        #region Command_Send/Receive_Functions

        static void Receive()
        {
            int nByte;
            while ((nByte = _clsMaster.ReadByte()) >= 0)
            {
                _queRecv.Add((byte)nByte);
            }
        }

        static char Next()
        {
            return (char)_queRecv.Take();
        }

        static string NextText(int nLen)
        {
            string strText = "";
            while (strText.Length < nLen)
            {
                strText += Next();
            }
            return strText;
        }

        static void Reply(string strReply, string strLog)
        {
            byte[] arrSend = System.Text.Encoding.ASCII.GetBytes(strReply + "\r\n");
            _clsMaster.Write(arrSend, 0, arrSend.Length);
            _clsMaster.Flush();
            Console.WriteLine(strLog);
        }

        #endregion

        // Serves one command at a time; in continuous read mode the tags in the field
        // are read, and their IDs sent, once no command has come for 300 ms.
        static void Serve()
        {
            byte bCmd;
            while (true)
            {
                if (!_queRecv.TryTake(out bCmd, _lstPending.Count > 0 ? 300 : -1))
                {
                    foreach (string strID in _lstPending)
                    {
                        Reply(strID, "continuous read: " + strID);
                    }
                    _lstPending.Clear();
                    continue;
                }
                switch ((char)bCmd)
                {
                    case 'v': Reply("LF reader stand-in 1.0", "version"); break;
                    case 'x':
                        _bContinues = false;
                        _lstPending.Clear();
                        Console.WriteLine("reset, LED off");
                        break;
                    case 's': Reply(_lstIDs.Count > 0 ? _lstIDs[0] : "N", "card ID"); break;
                    case '.':
                        _bContinues = false;
                        _lstPending.Clear();
                        Reply("S", "continuous read mode off");
                        break;
                    case '!': Reply(_bContinues ? "!" : "F", "continuous read mode asked"); break;
                    case 'c':
                        _bContinues = true;
                        _lstPending.AddRange(_lstIDs);
                        Console.WriteLine("continuous read mode on");
                        break;
                    case 'd': SetLed(Next()); break;
                    case 'r':
                    case 'w': ServeMemory((char)bCmd, Next()); break;
                    case 'l': Login(); break;
                    default: Reply("?", "unknown command " + (char)bCmd); break;
                }
            }
        }

        static void SetLed(char cLed)
        {
            string strColour = cLed == 'n' ? "off" : cLed == 'g' ? "green" : cLed == 'r' ? "red" : null;
            if (strColour == null)
            {
                Reply("?", "unknown LED " + cLed);
                return;
            }
            Reply("D" + char.ToUpper(cLed), "LED " + strColour);
        }

        // rp/wp: a byte of the reader's EEPROM, rb/wb: a 4-byte block of the first tag's user memory
        static void ServeMemory(char cCmd, char cKind)
        {
            if (cKind != 'p' && cKind != 'b')
            {
                Reply("?", "unknown command " + cCmd + cKind);
                return;
            }
            int nLen = cKind == 'p' ? 1 : 4;
            string strAddr = NextText(2);
            string strData = cCmd == 'w' ? NextText(nLen * 2) : "";
            if (!(strAddr + strData).All(Uri.IsHexDigit))
            {
                Reply("?", "not hex: " + cCmd + cKind + strAddr + strData);
                return;
            }
            int nStart = Convert.ToInt32(strAddr, 16) * nLen;
            byte[] arrMemory = _arrEEPROM;
            if (cKind == 'b')
            {
                if (_lstIDs.Count == 0)
                {
                    Reply("N", "no tag for " + cCmd + cKind);
                    return;
                }
                if (nStart >= _arrBlocks.Length)
                {
                    Reply("F", "no block " + strAddr);
                    return;
                }
                arrMemory = _arrBlocks;
            }
            if (strData != "")
            {
                Convert.FromHexString(strData).CopyTo(arrMemory, nStart);
            }
            string strReply = Convert.ToHexString(arrMemory, nStart, nLen);
            Reply(strReply, (cKind == 'p' ? "EEPROM page " : "block ") + strAddr + (strData != "" ? " written " : " read ") + strReply);
        }

        // l + the 4 raw password bytes
        static void Login()
        {
            byte[] arrLogin = new byte[4];
            for (int i = 0; i < arrLogin.Length; i++)
            {
                arrLogin[i] = (byte)Next();
            }
            if (_lstIDs.Count == 0)
            {
                Reply("N", "no tag to log in to");
                return;
            }
            bool bOk = _arrPassword != null && ((ReadOnlySpan<byte>)arrLogin).SequenceEqual(_arrPassword);
            Reply(bOk ? "L" : "F", bOk ? "login" : "login refused");
        }
    }
}
