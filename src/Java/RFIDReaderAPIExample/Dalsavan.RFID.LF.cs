namespace Dalsavan.RFID.LF
{
    // Return value of all reader API function.
    // 0 : success, You can get the reason of failure by many error codes.
    public enum EERROR
    {
        ER_OK = 0,
        /// <summary>
        /// Unnumbered codes take 1 to 9 in this order, so inserting an entry renumbers every later
        /// code.
        /// </summary>
        ER_OPEN,
        ER_CLOSE,
        ER_WRITE,
        ER_READ,
        ER_INVALID_DATA,
        ER_SIZE,
        ER_NO_TRANSPORT,
        ER_EXEC_CMD,
        ER_NO_TAG,
        ER_UNKNOWN = -1
    }          
}
