using System;
using System.Collections.Generic;
using System.Text;

using System.Threading;
using Microsoft.Win32;
using System.IO.Ports;

namespace Dalsavan.RFID.LF
{
    // Contains all API functions to manipulate RFID reader and tags
    // There are two types of available functions
    // 
    // 1. Direct reader function : ex) GetReaderVersion, GetSerialNumber, ResetReader, SetReaderLed, GetCardID, SetContinuesReadMode, ReadContinuesModeData
    //    These functions does not depend on selected tag type. diret operation is done on reader.
    //	  There are four reader functions in this category
    //			1) GetReaderVersion			: reands RFID reader version
    //			2) GetSerialNumber          : read the serial number of RFID reader
    //		    3) ResetReader              : reset the RFID reader.
    //          4) SetReaderLED             : user can switch the RFID reader LED
    //     This functions are mostly for testing purpose or miscellenous functions.
    //
    // 2. Reader & tag commincation functions
    //
    //    Usually, user needs to follow below steps to read/write user date in RFID tags
    //    2-1 Open the reader
    //    2-3 Search tag
    //      2-3-1 Use GetCardID function, if its system support only one tag.
    //      2-3-2 For RFID session limitation support system, user need to use IsContinuesReadMode(true), SetConntinuesReadMode(true) then ReadContinuesModeData function
    //    2-4 Login to tag (only for those RFID tag which support password issue. Ex) Temic H2250)
    //    2-5 Read and Write user data
    //
    //    You can identify the error and reason from the "EERROR" enumeration
    public class Reader
    {
        #region Declaration

        /// <summary>
        /// One serial transport per reader; OpenReader configures and opens it, CloseReader closes
        /// it.
        /// </summary>
        Transport _clsTransport;
        /// <summary>
        /// Per-byte read retries; with the 100 ms read timeout this waits up to about one second
        /// for each reply byte.
        /// </summary>
        uint _nDefaultRetry = 10;

        # endregion

        #region Constructor

        public Reader()
        {
            _clsTransport = new Transport();
        }

        # endregion


        #region Utility_Functions

