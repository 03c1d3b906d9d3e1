/*
 * Connects the application's device interfaces to an access terminal through BSSDK native calls on
 * the handle held by the base class. User headers, fingerprint templates, schedules, access groups
 * and network settings are marshalled into unmanaged memory and passed to those calls. Connect
 * must run first: it opens the base connection, reads and applies the device ID, and records the
 * IP address, and SetIP and CreateSchedule later rely on both. Most device operations unsubscribe
 * the log handler before talking to the device and subscribe it again when done, usually in a
 * finally block; StopIdentify leaves it unsubscribed. Each log item the device raises becomes a
 * last-user update and a selection notification.
 */
namespace PrivaLia.FAC
{
    using System;
    using System.Runtime.InteropServices;
    using System.Net;
    using System.Diagnostics;
    using System.Text;
    using System.Collections.Generic;

    using static BSSDK;
    using GarleLio;

    /// <summary>
    /// 產品型號XPD0-D 模擬型號BEPLUS
    /// </summary>
    [DriverName("xpass")]
    public class XpassDriver :
        Suprema,
        IDisplayDevice,
        IDevice
    {
        /// <summary>
        /// Address of the connected device. It is set only after Connect succeeds or after SetIP
        /// writes a new address, and SetIP uses it as the target of its UDP config read and write.
        /// </summary>
        string deviceIP;
        /// <summary>
        /// Device ID read from the device in Connect. SetIP addresses its UDP calls with it, and
        /// CreateSchedule registers it as the single reader of each access group.
        /// </summary>
        uint deviceID;
        public XpassDriver()
            : base(Encoding.Unicode)
        { }

        /// <summary>
        /// Adds a new delegate on each call, so two calls without a Stop in between attach the
        /// handler twice and each log is handled twice. That is why every Start here is paired with
        /// a preceding Stop.
        /// </summary>
        public override void StartCaptureEvents()
        {
             LogCreated += new LogEventHandler(XpassDriver_LogCreated);
        }

        /// <summary>
        /// Removal works with a fresh delegate because delegates with the same target and method
        /// compare equal. Removing when nothing is attached does nothing, so extra Stop calls are
        /// harmless.
        /// </summary>
        public override void StopCaptureEvents()
        {
            LogCreated -= new LogEventHandler(XpassDriver_LogCreated);
        }

        #region 不使用的實作
        protected override void DisableDevice()
        {}

        protected override void EnableDevice()
        {}

        /// <summary>
        /// Port used whenever Connect is called with an address only.
        /// </summary>
        protected override long GetDefaultPort()
        {
            return 1471;
        }

        #endregion

        #region implement
        public override void Connect(string _ip)
        {
            this.Connect(_ip, this.GetDefaultPort());
        }
        #endregion //Implement

        /// <summary>
        /// Converts each device log item into a last-user update and a selection notification. Time
        /// and Access are passed through unchanged in every case.
        /// </summary>
        void XpassDriver_LogCreated(LogItem item)
        {

            String last_user;
            int last_work_code;
            // The ID "0" is treated as "no user": the last user becomes null and the work code
            // becomes -1. Any other ID is passed on together with its work code.
            if (item.IDUser == "0")
            {
                last_user = null;
                last_work_code = -1;
            }
            else
            {
                last_user = item.IDUser;
                last_work_code = item.WorkCode;
            }

            this.SetLastUser(last_user);
            this.NotifySelectionEvents(this, last_user, last_work_code, item.Time, item.Access);
        }

        /// <summary>
        /// 建立使用者
        /// </summary>
        /// <param name="_user"></param>
        /// <param name="_fingers"></param>
        public override void CreateUsers(User[] _user, Fingerprints[][] _fingers)
        {
            // Log capture stays off for the whole batch and is restored in the finally block, even
            // when parsing or enrolment throws.
            StopCaptureEvents();

            IntPtr user_hdr_memory = IntPtr.Zero; // pointer to user header memory.
            IntPtr templates_memory = IntPtr.Zero;
            try
            {
                // One BEUserHdr per user, packed back to back, so header i starts at i *
                // SizeOf(BEUserHdr).
                user_hdr_memory = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BEUserHdr)) * _user.Length);
                int templates_len = 0;
                // Every finger holds two templates of TEMPLATE_SIZE bytes. For example, users with
                // 3 and 1 fingers need (3 + 1) * 2 * TEMPLATE_SIZE bytes. _fingers is indexed in
                // parallel with _user.
                for (int i = 0; i < _fingers.Length; i++)
                    templates_len += _fingers[i].Length * 2 * TEMPLATE_SIZE;
                templates_memory = Marshal.AllocHGlobal(templates_len); // pointer to templates memory.

