/*
 * Drives a payment pinpad over the base PinPad transport. Public methods build TLV or raw byte
 * payloads and send them as sub-commands of two command groups: one for transactions and data
 * queries, and one for a relayed internet link. Device events arrive through three handlers wired
 * in the constructor. Transaction results are enriched with receipt tags and raised as events.
 * Internet requests make the host open, feed or close a plain or SSL socket and push its incoming
 * bytes back in MTU-sized chunks. EMV status codes are mapped to UI messages. ConnectAsync should
 * run first, because it reads the MTU and caches the header tags that later replace matching tags
 * in receipt and report results. Starting a transaction always ends the previous one first, then
 * arms a ten-minute timer that ends it if no completion event stops the timer.
 */
using WelroNor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using Sybedor;
using Sybedor.Communication;
using System.Linq.Expressions;

namespace WelroNor
{
	public class SybedorPay:PinPad
	{
		/// <summary>
		/// Command group bytes passed to sendCommandAsync: the first carries transaction and query
		/// sub-commands through BoricaCommandAsync, the second the internet relay sub-commands
		/// through BoricaInetCommandAsync.
		/// </summary>
		public static int BORICA_COMMAND = 0x3D;
		public static int BORICA_INET_COMMAND = 0x40;
		/// <summary>
		/// The data handler writes to the SSL socket when it is set and otherwise to the simple
		/// one; SocketDisconnect closes and clears both.
		/// </summary>
		SecureSocket sslsocket = null;
		SimpleSocket simplesocket = null;
		/// <summary>
		/// Read by ConnectAsync with command 0x37. While it holds tags, ReplaceTags puts them in
		/// place of the headerTagIDs tags in receipt and report results; while it is null or empty,
		/// results pass through unchanged.
		/// </summary>
		List<TLV> HeaderTags = null;
		public delegate void OnTransactionCompleteEventHandler(TLV[] data);
		public delegate void OnApplicationSelectionEventHandler(string[] data);
		public delegate void OnIntermediateTransactionCompleteEventHandler(TLV[] data);
		public delegate void OnSendLogDataEventHandler(TLV[] data);
		public delegate void ОnTransactionStatusMessageEventHandler(EMVUIStatusMessage message);
		public event OnTransactionCompleteEventHandler OnTransactionComplete;
		public event OnApplicationSelectionEventHandler OnApplicationSelection;
		public event OnIntermediateTransactionCompleteEventHandler OnIntermediateTransactionComplete;
		public event OnSendLogDataEventHandler OnSendLogData;
		public event ОnTransactionStatusMessageEventHandler ОnTransactionStatusMessage;
		/// <summary>
		/// Set by StartTransactionAsync and appended as tag DF10 to the completion tags, so
		/// completion listeners see which kind of transaction finished.
		/// </summary>
		private BORICA_TRANSACTION_TYPE lastTransactionType;

		/// <summary>
		/// Subscribes the three device event handlers at construction, so events are handled even
		/// before ConnectAsync has run.
		/// </summary>
		public SybedorPay(DTBaseComm port) : base(port)
		{
			onBoricaData += Borica_onBoricaData;
			onBoricaInternetData += Borica_onBoricaInternetData;
			onEMVData += SybedorPay_onEMVData;
		}

		/// <summary>
		/// Socket types read from byte 2 of an open request; only the TCP-SSL value selects
		/// SecureSocket, and every other value gets a SimpleSocket.
		/// </summary>
		public const int SOCKET_TYPE_TCP = 1;
		public const int SOCKET_TYPE_UDP = 2;
		public const int SOCKET_TYPE_TCP_SSL = 3;
		public const int SOCKET_TYPE_UDP_SSL = 4;

		/// <summary>
		/// Completion codes of tag DF12; a reversal marks a hanging transaction.
		/// </summary>
		public enum EXTERNAL_COMPLETION_CODES
		{
			EXTERNAL_COMPLETION_REVERSAL = 1,
		}

		/// <summary>
		/// Signature results of tag DF23.
		/// </summary>
		public enum SignatureResult
		{
			OK_CLIENT_SIGN = 1,
			OK_MERCHANT_COPY_SIGN = 2,
		}

		/// <summary>
		/// Tag numbers used by the build helpers at the end of the class when they encode a
		/// transaction request.
		/// </summary>
		private const int TAG_9A_TRANSACTION_DATE = 0x9A;
		private const int TAG_9F21_TRANSACTION_TIME = 0x9F21;
		private const int TAG_81_AMOUNT_AUTHORIZED_BINARY = 0x81;
		private const int TAG_9F04_AMOUNT_OTHER_BINARY = 0x9F04;
		private const int TAG_DF01_TRANSACTION_REFERENCE_NUMBER = 0xDF01;
		private const int TAG_DF02_TRANSACTION_AUTHORIZATION_NUMBER = 0xDF02;
		private const int TAG_DF63_SERVICE = 0xDF63;
		
