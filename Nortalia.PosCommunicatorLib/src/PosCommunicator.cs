/*
 * Runs purchase and refund requests against a payment terminal on a serial port. Each send method
 * frames an ASCII body between 0x10 0x02 and 0x03 0x10, writes it, and reads one framed reply with
 * ReadResponse. ParseResponse then stores the reply's tagged fields in instance fields, and the
 * caller reads them straight afterwards. The terminal gets a '1' or '0' acknowledgement frame, the
 * port is closed, and the action code is mapped to a CommandResult and a Bank or Market type.
 * Because the reply fields live on the instance, two commands running at once on one object would
 * overwrite each other's values.
 */
using System;
using System.Text;
using System.IO.Ports;

namespace Nortalia.PosCommunicatorLib
{
	public class PosCommunicator
	{
		private COMPort port;

		public COMPort Port
		{
			get { return port; }
			set { port = value; }
		}

		/// <summary>
		/// These hold values from the last parsed reply; ParseResponse resets them first, so a reply
		/// missing a field never reuses the previous command's value.
		/// </summary>
		private string msgNum = "";
		private string refNum = "";
		private string dateTime = "";
		/// <summary>
		/// Reset to "-1" so a reply without field 39 parses as -1, which falls through to the Bank
		/// branch and returns NOK.
		/// </summary>
		private string errCode = "-1";

		public PosCommunicator(COMPort comPort)
		{
			this.port = comPort;
			this.timeout = 90;
		}

		/// <summary>
		/// Read timeout in seconds, starting at 90. The setter ignores zero and negative values and
		/// keeps the previous value.
		/// </summary>
		private int timeout;
		public int Timeout
		{
			get { return timeout; }
			set
			{
				if (value > 0)
				{
					this.timeout = value;
				}
			}
		}


