// Runs the usual steps of a Reader (see the comment above class Reader):
// open, version and serial number, search the tag, login, write and read user data, close.
// Usage: ReaderExample [COM port number, 1] [password in hex] [data in hex, written over blocks 0 and 1]
using System;
using System.Text;

namespace Dalsavan.RFID.LF
{
    class ReaderExample
    {
        /// <summary>
        /// A failed call can leave the array null, so it prints as an empty string and the step's
        /// line is still written.
        /// </summary>
        static string Text(byte[] arrData)
        {
            return arrData == null ? "" : Encoding.ASCII.GetString(arrData);
        }

        static void Main(string[] args)
        {
            Reader clsReader = new Reader();
            byte[] arrVer = null, arrSerial = null, arrCardID = null, arrData = null;
            // Without arguments, port 1 is used. A first argument that is not a whole number
            // throws FormatException before the reader is opened.
            int nComPort = args.Length > 0 ? int.Parse(args[0]) : 1;

            // 1. Open the reader
            EERROR bRet = clsReader.OpenReader(nComPort);
            Console.WriteLine("OpenReader(" + nComPort + "): " + bRet);
            // The reader was not opened, so there is nothing for CloseReader to close.
            if (bRet != EERROR.ER_OK)
            {
                return;
            }

            // 2. Reader version and serial number
            Console.WriteLine("GetReaderVersion: " + clsReader.GetReaderVersion(ref arrVer) + " " + Text(arrVer));
            // GetSerialNumber always gives back 5 bytes, left 0 from the first page it could not read
            Console.WriteLine("GetSerialNumber: " + clsReader.GetSerialNumber(ref arrSerial) + " " + Convert.ToHexString(arrSerial));

            // 3. Search the tag
            Console.WriteLine("GetCardID: " + clsReader.GetCardID(ref arrCardID) + " " + Text(arrCardID));

            // 4. Login to the tag
            if (args.Length > 1)
            {
                // Convert.FromHexString throws FormatException on an odd length or a non-hex
                // character, which ends the run before the reader is closed.
                Console.WriteLine("Login(" + args[1] + "): " + clsReader.Login(Convert.FromHexString(args[1])));
            }

            // 5. Write and read user data
            if (args.Length > 2)
            {
                Console.WriteLine("WriteData(0, 2, " + args[2] + "): " + clsReader.WriteData(0, 2, Convert.FromHexString(args[2])));
            }
            // Runs even without a data argument, so the blocks' current content is shown.
            bRet = clsReader.ReadData(0, 2, ref arrData);
            Console.WriteLine("ReadData(0, 2): " + bRet + " " + (arrData == null ? "" : Convert.ToHexString(arrData)));

            // 6. Close the reader
            clsReader.CloseReader();
            Console.WriteLine("CloseReader");
        }
    }
}
