/*
 * Base driver that wraps native BSSDK calls behind the GarleLio device interfaces and leaves
 * model-specific work, such as user upload, the default port and device enable/disable, to
 * subclasses. A caller connects first, which opens a socket handle and reads the device id, and
 * later SDK calls reuse that handle. Most operations pause event capture with StopCaptureEvents
 * and call StartCaptureEvents again on their exit paths, including failures. Fingerprint scans and
 * card reads run on worker threads and leave their results in shared state fields that callers
 * poll or learn of by event. Log events come from polling the device's log cache through a
 * notifier created when the first handler subscribes.
 */
using System;
using GarleLio;

using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PrivaLia.FAC
{
	public abstract class Suprema : INetDevice, IAvailableDevice, IDevice, IStoreDevice, IScannerDevice, ILoggerDevice, IMatcherOnDevice, IRelayDevice, ICardReaderDevice, INotifierDevice
	{
		// Members

		const int RETRY_TIMEOUT = 20000; // Ms to retry when the connection fails

		protected const int OPERATION_TIMEOUT = 20; //en reconfiguraciones intensas el dispositivo puede tardar mucho en responder 
		/// <summary>
		/// Stays -1 until Connect succeeds in opening a socket; Disconnect sets it to 0.
		/// </summary>
		protected int handle = -1;   // Socket handle to access the BioStation.
		/// <summary>
		/// Filled by GetDeviceID during Connect.
		/// </summary>
		protected uint id = 0;	// BioStation ID
		/// <summary>
		/// Shared by the calling thread and the scanner worker: StartScan, CancelScan and
		/// ScanningThreadRun change it, and the GetLast* accessors read it.
		/// </summary>
		private  ScannerState scannerState= new ScannerState();

		protected const int TEMPLATE_SIZE = 384;   // Template size in byte
		protected const int SCHEDULES_NUMBER = 128;	// Number of schedules

		/// <summary>
		/// In the code below, a successful read sets 0, the no-card result sets -315, another
		/// failure sets its error code, and ReadLastCardScanNumber sets -1.
		/// </summary>
		protected int		CardState = 0;	// 0: None, 1: In Progress, -1: OK, others: error code
	    protected uint		CardNumber = 0;
		protected System.Threading.Thread cardReaderThread=null;
		private System.Threading.Thread scannerThread;

		/// <summary>
		/// Only error and information traces are written, under the source name "PrivaLia".
		/// </summary>
		protected System.Diagnostics.TraceSource tracer= new System.Diagnostics.TraceSource("PrivaLia");

		/// <summary>
		/// Updated only after a read that succeeds or finds no card; ReadLastCardScanNumber joins
		/// it with CardNumber.
		/// </summary>
		protected string CustomIDCard = "";

		/// <summary>
		/// Used by both fixed-array helpers, so encoding and decoding of device text fields match.
		/// </summary>
		protected System.Text.Encoding textEnconding;

		// Constructors and clear utilities
		protected Suprema(System.Text.Encoding textEnconding) {
			this.textEnconding = textEnconding;
		}

		/// <summary>
		/// Writes src into a zero-padded field and reserves dstCleanBytesAtEnd trailing zero bytes.
		/// Example, with one byte per character: dstLen 16 and clean 1 take at most 15 bytes, so
		/// "ABC" copies 3 bytes and clears 13, and a 20-byte string copies 15 and clears the last
		/// 1.
		/// </summary>
		protected void CopyToFixedByteArray(string src, byte[] dst, int dstStart, int dstLen, int dstCleanBytesAtEnd)
		{
			byte[] srcBytes = textEnconding.GetBytes(src);

			int copyLength = Math.Min(srcBytes.Length, dstLen - dstCleanBytesAtEnd);
			Array.Copy(srcBytes, 0, dst, dstStart, copyLength);

			Array.Clear(dst, dstStart + copyLength, dstLen - copyLength);
		}

		protected string CopyFromFixedByteArray(byte[] src) {
			// Decodes the whole field, then strips the zero padding at the end.
			return textEnconding.GetString(src).TrimEnd('\0');
		}

		// Network functions
		public static string[] SearchDevices()
		{
			// The buffers hold up to 32 devices for the LAN search.
			uint[] ids = new uint[32];
			uint[] ip = new uint[32];
			int[] iptype = new int[32];

			int _handle=-1;
			Int32 error = BSSDK.OpenInternalUDP(ref _handle);
			if (error != 0)
				throw new IxriTecException(ErrorMessage.ERR_CANNOT_OPERATE, error);

			System.Collections.Generic.List<string> deviceIPs = new System.Collections.Generic.List<string>();

			int length = 0;

			if ((error = BSSDK.SearchDeviceInLAN(_handle, ref length, ids, iptype, ip))
				!= 0)
			{
				// The UDP handle is closed on both the failure path and the success path before
				// any results are used.
				BSSDK.CloseInternalUDP(_handle);
				throw new IxriTecException(ErrorMessage.ERR_CANNOT_OPERATE, error);
			}
			BSSDK.CloseInternalUDP(_handle);

			for (int i = 0; i < length; i++)
			{
				string ipString = "";

				ipString += (ip[i] & 0xffl).ToString() + ".";
				ipString += ((ip[i] >> 8) & 0xffl).ToString() + ".";
				ipString += ((ip[i] >> 16) & 0xffl).ToString() + ".";
				ipString += ((ip[i] >> 24) & 0xffl).ToString();

				deviceIPs.Add(ipString);
			}

			return deviceIPs.ToArray();
		}

		protected abstract long GetDefaultPort();
		protected abstract void DisableDevice();
		protected abstract void EnableDevice();

		public abstract void StartCaptureEvents();
		public abstract void StopCaptureEvents();

		/// <summary>
		/// Runs with capture stopped and the device disabled, and restores both in reverse order.
		/// Failure is traced and reported as false, not thrown.
		/// </summary>
		public bool DeleteUser(string _id)
		{
			StopCaptureEvents();
			DisableDevice();

			// _id must parse as an unsigned integer.
			int error=BSSDK.DeleteUser(handle, uint.Parse(_id));
			if (error!=0)
				tracer.TraceEvent(TraceEventType.Error, 0, "Suprema.DeleteUser error: Cannot delete user, error {0}", error);

			EnableDevice();
			StartCaptureEvents();
			return (error==0);

		}

		public abstract User GetUser(string _id);

		public abstract User[] GetUsers();

		public abstract Fingerprints[] GetUserFingerprints(string _idUser);

		public abstract void CreateUser(User _user, Fingerprints[] _fingers);

		public abstract void CreateUsers(User[] _user, Fingerprints[][] _fingers);


		// Schedule operations

		public Schedule[] GetSchedules() 
		{			
			// Reads every time schedule into a buffer sized for SCHEDULES_NUMBER records. The
			// device is disabled only around the SDK call, and the finally block resumes capture
			// and frees the buffer on all paths.
			StopCaptureEvents();
			IntPtr schedules = IntPtr.Zero; 

			Schedule[] schedule = null;

			try
			{
				int count = -1;
				schedules = Marshal.AllocHGlobal(SCHEDULES_NUMBER * Marshal.SizeOf(typeof(BSSDK.BSTimeScheduleEx)));

				DisableDevice();
				int error;
				// The SDK fills count with the number of records it wrote, and that count sizes
				// the result array.
				if ((error = BSSDK.GetAllTimeScheduleEx(handle, ref count, schedules)) != 0) 
				{
					EnableDevice(); 
					throw new IxriTecException(ErrorMessage.ERR_CANNOT_GET_SCHEDULES, error);
				}
				EnableDevice();

				// Get schedule objects
				schedule = new Schedule[count];
				for (int i = 0; i < count; i++)
				{
					// Records sit back to back, so record i starts at i times the struct size. For
					// example, with a size of S, record 2 is at the base plus 2S.
					BSSDK.BSTimeScheduleEx s = (BSSDK.BSTimeScheduleEx)Marshal.PtrToStructure(new IntPtr(schedules.ToInt64() + i * Marshal.SizeOf(typeof(BSSDK.BSTimeScheduleEx))), typeof(BSSDK.BSTimeScheduleEx));

					schedule[i].ID = s.ScheduleID;
					schedule[i].Name = CopyFromFixedByteArray(s.Name);

					schedule[i].Days=new SchedulingDay[9];

					// Get schedule fields
					for (int j = 0; j < 7; j++)
					{
						schedule[i].Days[j]=new SchedulingDay();
						schedule[i].Days[j].Day=j;

						System.Collections.Generic.List<TimeSegment> timelist=
							new System.Collections.Generic.List<TimeSegment>();

						for (int k = 0; k < 5; k++)
						{
							// Days 0 to 6 each hold five slots, and a slot is kept only when
							// EndTime is greater than StartTime. For example, 0/0 is dropped and
							// 10/20 is kept.
							if (s.TimeCode[j].CodeElement[k].EndTime > s.TimeCode[j].CodeElement[k].StartTime)
							{
								TimeSegment t = new TimeSegment();
								t.StartTime = (short)s.TimeCode[j].CodeElement[k].StartTime;
								t.EndTime = (short)s.TimeCode[j].CodeElement[k].EndTime;
								timelist.Add(t);
							}
						}

						schedule[i].Days[j].Times=timelist.ToArray();
					}
				}
			}
			finally
			{
				StartCaptureEvents();

				if (schedules != IntPtr.Zero)
				Marshal.FreeHGlobal(schedules);
			}

			return schedule;
		}

		public abstract void CreateSchedule(Schedule _schedule);

		/// <summary>
		/// Removes the time schedule and then the access group with the same id, and stops at the
		/// first failure. The long id is cast to int for both calls.
		/// </summary>
		public void DeleteSchedule(long _id)
		{
			StopCaptureEvents();

			int error;
			if ((error = BSSDK.DeleteTimeScheduleEx(handle, (int)_id)) != 0)
			{
				StartCaptureEvents();
				throw new IxriTecException(ErrorMessage.ERR_CANNOT_DELETE_SCHEDULE, error);
			}
			if ((error = BSSDK.DeleteAccessGroupEx(handle, (int)_id)) != 0)
			{
				StartCaptureEvents();
				throw new IxriTecException(ErrorMessage.ERR_CANNOT_DELETE_SCHEDULE, error);
			}

			StartCaptureEvents();
		}
		/// <summary>
		/// Uses the same order and failure handling as DeleteSchedule, but for all entries.
		/// </summary>
		public void DeleteAllSchedules()
		{
			StopCaptureEvents();

			int error;
			if ((error = BSSDK.DeleteAllTimeScheduleEx(handle)) != 0)
			{
				StartCaptureEvents();
				throw new IxriTecException(ErrorMessage.ERR_CANNOT_DELETE_SCHEDULE, error);
			}
			if ((error = BSSDK.DeleteAllAccessGroupEx(handle)) != 0)
			{
				StartCaptureEvents();
				throw new IxriTecException(ErrorMessage.ERR_CANNOT_DELETE_SCHEDULE, error);
			}

			StartCaptureEvents();
		}

		public abstract void SetUserSchedule(string _idUser, long _idSchedule);

		public long GetUserSchedule(string _idUser)
		{
			throw new Exception("no implementado");
		}


		// Device operations

		public abstract string GetFirmwareVersion();

		public int GetUsersCapacity(){
			return -1;
		}

		public int GetTemplatesCapacity(){
			return -1;
		}
		/// <summary>
		/// Returns the user count written by GetUserDBInfo. It starts at -1, and the result code is
		/// not looked at.
		/// </summary>
		public int GetUsersCount()
		{
			StopCaptureEvents();
			int userCount = -1;
			int capacity = -1;
			BSSDK.GetUserDBInfo(handle, ref userCount, ref capacity);
			StartCaptureEvents();

			return userCount;
        }

		public bool DeleteAllUsers()
		{
			StopCaptureEvents();
			int error=BSSDK.DeleteAllUser(handle);
			if (error!=0)
				tracer.TraceEvent(TraceEventType.Error, 0, "Suprema.DeleteAllUsers error: Cannot delete all users, error {0}", error);

			StartCaptureEvents();
			return (error==0);
        }

		/// <summary>
		/// Returns the second value from the same GetUserDBInfo call that GetUsersCount uses.
		/// </summary>
		public int GetTemplatesCount()
		{
			StopCaptureEvents();
			int userCount = -1;
			int templateCount = -1;
			BSSDK.GetUserDBInfo(handle, ref userCount, ref templateCount);
			StartCaptureEvents();
			
			return templateCount;
		}

		/// <summary>
		/// When _retry is true, a failed open waits RETRY_TIMEOUT ms and then makes exactly one
		/// more attempt with retry off, so a second failure throws ERR_CANNOT_CONNECT.
		/// </summary>
		private void Connect(string _ip, long _port, bool _retry)
		{
			try
			{
				Int32 error;

				if ((error = BSSDK.OpenSocket(_ip, (int)_port, ref handle)) != 0)
				{
					if (_retry) 
					{
						//Com_error
						BSSDK.CloseSocket(handle);
						System.Threading.Thread.Sleep(RETRY_TIMEOUT);
						// After a successful retry, control falls through to the GetDeviceID call
						// below. The device id is therefore read twice, once in the nested call
						// and once here.
						Connect(_ip, _port, false);
					}
					else
					{
						throw new IxriTecException(ErrorMessage.ERR_CANNOT_CONNECT, error);
					}
				}
			
				int version = 0;
				if ((error = BSSDK.GetDeviceID(handle, ref id, ref version)) != 0) 
				{
					throw new IxriTecException(ErrorMessage.ERR_CANNOT_CONNECT, error);
				}
			}
			catch (Exception e)
			{
				//fallo la conexion
				BSSDK.CloseSocket(handle);
				// The socket closed just above covers a failed open, a failed retry and a failed
				// GetDeviceID before the exception reaches the caller.
				throw e;
			}
		}
		/// <summary>
		/// Uses the port the subclass supplies and allows one retry.
		/// </summary>
		public virtual void Connect(string _ip)
		{
			this.Connect(_ip, GetDefaultPort(), true);
		}
		public virtual void Connect(string _ip, long _port) 
		{
			this.Connect(_ip, _port, true);
		}


		public virtual void Disconnect()
		{
			if (BSSDK.CloseSocket(handle) != 0) 
			{
				throw new IxriTecException(ErrorMessage.ERR_CANNOT_DISCONNECT);
			}

			handle = 0;
		}

		public void SwitchOff(){
			throw new IxriTecException(ErrorMessage.ERR_NOT_IMPLEMENTED);
		}

		public abstract void SetIP(string _ip);


		public virtual void Restart() 
		{
			if(BSSDK.Reset(handle) != 0) 
			{
				throw new IxriTecException(ErrorMessage.ERR_CANNOT_OPERATE);
			}
		}

		public void Escape() {
		}

		/// <summary>
		/// The device stores time as seconds since 1970-01-01, and the conversion applies no
		/// time-zone adjustment.
		/// </summary>
		public virtual DateTime Time 
		{
			get 
			{ 
				StopCaptureEvents();
				Int32 seconds = 0;

				if (BSSDK.GetTime(handle, ref seconds) != 0) 
				{
					StartCaptureEvents();
					throw new IxriTecException(ErrorMessage.ERR_CANNOT_GET_TIME);
				}

				// For example, 86400 seconds gives 1970-01-02 00:00.
				DateTime time = new DateTime(1970, 1, 1).AddSeconds(seconds);
				StartCaptureEvents();
				return time;

			}
			set
			{
				StopCaptureEvents();
				// This is the inverse of the getter, truncated to whole seconds and cast to a
				// signed 32-bit count.
				Int32 seconds = (Int32) ((value.Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerSecond);

				if (BSSDK.SetTime(handle, seconds) != 0) 
				{
					StartCaptureEvents();
					throw new IxriTecException(ErrorMessage.ERR_CANNOT_SET_TIME);
				}
				StartCaptureEvents();

			}
		}

		public void ClearLog()
		{
			StopCaptureEvents();
			int count = 0;
			// Capture resumes before the error check, so it is restarted whether or not the delete
			// failed.
			int error = BSSDK.DeleteAllLog(handle, 0, ref count);
			StartCaptureEvents();
			if (error != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_CLEAR_LOG, error);

			return;
		}

		public LogItem[] GetLog()
		{
			StopCaptureEvents();

			System.Collections.Generic.List<LogItem> log = new System.Collections.Generic.List<LogItem>();
			int count = 0;
			IntPtr ptr = IntPtr.Zero;
			try
			{
				// The buffer has room for 32768 log records.
				ptr = Marshal.AllocHGlobal(32768 * Marshal.SizeOf(typeof(BSSDK.BSLogRecord)));

 				int error = BSSDK.ReadLog(handle, 0, 0, ref count, ptr);
				if (error != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_GET_LOG, error);

				for (int i = 0; i < count; i++)
				{
					BSSDK.BSLogRecord record = (BSSDK.BSLogRecord)Marshal.PtrToStructure(new IntPtr(ptr.ToInt64() + i * Marshal.SizeOf(typeof(BSSDK.BSLogRecord))), typeof(BSSDK.BSLogRecord));

					// Only six event codes are kept, and every other record is skipped.
					if (	record.EventType != 55 &&
							record.EventType != 56 &&
							record.EventType != 151 &&
							record.EventType != 152 &&
							record.EventType != 39 &&
							record.EventType != 40
							) continue;


					LogItem t = new LogItem();
					t.Time = new DateTime(1970, 1, 1).AddSeconds(record.EventTime);
					t.IDUser = record.UserID.ToString();
					t.Log = (int) record.EventType;
					t.WorkCode=(int) record.TnaEvent;
					// Of the six kept codes, 55, 151 and 39 mark the item as access, and 56, 152
					// and 40 do not.
					t.Access = (record.EventType == 55 || record.EventType == 151 || record.EventType == 39);
					
					log.Add(t);
				}
			}
			finally
			{
				if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr);
				StartCaptureEvents();
			}

			return log.ToArray();
		}

		public bool IsRunning() {
			return scannerState.IsRunning;
		}
		public ScanMode GetMode() {
			return scannerState.Mode;
		}

		/// <summary>
		/// Only ScanMode.Enrollment starts a worker, and other modes return without effect. A scan
		/// already running, or a refusal from scannerState.Start, also returns early.
		/// </summary>
		public void StartScan(ScanMode mode)
		{
			if(mode==ScanMode.Enrollment)
			{
				if (scannerState.IsRunning) return;

				if (!scannerState.Start(mode)) return;

				scannerThread=new System.Threading.Thread(ScanningThreadRun);
				scannerThread.Start();
			}
		}

		public void CancelScan() {
			// The worker is aborted only when scannerState.Stop reports that a scan was active.
			if (!scannerState.Stop()) return;
			if (scannerThread!=null)
				scannerThread.Abort();
		}

		public ScanResult GetLastResult()
		{
			return scannerState.Result;
		}
		public string GetLastTemplate()
		{
			return scannerState.Template;
		}
		public string GetLastUser()
		{
			return scannerState.User;
		}
		public bool SetLastUser(string _userId)
		{
			scannerState.User=_userId;
			return true;
		}

		public event ScanEventHandler Scanned;

		private void NotifyScanned(string userId)
		{
			if(Scanned != null) Scanned(this, userId);
		}

		/// <summary>
		/// Worker body. It captures one TEMPLATE_SIZE-byte template and records the outcome in
		/// scannerState, where the GetLast* methods read it. Capture resumes and the buffer is
		/// freed in the finally block.
		/// </summary>
		public void ScanningThreadRun ()
		{
			StopCaptureEvents();

			IntPtr templatePointer = IntPtr.Zero;
			try
			{
			templatePointer = Marshal.AllocHGlobal(TEMPLATE_SIZE);

			int result = BSSDK.ScanTemplate(handle, templatePointer);
			if (result == 0)
			{
				byte[] templ= new byte[TEMPLATE_SIZE];
				Marshal.Copy(templatePointer, templ, 0, TEMPLATE_SIZE);

				// In Verification mode, success stores a null user and no template. Any other mode
				// stores the template bytes.
				if (scannerState.Mode == ScanMode.Verification)
				{
					scannerState.StopWithSuccessUser(null);
				}
				else
					scannerState.StopWithSuccess(templ);
			}
			else
				scannerState.StopWithError();
			}
			finally
			{
				if (templatePointer != IntPtr.Zero) Marshal.FreeHGlobal(templatePointer);
				StartCaptureEvents();
			}

			// Subscribers are told after each completed attempt, success or error, always with a
			// null user id, and must read GetLastResult and the related getters.
			NotifyScanned(null);
		}

		public event SelectionEventsEventHandler SelectionEvents;
		/// <summary>
		/// The sender passed to handlers is always this instance.
		/// </summary>
		protected void NotifySelectionEvents(IScannerDevice scanner, string idUser, int workCode, DateTime time, bool success) {
			if(SelectionEvents != null) SelectionEvents(this, idUser, workCode, time, success);
		}


		/// <summary>
		/// Switches output 2 on, waits, then switches it off, with capture paused for the whole
		/// interval. If the first call fails, the relay is not switched off.
		/// </summary>
		public virtual void OpenRelay(int _time)
		{
			StopCaptureEvents();

			int error;
			if((error=BSSDK.DoorControl(handle, 2, true)) != 0)
			{
				StartCaptureEvents();
				throw new IxriTecException(ErrorMessage.ERR_CANNOT_OPERATE, error);
			}

			// _time is in milliseconds and blocks the calling thread.
			System.Threading.Thread.Sleep(_time);
		
			if((error=BSSDK.DoorControl(handle, 2, false)) != 0)
			{
				StartCaptureEvents();
				throw new IxriTecException(ErrorMessage.ERR_CANNOT_OPERATE, error);
			}

			StartCaptureEvents();
		}



	/// <summary>
	/// Card reader worker. CardState is 1 until ReadCard sets it, and on an IxriTecException it
	/// keeps the error code that ReadCard stored before throwing.
	/// </summary>
	private void ReadCardThreadfunc() 
		{
            CardState = 1; // In progress
            try
            {
                CardNumber = ReadCard();
            }
            catch (IxriTecException)
            {
                // CardState keeps the reader's error code
            }
        }
        /// <summary>
        /// Returns the card id. Success sets CardState 0, and the -315 result sets CardState but
        /// returns the card id without throwing. Any other code is stored and then thrown.
        /// </summary>
        public uint ReadCard()
		{
            StopCaptureEvents();
            uint cardID = 0;
            int customID = 0;

            Int32 readCardIDResult;
            try
            {
                readCardIDResult=BSSDK.BS_ReadCardIDEx(handle,ref cardID, ref customID);
            }
            finally
            {
                // Capture resumes even if the SDK call throws.
                StartCaptureEvents();
            }

            if (readCardIDResult==0)
            {
                // OK
                CardState = 0;
            }
            else if (readCardIDResult==-315) // No card
            {
                CardState = readCardIDResult;
            }
            else // Error
            {
                CardState = readCardIDResult;
                throw new IxriTecException(ErrorMessage.ERR_CANNOT_OPERATE, readCardIDResult);
            }

			// For example, customID 7 with card 12345 later reads back as "7|12345".
			CustomIDCard = customID.ToString();
            return cardID;
        }

        /// <summary>
        /// CardState is set to 1 before the thread starts, so a poll right after this call already
        /// sees "in progress".
        /// </summary>
        public void CardScan() 
		{
            CardState = 1; // In progress
            cardReaderThread = new System.Threading.Thread(ReadCardThreadfunc);
            cardReaderThread.Start();
        }

        public int GetCardScanState()
		{
            return CardState;
        }

        /// <summary>
        /// CardState is reset to 0 before the abort, so pollers stop seeing 1 right away.
        /// </summary>
        public void CancelCardScan()
		{
            CardState = 0;
            if (cardReaderThread != null) 
				cardReaderThread.Abort();
            cardReaderThread = null;
        }

		/// <summary>
		/// Marks the result as consumed by setting -1 and returns "custom|card".
		/// </summary>
		public string ReadLastCardScanNumber()
		{
			CardState = -1;
			return CustomIDCard+"|"+CardNumber.ToString();
		}

        /// <summary>
        /// While a scan or card read is in progress, it returns true without contacting the device.
        /// </summary>
        public bool IsAlive()
		{
            if (scannerState.IsRunning || CardState == 1) //Capturando 
				return true;
            StopCaptureEvents();

            //ping al dispositivo
            int res = BSSDK.CheckSystemStatus(handle);
            // Any non-zero status means failure. It is traced, and capture is restarted before
            // returning.
            if (res != 0) // an error has occurred communicating with device
            {
                tracer.TraceInformation("FAC.Suprema.IsAlive returns error {0}", res);
                StartCaptureEvents();
                return false;
            }

            StartCaptureEvents();
            return true;
		}


		/// <summary>
		/// Created by the first LogCreated subscriber and discarded after the last one leaves.
		/// </summary>
		protected SupremaNotifier notifier;
        /// <summary>
        /// Add and remove are synchronized on this instance, so creating and stopping the notifier
        /// cannot interleave.
        /// </summary>
        public event LogEventHandler LogCreated {
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            add
            {
                if (notifier == null) {
                notifier = new SupremaNotifier(this);
                // Starting the notifier clears the device log cache and then polls every 1000 ms.
                notifier.Start(1000);
                }
                notifier.LogCreated += value;
            }
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            remove {
                if (notifier == null) return;
                notifier.LogCreated -= value;

                // Once no handlers remain, polling stops and the next subscription creates a fresh
                // notifier.
                if (!notifier.HasTargets()) {
                notifier.Stop();
                notifier = null;
                }
            }
        }


		/// <summary>
		/// Unmanaged buffer for cached records. It is allocated in ClearLogCache and reused by
		/// every ReadLogCache call.
		/// </summary>
		private IntPtr	ptrCacheLogs = IntPtr.Zero;
		public void ClearLogCache()
		{
			int error = BSSDK.ClearLogCache(handle);

			// Allocated once and kept for later reads. ReadLogCache depends on this having run
			// first, which SupremaNotifier.Start ensures.
			if (ptrCacheLogs == IntPtr.Zero) ptrCacheLogs = System.Runtime.InteropServices.Marshal.AllocHGlobal(32768 * System.Runtime.InteropServices.Marshal.SizeOf(typeof(BSSDK.BSLogRecord)));
		}

		/// <summary>
		/// Unlike GetLog, this does not pause capture. It uses the same event filter and Access
		/// rule.
		/// </summary>
		public LogItem[] ReadLogCache()
		{
			int count = 0;
			int error = BSSDK.ReadLogCache(handle, ref count, ptrCacheLogs);
			// An SDK error yields null, which callers treat differently from an empty array
			// meaning no matching records.
			if (error != 0) return null;

			System.Collections.Generic.List<LogItem> log = new System.Collections.Generic.List<LogItem>();
			for (int i = 0; i < count; i++)
			{
				BSSDK.BSLogRecord record = (BSSDK.BSLogRecord)Marshal.PtrToStructure(new IntPtr(ptrCacheLogs.ToInt64() + i * Marshal.SizeOf(typeof(BSSDK.BSLogRecord))), typeof(BSSDK.BSLogRecord));

				if (	record.EventType != 55 &&
						record.EventType != 56 &&
						record.EventType != 151 &&
						record.EventType != 152 &&
						record.EventType != 39 &&
						record.EventType != 40
						) continue;


				LogItem t = new LogItem();
				t.Time = new DateTime(1970, 1, 1).AddSeconds(record.EventTime);
				t.IDUser = record.UserID.ToString();
				t.Log = (int) record.EventType;
				t.WorkCode = (int) record.TnaEvent;
				t.Access = (record.EventType == 55 || record.EventType == 151 || record.EventType == 39);
					
				log.Add(t);
			}

			return log.ToArray();
		}

		public abstract void RecordLog(LogItem item);
        public abstract void StartIdentify();
        public abstract void StopIdentify();

    }
}
