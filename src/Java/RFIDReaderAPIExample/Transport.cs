/*
 * Wraps a serial port behind EERROR return codes. Settings are kept in fields by a constructor or
 * SetOption and applied only when Open builds a new SerialPort, so they must be set before Open.
 * Write sends a whole command at once, while Read fills only the last slot of the caller's array
 * with one byte; the reader's RecvCmd grows that array by one after each byte until it ends in CR
 * LF. Exceptions from opening, closing, writing or reading the port are caught and returned as
 * error codes.
 */
using System;

using System.IO.Ports;

namespace Dalsavan.RFID.LF
{
	/// <summary>
	/// The Transport class provides transport communication
	/// </summary>
	class Transport
	{
		#region Declaration
		int _iCom;
		int _iSpeed;
		int _iDataBits;
		int _iParity;
		int _iStopBits;
		private SerialPort _clsSerialPort;

		#endregion

		#region Constructor
		public Transport()
		{
			_iCom = 1;
			_iSpeed = 9600;
			_iDataBits = 8;
			_iParity = 0;
			_iStopBits = 1;
		}
		public Transport(int nCom, int nSpeed, int nDataBits, int nParity, int nStopBits)
		{
			_iCom = nCom;
			_iSpeed = nSpeed;
			_iDataBits = nDataBits;
			_iParity = nParity;
			_iStopBits = nStopBits;
		}
		#endregion

		public EERROR Open()
		{
			EERROR bRet = EERROR.ER_OK;

			_clsSerialPort = new SerialPort();
			
			String strPort = "";
			// Ports 1 to 9 get the "COMn:" form, so 3 gives "COM3:"; higher numbers get the
			// "$device\COMn" form.
			if (_iCom <= 9)
			{
				strPort = "COM" + _iCom.ToString() + ":";
			}
			else
			{
				strPort = "$device\\COM" + _iCom.ToString();
			}

			_clsSerialPort.PortName	= strPort;		
			_clsSerialPort.BaudRate	= _iSpeed;

			// Parity codes 0, 1 and 2 map to None, Even and Odd; any other value leaves the new
			// port's default parity.
			switch ( _iParity )
			{
				case 0 : _clsSerialPort.Parity = Parity.None;  break;
				case 1 : _clsSerialPort.Parity = Parity.Even;  break;
				case 2 : _clsSerialPort.Parity = Parity.Odd;   break;
				
			}
			_clsSerialPort.DataBits = _iDataBits;
			switch ( _iStopBits )
			{
				case 0 :  _clsSerialPort.StopBits = StopBits.None; break;
				case 1 :  _clsSerialPort.StopBits = StopBits.One;  break;
				case 2 :  _clsSerialPort.StopBits = StopBits.Two;  break;
			}
			// Each read attempt waits at most 100 ms, so a retry count of 10 bounds the wait for
			// one byte to about a second.
			_clsSerialPort.ReadTimeout	= 100;
			_clsSerialPort.WriteTimeout = 100;

			try
			{
				_clsSerialPort.Open();
			}
			catch (System.Exception)
			{
				bRet = EERROR.ER_OPEN;
			}
			return bRet;
		}

		public EERROR Close()
		{
			EERROR bRet = EERROR.ER_OK;
			if ( _clsSerialPort != null && _clsSerialPort.IsOpen==true)
			{
				try 
				{
					_clsSerialPort.Close();
				}
				catch (System.Exception)
				{
					bRet = EERROR.ER_UNKNOWN;
				}
			}
			return bRet;
		}

		public EERROR Write(byte[] arrData)
		{
			EERROR bRet = EERROR.ER_OPEN;
			if ( _clsSerialPort != null && _clsSerialPort.IsOpen==true)
			{
				try
				{
					_clsSerialPort.Write(arrData, 0, arrData.Length);
					bRet = EERROR.ER_OK;
				}
				catch (System.Exception)
				{
					bRet = EERROR.ER_WRITE;
				}
			}
			return bRet;
		}

		public EERROR Read(ref Byte[] arrRead, uint nRetry)
		{
			EERROR bRet = EERROR.ER_OPEN;
			if (_clsSerialPort != null && _clsSerialPort.IsOpen == true)
			{
				// Only an exception, such as a read timeout, uses up a retry; if nRetry is 0 the
				// loop is skipped and ER_OPEN is returned even on an open port.
				while (nRetry > 0)
				{
					try
					{
                       
						_clsSerialPort.Read(arrRead, arrRead.Length-1, 1 );
						
						bRet = EERROR.ER_OK;
					}
					catch (System.Exception)
					{
						--nRetry;
						bRet = EERROR.ER_READ;
					}
					if (bRet == EERROR.ER_OK)
						break;
				}
			}
			return bRet;
		}

		public void SetOption( int nCom)
		{
			SetOption(nCom, 9600, 8, 0, 1);
		}
		public void SetOption(int nCom, int nSpeed, int nDataBits, int nParity, int nStopBits)
		{
			_iCom = nCom;
			_iSpeed = nSpeed;
			_iDataBits = nDataBits;
			_iParity = nParity;
			_iStopBits = nStopBits;
		}
	}
}