		/// <summary>
		/// Sends a purchase for amount. transResult is filled from the reply, and the returned
		/// value tells whether the exchange worked and whether the terminal approved.
		/// </summary>
		public CommandResult SendPurchaseCommand(int amount,out TransactionResult transResult)
		{
			transResult = new TransactionResult();
			try
			{
				// The amount is left-padded to 12 digits, so 1500 gives 000000001500. The leading
				// 0042 is the count of characters after it (30 fixed plus 12), and the trailing
				// 0012 is the width of the appended amount, so changing the width means changing
				// both.
				string pktBody = "0042000200031000060000000004100012"+ (amount.ToString().PadLeft(12,'0')).Substring(0,12);

				byte[] body = Encoding.ASCII.GetBytes(pktBody);

				// The four extra bytes hold the 0x10 0x02 start marker and the 0x03 0x10 end
				// marker, which ReadResponse and SendSuccessORError use too.
				byte[] packet = new byte[body.Length + 4];
				packet[0] = 0x10;
				packet[1] = 2;
				packet[packet.Length - 2] = 3;
				packet[packet.Length - 1] = 0x10;
				Array.Copy(body, 0, packet, 2, body.Length);


				SerialPort serialPort = null;
				try
				{
					// A new port is opened for each command and addressed by the enum member's
					// name, for example COM3.
					serialPort = new SerialPort(port.ToString());
					serialPort.BaudRate = 115200;
					serialPort.DataBits = 8;
					// Timeout is in seconds and ReadTimeout is in milliseconds. A ReadByte that
					// waits longer throws, and ReadResponse turns that into null.
					serialPort.ReadTimeout = timeout*1000;
					serialPort.Parity = Parity.None;
					
					try
					{
						serialPort.Open();
						serialPort.Write(packet, 0, packet.Length);
					}
					catch
					{
						return CommandResult.SerialPortError;
					}


					// Null means no valid frame arrived in time, so the terminal is sent a '0'
					// before the port closes.
					byte[] response = ReadResponse(serialPort);
					if (response == null)
					{
						SendSuccessORError(serialPort, false);
						serialPort.Close();
						return CommandResult.SerialPortError;
					}

					// A reply whose fields don't add up exactly to the frame length is rejected
					// here.
					bool ret = ParseResponse(response);
					if (!ret)
					{
						SendSuccessORError(serialPort, false);
						serialPort.Close();
						return CommandResult.UnknownError;
					}

					try
					{
						// Only a non-numeric field 39 ends up in the catch below.
						transResult.P39_ActionCode = int.Parse(errCode);
					}
					catch
					{
						SendSuccessORError(serialPort, false);
						serialPort.Close();
						return CommandResult.UnknownError;
					}


					try
					{
						// Field 12 is read as yymmddhhmmss, two digits each, with 2000 added to
						// the year. A bad date is swallowed by the empty catch, but it also skips
						// the msgNum and refNum copies below, because they share this try.
						if (dateTime != "")
						{
							int year = int.Parse(dateTime.Substring(0, 2)) + 2000;
							int month = int.Parse(dateTime.Substring(2, 2));
							int day = int.Parse(dateTime.Substring(4, 2));
							int hour = int.Parse(dateTime.Substring(6, 2));
							int minute = int.Parse(dateTime.Substring(8, 2));
							int second = int.Parse(dateTime.Substring(10, 2));
							transResult.P12_LocalTransactionDateAndTime = new DateTime(year, month, day, hour, minute, second);
						}
						
						if (msgNum != "")
						{
							transResult.P11_SystemTraceAuditNumber = msgNum;
						}
						if (refNum != "")
						{
							transResult.P37_RetrievalReferenceNumber = refNum;
						}
						

					}
					catch
					{

					}

					// The '1' is sent whenever the reply parsed, whatever its action code.
					SendSuccessORError(serialPort, true);
					serialPort.Close();
				}
				catch
				{
					// Reached when anything in the exchange throws, including an index past the
					// end of a truncated reply inside ParseResponse, so those cases surface as
					// SerialPortError. The inner try absorbs the write failing on a null or closed
					// port.
					try
					{
						try
						{
							SendSuccessORError(serialPort, false);
						}
						catch
						{}

						if (serialPort != null)
						{
							serialPort.Close();
						}
					}
					catch
					{

					}
					return CommandResult.SerialPortError;
				}
			}
			catch
			{
				return CommandResult.UnknownError;
			}


			// Codes -100 to -105 are failures reported by the terminal: the action code, date and
			// type are cleared, but the audit and reference numbers may stay set.
			switch (transResult.P39_ActionCode)
			{
				case -100:
					transResult.P39_ActionCode = null;
					transResult.P12_LocalTransactionDateAndTime = null;
					transResult.Type = null;
					return CommandResult.UnknownError;
				case -101:
					transResult.P39_ActionCode = null;
					transResult.P12_LocalTransactionDateAndTime = null;
					transResult.Type = null;
					return CommandResult.ModemError;
				case -102:
					transResult.P39_ActionCode = null;
					transResult.P12_LocalTransactionDateAndTime = null;
					transResult.Type = null;
					return CommandResult.EthernetError;
				case -103:
					transResult.P39_ActionCode = null;
					transResult.P12_LocalTransactionDateAndTime = null;
					transResult.Type = null;
					return CommandResult.CanceledByUser;
				case -104:
					transResult.P39_ActionCode = null;
					transResult.P12_LocalTransactionDateAndTime = null;
					transResult.Type = null;
					return CommandResult.CardError;
				case -105:
					transResult.P39_ActionCode = null;
					transResult.P12_LocalTransactionDateAndTime = null;
					transResult.Type = null;
					return CommandResult.SettingsError;
			}
			
			// Codes above 99 are Market codes offset by 100, except 300, which is kept: 105
			// becomes 5, 100 becomes 0, and 300 stays 300. Everything else is Bank, with -300
			// turned into 300, so 300 can mean either type and Type tells them apart.
			if ((transResult.P39_ActionCode > 99) && (transResult.P39_ActionCode != null))
			{
				if (transResult.P39_ActionCode != 300)
				{
					transResult.P39_ActionCode -= 100;
				}

				transResult.Type = transType.Market;
			}
			else
			{
				if ((transResult.P39_ActionCode == -300) && (transResult.P39_ActionCode != null))
				{
					transResult.P39_ActionCode = 300;
				}
				transResult.Type = transType.Bank;
			}
			
			// Returns Ok only when the normalized code is 0. Any other code, including -1 for a
			// missing field 39, returns NOK with transResult still filled.
			if ((transResult.P39_ActionCode != 0) || (transResult.P39_ActionCode == null))
			{
				return CommandResult.NOK;
			}
			return CommandResult.Ok;
			
		}