        /// <summary>
        /// Two lower-case hex digits per byte, e.g. {0x0A, 0xFF} gives "0aff"; an empty array gives
        /// an empty string.
        /// </summary>
        string HexToString(byte[] arrData)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte d in arrData)
            {
                sb.Append(String.Format("{0:x02}", d));
            }
            return (sb.ToString());
        }

        /// <summary>
        /// Odd-length input returns null, empty input an empty array, and non-hex characters make
        /// Convert.ToByte throw.
        /// </summary>
        byte[] StringToByteArray(string strHex)
        {
            byte[] arrData = null;
            if ((strHex.Length % 2) == 0)
            {
                int i = 0;
                arrData = new byte[strHex.Length / 2];
                while (strHex.Length != i)
                {
                    arrData[i / 2] = Convert.ToByte(strHex.Substring(i, 2), 16);
                    i += 2;
                }
            }
            return arrData;
        }

        # endregion

        #region Command_Send/Receive_Functions

        /// <summary>
        /// Command and optional data are joined so they go out in a single write; arrData may be
        /// null.
        /// </summary>
        EERROR SendCmd(byte[] arrCmd, byte[] arrData)
        {

            EERROR bRet;

            byte[] arrSend = new byte[arrCmd.Length + ((arrData == null) ? 0 : arrData.Length)];

            arrCmd.CopyTo(arrSend, 0);
            if (arrData != null)
            {
                arrData.CopyTo(arrSend, arrCmd.Length);
            }
            bRet = _clsTransport.Write(arrSend);

            return bRet;
        }

        /// <summary>
        /// Reads one byte at a time, growing the buffer by one, until it ends in CR LF. The
        /// returned frame drops the CR LF, e.g. "3F\r\n" gives "3F". On failure arrData is left as
        /// it was.
        /// </summary>
        EERROR RecvCmd(ref byte[] arrData, uint nRetry)
        {

            bool bComplete = false;
            byte[] arrRead = new byte[1] { 0 };
            EERROR bRet = EERROR.ER_OK;

            while (bRet == EERROR.ER_OK && bComplete == false)
            {

                if ((bRet = _clsTransport.Read(ref arrRead, nRetry)) == EERROR.ER_OK)
                {

                    // Length must exceed 2, so a bare CR LF does not end the frame and reading
                    // continues.
                    if (arrRead.Length > 2 && arrRead[arrRead.Length - 2] == 0x0d && arrRead[arrRead.Length - 1] == 0x0a)
                    {
                        arrData = new byte[arrRead.Length - 2];
                        Array.Copy(arrRead, arrData, arrData.Length);
                        bComplete = true;
                    }
                    if (bComplete == false)
                    {
                        byte[] arrTemp = new byte[arrRead.Length + 1];
                        arrRead.CopyTo(arrTemp, 0);
                        arrRead = arrTemp;
                    }
                }
            }
            return bRet;
        }

        #endregion

        /// <summary>
        /// Queries the mode first so the enter command is only sent when the reader is not already
        /// in continuous mode.
        /// </summary>
        EERROR EnterContReadMode()
        {
            bool bContStatus = false;
            EERROR bRet;

            bRet = IsContinuesReadMode(ref bContStatus);
            if (bRet == EERROR.ER_OK && bContStatus == false)
            {
                byte[] arrCmd = new byte[1] { 0x63 };
                bRet = SendCmd(arrCmd, null);
            }
            return bRet;
        }

        //Open reader.
        //User need to specify comport number where RFID reader is attached.
        //e.g. 1 for COM1
        public EERROR OpenReader(int comPort)
        {
            _clsTransport.SetOption(comPort);

            EERROR bRet = _clsTransport.Open();
            if (bRet == EERROR.ER_OK)
            {
                // Leaves continuous mode so later commands get direct replies; its result does not
                // affect whether the open succeeds.
                ExitContReadMode();
            }

            // A failed open still closes the port, so the transport is never left half open.
            if (bRet != EERROR.ER_OK)
            {
                _clsTransport.Close();
            }
            return bRet;
        }

        /// <summary>
        /// Raw send and receive for any command; nRetry is the per-byte read retry count.
        /// </summary>
        public EERROR Protocol(byte[] arrCmdIn, byte[] arrDataIn, ref byte[] arrDataOut, uint nRetry)
        {

            EERROR bRet = SendCmd(arrCmdIn, arrDataIn);

            if (bRet == EERROR.ER_OK)
            {

                bRet = RecvCmd(ref arrDataOut, nRetry);
            }
            return bRet;
        }

        //Get version of RFID reader.
        //User can identify the version of reader firmware.
        public EERROR GetReaderVersion(ref byte[] arrReaderVer)
        {
            byte[] arrCmd = new byte[1] { 0x76 };

            EERROR bRet = SendCmd(arrCmd, null);

            if (bRet == EERROR.ER_OK)
            {
                bRet = RecvCmd(ref arrReaderVer, _nDefaultRetry);
            }

            return bRet;
        }

        //Get serial number of RFID reader
        //User can identify the unique serial number for each RFID reader
        public EERROR GetSerialNumber(ref byte[] arrSerial)
        {
            // Five bytes from EEPROM pages 0 to 4. On an error the loop stops, and bytes after the
            // failing page stay zero.
            arrSerial = new byte[5];
            byte bPage = 0;
            EERROR bRet = EERROR.ER_OK;

            while (bPage < 5 && bRet == EERROR.ER_OK)
            {
                bRet = ReadEPROM(bPage, ref arrSerial[bPage]);
                bPage++;
            }
            return bRet;
        }

        //Reset the RFID reader
        public EERROR ResetReader()
        {
            byte[] arrCmd = new byte[1] { 0x78 };

            EERROR bRet = SendCmd(arrCmd, null);

            if (bRet == EERROR.ER_OK)
            {
                // The reader gets 300 ms after the reset command before it is taken out of
                // continuous mode.
                Thread.Sleep(300);
                bRet = ExitContReadMode();
            }
            return bRet;
        }

        /// <summary>
        /// Discards up to five pending reply frames, each read with a single retry, and stops when
        /// a read yields nothing.
        /// </summary>
        void ClearBuffer()
        {
            byte[] arrRecv = null;
            int nCnt = 0;
            do
            {
                RecvCmd(ref arrRecv, 1);
                nCnt++;
            } while (arrRecv != null && nCnt < 5);
        }

        //Set reader LED (0, 1 or 2)
        public EERROR SetReaderLed(byte bLed)
        {
            byte[] arrCmd = null;
            byte[] arrRecv;

            switch (bLed)
            {
                case 0: arrCmd = new byte[2] { 0x64, 0x6e }; break;
                case 1: arrCmd = new byte[2] { 0x64, 0x67 }; break;
                case 2: arrCmd = new byte[2] { 0x64, 0x72 }; break;
            }
            if (arrCmd == null)
            {
                return EERROR.ER_INVALID_DATA;
            }

            EERROR bRet = SendCmd(arrCmd, null);

            if (bRet == EERROR.ER_OK)
            {
                arrRecv = null;
                // The reply must equal the command with its letters upper-cased; any other echo
                // gives ER_EXEC_CMD.
                if ((bRet = RecvCmd(ref arrRecv, _nDefaultRetry)) == EERROR.ER_OK &&
                    Encoding.UTF8.GetString(arrRecv, 0, arrRecv.Length) != Encoding.UTF8.GetString(arrCmd, 0, arrCmd.Length).ToUpper())
                {
                    bRet = EERROR.ER_EXEC_CMD;
                }
            }
            return bRet;
        }

        //Get ID of the tag in the reader field
        public EERROR GetCardID(ref byte[] arrCardID)
        {
            byte[] arrCmd = new byte[1] { 0x73 };

            EERROR bRet = SendCmd(arrCmd, null);

            if (bRet == EERROR.ER_OK)
            {
                // The reply is read only after a 350 ms pause.
                Thread.Sleep(350);
                bRet = RecvCmd(ref arrCardID, _nDefaultRetry);
            }
            return bRet;
        }


        //Set reader in continuse read mode.        
        public EERROR SetContinuesReadMode(bool bStatus)
        {

            if (!bStatus)
            {
                return ExitContReadMode();
            }
            return EnterContReadMode();
        }

        //Check whether reader in Continuos read mode or not
        // Use SetContinuesReadMode(bool bStatus) to change it. 
        public EERROR IsContinuesReadMode(ref bool bStatus)
        {

            byte[] arrCmdIn = new byte[1] { 0x21 }, arrDataOut;
            arrDataOut = null;

            // Uses 16 retries instead of the default. If the reply is empty, bStatus is left
            // unchanged and the call still returns ER_OK.
            EERROR bRet = Protocol(arrCmdIn, null, ref arrDataOut, 16);

            if (bRet == EERROR.ER_OK && arrDataOut != null && arrDataOut.Length >= 1)
            {
                // A first byte of 0x21 means continuous mode is on and 0x46 means off. Anything
                // else returns ER_UNKNOWN and leaves bStatus as it was.
                if (arrDataOut[0] == 0x21)
                {
                    bStatus = true;
                }
                else if (arrDataOut[0] == 0x46)
                {
                    bStatus = false;
                }
                else
                {
                    return EERROR.ER_UNKNOWN;
                }

            }
            return bRet;
        }

        //Read user data in continues read mode
        public EERROR ReadContinuesModeData(ref byte[] arrData)
        {
            // Continuous mode has no request; this only waits for the next frame the reader
            // pushes.
            return (RecvCmd(ref arrData, _nDefaultRetry));
        }

        EERROR ExitContReadMode()
        {
            EERROR bRet = EERROR.ER_OK;

            byte[] arrCmdExitContRead = new byte[1] { 0x2e };

            uint nCnt;
            byte[] arrRecv;

            if ((bRet = SendCmd(arrCmdExitContRead, null)) == EERROR.ER_OK)
            {
                nCnt = 0;
                arrRecv = null;
                // Polls at most 40 times at roughly 125 ms each (100 ms timeout plus 25 ms), about
                // five seconds in all. It stops on a single-byte reply of 0x53 or 0x3f.
                do
                {

                    bRet = RecvCmd(ref arrRecv, 1);

                    if (arrRecv != null && arrRecv.Length == 1 && (arrRecv[0] == 0x53 || arrRecv[0] == 0x3f))
                    {
                        break;
                    }

                    arrRecv = null;

                    Thread.Sleep(25);
                    nCnt++;

                } while (nCnt < 40);
            }

            // Runs even when the send fails, and drains leftovers after the acknowledgement. The
            // returned code is that of the last receive.
            ClearBuffer();
            return bRet;
        }

        //Read user memory specified by page number.
        //Each tag has different memory map.
        //So, suer need to refer physical memory map of target tag type to specify page number.
        public EERROR ReadEPROM(byte bPage, ref byte bData)
        {
            byte[] arrCmdIn = new byte[2] { 0x72, 0x70 };
            byte[] arrRecv;

            // The page goes out as two lower-case hex digits, e.g. page 10 is sent as "0a".
            EERROR bRet = SendCmd(arrCmdIn, Encoding.ASCII.GetBytes(String.Format("{0:x02}", bPage)));

            if (bRet == EERROR.ER_OK)
            {
                arrRecv = null;
                if ((bRet = RecvCmd(ref arrRecv, _nDefaultRetry)) == EERROR.ER_OK)
                {
                    bRet = EERROR.ER_EXEC_CMD;
                    // Only a two-character hex reply counts as data; it is parsed to one byte, so
                    // "3F" gives 0x3F. bData is unchanged on any error.
                    if (arrRecv.Length == 2)
                    {
                        bRet = EERROR.ER_OK;
                        bData = System.Convert.ToByte(Encoding.UTF8.GetString(arrRecv, 0, arrRecv.Length), 16);
                    }
                }
            }
            return bRet;
        }

        //Write user memory specified by page number with user data.
        //Each tag has different memory map.
        //So, suer need to refer physical memory map of target tag type to specify page number.
        //Also, each tag has different EEPROM format.        
        public EERROR WriteEPROM(byte bPage, byte bData)
        {
            byte[] arrCmdIn = new byte[2] { 0x77, 0x70 };
            byte[] arrRecv;

            // Page and value are sent as four hex digits, e.g. page 1 with value 255 is "01ff".
            // Any two-character reply counts as success.
            EERROR bRet = SendCmd(arrCmdIn, Encoding.ASCII.GetBytes(String.Format("{0:x02}{1:x02}", bPage, bData)));

            if (bRet == EERROR.ER_OK)
            {
                arrRecv = null;
                if ((bRet = RecvCmd(ref arrRecv, _nDefaultRetry)) == EERROR.ER_OK)
                {
                    bRet = EERROR.ER_EXEC_CMD;
                    if (arrRecv.Length == 2)
                    {
                        bRet = EERROR.ER_OK;
                    }
                }
            }
            return bRet;
        }

        //Login to tag using password
        //Password can be given in hex format in the arrLogin byte array
        //Example - byte[] arrLogin, arrLogin[0] = 0xaa, arrLogin[1] = 0xbb ... 
        // Only some tag types support this login functions.
        // H2250 series is supported
        public EERROR Login(byte[] arrLogin)
        {
            byte[] arrCmdIn = new byte[1] { 0x6c };
            byte[] arrRecv;

            // The password bytes are sent raw, not as hex text like the page commands.
            EERROR bRet = SendCmd(arrCmdIn, arrLogin);

            if (bRet == EERROR.ER_OK)
            {
                arrRecv = null;
                if ((bRet = RecvCmd(ref arrRecv, _nDefaultRetry)) == EERROR.ER_OK)
                {
                    bRet = EERROR.ER_EXEC_CMD;
                    // A non-empty reply is guaranteed here; success means its first byte is 0x4c.
                    if (arrRecv[0] == 0x4c)
                    {
                        bRet = EERROR.ER_OK;
                    }
                }
            }
            return bRet;
        }

        //Read user data from RFID tag
        //Refer physical memory map of target tag type, start with what page(nOffset), how many pages(nNrSect) you want to read from.
        //Read user data will be returned by arrData
        public EERROR ReadData(uint nOffset, uint nNrSect, ref byte[] arrData)
        {
            EERROR bRet = EERROR.ER_OK;

            StringBuilder sb = new StringBuilder();

            uint nIdx = 0;
            byte[] arrCmd = new byte[2] { 0x72, 0x62 };
            byte[] arrRecv;

            // Requests one page at a time and appends each reply as hex text. Conversion to bytes
            // happens only after all pages succeed.
            while (bRet == EERROR.ER_OK && nIdx != nNrSect)
            {
                if ((bRet = SendCmd(arrCmd, Encoding.ASCII.GetBytes(String.Format("{0:x02}", nOffset + nIdx)))) == EERROR.ER_OK)
                {
                    Thread.Sleep(300);
                    arrRecv = null;
                    if ((bRet = RecvCmd(ref arrRecv, _nDefaultRetry)) == EERROR.ER_OK)
                    {
                        bRet = EERROR.ER_READ;
                        // A one-byte reply marks a failed page and stops the loop with ER_READ.
                        if (arrRecv.Length != 1)
                        {
                            sb.Append(Encoding.UTF8.GetString(arrRecv, 0, arrRecv.Length));
                            nIdx++;

                            bRet = EERROR.ER_OK;
                        }
                    }
                }
            }
            if (bRet == EERROR.ER_OK)
            {
                // If the collected text has odd length, arrData becomes null. With nNrSect 0 it
                // becomes an empty array.
                arrData = StringToByteArray(sb.ToString());
            }

            return bRet;
        }

        //Write user memory specified by page number with user data.
        //Each tag has different memory map.
        //So, suer need to refer physical memory map of target tag type to specify page number.
        //Also, each tag has different EEPROM format.     
        public EERROR WriteData(uint nOffset, uint nNrSect, byte[] arrData)
        {
            EERROR bRet = EERROR.ER_OK;

            // Each page gets an equal share, so nNrSect must be nonzero. Bytes beyond nLength *
            // nNrSect are not sent: 10 bytes over 3 pages writes 3 bytes per page and leaves the
            // last byte out.
            uint nLength = ((uint)arrData.Length / nNrSect);
            uint nIdx = 0;
            byte[] arrCmd = new byte[2] { 0x77, 0x62 };
            byte[] arrTmp = new byte[nLength];

            String strData;

            byte[] arrRecv;

            while (bRet == EERROR.ER_OK && nIdx != nNrSect)
            {
                Array.Copy(arrData, nLength * nIdx, arrTmp, 0, nLength);
                strData = String.Format("{0:x02}", nOffset + nIdx) + this.HexToString(arrTmp);
                // Page prefix and data are upper-cased together, e.g. page 2 with {0xab, 0x01} is
                // sent as "02AB01".
                strData = strData.ToUpper();

                bRet = SendCmd(arrCmd, Encoding.ASCII.GetBytes(strData));
                if (bRet == EERROR.ER_OK)
                {
                    Thread.Sleep(300);
                    arrRecv = null;
                    if ((bRet = RecvCmd(ref arrRecv, _nDefaultRetry)) == EERROR.ER_OK)
                    {
                        bRet = EERROR.ER_WRITE;
                        // As with reads, a one-byte reply marks failure, giving ER_WRITE.
                        if (arrRecv.Length != 1)
                        {
                            nIdx++;

                            bRet = EERROR.ER_OK;
                        }
                    }
                }
            }
            return bRet;
        }

        //Set Serial Port Option
        private void SetOption(int nCom)
        {
            _clsTransport.SetOption(nCom, 9600, 8, 0, 1);
        }
		
        public void CloseReader()
        {
            _clsTransport.Close();
        }
    }
}