		/// <summary>
		/// One-shot guard armed by StartTransactionAsync and disposed by StopTransactionTimer; it
		/// is null while no transaction is pending.
		/// </summary>
		private Timer TransactionTimer = null;
		/// <summary>
		/// Largest chunk sent per relay command. It is 1024 until ConnectAsync reads the device
		/// value, and it is also reported to the pinpad when a socket opens.
		/// </summary>
		private int mtu = 1024;
		/// <summary>
		/// The MTU is read before connected is checked, so a failure there propagates out of
		/// ConnectAsync. Loading header tags is best effort: any exception is swallowed, and the
		/// connection still counts as made.
		/// </summary>
		public override async Task ConnectAsync()
		{
			await base.ConnectAsync();

			mtu = await getMaxMTU();

			if (connected)
			{
				try
				{
					byte[] d = await BoricaCommandAsync(0x37, new byte[1]);
					HeaderTags = new List<TLV>();
					HeaderTags.AddRange(TLV.decodeTags(d));
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// The reply's first two bytes are the MTU, big-endian: for example, 0x04 0x00 gives 1024.
		/// </summary>
		private async Task<int> getMaxMTU()
		{
			byte[] data = await BoricaInetCommandAsync(0x03, null);
			return (data[0] << 8) | data[1];
		}

		/// <summary>
		/// Get basic info
		/// </summary>
		/// <returns></returns>
		public async Task<PinPadInfo> GetPinPadInfoAsync()
		{
			byte[] data = await BoricaCommandAsync(0x06, null);
			PinPadInfo pinPadInfo = new PinPadInfo
			{
				/** Model name of PinPad */
				ModelName = GetString(data, 0, 20),
				/** Serial Number of PinPad */
				SerialNumber = GetString(data, 20, 10)
			};
			int ver = ((data[30] << 24) | (data[31] << 16) | (data[32] << 8) | data[33]);
			pinPadInfo.FirmwareVersion = Ver2String(ver);
			pinPadInfo.TerminalID = GetString(data, 34, 8);
			pinPadInfo.Menu = (TerminalMenu)data[42];
			return pinPadInfo;
		}
		
		/// <summary>
		/// The first byte selects the event and the rest is TLV data: 0x01 completion, 0x02
		/// intermediate result, 0x10 log data, 0x3F application selection. Because the handler is
		/// async void, exceptions from its awaits are not returned to the code that raised the
		/// event.
		/// </summary>
		private async void Borica_onBoricaData(byte[] data)
		{
			if (data[0] == 0x01)
			{
				// The terminal has finished, so the ten-minute guard is no longer needed.
				StopTransactionTimer();
				// Receipt tags come first and event tags after them, then DF10 with the last
				// transaction type. A consumer that takes the last match of a tag therefore sees
				// the event's value rather than the receipt's.
				if (OnTransactionComplete != null)
				{
					// This extra device query runs only when someone listens for completion.
					TLV[] tags = await GetReceiptTags_AllAsync();
					List<TLV> ltags = new List<TLV>();
					TLV[] eventTags = TLV.decodeTags(data, 1, data.Length - 1);
					if (tags != null)
					{
						ltags.AddRange(tags);
					}
					if (eventTags != null)
					{
						ltags.AddRange(eventTags);
					}
					ltags.Add(TLV.tlvWithInt(0xDF10, (int)lastTransactionType, 2));
					OnTransactionComplete(ltags.ToArray());
				}
			}
			else if (data[0] == 0x02)
			{
				// Intermediate and log events skip the event byte and pass the decoded TLV list
				// straight to their listener; with no listener they are dropped.
				if (OnIntermediateTransactionComplete != null)
				{
					TLV[] tags = TLV.decodeTags(Utils.SubArray(data, 1, data.Length - 1));
					OnIntermediateTransactionComplete(tags);
				}
			}
			else if (data[0] == 0x10)
			{
				if (OnSendLogData != null)
				{
					TLV[] tags = TLV.decodeTags(Utils.SubArray(data, 1, data.Length - 1));
					OnSendLogData(tags);
				}
			}
			else if (data[0] == 0x3F)
			{
				// Every DFC101 tag is a candidate application name, kept in order. With no
				// listener, the first application (index 0) is chosen at once. With a listener,
				// nothing is sent here and the choice is left to SendChipApplicationAsync.
				TLV[] tags = TLV.decodeTags(data, 1, data.Length - 1);
				List<String> appNames = new List<string>();
				foreach (TLV tag in tags)
				{
					if (tag.tag == 0xDFC101)
					{
						appNames.Add(tag.StringValue);
					}
				}
				if (OnApplicationSelection != null)
				{
					OnApplicationSelection(appNames.ToArray());
				}
				else
				{
					await SendChipApplicationAsync(0);
				}
			}
		}

		private async void Borica_onBoricaInternetData(byte[] data)
		{
			// Index starts past the event byte. For an open request byte 1 is skipped, byte 2 is
			// the socket type, then come four IP octets, a big-endian port and a big-endian
			// timeout; for example, port bytes 0x01 0xBB give 443.
			int index = 1;
			if (data[0] == 0x01)
			{
				/** borica wants to open connection */
				Log("InternetEvent: open socket");
				index += 1;
				int socketType = data[index++];
				String ip = data[index].ToString() + "." + data[index + 1].ToString() + "." + data[index + 2].ToString() + "." + data[index + 3].ToString();
				index += 4;
				int port = ((data[index] << 8) | data[index + 1]);
				index += 2;
				int timeout = (data[index] << 8 | data[index + 1]);
				index += 2;
				// Both socket kinds route received data and close notifications to the same two
				// handlers.
				if (socketType == SOCKET_TYPE_TCP_SSL)
				{
					sslsocket = new SecureSocket();
					sslsocket.OnSocketData += Socket_OnSocketData;
					sslsocket.OnSocketClosed += Socket_OnSocketClosed;
				}
				else
				{
					simplesocket = new SimpleSocket();
					simplesocket.OnSocketData += Socket_OnSocketData;
					simplesocket.OnSocketClosed += Socket_OnSocketClosed;
				}
				try
				{
					// The reply to the pinpad is sub-command 0x02 with the event byte 0x01 echoed,
					// followed by 0x00 and the MTU in big-endian on success, or by 0x01 on
					// failure.
					if (sslsocket != null)
					{
						sslsocket.Connect(ip, port, "");
					}
					else
					{
						simplesocket.Connect(ip, port, "");
					}
					/** let borica know that connection was accepted */
					await BoricaInetCommandAsync(0x02, new byte[] { 0x01, 0x00, (byte)(mtu >> 8), (byte)mtu });
				}
				catch
				{
					/** let borica know that connection was rejected */
					try
					{
						await BoricaInetCommandAsync(0x02, new byte[] { 0x01, 0x01 });
					}
					catch
					{
					}
					// SocketDisconnect closes the socket, whether it failed to connect or the
					// acceptance could not be sent, before both references are cleared.
					SocketDisconnect();
					sslsocket = null;
					simplesocket = null;
				}
			}
			else if (data[0] == 0x02)
			{
				/** borica wants to close connection */
				Log("InternetEvent: close socket");
				// The socket is closed before the acknowledgement is sent, and a failed
				// acknowledgement is ignored, since the pinpad itself asked for the close.
				SocketDisconnect();
				try
				{
					await BoricaInetCommandAsync(0x02, new byte[] { 0x02, 0x00 });
				}
				catch
				{
				}
			}
			else if (data[0] == 0x03)
			{
				/** borica wants to send data */
				Log("InternetEvent: data");
				// The payload to forward starts at byte 2. The acknowledgement echoes 0x03 with
				// 0x00 for a completed write or 0x01 when the write threw.
				byte result = 0x00;
				try
				{
					if (sslsocket != null)
					{
						sslsocket.Write(data, 2, data.Length - 2);
					}
					else
					{
						simplesocket.Write(data, 2, data.Length - 2);
					}
				}
				catch
				{
					/** the bank has closed the socket: let borica know that the data was not sent */
					result = 0x01;
				}
				try
				{
					await BoricaInetCommandAsync(0x02, new byte[] { 0x03, result });
				}
				catch
				{
				}
			}
		}

        /// <summary>
        /// Relays bytes received from the socket to the pinpad with sub-command 1, in chunks of at
        /// most mtu bytes. For example, 2500 bytes with an mtu of 1024 go as 1024, 1024 and 452.
        /// sent only advances after a chunk is accepted, so a retried chunk is resent whole.
        /// </summary>
        async Task WriteSocketData(byte[] data)
		{
			try
			{
				var t1 = Environment.TickCount + 30000;
				int sent = 0;
				while (sent < data.Length)
				{
					int toSend = Math.Min(mtu, data.Length - sent);
					try
					{
						await BoricaInetCommandAsync(1, Utils.SubArray(data, sent, toSend));
					}
					catch (PinpadException ex)
					{
						// A busy device aborts the whole write. The outer catch swallows it, so
						// the rest of the buffer is dropped. Any other pinpad error retries the
						// same chunk after 10 ms, for about 30 s in all.
						if (ex.errorCode == PPErrors.DT_PPAD_EDEVICE_BUSY || Environment.TickCount > t1)
						{
							throw;
						}
						Thread.Sleep(10);
						continue;
					}
					sent += toSend;
				}
			}
			catch
			{

			}
		}

		/// <summary>
		/// Blocks the socket's callback until WriteSocketData returns, which can take about 30 s
		/// when chunks keep failing.
		/// </summary>
		private void Socket_OnSocketData(byte[] data)
		{
			WriteSocketData(data).Wait();
		}

		/// <summary>
		/// A close from the remote side only releases the local sockets; nothing is reported to the
		/// pinpad here.
		/// </summary>
		private void Socket_OnSocketClosed()
		{
			SocketDisconnect();
		}

		/// <summary>
		/// Closes whichever sockets exist and nulls them, so a repeated call does nothing. The
		/// close event, the close request and a failed open all rely on this.
		/// </summary>
		private void SocketDisconnect()
		{
			if (sslsocket!=null)
			{
				sslsocket.Close();
				sslsocket = null;
			}
			if (simplesocket!=null)
			{
				simplesocket.Close();
				simplesocket = null;
			}
		}
		/// <summary>
		/// Only events whose first byte is 0x82 are handled. The status is a big-endian 16-bit
		/// number in bytes 4 and 5; for example, 0x00 0x16 gives 22, PROCESSING. Unlisted codes
		/// become NONE, and any exception, such as one from a short buffer or from a listener, is
		/// swallowed.
		/// </summary>
		private void SybedorPay_onEMVData(byte[] data)
		{
			if (data[0]==0x82)
			{
				if (ОnTransactionStatusMessage!=null)
				{
					try
					{
						int status = (data[4] << 8 | data[5]);
						EMVUIStatusMessage transactionStatusMessage;
						switch (status)
						{
							case 0:
								transactionStatusMessage = EMVUIStatusMessage.PAY_CL_UI_NOT_WORKING;
								break;
							case 3:
								transactionStatusMessage = EMVUIStatusMessage.PAY_CL_UI_APPROVED;
								break;
							case 7:
								transactionStatusMessage = EMVUIStatusMessage.PAY_CL_UI_DECLINED;
								break;
							case 9:
								transactionStatusMessage = EMVUIStatusMessage.PAY_CL_UI_ENTER_PIN;
								break;
							case 15:
								transactionStatusMessage = EMVUIStatusMessage.PAY_CL_UI_ERROR_PROCESSING;
								break;
							case 16:
								transactionStatusMessage = EMVUIStatusMessage.REMOVE_CARD;
								break;
							case 19:
								transactionStatusMessage = EMVUIStatusMessage.PAY_CL_UI_TRY_AGAIN;
								break;
							case 20:
								transactionStatusMessage = EMVUIStatusMessage.PAY_CL_UI_IDLE;
								break;
							case 21:
								transactionStatusMessage = EMVUIStatusMessage.PRESENT_CARD;
								break;
							case 22:
								transactionStatusMessage = EMVUIStatusMessage.PROCESSING;
								break;
							case 23:
								transactionStatusMessage = EMVUIStatusMessage.CARD_OK_REMOVE_CARD;
								break;
							case 24:
								transactionStatusMessage = EMVUIStatusMessage.TRY_OTHER_INTERFACE;
								break;
							case 25:
								transactionStatusMessage = EMVUIStatusMessage.PAY_CL_UI_CARD_COLLISION;
								break;
							case 26:
								transactionStatusMessage = EMVUIStatusMessage.PAY_CL_UI_SIGN_APPROVED;
								break;
							case 27:
								transactionStatusMessage = EMVUIStatusMessage.ONLINE_AUTHORIZATION;
								break;
							case 28:
								transactionStatusMessage = EMVUIStatusMessage.TRY_OTHER_CARD;
								break;
							case 29:
								transactionStatusMessage = EMVUIStatusMessage.INSERT_CARD;
								break;
							case 30:
								transactionStatusMessage = EMVUIStatusMessage.PAY_CL_UI_CLEAR_DISPLAY;
								break;
							case 32:
								transactionStatusMessage = EMVUIStatusMessage.SEE_PHONE;
								break;
							case 33:
								transactionStatusMessage = EMVUIStatusMessage.PRESENT_CARD_AGAIN;
								break;
							case 34:
								transactionStatusMessage = EMVUIStatusMessage.PAY_CL_UI_CARD_REMOVED;
								break;
							case 35:
								transactionStatusMessage = EMVUIStatusMessage.PAY_CL_UI_ENTER_PIN_SUCCESS;
								break;
							case 36:
								transactionStatusMessage = EMVUIStatusMessage.PAY_CL_UI_ENTER_PIN_BYPASS;
								break;
							case 37:
								transactionStatusMessage = EMVUIStatusMessage.PAY_CL_UI_PARTIAL_APPROVAL;
								break;
							case 240:
								transactionStatusMessage = EMVUIStatusMessage.USE_CHIP_READER;
								break;
							case 241:
								transactionStatusMessage = EMVUIStatusMessage.TRY_ANOTHER_CARD;
								break;
							case 255:
								transactionStatusMessage = EMVUIStatusMessage.PAY_CL_UI_NA;
								break;
							case 242:
								transactionStatusMessage = EMVUIStatusMessage.START_SELECTING_CHIP_APP;
								break;
							case 243:
								transactionStatusMessage = EMVUIStatusMessage.START_ENTERING_PIN;
								break;
							case 244:
								transactionStatusMessage = EMVUIStatusMessage.WRONG_PIN_ENTER_IT_AGAIN;
								break;
							case 245:
								transactionStatusMessage = EMVUIStatusMessage.ENTER_PIN_LAST_TRY;
								break;
							case 246:
								transactionStatusMessage = EMVUIStatusMessage.PIN_OK;
								break;
							case 247:
								transactionStatusMessage = EMVUIStatusMessage.PAY_CL_UI_VENDING_VOID_AUTH;
								break;
							default:
								transactionStatusMessage = EMVUIStatusMessage.NONE;
								break;
						}

						ОnTransactionStatusMessage(transactionStatusMessage);

					}
					catch
					{

					}
				}
			}
		}

		/// <summary>
		/// Tags that ReplaceTags removes from a device result before it appends the cached
		/// HeaderTags, so the cached values take their place.
		/// </summary>
		private ulong[] headerTagIDs = new ulong[] { 0xDF2A, 0xDF2B, 0xDF2C, 0xDF2D, 0xDF2E, 0xDF2F, 0xDF30, 0xDF31, 0xDF28, 0xDF29 };
		/// <summary>
		/// Keeps the remaining tags in their original order and puts the header tags at the end.
		/// Returns null when no header tags are cached, which is why both callers check HeaderTags
		/// before calling ToArray on the result.
		/// </summary>
		private List<TLV> ReplaceTags(TLV[] tags)
		{
			if (HeaderTags != null && HeaderTags.Count > 0)
			{
				List<TLV> tempTLV = tags.Where(t => !Utils.Contains(headerTagIDs, t.tag)).ToList();
				tempTLV.AddRange(HeaderTags);
				return tempTLV;
			}
			return null;
		}

		/// <summary>
		/// Requests every value of BORICA_TAGS in a single receipt query.
		/// </summary>
		public async Task<TLV[]> GetReceiptTags_AllAsync()
		{
			List<BORICA_TAGS> tempList = new List<BORICA_TAGS>();
			foreach (BORICA_TAGS tag in Enum.GetValues(typeof(BORICA_TAGS)))
				tempList.Add(tag);

			return await GetReceiptTags_AsTLVAsync(tempList.ToArray());
		}
		public async Task<TLV[]> GetReceiptTags_AsTLVAsync(BORICA_TAGS[] tags)
		{
			// The requested tag numbers are packed into a tag list for command 0x02. The reply is
			// decoded as TLV, and header tags are replaced when they are cached.
			byte[] tagsArray = TLV.makeTagList(Array.ConvertAll(tags, value => (ulong)value));
			TLV[] tlvs = TLV.decodeTags(await BoricaCommandAsync(0x02, tagsArray));
			if (HeaderTags != null && HeaderTags.Count > 0)
			{
				tlvs = ReplaceTags(tlvs).ToArray();
			}

			if (tlvs != null)
				DebugPrintTags(tags, tlvs, "GetReceiptTags");
			return tlvs;
		}

		private void DebugPrintTags(BORICA_TAGS[] requested, TLV[] tags, string message)
		{
		}

		//Helper Methods
		protected async Task<byte[]> BoricaCommandAsync(int command, byte[] data)
		{
			// Both helpers send a null payload as length 0 and wait 10 s for the reply.
			return await sendCommandAsync(BORICA_COMMAND, command, data, data != null ? data.Length : 0, 10 * 1000);
		}
		protected async Task<byte[]> BoricaInetCommandAsync(int command, byte[] data)
		{
			return await sendCommandAsync(BORICA_INET_COMMAND, command, data, data != null ? data.Length : 0, 10 * 1000);
		}
		private void Log(string text)
		{

		}

		/// <summary>
		/// The index is a position in the list raised by OnApplicationSelection and is sent as one
		/// byte, so values above 255 wrap.
		/// </summary>
		public async Task SendChipApplicationAsync(int index)
		{
			await BoricaCommandAsync(0x25, new byte[] { (byte)index });
		}

		/// <summary>
		/// Disposing stops a pending tick. Clearing the field lets the next StartTransactionAsync
		/// arm a fresh timer.
		/// </summary>
		private void StopTransactionTimer()
		{
			TransactionTimer?.Dispose();
			TransactionTimer = null;
		}

		public async Task PinPad_PingAsync()
		{
			await BoricaCommandAsync(0x00, null);
		}

		public async Task<DateTime> GetDateTimeAsync()
		{
			// Reply bytes are the year as an offset from 2000, then month, day, hour, minute and
			// second.
			byte[] data = await BoricaCommandAsync(0x07, null);
			return new DateTime(2000 + data[0], data[1], data[2], data[3], data[4], data[5]);
		}

		public async Task SetCurrentDateTimeAsync()
		{
			// Uses local time. rtcSetDateTime sends the same command 0x08 as SetDateTimeAsync but
			// passes no timeout, so the base's default applies.
			await rtcSetDateTime(DateTime.Now);
		}

		public async Task SetSystemMenuHiddenAsync(bool hide)
		{
			// Writes a raw TLV in command 0x1C: tag DF800E, length 1, value 1 to hide the menu or
			// 0 to show it.
			await BoricaCommandAsync(0x1C, new byte[] { 0xDF, 0x80, 0x0E, 0x01, (byte)(hide ? 1 : 0)});
		}

		public async Task<bool> GetIfSystemMenuIsHiddenAsync()
		{
			// Reads with the same command and payload 0x01. The last DF800E tag wins, and a
			// missing tag reads as not hidden.
			TLV[] tags = TLV.decodeTags(await BoricaCommandAsync(0x1C, new byte[] { 0x01 }));
			ulong intValue = 0;
			foreach (TLV tag in tags)
			{
				if (tag.tag == 0xDF800E)
				{
					intValue = tag.IntValue;
				}
			}
			return intValue !=0;
		}

		public async Task SetDateTimeAsync(DateTime date)
		{
			byte[] datebytes = new byte[6];
			// The year is stored as one byte offset from 2000, so years outside 2000 to 2255 wrap.
			datebytes[0] = (byte)(date.Year - 2000);
			datebytes[1] = (byte)date.Month;
			datebytes[2] = (byte)date.Day;
			datebytes[3] = (byte)date.Hour;
			datebytes[4] = (byte)date.Minute;
			datebytes[5] = (byte)date.Second;
			await BoricaCommandAsync(0x08, datebytes);
		}

		/// <summary>
		/// Start transaction
		/// </summary>
		/// <param name="transactionType"></param>
		/// <returns></returns>
		private async Task<byte[]> StartTransactionAsync(BORICA_TRANSACTION_TYPE transactionType, byte[] data)
		{
			// The type is recorded first, so the completion event reports it. The previous session
			// is ended next; if that end command throws, nothing is started and no timer is armed.
			// The payload is the type byte followed by the TLV data.
			lastTransactionType = transactionType;
			await EndTransactionAsync();

			List<byte> mdata = new List<byte>();
			mdata.Add((byte)transactionType);
			if (data != null)
			{
				mdata.AddRange(data);
			}
			// The timer is armed before the start command and stays armed if that command throws.
			// It fires once after 600000 ms.
			TransactionTimer = new Timer(TransactionTimer_Tick, null, 10 * 60 * 1000, Timeout.Infinite);
			return await BoricaCommandAsync(0x01, mdata.ToArray());
		}

		private async void TransactionTimer_Tick(object state)
		{
			// Nobody awaits the tick, so a failed end command is dropped here.
			try
			{
				await EndTransactionAsync();
			}
			catch
			{
			}
		}

		private async Task<byte[]> StartTransactionAsync(BORICA_TRANSACTION_TYPE transactionType, int amount, int amountOther, String code, String autorizationID, int tip, String refCode = "")
		{
			// Builds the TLV payload from amounts in hundredths and then delegates to the byte
			// overload.
			return await StartTransactionAsync(transactionType, buildTransaction(amount, amountOther, code, autorizationID, tip, refCode));
		}

		/// <summary>
		/// End current transaction
		/// </summary>
		/// <returns></returns>
		public async Task EndTransactionAsync()
		{
			// The relay status 0x03 0x00 is sent first and may fail silently. The end command 0x03
			// is not guarded, so its failure reaches the caller. This method also runs from the
			// timer tick and before every transaction start.
			StopTransactionTimer();
			try
			{
				await BoricaInetCommandAsync(0x02, new byte[] { 0x03, 0x00 });
			}
			catch
			{
			}
			await BoricaCommandAsync(0x03, null);
		}

        /// <summary>
		/// Start purchase transaction
		/// </summary>
		/// <returns></returns>
		public async Task StartPurchaseAsync(string amount)
        {
            // A minus sign or a blank amount is rejected with a message in the current language;
            // otherwise the amount goes through ConvertStringToInt.
            if (amount.Contains("-") || string.IsNullOrEmpty(amount.Trim())) 
            {
                if (Language.GetCurrentLanguage() == Language.LANG_ENGLISH) 
                {
                    throw new ArgumentException("Invalid amount");
                }
                else {
                    throw new ArgumentException("Невалиден параметър 'amount'");
                }
            }
            await StartTransactionAsync(BORICA_TRANSACTION_TYPE.PURCHASE, ConvertStringToInt(amount), 0, "", "", 0, "");
		}

		/// <summary>
		/// Start authorization transaction
		/// </summary>
		/// <returns></returns>
		public async Task StartAuthorizationAsync(string amount)
        {
            // The amount string becomes hundredths; for example, "12.5" becomes 1250.
            await StartTransactionAsync(BORICA_TRANSACTION_TYPE.AUTHORIZATION, ConvertStringToInt(amount), 0, "", "", 0, "");
		}

        /// <summary>
		/// Start purchase with code transaction
		/// </summary>
		/// <returns></returns>
		public async Task StartPurchaseCodeAsync(string amount, string referenceNumber, string authorizationCode)
        {
            // The reference number goes to DF01 and the authorization code to DF02, both encoded
            // as ASCII.
            await StartTransactionAsync(BORICA_TRANSACTION_TYPE.PURCHASE_CODE, ConvertStringToInt(amount), 0, referenceNumber, authorizationCode, 0, "");
		}

        /// <summary>
		/// Start purchase with reference transaction
		/// </summary>
		/// <returns></returns>
		public async Task StartPurchaseReferenceAsync(string amount, string referenceNumber)
        {
            if (amount.Contains("-"))
            {
                if (Language.GetCurrentLanguage() == Language.LANG_ENGLISH)
                {
                    throw new ArgumentException("Invalid amount");
                }
                else
                {
                    throw new ArgumentException("Невалиден параметър 'amount'");
                }
            }
            // Uses the same PURCHASE type as StartPurchaseAsync; the request differs only by the
            // DF03 reference tag.
            await StartTransactionAsync(BORICA_TRANSACTION_TYPE.PURCHASE, ConvertStringToInt(amount), 0, "", "", 0, referenceNumber);
		}

        /// <summary>
		/// Start refund transaction
		/// </summary>
		/// <returns></returns>
		public async Task StartRefundAsync(string amount, string referenceNumber, string authorizationCode) 
        {
            await StartTransactionAsync(BORICA_TRANSACTION_TYPE.REFUND, ConvertStringToInt(amount), 0, referenceNumber, authorizationCode, 0, "");
		}
        
        /// <summary>
		/// Start void purchase transaction
		/// </summary>
		/// <returns></returns>
		public async Task StartVoidPurchaseAsync(string amount, string referenceNumber, string authorizationCode) 
        {
            if (amount.Contains("-"))
            {
                if (Language.GetCurrentLanguage() == Language.LANG_ENGLISH)
                {
                    throw new ArgumentException("Invalid amount");
                }
                else
                {
                    throw new ArgumentException("Невалиден параметър 'amount'");
                }
            }
            await StartTransactionAsync(BORICA_TRANSACTION_TYPE.VOID_PURCHASE, ConvertStringToInt(amount), 0, referenceNumber, authorizationCode, 0, "");
		}

        /// <summary>
		/// Start void authorization transaction
		/// </summary>
		/// <returns></returns>
		public async Task StartVoidAuthorizationAsync(string amount, string referenceNumber, string authorizationCode) 
        {
            await StartTransactionAsync(BORICA_TRANSACTION_TYPE.VOID_AUTHORIZATION, ConvertStringToInt(amount), 0, referenceNumber, authorizationCode, 0, "");
		}

		/// <summary>
		/// Get all transaction records
		/// </summary>
		/// <returns></returns>
		public async Task<TLV[][]> GetAllTransactionsReport_WithTLVAsync()
        {
			// Reads the first record, then the following records, until the device reports
			// ENO_DATA. Any other pinpad error aborts the whole report and discards the records
			// gathered so far.
			List<TLV[]> allTransactions = new List<TLV[]>();
			TRANSACTION_RECORD_TYPE recordType = TRANSACTION_RECORD_TYPE.FIRST_RECORD;
			while (true)
			{
				try
				{
					TLV[] transactions = await GetReportTags_AllWithTLVAsync(recordType);
					recordType = TRANSACTION_RECORD_TYPE.NEXT_RECORDS;
					allTransactions.Add(transactions);
				}
				catch (PinpadException ex)
				{
					if (ex.errorCode == PPErrors.DT_PPAD_ENO_DATA)
						break;
					throw;
				}
			}
			return allTransactions.ToArray();			
		}

		/// <summary>
		/// Start End of day transaction
		/// </summary>
		/// <returns></returns>
		public async Task<TLV[][]> StartEndOfDayAsync()
        {
			// Returns the filtered report read before the end-of-day transaction starts; the start
			// command's own reply is not returned.
			TLV[][] tr = await StartReportAsync();

			await StartTransactionAsync(BORICA_TRANSACTION_TYPE.END_OF_DAY, 0, 0, "", "", 0, "");
			return tr;
		}

        /// <summary>
		/// Get report of transactions
		/// </summary>
		/// <returns></returns>
		public async Task<TLV[][]> StartReportAsync()
        {
			// A record is skipped when DF05 is missing or non-zero, when DF12 is missing or equals
			// 1 (EXTERNAL_COMPLETION_REVERSAL), or when DF10 is 5 or 9. The record type advances
			// before these checks, so a skipped record does not make the loop re-read the first
			// one.
			List<TLV[]> allTransactions = new List<TLV[]>();
			TRANSACTION_RECORD_TYPE recordType = TRANSACTION_RECORD_TYPE.FIRST_RECORD;
			while (true)
			{
				try
				{
					TLV[] transactions = await GetReportTags_AllWithTLVAsync(recordType);
					recordType = TRANSACTION_RECORD_TYPE.NEXT_RECORDS;
					TLV reversalState = TLV.findLastTag(0xDF05, transactions);
					if (reversalState == null || reversalState.IntValue != 0)
						continue;
					TLV voidTag = TLV.findLastTag(0xDF12, transactions);
					if (voidTag == null || voidTag.IntValue == 1)
						continue;
					TLV serviceCodeTag = TLV.findLastTag(0xDF10, transactions);
					if (serviceCodeTag.IntValue == 5 || serviceCodeTag.IntValue == 9)
						continue;
					allTransactions.Add(transactions);
				}
				catch (PinpadException ex)
				{
					if (ex.errorCode == PPErrors.DT_PPAD_ENO_DATA)
						break;
					throw;
				}
			}

			return allTransactions.ToArray();
		}

		public async Task<TLV[]> GetReportTags_AllWithTLVAsync(TRANSACTION_RECORD_TYPE type) 
        { 
		    // Requests every value of BORICA_TAGS for one report record.
		    List<BORICA_TAGS> tempList = new List<BORICA_TAGS>();
			foreach (BORICA_TAGS tag in Enum.GetValues(typeof(BORICA_TAGS)))
				tempList.Add(tag);

			return await GetReportTagsAsync(type, tempList.ToArray());
		}

		public async Task<PinPadStatus> GetPinPadStatus()
		{
			// Byte 0 is 0 for no reversal, 'R' or 'C'; any other value leaves Rvrsl at its
			// default. Byte 1 is 1 when end of day is required and 2 when a TMS update is
			// required, so at most one of the two flags is set.
			byte[] data = await BoricaCommandAsync(0x1A, null);
			PinPadStatus status = new PinPadStatus();
			switch (data[0])
			{
				case 0:
					status.Rvrsl = Reversal.NoReversal;
					break;
				case (byte)'R':
					status.Rvrsl = Reversal.Reversal_R;
					break;
				case (byte)'C':
					status.Rvrsl = Reversal.HangTransaction_C;
					break;
			}

			status.EndOfDayRequired = data[1] == 1;
			status.TMSUpdateRequired = data[1] == 2;

			return status;
		}

		public async Task<TLV[]> GetReportTagsByStanAsync(int transactionNum, BORICA_TAGS[] boricaTags)
		{
			// The transaction number goes first as four big-endian bytes (258 becomes 00 00 01
			// 02), then the tag list. Unlike GetReportTagsAsync, this method does not replace
			// header tags.
			byte[] transactionNumArray = { (byte)(transactionNum >> 24), (byte)(transactionNum >> 16), (byte)(transactionNum >> 8), (byte)(transactionNum) };
			byte[] dataTags = TLV.makeTagList(Array.ConvertAll(boricaTags, value => (ulong)value));
			List<byte> data = new List<byte>();
			data.AddRange(transactionNumArray);
			data.AddRange(dataTags);
			return TLV.decodeTags(await BoricaCommandAsync(0x24, data.ToArray()));
		}

		public async Task<TLV[]> GetReportTagsAsync(TRANSACTION_RECORD_TYPE type, BORICA_TAGS[] tags)
		{
			// The record type is sent as two big-endian bytes before the tag list for command
			// 0x04.
			int iVal = (int)type;
			byte[] rt = { (byte)(iVal >> 8), (byte)(iVal) };
			byte[] dt = TLV.makeTagList(Array.ConvertAll(tags, value => (ulong)value));
			List<byte> data = new List<byte>();
			data.AddRange(rt);
			data.AddRange(dt);
			TLV[] result = TLV.decodeTags(await BoricaCommandAsync(0x04, data.ToArray()));
			if (HeaderTags != null && HeaderTags.Count > 0)
			{
				result = ReplaceTags(result).ToArray();
			}
			return result;
		}

		/// <summary>
		/// Start test connection
		/// </summary>
		/// <returns></returns>
		public async Task StartTestConnectionAsync()
		{
			await StartTransactionAsync(BORICA_TRANSACTION_TYPE.TEST_CONNECTION, 0, 0, "", "", 0, "");
		}

		/// <summary>
		/// Start tms update
		/// </summary>
		/// <returns></returns>
		public async Task StartTMSUpdateAsync()
		{
			await StartTransactionAsync(BORICA_TRANSACTION_TYPE.TERMINAL_UPDATE, 0, 0, "", "", 0, "");
		}

		/// <summary>
		/// Turns a decimal string into hundredths: "12" gives 1200, "12.5" gives 1250, "12,345"
		/// gives 1234 because extra decimals are cut rather than rounded, and "" gives 0. Only the
		/// first two parts of the split count, so "1.2.3" gives 120.
		/// </summary>
		private int ConvertStringToInt(string param)
		{
			int i = 0;
			if (param == "")
			{
				return 0;
			}
			if (param.Contains(".") || param.Contains(","))
			{
				string[] strarr = param.Split(new char[] { '.', ',' });
				int integerPart = int.Parse(strarr[0]) * 100;
				int decimalPart = int.Parse(strarr[1].PadRight(2, '0').Substring(0, 2));
				i = integerPart + decimalPart;
			}
			else
			{
				i = int.Parse(param);
				i = i * 100;
			}
			return i;
		}

		public async Task rtcSetDateTime(DateTime date)
		{
			// Uses the same six-byte layout as SetDateTimeAsync, with the year as an offset from
			// 2000.
			byte[] datebytes = new byte[6];
			datebytes[0] = (byte)(date.Year - 2000);
			datebytes[1] = (byte)date.Month;
			datebytes[2] = (byte)date.Day;
			datebytes[3] = (byte)date.Hour;
			datebytes[4] = (byte)date.Minute;
			datebytes[5] = (byte)date.Second;

			await sendCommandAsync(BORICA_COMMAND, 0x08, datebytes, datebytes.Length);
		}

		private byte[] buildTransaction(int amount, int amountOther, String code, String autorizationID, int tip, String refCode = "")
		{
			// The current date always goes in as 9A. Tag 81 carries the amount plus the tip, and
			// the tip also goes alone in DF63. Zero or negative numbers and empty strings leave
			// their tags out; for example, amount 1000 with tip 150 gives 81 = 1150 and DF63 =
			// 150.
			List<TLV> tlvList = new List<TLV>();
			tlvList.Add(buildDate(DateTime.Now));
			if (amount > 0)
			{
				if (tip > 0)
				{
					tlvList.Add(buildAmount(amount + tip));
				}
				else
				{
					tlvList.Add(buildAmount(amount));
				}
			}
			if (amountOther > 0)
			{
				tlvList.Add(buildAmountOther(amountOther));
			}

			if (!string.IsNullOrEmpty(code))
			{
				tlvList.Add(buildReferenceNumber(code));
			}
			if (!string.IsNullOrEmpty(refCode))
			{
				tlvList.Add(buildReferenceTransactionNumber(refCode));
			}
			if (!string.IsNullOrEmpty(autorizationID))
			{
				tlvList.Add(buildAuthorizationID(autorizationID));
			}
			if (tip > 0)
			{
				tlvList.Add(buildTip(tip));
			}
			return TLV.encodeTags(tlvList.ToArray());
		}

		private TLV buildDate(DateTime date)
		{
			List<byte> data = new List<byte>();
			// Packs the last two digits of the year, the month and the day as BCD, one byte each;
			// for example, month 12 becomes 0x12 and day 7 becomes 0x07.
			byte iR = (byte)((((date.Year / 10) % 10) << 4));
			iR |= (byte)((date.Year % 10));
			data.Add(iR);
			iR = (byte)((((date.Month / 10) % 10) << 4));
			iR |= (byte)((date.Month % 10));
			data.Add(iR);
			iR = (byte)((((date.Day / 10) % 10) << 4));
			iR |= (byte)((date.Day % 10));
			data.Add(iR);
			return new TLV(TAG_9A_TRANSACTION_DATE, data.ToArray());
		}

		private TLV buildAmount(int amount)
		{
			// Four big-endian bytes of the amount in hundredths: 1150 becomes 00 00 04 7E.
			byte[] data = new byte[] { (byte)((amount >> 24) & 0xFF), (byte)((amount >> 16) & 0xFF), (byte)((amount >> 8) & 0xFF), (byte)(amount & 0xFF) };
			return new TLV(TAG_81_AMOUNT_AUTHORIZED_BINARY, data);
		}

		private TLV buildAmountOther(int amount)
		{
			byte[] data = new byte[] { (byte)((amount >> 24) & 0xFF), (byte)((amount >> 16) & 0xFF), (byte)((amount >> 8) & 0xFF), (byte)(amount & 0xFF) };
			return new TLV(TAG_9F04_AMOUNT_OTHER_BINARY, data);
		}

		private TLV buildReferenceNumber(String referenceNumber)
		{
			// ASCII encoding replaces any non-ASCII character with '?'.
			return new TLV(TAG_DF01_TRANSACTION_REFERENCE_NUMBER, Encoding.ASCII.GetBytes(referenceNumber));
		}

		private TLV buildReferenceTransactionNumber(String referenceNumber)
		{
			// The reference is encoded in code page 1251, which Utils registers with
			// CodePagesEncodingProvider when the library loads.
			return new TLV(0xDF03, Encoding.GetEncoding(1251).GetBytes(referenceNumber));
		}

		private TLV buildTip(int tip)
		{
			// The tip is encoded the same way as the amounts but under tag DF63.
			byte[] data = new byte[] { (byte)((tip >> 24) & 0xFF), (byte)((tip >> 16) & 0xFF), (byte)((tip >> 8) & 0xFF), (byte)(tip & 0xFF) };
			return new TLV(TAG_DF63_SERVICE, data);
		}

		private TLV buildAuthorizationID(String authorizationNumber)
		{
			return new TLV(TAG_DF02_TRANSACTION_AUTHORIZATION_NUMBER, Encoding.ASCII.GetBytes(authorizationNumber));
		}
	}
}