		/// <summary>
		/// Follows the same exchange as SendPurchaseCommand, but the body carries msgNum, the
		/// number of the transaction to refund, plus an optional POS password. Inside this method
		/// the parameter msgNum shadows the field, so the reply's field 11 has to be read as
		/// this.msgNum.
		/// </summary>
		public CommandResult SendRefundCommand(int msgNum, string POSPass, out TransactionResult transResult)
		{
			transResult = new TransactionResult();
			try
			{

				// A null or empty password is left out. Otherwise it is fitted to 4 characters:
				// "12" gives "0012" and "123456" gives "1234".
				string posPass = (POSPass == null || POSPass == "") ? null : (POSPass.PadLeft(4, '0')).Substring(0, 4);

				string pktBody = "";
				if (posPass == null)
				{
					// The 0042 prefix covers 30 fixed characters plus 12 digits. With a password
					// it becomes 0047, and the last field's width goes from 0012 to 0017 to add
					// the '$' and the 4 password characters.
					pktBody = "0042000200031000062000000048030012" + (msgNum.ToString().PadLeft(12, '0')).Substring(0, 12);
				}
				else
				{
					pktBody = "0047000200031000062000000048030017" + (msgNum.ToString().PadLeft(12, '0')).Substring(0, 12) + "$"+posPass;
				}

				byte[] body = Encoding.ASCII.GetBytes(pktBody);





				byte[] packet = new byte[body.Length + 4];
				packet[0] = 0x10;
				packet[1] = 2;
				packet[packet.Length - 2] = 3;
				packet[packet.Length - 1] = 0x10;
				Array.Copy(body, 0, packet, 2, body.Length);




				SerialPort serialPort = null;
				try
				{
					serialPort = new SerialPort(port.ToString());
					serialPort.BaudRate = 115200;
					serialPort.DataBits = 8;
					serialPort.ReadTimeout = timeout*1000;
					serialPort.Parity = Parity.None;

					try
					{
						serialPort.Open();
						serialPort.Write(packet, 0, packet.Length);
					}
					catch
					{
						return CommandResult.SerialPortError;
					}

					byte[] response = ReadResponse(serialPort);
					if (response == null)
					{
						SendSuccessORError(serialPort, false);
						serialPort.Close();
						return CommandResult.SerialPortError;
					}

					bool ret = ParseResponse(response);
					if (!ret)
					{
						SendSuccessORError(serialPort, false);
						serialPort.Close();
						return CommandResult.UnknownError;
					}

					try
					{
						transResult.P39_ActionCode = int.Parse(errCode);
					}
					catch
					{
						SendSuccessORError(serialPort, false);
						serialPort.Close();
						return CommandResult.UnknownError;
					}


					try
					{
						if (dateTime != "")
						{
							int year = int.Parse(dateTime.Substring(0, 2)) + 2000;
							int month = int.Parse(dateTime.Substring(2, 2));
							int day = int.Parse(dateTime.Substring(4, 2));
							int hour = int.Parse(dateTime.Substring(6, 2));
							int minute = int.Parse(dateTime.Substring(8, 2));
							int second = int.Parse(dateTime.Substring(10, 2));
							transResult.P12_LocalTransactionDateAndTime = new DateTime(year, month, day, hour, minute, second);
						}
						if (this.msgNum != "")
						{
							transResult.P11_SystemTraceAuditNumber = this.msgNum;
						}
						if (refNum != "")
						{
							transResult.P37_RetrievalReferenceNumber = refNum;
						}

					}
					catch
					{

					}


					SendSuccessORError(serialPort, true);
					serialPort.Close();
				}
				catch
				{
					try
					{
						try
						{
							SendSuccessORError(serialPort, false);
						}
						catch
						{

						}
						if (serialPort != null)
						{
							serialPort.Close();
						}
					}
					catch
					{

					}
					return CommandResult.SerialPortError;
				}
			}
			catch
			{
				return CommandResult.UnknownError;
			}


			// Uses the same action code mapping as SendPurchaseCommand.
			switch (transResult.P39_ActionCode)
			{
				case -100:
					transResult.P39_ActionCode = null;
					transResult.P12_LocalTransactionDateAndTime = null;
					transResult.Type = null;
					return CommandResult.UnknownError;
				case -101:
					transResult.P39_ActionCode = null;
					transResult.P12_LocalTransactionDateAndTime = null;
					transResult.Type = null;
					return CommandResult.ModemError;
				case -102:
					transResult.P39_ActionCode = null;
					transResult.P12_LocalTransactionDateAndTime = null;
					transResult.Type = null;
					return CommandResult.EthernetError;
				case -103:
					transResult.P39_ActionCode = null;
					transResult.P12_LocalTransactionDateAndTime = null;
					transResult.Type = null;
					return CommandResult.CanceledByUser;
				case -104:
					transResult.P39_ActionCode = null;
					transResult.P12_LocalTransactionDateAndTime = null;
					transResult.Type = null;
					return CommandResult.CardError;
				case -105:
					transResult.P39_ActionCode = null;
					transResult.P12_LocalTransactionDateAndTime = null;
					transResult.Type = null;
					return CommandResult.SettingsError;
			}

			if ((transResult.P39_ActionCode > 99) && (transResult.P39_ActionCode != null))
			{
				if (transResult.P39_ActionCode != 300)
				{
					transResult.P39_ActionCode -= 100;
				}

				transResult.Type = transType.Market;
			}
			else
			{
				if ((transResult.P39_ActionCode == -300) && (transResult.P39_ActionCode != null))
				{
					transResult.P39_ActionCode = 300;
				}
				transResult.Type = transType.Bank;
			}

			if ((transResult.P39_ActionCode != 0) || (transResult.P39_ActionCode == null))
			{
				return CommandResult.NOK;
			}
			return CommandResult.Ok;

		}