                // The total is reused here as a running write offset into templates_memory.
                templates_len = 0;
                for (int i = 0; i < _user.Length; i++)
                {
                    /* Setting the user header. */
                    BEUserHdr user_hdr = new BEUserHdr();
                    user_hdr.Version = 1;
                    // uint.Parse throws on a non-numeric ID. That happens before the native call,
                    // and the finally block still frees both buffers.
                    user_hdr.UserID = uint.Parse(_user[i].ID);
                    user_hdr.StartTime = 0;
                    user_hdr.ExpiryTime = 0;
                    // Only Normal maps to 0; every other security level maps to 1. GetUser
                    // reverses this mapping.
                    user_hdr.AdminLevel = (ushort)(_user[i].SecurityLevel == User.SecurityLevels.Normal ? 0 : 1);
                    user_hdr.SecurityLevel = 0;
                    user_hdr.AccessGroupMask = 0xffff0001; // Full time, Full day, All readers (0x80000001).
                    user_hdr.NumOfFinger = (ushort)_fingers[i].Length;
                    user_hdr.FingerChecksum = new ushort[2];
                    user_hdr.IsDuress = new byte[2];
                    // 1 marks a user who is not enabled; enabled users get 0.
                    user_hdr.Disabled = _user[i].Enabled ? 0 : 1; // Active
                    user_hdr.OpMode = 1020;
                    user_hdr.Password = new char[16];
                    user_hdr.Reserved2 = new int[15];

                    /* Setting the user's card - optional. */
                    if (_user[i].Card != "")
                    {
                        // "123" gives CardCustomID 0 and CardID 123, while "5|123" gives
                        // CardCustomID 5 and CardID 123. Parts after the second are ignored, and
                        // Byte.Parse throws for a custom ID above 255.
                        String[] split = _user[i].Card.Split(new char[] { '|' });
                        if (split.Length == 1)
                        {
                            user_hdr.CardCustomID = 0;
                            user_hdr.CardID = UInt32.Parse(split[0]);
                        }
                        else
                        {
                            user_hdr.CardCustomID = Byte.Parse(split[0]); // for xpass card type >> 3
                            user_hdr.CardID = UInt32.Parse(split[1]);
                        }
                        // The card flag and version are set only when a card string is given.
                        user_hdr.CardFlag = 1;
                        user_hdr.CardVersion = 19;
                    }
                    /* Setting the user's password - optional. */
                    if (_user[i].Password != null)
                        Array.Copy(_user[i].Password.ToCharArray(), user_hdr.Password, _user[i].Password.Length > 15 ? 15 : _user[i].Password.Length);

                    /* Setting the user's templates. */
                    byte[] templatesAsBytes = new byte[user_hdr.NumOfFinger * 2 * TEMPLATE_SIZE];

                    // Both templates of a finger sit side by side: finger j's first template at 2j
                    // * TEMPLATE_SIZE and its second at (2j + 1) * TEMPLATE_SIZE. Only the first
                    // TEMPLATE_SIZE bytes of each decoded template are copied, and a shorter
                    // template makes Array.Copy throw.
                    for (int j = 0; j < user_hdr.NumOfFinger; j++)
                    {
                        Array.Copy(Convert.FromBase64String(_fingers[i][j].Templates[0]), 0, templatesAsBytes, 2 * j * TEMPLATE_SIZE, TEMPLATE_SIZE);
                        Array.Copy(Convert.FromBase64String(_fingers[i][j].Templates[1]), 0, templatesAsBytes, (2 * j + 1) * TEMPLATE_SIZE, TEMPLATE_SIZE);
                    }

                    // Each finger's checksum is the byte sum of both of its templates: j / 2 picks
                    // the finger and even j resets it. For example, template sums of 300 and 200
                    // give a checksum of 500 for that finger.
                    for (int j = 0; j < user_hdr.NumOfFinger * 2; j++)
                    {
                        if (j % 2 == 0)
                        {
                            user_hdr.FingerChecksum[j / 2] = 0;
                        }
                        for (int k = 0; k < TEMPLATE_SIZE; k++)
                        {
                            user_hdr.FingerChecksum[j / 2] += templatesAsBytes[j * TEMPLATE_SIZE + k];
                        }
                    }

                    // Each user's template block is appended after the previous one, so the
                    // template memory lists users in the same order as the headers.
                    Marshal.Copy(templatesAsBytes, 0, new IntPtr(templates_memory.ToInt64() + templates_len), templatesAsBytes.Length);
                    templates_len += templatesAsBytes.Length;

                    // fDeleteOld is false because this memory slot has never held a structure.
                    Marshal.StructureToPtr(user_hdr, new IntPtr(user_hdr_memory.ToInt64() + (i * (Marshal.SizeOf(typeof(BEUserHdr))))), false);
                }

                // One native call enrols the whole batch. Any nonzero result throws, and the
                // result code is not passed on.
                if (EnrollMultipleUserBEPlus(handle, _user.Length, user_hdr_memory, templates_memory) != 0)
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_CREATE_USER);

            }
            finally
            {
                if (user_hdr_memory != IntPtr.Zero) Marshal.FreeHGlobal(user_hdr_memory);
                if (templates_memory != IntPtr.Zero) Marshal.FreeHGlobal(templates_memory);
                StartCaptureEvents();
            }
        }

        /// <summary>
        /// The header is built before capture is stopped, so a bad ID or card string throws while
        /// the log handler is still attached.
        /// </summary>
        public override void CreateUser(User _user, Fingerprints[] _fingers)
        {
            /* Setting the user header. */
            BEUserHdr user_hdr = new BEUserHdr();
            user_hdr.Version = 1;
            user_hdr.UserID = UInt32.Parse(_user.ID);
            user_hdr.StartTime = 0;
            user_hdr.ExpiryTime = 0;
            user_hdr.AdminLevel = (ushort)(_user.SecurityLevel == User.SecurityLevels.Normal ? 0 : 1);
            user_hdr.SecurityLevel = 0;
            user_hdr.AccessGroupMask = 0xffff0001; // Full time, Full day, All readers (0x80000001).
            user_hdr.NumOfFinger = (ushort)_fingers.Length;
            user_hdr.FingerChecksum = new ushort[2];
            user_hdr.IsDuress = new byte[2];
            user_hdr.Disabled = _user.Enabled ? 0 : 1; // Active
            user_hdr.OpMode = 1020;
            user_hdr.Password = new char[16];
            user_hdr.Reserved2 = new int[15];
            /* Setting the user's card - optional. */
            if (_user.Card != "")
            {
                String[] split = _user.Card.Split(new char[] { '|' });
                if (split.Length == 1)
                {
                    user_hdr.CardCustomID = 0;
                    user_hdr.CardID = UInt32.Parse(split[0]);
                }
                else
                {
                    user_hdr.CardCustomID = Byte.Parse(split[0]); // for xpass card type >> 3
                    user_hdr.CardID = UInt32.Parse(split[1]);
                }
                user_hdr.CardFlag = 1;
                user_hdr.CardVersion = 19;
            }
            /* Setting the user's password - optional. */
            if (_user.Password != null)
                Array.Copy(_user.Password.ToCharArray(), user_hdr.Password, _user.Password.Length > 15 ? 15 : _user.Password.Length);

            StopCaptureEvents();
            IntPtr templates_memory = IntPtr.Zero; // pointer to templates memory.
            IntPtr user_hdr_memory = IntPtr.Zero;
            try
            {

                // Both buffers are sized for this one user: NumOfFinger * 2 templates, plus one
                // header.
                templates_memory = Marshal.AllocHGlobal(user_hdr.NumOfFinger * 2 * TEMPLATE_SIZE);
                user_hdr_memory = Marshal.AllocHGlobal(Marshal.SizeOf(user_hdr));

                // A fresh two-slot array is allocated here so the checksum sums start from zero.
                user_hdr.FingerChecksum = new ushort[2];
                /* Setting the user's templates. */
                byte[] templatesAsBytes = new byte[user_hdr.NumOfFinger * 2 * TEMPLATE_SIZE];
                for (int j = 0; j < user_hdr.NumOfFinger; j++)
                {
                    Array.Copy(Convert.FromBase64String(_fingers[j].Templates[0]), 0, templatesAsBytes, 2 * j * TEMPLATE_SIZE, TEMPLATE_SIZE);
                    Array.Copy(Convert.FromBase64String(_fingers[j].Templates[1]), 0, templatesAsBytes, (2 * j + 1) * TEMPLATE_SIZE, TEMPLATE_SIZE);
                }

                for (int j = 0; j < user_hdr.NumOfFinger * 2; j++)
                {
                    if (j % 2 == 0)
                    {
                        user_hdr.FingerChecksum[j / 2] = 0;
                    }
                    for (int k = 0; k < TEMPLATE_SIZE; k++)
                    {
                        user_hdr.FingerChecksum[j / 2] += templatesAsBytes[j * TEMPLATE_SIZE + k];
                    }
                }

                Marshal.StructureToPtr(user_hdr, user_hdr_memory, true);
                Marshal.Copy(templatesAsBytes, 0, templates_memory, templatesAsBytes.Length);

                // Unlike the batch version, the native result code is carried into the exception.
                int ret = EnrollUserBEPlus(handle, user_hdr_memory, templates_memory);
                if( ret != 0)
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_CREATE_USER, ret);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (templates_memory != IntPtr.Zero) Marshal.FreeHGlobal(templates_memory);
                if (user_hdr_memory != IntPtr.Zero) Marshal.FreeHGlobal(user_hdr_memory);
                StartCaptureEvents();
            }
        }

        /// <summary>
        /// Capture is turned off during the connection handshake and turned back on only after both
        /// device-ID calls succeed.
        /// </summary>
        public override void Connect(string _ip, long _port)
        {
            this.StopCaptureEvents();
            base.Connect(_ip, _port);

            /* Get the Device ID (Slave address). Here is the checksum. */
            deviceID = 0;
            // GetDeviceID fills in both the ID and the checksum, and SetDeviceID takes both back
            // to select the device on this handle.
            int checksum = 0;
            int ret = GetDeviceID(handle, ref deviceID, ref checksum);
            if (ret != 0)
            {
                throw new IxriTecException(ErrorMessage.ERR_CANNOT_CONNECT, ret);
            }
            /* Connect to the device using Device ID. -> CoreStation will connect to the other devices this way. */
            ret = SetDeviceID(handle, deviceID, checksum);
            if (ret != 0)
            {
                throw new IxriTecException(ErrorMessage.ERR_CANNOT_CONNECT, ret);
            }

            // The IP is recorded only after the device has been selected, so SetIP uses an address
            // that was shown to work.
            this.deviceIP = _ip;
            this.StartCaptureEvents();
        }

        public override Fingerprints[] GetUserFingerprints(string _idUser)
        {
            StopCaptureEvents();
            BEUserHdr user_hdr = new BEUserHdr();
            IntPtr user_hdr_memory_p = IntPtr.Zero;
            IntPtr templates_memory_p = IntPtr.Zero;
            List<Fingerprints> fingerprints;
            try
            {
                /*Allocating the memory. */
                user_hdr_memory_p = Marshal.AllocHGlobal(Marshal.SizeOf(user_hdr));
                // Fixed buffer into which the device writes all template pairs. Only NumOfFinger
                // pairs are read back from it.
                templates_memory_p = Marshal.AllocHGlobal(7680); // Max memory size.
                // uint.Parse throws on a non-numeric ID, and the finally block still frees the
                // buffers and restarts capture.
                int ret = GetUserBEPlus(handle, uint.Parse(_idUser), user_hdr_memory_p, templates_memory_p);
                if(ret != 0)
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_GET_TEMPLATE);

                user_hdr = (BEUserHdr)Marshal.PtrToStructure(user_hdr_memory_p, typeof(BEUserHdr));
                fingerprints = new List<Fingerprints>();
                // Each finger becomes a Fingerprints entry whose Finger value is its position in
                // the device's list. Its two templates are read back in the same layout CreateUser
                // writes, so the result can be passed to CreateUser again.
                for (int i = 0; i < user_hdr.NumOfFinger; i++)
                {
                    Fingerprints fingerprint = new Fingerprints();
                    fingerprint.Count = 2;
                    fingerprint.Finger = i;
                    fingerprint.Templates = new string[2];

                    byte[] templateA = new byte[TEMPLATE_SIZE];
                    byte[] templateB = new byte[TEMPLATE_SIZE];
                    Marshal.Copy(new IntPtr(templates_memory_p.ToInt64() + (i * 2 * TEMPLATE_SIZE)), templateA, 0, TEMPLATE_SIZE);
                    Marshal.Copy(new IntPtr(templates_memory_p.ToInt64() + ((i * 2 + 1) * TEMPLATE_SIZE)), templateB, 0, TEMPLATE_SIZE);
                    fingerprint.Templates[0] = Convert.ToBase64String(templateA);
                    fingerprint.Templates[1] = Convert.ToBase64String(templateB);

                    fingerprints.Add(fingerprint);
                }
            }
            finally
            {
                if (user_hdr_memory_p != IntPtr.Zero) Marshal.FreeHGlobal(user_hdr_memory_p);
                if (templates_memory_p != IntPtr.Zero) Marshal.FreeHGlobal(templates_memory_p);
                StartCaptureEvents();
            }
            // The array is built inside the try block and returned only after cleanup has run.
            return fingerprints.ToArray();
        }

        public override User GetUser(string _id)
        {
            uint user_id;
            // A non-numeric ID throws with code 0 before capture is touched, so no Stop/Start pair
            // happens.
            if (!UInt32.TryParse(_id, out user_id))
                throw new IxriTecException(ErrorMessage.ERR_CANNOT_GET_USER_INFO, 0);

            StopCaptureEvents();

            IntPtr user_memory = IntPtr.Zero; // pointer to user header memory.

            User user;
            try
            {

                user_memory = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BEUserHdr)));
                /* Get the user's information from the device. */
                int ret = GetUserInfoBEPlus(handle, user_id, user_memory);

                // -306 is treated as "user not found" and returns an empty User. The finally block
                // still frees the memory and restarts capture.
                if (ret == -306) // Not Found user.
                {
                    return new User();
                }
                else if (ret != 0)
                {
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_GET_USER_INFO, ret);
                }
                user = new User();
                BEUserHdr user_hdr = (BEUserHdr)Marshal.PtrToStructure(user_memory, typeof(BEUserHdr));
                user.ID = user_hdr.UserID.ToString() ?? "";
                user.Name = "";
                // The password comes from the fixed char array. If it ends in NUL, everything from
                // the first NUL on is removed, so "abc" padded to 16 chars becomes "abc". A
                // password filling all 16 chars is kept as it is.
                user.Password = new String(user_hdr.Password);
                if (user.Password.EndsWith("\0")) user.Password = user.Password.Remove(user.Password.IndexOf('\0'));
                // Any nonzero admin level reads back as Administrator.
                user.SecurityLevel = user_hdr.AdminLevel == 0 ? User.SecurityLevels.Normal : User.SecurityLevels.Administrator;
                user.Enabled = user_hdr.Disabled == 0 ? true : false;
                // The card always comes back in the two-part "custom|id" form, for example "0|0"
                // when the header holds zeros. CreateUser parses this form back into the same two
                // fields.
                user.Card = user_hdr.CardCustomID.ToString() + "|" + user_hdr.CardID.ToString();
            }
            finally
            {
                if (user_memory != IntPtr.Zero) Marshal.FreeHGlobal(user_memory);
                StartCaptureEvents();
            }

            return user;

        }

        public override User[] GetUsers()
        {
            StopCaptureEvents();
            int numOfUser = 0;
            int numOfTemplate = 0;
            IntPtr user_memory = IntPtr.Zero; // pointer to user header memory.

            User[] users = null;
            try
            {
                /* Get the number of users and templates from the device. */
                int ret = GetUserDBInfo(handle, ref numOfUser, ref numOfTemplate);
                if (ret != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_GET_USER_INFO, ret);
                user_memory = Marshal.AllocHGlobal(numOfUser * Marshal.SizeOf(typeof(BEUserHdr)));
                /* Get all users' information from the device. */
                ret = GetAllUserInfoBEPlus(handle, user_memory, ref numOfUser);
                
                // -306 is treated as "no users" and returns an empty array after cleanup.
                if (ret == -306) // Not Found user.
                {
                    return new User[0];
                }
                else if (ret != 0)
                {
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_GET_USER_INFO, ret);
                }
                users = new User[numOfUser];
                for (int i = 0; i < numOfUser; i++)
                {
                    // Header i is read at offset i * SizeOf(BEUserHdr), matching the packed layout
                    // the buffer was sized for.
                    BEUserHdr user_hdr = (BEUserHdr)Marshal.PtrToStructure(new IntPtr(user_memory.ToInt64() + (i * Marshal.SizeOf(typeof(BEUserHdr)))), typeof(BEUserHdr));
                    users[i] = new User();
                    users[i].ID = user_hdr.UserID.ToString() ?? "";
                    users[i].Name = "";
                    users[i].Password = new String(user_hdr.Password);
                    if (users[i].Password.EndsWith("\0")) users[i].Password = users[i].Password.Remove(users[i].Password.IndexOf('\0'));
                    users[i].SecurityLevel = user_hdr.AdminLevel == 0 ? User.SecurityLevels.Normal : User.SecurityLevels.Administrator;
                    users[i].Enabled = user_hdr.Disabled == 0 ? true : false;
                    users[i].Card = user_hdr.CardCustomID.ToString() + "|" + user_hdr.CardID.ToString();
                }
            }
            finally
            {
                if (user_memory != IntPtr.Zero) Marshal.FreeHGlobal(user_memory);
                StartCaptureEvents();
            }

            return users;
        }

        public override void RecordLog(LogItem item)
        {

        }

        /// <summary>
        /// 設定使用者的門禁群組
        /// </summary>
        /// <param name="_idUser">The user's ID. </param>
        /// <param name="_idSchedule">The user's access group ID.</param>
        public override void SetUserSchedule(string _idUser, long _idSchedule)
        {

            StopCaptureEvents();
            IntPtr user_hdr_memory = IntPtr.Zero;
            IntPtr templates_memory = IntPtr.Zero;
            try
            {
                /* Allocate the memory. */
                user_hdr_memory = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BEUserHdr)));
                // Receives the user's templates, which are written back unchanged, so the
                // fingerprints stay as they were read.
                templates_memory = Marshal.AllocHGlobal(1536);
                /* Get the user's security info from the device. */
                int ret;
                // UInt32.Parse throws on a non-numeric ID, and the finally block still cleans up.
                if ((ret = GetUserBEPlus(handle, UInt32.Parse(_idUser), user_hdr_memory, templates_memory)) != 0)
                {
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_SCHEDULE_USER, ret);
                 
                }
                /* Overwrite the user's access group. */
                BEUserHdr user_hdr = (BEUserHdr)Marshal.PtrToStructure(user_hdr_memory, typeof(BEUserHdr));
                // The upper 24 bits are set and the low byte is the schedule ID. For example, 5
                // gives 0xFFFFFF05, and 260 keeps only its low byte, giving 0xFFFFFF04.
                // CreateSchedule creates an access group whose ID equals the schedule ID.
                user_hdr.AccessGroupMask = 0xFFFFFF00 | (byte)_idSchedule;
                // Only the mask has changed; every other header field is written back as the
                // device returned it.
                Marshal.StructureToPtr(user_hdr, user_hdr_memory, true);
                /* Set the user's security info to the device. */
                if (EnrollUserBEPlus(handle, user_hdr_memory, templates_memory) != 0)
                {
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_SCHEDULE_USER);
                }
            }
            finally
            {
                /* Free the memory. */
                if (user_hdr_memory != IntPtr.Zero) Marshal.FreeHGlobal(user_hdr_memory);
                if (templates_memory != IntPtr.Zero) Marshal.FreeHGlobal(templates_memory);
                StartCaptureEvents();
            }
        }


        public override void StartIdentify()
        {
            StopCaptureEvents();

            /* Start to capture the fingerprint. */
            int ret = Enable(handle);
            // Failures are only traced, not thrown, and capture is restored either way.
            if (ret != 0) tracer.TraceEvent(TraceEventType.Error, 0, "XpassDriver.StartIdentify error: Call to BSSDK.Enable({0}) returns {1}", this.handle, ret);

            StartCaptureEvents();
        }
        public override void StopIdentify()
        {
            StopCaptureEvents();

            // Failures are only traced. Capture is not restored here and stays off until another
            // method calls StartCaptureEvents.
            int ret = Disable(handle, 60);
            /* Disable captures a fingerprint. */
            if (ret != 0) tracer.TraceEvent(TraceEventType.Error, 0, "XpassDriver.StopIdentify error: Call to BSSDK.Disable({0}) returns {1}", this.handle, ret);
        }
        public override void CreateSchedule(Schedule _schedule)
        {
            StopCaptureEvents();
            // Any schedule with the same ID is deleted first. A failure is only traced, so adding
            // a new ID still proceeds.
            int ret = DeleteTimeScheduleEx(handle, _schedule.ID);
            if (ret != 0) tracer.TraceInformation("{0}, error={1}", ErrorMessage.ERR_CANNOT_DELETE_SCHEDULE, ret);

            BSSDK.BSTimeScheduleEx schedule = new BSTimeScheduleEx();
            schedule.ScheduleID = _schedule.ID;
            
            schedule.Name = new byte[32];
            this.CopyToFixedByteArray(_schedule.Name, schedule.Name, 0, 32, 2);

            schedule.Holiday = new int[2];
            // Nine time codes are allocated, but only the first seven, days 0 to 6, are filled
            // below.
            schedule.TimeCode = new BSTimeCodeEx[9];

            SchedulingDay today;
            int todayIdx;
            int j;
            // For each weekday 0 to 6, a linear search finds the Days entry whose Day matches.
            // Days must contain every weekday, or the search runs past the end and throws.
            for (int i = 0; i < 7; i++)
            {
                todayIdx = 0;
                while (_schedule.Days[todayIdx].Day != i)
                    todayIdx++;
                today = _schedule.Days[todayIdx];

                // Each day has room for five time ranges, so a day with more Times throws an index
                // error.
                schedule.TimeCode[i].CodeElement = new BSTimeCodeElemEx[5];
                for (j = 0; j < today.Times.Length; j++)
                {
                    if (i < 7 && j < today.Times.Length)
                    {

                        // Start and end times are narrowed to ushort as the native structure
                        // requires.
                        schedule.TimeCode[i].CodeElement[j].StartTime = (ushort)today.Times[j].StartTime;
                        schedule.TimeCode[i].CodeElement[j].EndTime = (ushort)today.Times[j].EndTime;
                    }
                }
            }
            schedule.Reserved = new int[2];

            IntPtr schedule_p = IntPtr.Zero;
            IntPtr memory_p = IntPtr.Zero;
            try
            {
                schedule_p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSTimeScheduleEx)));

                Marshal.StructureToPtr(schedule, schedule_p, true);
                // The schedule must exist before the access group below is added, because the
                // group refers to it by ID.
                if ((ret = AddTimeScheduleEx(handle, schedule_p)) != 0)
                {
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_CREATE_SCHEDULE, ret);
                }

                // Any existing group with this ID is removed, and the result is ignored. The new
                // group reuses the schedule ID as its own ID and lists this device as its only
                // reader.
                DeleteAccessGroupEx(handle, _schedule.ID);

                BSAccessGroupEx group = new BSAccessGroupEx();
                group.Name = new byte[32];
                this.CopyToFixedByteArray(_schedule.Name, group.Name, 0, 32, 2);
                group.GroupID = _schedule.ID;
                group.NumOfReader = 1;
                group.ScheduleID = new int[32];
                group.ScheduleID[0] = _schedule.ID;
                group.ReaderID = new uint[32];
                group.ReaderID[0] = this.deviceID;
                group.Reserved = new int[4];

                Debug.WriteLine(Marshal.SizeOf(group));
                memory_p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSAccessGroupEx)));
                Marshal.StructureToPtr(group, memory_p, true);

                if ((ret = AddAccessGroupEx(handle, memory_p)) != 0)
                {
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_CREATE_ACCESS_GROUP, ret);
                }
            }
            finally
            {
                if (schedule_p != IntPtr.Zero) Marshal.FreeHGlobal(schedule_p);
                if (memory_p != IntPtr.Zero) Marshal.FreeHGlobal(memory_p);
                StartCaptureEvents();
            }
        }

        public override void SetIP(string _ip)
        {
            StopCaptureEvents();

            // Opens a separate UDP handle for the config calls. It is closed in the finally block
            // even when the read or write fails.
            int handleUDP = -1;
            int length = 0;
            OpenInternalUDP(ref handleUDP);

            IntPtr config_memory_p = IntPtr.Zero;
            try
            {
                config_memory_p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BEConfigData)));
                int ret;
                // Reads the current config from the stored address and device ID. length receives
                // the size that the write below sends back.
                if ((ret = ReadConfigUDP(handleUDP, (uint)IPAddress.Parse(deviceIP).Address, deviceID, 80, ref length, config_memory_p)) != 0)//whether can run this fuction normal, and read data into passin pointer
                {
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_OPERATE, ret);
                }
                // Only IpAddr is changed; every other config field is written back exactly as it
                // was read.
                BEConfigData config = (BEConfigData)Marshal.PtrToStructure(config_memory_p, typeof(BEConfigData));
                config.IpAddr = (uint)IPAddress.Parse(_ip).Address;
                Marshal.StructureToPtr(config, config_memory_p, true);

                if ((ret = WriteConfigUDP(handleUDP, (uint)IPAddress.Parse(deviceIP).Address, deviceID, 80, length, config_memory_p)) != 0)//whether can run this fuction normal, and write data into machine
                {
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_OPERATE, ret);
                }
                // The stored address is updated only after the write succeeds, so later UDP calls
                // target the new IP.
                this.deviceIP = _ip;
            }
            finally
            {
                if (config_memory_p != IntPtr.Zero) Marshal.FreeHGlobal(config_memory_p);
                CloseInternalUDP(handleUDP);
                this.StartCaptureEvents();
            }
        }

        /// <summary>
        /// Returns the text of a not-implemented exception as the version string instead of
        /// throwing it.
        /// </summary>
        public override string GetFirmwareVersion()
        {
            return new IxriTecException(ErrorMessage.ERR_NOT_IMPLEMENTED).ToString();
        }
        #region IDisplayDevice

        /// <summary>
        /// Every display member throws a not-implemented exception, so callers must expect that
        /// error from them.
        /// </summary>
        public void SetBackground(byte[] _image)
        {
            throw new IxriTecException(ErrorMessage.ERR_NOT_IMPLEMENTED);
        }

        public void SetUserInfo(string _id, string _dept, string _message, int _duration, byte[] _image)
        {
            throw new IxriTecException(ErrorMessage.ERR_NOT_IMPLEMENTED);
        }

        public bool GetUserInfo(string _id, ref string _dept, ref string _message, ref int _duration, ref byte[] _image)
        {
            throw new IxriTecException(ErrorMessage.ERR_NOT_IMPLEMENTED);
        }

        public void SetEvent(int _key, Event _event) 
        {
            throw new IxriTecException(ErrorMessage.ERR_NOT_IMPLEMENTED);
        }
        public void SetEvents(EventRecord[] events)
        {
            throw new IxriTecException(ErrorMessage.ERR_NOT_IMPLEMENTED);
        }
        public Event GetEvent(int _key) 
        {
            throw new IxriTecException(ErrorMessage.ERR_NOT_IMPLEMENTED);
        }
        public EventRecord[] GetEvents() 
        {
            throw new IxriTecException(ErrorMessage.ERR_NOT_IMPLEMENTED);
        }

        public bool DeleteEvent(int _key) 
        {
            throw new IxriTecException(ErrorMessage.ERR_NOT_IMPLEMENTED);
        }

        public bool DeleteAllEvents() 
        {
            throw new IxriTecException(ErrorMessage.ERR_NOT_IMPLEMENTED);
        }
        
        public event NewEventsEventHandler NewEvents;

        protected virtual void NotifyNewEvents(IDisplayDevice display)
        {
            // The handler receives this driver, not the display argument passed in.
            if (NewEvents != null) NewEvents(this);
        }
        #endregion //IDisplayDevice
    }
}