		/// <summary>
		/// Does no I/O and always returns Ok.
		/// </summary>
		private CommandResult SendStateCommand()
		{
			return CommandResult.Ok;
		}


		/// <summary>
		/// Sends '1' for success or '0' for failure between the usual start and end markers. It
		/// throws if the port is null or not open, so callers inside catch blocks wrap it.
		/// </summary>
		private void SendSuccessORError(SerialPort serialPort, bool success)
		{
			byte[] packet = new byte[5] { 0x10, 2, (success ? (byte)'1' : (byte)'0'), 3, 0x10 };
			serialPort.Write(packet, 0, 5);
		}

		/// <summary>
		/// Reads one frame and returns it without the four marker bytes: the 4 ASCII length digits
		/// followed by that many body bytes. A wrong marker, a non-digit length, a timeout or any
		/// exception gives null.
		/// </summary>
		private byte[] ReadResponse(SerialPort serialPort)
		{
			try
			{
				byte b = (byte)serialPort.ReadByte();
				if (b != 0x10)
				{
					return null;
				}
				b = (byte)serialPort.ReadByte();
				if (b != 0x02)
				{
					return null;
				}

				// Holds up to 2100 bytes, so a declared length above 2096 runs past the end, and
				// the catch turns the resulting exception into null.
				byte[] buff = new byte[2100];

				// count starts large only so the loop keeps going until the fourth digit sets the
				// real length. For example, 0042 gives count 42, so i stops at 46 and 46 bytes are
				// returned.
				int count = 2000;
				int i = 0;
				int bodyLen = 0;

				for (i = 0; i < count + 4; i++)
				{
					buff[i] = (byte)serialPort.ReadByte();

					if (i < 4)
					{
						if (!char.IsDigit((char)buff[i]))
						{
							return null;
						}

						bodyLen = bodyLen * 10 + (buff[i] - 48);

						if (i == 3)
						{
							count = bodyLen;
						}
					}
				}
				b = (byte)serialPort.ReadByte();
				if (b != 0x03)
				{
					return null;
				}
				b = (byte)serialPort.ReadByte();
				if (b != 0x10)
				{
					return null;
				}

				byte[] ret = new byte[i];
				Array.Copy(buff, 0, ret, 0, i);

				return ret;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Parses the 4 ASCII digits at index, so "0012" gives 12, or returns -1 if any of them is
		/// not a digit. Reading past the end of the array throws.
		/// </summary>
		private int ReadInt(byte[] data, int index)
		{
			int ret = 0;
			for (int i = 0; i < 4; i++)
			{
				if (!char.IsDigit((char)data[i + index]))
				{
					return -1;
				}
				ret = ret * 10 + (data[index + i] - 48);
			}
			return ret;
		}


		/// <summary>
		/// After the 4-digit total length, a reply holds a 4-digit field count, then for each field
		/// a 4-digit id, a 4-digit length and that many ASCII characters. Field 38 and unknown ids
		/// are skipped, and a repeated id keeps its last value.
		/// </summary>
		private bool ParseResponse(byte[] responseData)
		{
			msgNum = "";
			refNum = "";
			dateTime = "";
			errCode = "-1";
			int psn = 4;
			if (psn + 4 > responseData.Length)
			{
				return false;
			}
			int count = ReadInt(responseData, psn);
			if (count == -1)
			{
				return false;
			}


			psn += 4;
			for (int i = 0; i < count; i++)
			{
				int field = ReadInt(responseData, psn);
				if (field == -1)
				{
					return false;
				}
				psn += 4;
				int len = ReadInt(responseData, psn);
				if (len == -1)
				{
					return false;
				}
				psn += 4;
				string val = Encoding.ASCII.GetString(responseData, psn, len);
				psn += len;

				switch (field)
				{
					case 38:
						break;
					case 11:
						msgNum = val;
						break;
					case 12:
						dateTime = val;
						break;
					case 37:
						refNum = val;
						break;
					case 39:
						errCode = val;
						break;
					default:
						break;
				}
			}
			// Leftover bytes after the last field make the reply invalid.
			if (psn != responseData.Length)
			{
				return false;
			}
			return true;

		}

	}

	/// <summary>
	/// NOK means the terminal answered with a nonzero action code. The other non-Ok values mean
	/// there is no usable action code.
	/// </summary>
	public enum CommandResult
	{
		Ok = 0,
		NOK = 1,
		UnknownError = 2,
		SerialPortError = 3,
		ModemError = 4,
		EthernetError = 5,
		CanceledByUser = 6,
		CardError = 7,
		SettingsError = 8
	}

}
