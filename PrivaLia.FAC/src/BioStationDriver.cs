/*
 * Drives a fingerprint terminal through the native BSSDK calls on the connection handle kept by
 * the base class. It reads and enrolls users with their fingerprint templates, and writes time
 * schedules and access groups. It also sets the IP configuration, the background image, per-user
 * screen info and the sixteen time-and-attendance event slots, and it forwards device log items as
 * selection notifications. Most operations detach the log handler first and reattach it in a
 * finally block. Data is copied into unmanaged memory from AllocHGlobal, handed to the SDK, read
 * back with PtrToStructure where needed, and freed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using GarleLio;

namespace PrivaLia.FAC
{
    /// <summary>
    /// Registered under the driver name "biostation". It inherits connection and log plumbing from
    /// Suprema and adds the display features of IDisplayDevice.
    /// </summary>
    [DriverName("biostation")]
    public class BioStationDriver : Suprema, IDisplayDevice
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public BioStationDriver() : base(Encoding.Default)
        {

        }
        /// <summary>
        /// Enable device, to receive events.
        /// </summary>
        protected override void EnableDevice()
        {
            // The log handler is detached while the SDK enable call runs. It is reattached
            // afterwards, even if it was not attached before this method was called.
            this.StopCaptureEvents();

            BSSDK.Enable(this.handle);

            this.StartCaptureEvents();
        }
        /// <summary>
        /// Disable device, to not receive events.
        /// </summary>
        protected override void DisableDevice()
        {
            // Same detach, call, reattach sequence as EnableDevice. Here the SDK disable call
            // waits up to OPERATION_TIMEOUT.
            this.StopCaptureEvents();

            BSSDK.Disable(this.handle, OPERATION_TIMEOUT);

            this.StartCaptureEvents();
        }
        /// <summary>
        /// Method to Get Default Port of the device.
        /// <returns>Default port of device</returns>
        /// </summary>
        protected override long GetDefaultPort() { return 1470; }
        /// <summary>
        /// Start Capture the SDK events (to receive user identification events).
        /// </summary>
        public override void StartCaptureEvents()
        {
            // Removing before adding keeps at most one subscription. Calling this twice still
            // delivers each log item to Suprema_LogCreated once. Removing a handler that is not
            // attached has no effect.
            this.LogCreated -= Suprema_LogCreated;  // never twice
            this.LogCreated += Suprema_LogCreated;
        }
        /// <summary>
        /// Stop Capture the SDK events (to receive user identification events).
        /// </summary>
        public override void StopCaptureEvents()
        {
            // While detached, raised LogCreated events do not reach Suprema_LogCreated, so no
            // selection notifications go out during SDK calls.
            this.LogCreated -= Suprema_LogCreated;
        }
        /// <summary>
        /// Get User info.
        /// </summary>
        /// <param name="_idUser">Id of user</param>
        /// <returns>Return this user</returns>
        public override User GetUser(string _idUser)
        {
            this.StopCaptureEvents();

            BSSDK.BSUserHdrEx user = new BSSDK.BSUserHdrEx();
            IntPtr pUser = IntPtr.Zero, pOnlyUser = IntPtr.Zero;

            User userReturn;

            try
            {
                // Unmanaged buffer for one user header, sized from the managed struct layout.
                pUser = Marshal.AllocHGlobal(Marshal.SizeOf<BSSDK.BSUserHdrEx>(user));
                // Receives the block the SDK writes next to the header. GetUserFingerprints reads
                // templates from this block, but this method ignores it.
                pOnlyUser = Marshal.AllocHGlobal(7680);

                // _idUser must parse as an unsigned 32-bit number. Otherwise UInt32.Parse throws
                // before the SDK is called, and the finally block still reattaches the handler. A
                // nonzero SDK result becomes ERR_CANNOT_GET_USER_INFO.
                if (BSSDK.GetUserEx(this.handle, UInt32.Parse(_idUser), pUser, pOnlyUser) != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_GET_USER_INFO);

                user = (BSSDK.BSUserHdrEx)Marshal.PtrToStructure(pUser, typeof(BSSDK.BSUserHdrEx));

                userReturn = new User();
                userReturn.ID = _idUser;
                // The fixed char array includes its padding. A name stored as "Ana" followed by
                // zeros becomes "Ana" after the cut at the first '\0'. A name that fills the whole
                // array with no trailing zero is kept as is.
                userReturn.Name = new string(user.Name);
                if (userReturn.Name.EndsWith("\0"))
                    userReturn.Name = userReturn.Name.Remove(userReturn.Name.IndexOf('\0'));
                userReturn.Password = new string(user.Password);
                if (userReturn.Password.EndsWith("\0"))
                    userReturn.Password = userReturn.Password.Remove(userReturn.Password.IndexOf('\0'));
                // Only AdminLevel 0xF1 maps to Normal. Any other value maps to Administrator,
                // including 0xF0, which CreateUser writes.
                userReturn.SecurityLevel = (user.AdminLevel == 0xF1) ? User.SecurityLevels.Normal : User.SecurityLevels.Administrator;
                userReturn.Enabled = !Convert.ToBoolean(user.Disabled);
            }
            catch (Exception exc)
            {
                throw exc;
            }
            finally
            {
                // Runs on both success and failure, so capture is restored and both buffers are
                // freed on every path.
                this.StartCaptureEvents();
                if (pUser != IntPtr.Zero) Marshal.FreeHGlobal(pUser);
                if (pOnlyUser != IntPtr.Zero) Marshal.FreeHGlobal(pOnlyUser);
            }

            return userReturn;
        }
        /// <summary>
        /// Get all Users of device.
        /// <para>* If LogEvent (OnLog) < Always> occurs then turn off before this Method!</para>
        /// </summary>
        /// <returns></returns>
        public override User[] GetUsers()
        {
            // The device itself is also disabled for the whole read, in addition to detaching the
            // handler.
            this.StopCaptureEvents();

            int numUsers = 0;
            int nextId = 0;
            BSSDK.Disable(this.handle, OPERATION_TIMEOUT);

            IntPtr pUsers = IntPtr.Zero;
            User[] users = null;
            try
            {
                // The user count comes first so the buffer below can be sized for every header.
                int res = BSSDK.GetUserDBInfo(this.handle, ref numUsers, ref nextId);
                if (res != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_GET_USER_INFO, res);

                // One contiguous buffer for numUsers headers. GetAllUserInfoEx receives numUsers
                // by reference, and the value it leaves there sets the length of the returned
                // array.
                pUsers = Marshal.AllocHGlobal(numUsers * Marshal.SizeOf(typeof(BSSDK.BSUserHdrEx)));
                res = BSSDK.GetAllUserInfoEx(this.handle, pUsers, ref numUsers);
                // A result of -306 is returned as an empty array rather than an error. The finally
                // block still re-enables the device, reattaches the handler and frees the buffer.
                if (res == -306) return new User[0];
                if (res != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_GET_USER_INFO, res);

                users = new User[numUsers];
                for (int i = 0; i < numUsers; i++)
                {
                    // Header i sits i struct sizes past the start. For example, i = 2 is read at
                    // pUsers + 2 × SizeOf(BSUserHdrEx).
                    BSSDK.BSUserHdrEx user = (BSSDK.BSUserHdrEx)Marshal.PtrToStructure(new IntPtr(pUsers.ToInt64() + i * Marshal.SizeOf(typeof(BSSDK.BSUserHdrEx))), typeof(BSSDK.BSUserHdrEx));

                    users[i] = new User();
                    users[i].ID = user.ID.ToString() ?? "";
                    users[i].Name = new string(user.Name);
                    if (users[i].Name.EndsWith("\0"))
                        users[i].Name = users[i].Name.Remove(users[i].Name.IndexOf('\0'));
                    users[i].Password = new string(user.Password);
                    if (users[i].Password.EndsWith("\0"))
                        users[i].Password = users[i].Password.Remove(users[i].Password.IndexOf('\0'));
                    users[i].SecurityLevel = (user.AdminLevel == 0xF1) ? User.SecurityLevels.Normal : User.SecurityLevels.Administrator;
                    users[i].Enabled = !Convert.ToBoolean(user.Disabled);
                }
            }
            catch (Exception exc)
            {
                throw exc;
            }
            finally
            {
                // Re-enabling here undoes the Disable above on every exit path, including the
                // early empty return and thrown exceptions.
                BSSDK.Enable(this.handle);
                this.StartCaptureEvents();
                if (pUsers != IntPtr.Zero) Marshal.FreeHGlobal(pUsers);
            }

            return users;
        }
        /// <summary>
        /// Get all fingerprints of user.
        /// <para>* If LogEvent (OnLog) < Always> occurs then turn off before this Method!</para>
        /// </summary>
        /// <param name="_idUser">User</param>
        /// <returns>All fingerprint of user informed</returns>
        public override Fingerprints[] GetUserFingerprints(string _idUser)
        {
            this.StopCaptureEvents();

            BSSDK.BSUserHdrEx user = new BSSDK.BSUserHdrEx();
            IntPtr pUser = IntPtr.Zero, pOnlyUser = IntPtr.Zero;

            List<Fingerprints> fingers = null;

            try
            {
                pUser = Marshal.AllocHGlobal(Marshal.SizeOf<BSSDK.BSUserHdrEx>(user));
                pOnlyUser = Marshal.AllocHGlobal(7680);

                // Same header-plus-block read as GetUser. A failure is reported as
                // ERR_CANNOT_GET_TEMPLATE instead.
                if (BSSDK.GetUserEx(this.handle, UInt32.Parse(_idUser), pUser, pOnlyUser) != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_GET_TEMPLATE);

                user = (BSSDK.BSUserHdrEx)Marshal.PtrToStructure(pUser, typeof(BSSDK.BSUserHdrEx));

                fingers = new List<Fingerprints>();
                // The block holds two templates per finger, back to back, each TEMPLATE_SIZE
                // bytes. Finger 1 therefore uses offsets 2 × TEMPLATE_SIZE and 3 × TEMPLATE_SIZE.
                for (int i = 0; i < user.NumOfFinger; i++)
                {
                    Fingerprints trf = new Fingerprints();
                    trf.Count = 2;
                    // Finger is the finger's position in the stored block, counting from 0.
                    trf.Finger = i;
                    trf.Templates = new string[2];
                    byte[] temp1 = new byte[TEMPLATE_SIZE];
                    byte[] temp2 = new byte[TEMPLATE_SIZE];
                    Marshal.Copy(new IntPtr(pOnlyUser.ToInt64() + (i * 2 * TEMPLATE_SIZE)), temp1, 0, TEMPLATE_SIZE);
                    Marshal.Copy(new IntPtr(pOnlyUser.ToInt64() + ((i * 2 + 1) * TEMPLATE_SIZE)), temp2, 0, TEMPLATE_SIZE);
                    // Templates are returned as Base64 text. CreateUser and CreateUsers decode
                    // this format back to bytes.
                    trf.Templates[0] = Convert.ToBase64String(temp1);
                    trf.Templates[1] = Convert.ToBase64String(temp2);
                    fingers.Add(trf);
                }
            }
            catch (Exception exc)
            {
                throw exc;
            }
            finally
            {
                this.StartCaptureEvents();
                if (pUser != IntPtr.Zero) Marshal.FreeHGlobal(pUser);
                if (pOnlyUser != IntPtr.Zero) Marshal.FreeHGlobal(pOnlyUser);
            }

            // fingers is non-null here because every failure path throws first. A user with no
            // fingers yields an empty array.
            return fingers.ToArray();
        }
        /// <summary>
        /// Create many users.\n
        /// <para>* If LogEvent (OnLog) < Always> occurs then turn off before this Method!</para>
        /// </summary>
        /// <param name="_user"></param>
        /// <param name="_fingers"></param>
        public override void CreateUsers(User[] _user, Fingerprints[][] _fingers)
        {
            this.StopCaptureEvents();

            IntPtr ptrUsers = IntPtr.Zero, ptrFingers = IntPtr.Zero;
            try
            {
                // One header per user, packed back to back. _fingers[i] holds the fingers of
                // _user[i], so _fingers needs at least as many entries as _user.
                ptrUsers = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSUserHdrEx)) * _user.Length);
                int count = 0;
                // Total template bytes for all users. For example, two users with 2 and 1 fingers
                // need (2 + 1) × 2 × TEMPLATE_SIZE bytes.
                for (int i = 0; i < _fingers.Length; i++)
                    count += _fingers[i].Length * 2 * TEMPLATE_SIZE;
                ptrFingers = Marshal.AllocHGlobal(count);

                count = 0;
                for (int i = 0; i < _user.Length; i++)
                {
                    BSSDK.BSUserHdrEx user = new BSSDK.BSUserHdrEx();
                    user.Version = 1;
                    // Start and expiry are written as zero. The access-group mask is the constant
                    // shown, and SetUserSchedule can later replace it.
                    user.StartDateTime = 0x00000000;
                    user.ExpireDateTime = 0x00000000;
                    user.AccessGroupMask = 4261281277;
                    user.ID = UInt32.Parse(_user[i].ID);
                    user.Name = new char[33];
                    // Names longer than 33 chars are cut to 33. Shorter names leave the remaining
                    // chars as zero.
                    Array.Copy(_user[i].Name.ToCharArray(), user.Name, (_user[i].Name.Length > 33) ? 33 : _user[i].Name.Length);
                    user.Password = new char[17];
                    Array.Copy(_user[i].Password.ToCharArray(), user.Password, (_user[i].Password.Length > 17) ? 17 : _user[i].Password.Length);
                    user.SecurityLevel = 0;
                    // Written as 0xF1 for Normal and 0xF0 otherwise, the pair GetUser and GetUsers
                    // read back.
                    user.AdminLevel = (UInt16)((_user[i].SecurityLevel == User.SecurityLevels.Normal) ? 0xF1 : 0xF0);
                    user.Disabled = !_user[i].Enabled;
                    user.NumOfFinger = (UInt16)_fingers[i].Length;
                    byte[] temp = new byte[user.NumOfFinger * 2 * TEMPLATE_SIZE];
                    for (int j = 0; j < _fingers[i].Length; j++)
                    {
                        // Each Base64 template must decode to at least TEMPLATE_SIZE bytes, or
                        // Array.Copy throws. Bytes past TEMPLATE_SIZE are dropped.
                        byte[] bytes = Convert.FromBase64String(_fingers[i][j].Templates[0]);
                        Array.Copy(bytes, 0, temp, j * 2 * TEMPLATE_SIZE, TEMPLATE_SIZE);
                        bytes = Convert.FromBase64String(_fingers[i][j].Templates[1]);
                        Array.Copy(bytes, 0, temp, (j * 2 + 1) * TEMPLATE_SIZE, TEMPLATE_SIZE);
                    }
                    // count is the running offset, so each user's templates follow the previous
                    // user's in the same order as the headers.
                    Marshal.Copy(temp, 0, new IntPtr(ptrFingers.ToInt64() + count), temp.Length);
                    count += temp.Length;

                    // One checksum per finger, five slots. Each slot is reset at the finger's
                    // first template (even j) and then accumulates every byte of both its
                    // templates. j = 0 and j = 1 both add to Checksum[0]. The UInt16 sum wraps
                    // past 65535 in the default unchecked context.
                    user.Checksum = new UInt16[5];
                    for (int j = 0; j < user.NumOfFinger * 2; j++)
                    {
                        if (j % 2 == 0)
                        {
                            user.Checksum[j / 2] = 0;
                        }
                        for (int h = 0; h < TEMPLATE_SIZE; h++)
                            user.Checksum[j / 2] += temp[j * TEMPLATE_SIZE + h];
                    }

                    // Header i is written at i struct sizes from the start, matching the layout
                    // GetUsers reads.
                    Marshal.StructureToPtr(user, new IntPtr(ptrUsers.ToInt64() + i * Marshal.SizeOf(typeof(BSSDK.BSUserHdrEx))), false);
                }

                int res;
                // All users are enrolled in one SDK call. The nonzero result code is carried in
                // the exception.
                if ((res = BSSDK.EnrollMultipleUserEx(this.handle, _user.Length, ptrUsers, ptrFingers)) != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_CREATE_USER, res);
            }
            catch (Exception exc)
            {
                throw exc;
            }
            finally
            {
                this.StartCaptureEvents();
                if (ptrUsers != IntPtr.Zero) Marshal.FreeHGlobal(ptrUsers);
                if (ptrFingers != IntPtr.Zero) Marshal.FreeHGlobal(ptrFingers);
            }
        }
        /// <summary>
        /// Create/Update one user.\n
        /// <para>* If LogEvent (OnLog) < Always> occurs then turn off before this Method!</para>
        /// </summary>
        /// <param name="_user"></param>
        /// <param name="_fingers"></param>
        public override void CreateUser(User _user, Fingerprints[] _fingers)
        {
            this.StopCaptureEvents();

            IntPtr ptrUsers = IntPtr.Zero, ptrFingers = IntPtr.Zero;
            try
            {
                // Single-user variant of CreateUsers, with the same header values and template
                // layout. It can also overwrite an existing user with the same ID, as the summary
                // says.
                ptrUsers = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSUserHdrEx)));
                BSSDK.BSUserHdrEx user = new BSSDK.BSUserHdrEx();
                user.Version = 1;
                user.StartDateTime = 0x00000000;
                user.ExpireDateTime = 0x00000000;
                user.AccessGroupMask = 4261281277;
                user.ID = UInt32.Parse(_user.ID);
                user.Name = new char[33];
                Array.Copy(_user.Name.ToCharArray(), user.Name, (_user.Name.Length > 33) ? 33 : _user.Name.Length);
                user.Password = new char[17];
                Array.Copy(_user.Password.ToCharArray(), user.Password, (_user.Password.Length > 17) ? 17 : _user.Password.Length);
                user.SecurityLevel = 0;
                user.AdminLevel = (UInt16)((_user.SecurityLevel == User.SecurityLevels.Normal) ? 0xF1 : 0xF0);
                user.Disabled = !_user.Enabled;
                user.NumOfFinger = (UInt16)_fingers.Length;
                int count;
                // Laid out as finger 0 template 0, finger 0 template 1, finger 1 template 0, and
                // so on. Each template needs at least TEMPLATE_SIZE decoded bytes.
                byte[] temp = new byte[user.NumOfFinger * 2 * TEMPLATE_SIZE];
                for (int i = 0; i < _fingers.Length; i++)
                {
                    byte[] bytes = Convert.FromBase64String(_fingers[i].Templates[0]);
                    Array.Copy(bytes, 0, temp, i * 2 * TEMPLATE_SIZE, TEMPLATE_SIZE);
                    bytes = Convert.FromBase64String(_fingers[i].Templates[1]);
                    Array.Copy(bytes, 0, temp, (i * 2 + 1) * TEMPLATE_SIZE, TEMPLATE_SIZE);
                }
                // Sized exactly to temp, so the Marshal.Copy below fills the whole buffer.
                ptrFingers = Marshal.AllocHGlobal(user.NumOfFinger * 2 * TEMPLATE_SIZE);
                Marshal.Copy(temp, 0, ptrFingers, temp.Length);

                user.Checksum = new UInt16[5];
                // Same per-finger checksum as in CreateUsers: the byte sum of both templates of
                // finger i / 2, wrapping as UInt16.
                for (int i = 0; i < user.NumOfFinger * 2; i++)
                {
                    if (i % 2 == 0)
                    {
                        user.Checksum[i / 2] = 0;
                    }
                    for (int j = 0; j < TEMPLATE_SIZE; j++)
                        user.Checksum[i / 2] += temp[i * TEMPLATE_SIZE + j];
                }

                Marshal.StructureToPtr(user, ptrUsers, true);
                // count is reused to hold the enrollment result code.
                count = BSSDK.EnrollUserEx(this.handle, ptrUsers, ptrFingers);
                if (count != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_CREATE_USER, count);
            }
            catch (Exception exc)
            {
                throw exc;
            }
            finally
            {
                this.StartCaptureEvents();
                if (ptrUsers != IntPtr.Zero) Marshal.FreeHGlobal(ptrUsers);
                if (ptrFingers != IntPtr.Zero) Marshal.FreeHGlobal(ptrFingers);
            }
        }
        /// <summary>
        /// Record Log of Capture.
        /// </summary>
        /// <param name="item">An item capture of event</param>
        public override void RecordLog(LogItem item)
        { }
        /// <summary>
        /// Set schedule of user.
        /// </summary>
        /// <param name="_idUser">Id of user</param>
        /// <param name="_idSchedule">Id of schedule</param>
        public override void SetUserSchedule(string _idUser, long _idSchedule)
        {
            this.StopCaptureEvents();

            IntPtr user = IntPtr.Zero, pinfo = IntPtr.Zero;
            try
            {
                user = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSUserHdrEx)));
                // Header and template block are read together and sent back unchanged apart from
                // the mask. Name, password and fingerprints are therefore re-enrolled as they
                // were.
                pinfo = Marshal.AllocHGlobal(7680);
                int res;
                if ((res = BSSDK.GetUserEx(this.handle, uint.Parse(_idUser), user, pinfo)) != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_SCHEDULE_USER, res);
                BSSDK.BSUserHdrEx _user = (BSSDK.BSUserHdrEx)Marshal.PtrToStructure(user, typeof(BSSDK.BSUserHdrEx));
                // The schedule id is cut to its low byte and repeated in all four bytes of the
                // mask. For example, 3 gives 0x03030303, and 258 becomes 2, giving 0x02020202.
                _user.AccessGroupMask = (uint)((byte)_idSchedule << 24) | (uint)((byte)_idSchedule << 16) | (uint)((byte)_idSchedule << 8) | (uint)((byte)_idSchedule);
                Marshal.StructureToPtr(_user, user, true);
                // The modified header is re-enrolled with the original template block. A nonzero
                // result becomes ERR_CANNOT_SCHEDULE_USER.
                if ((res = BSSDK.EnrollUserEx(this.handle, user, pinfo)) != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_SCHEDULE_USER, res);
            }
            catch (Exception exc)
            {
                throw exc;
            }
            finally
            {
                this.StartCaptureEvents();
                if (user != IntPtr.Zero) Marshal.FreeHGlobal(user);
                if (pinfo != IntPtr.Zero) Marshal.FreeHGlobal(pinfo);
            }
        }
        /// <summary>
        /// Create/Update a schedule.
        /// </summary>
        /// <param name="_schedule">Schedule informations</param>
        public override void CreateSchedule(Schedule _schedule)
        {
            this.StopCaptureEvents();
            // Any existing group and schedule with this ID are deleted first. Their return values
            // are not checked, so a missing entry does not stop creation. The group is deleted
            // before the schedule it refers to.
            BSSDK.DeleteAccessGroupEx(this.handle, _schedule.ID);
            BSSDK.DeleteTimeScheduleEx(this.handle, _schedule.ID);
            
            BSSDK.BSTimeScheduleEx timeSchedule = new BSSDK.BSTimeScheduleEx();
            timeSchedule.ScheduleID = _schedule.ID;
            timeSchedule.Name = new byte[32];
            // The name is copied into a fixed 32-byte field through CopyToFixedByteArray.
            this.CopyToFixedByteArray(_schedule.Name, timeSchedule.Name, 0, 32, 1);
            // Nine time codes are allocated, but only entries 0 to 6 are filled below. The rest
            // keep default values.
            timeSchedule.TimeCode = new BSSDK.BSTimeCodeEx[9];
            for (int i = 0; i < 7; i++)
            {
                // Days may arrive in any order. The loop searches for the entry whose Day equals
                // weekday index i.
                int dayIndex = 0;
                while (_schedule.Days[dayIndex].Day != i) dayIndex++;
                SchedulingDay day = _schedule.Days[dayIndex];
                // Five start/end slots per day. Each time is cast to ushort, and slots without a
                // matching entry in Times stay zero.
                timeSchedule.TimeCode[i].CodeElement = new BSSDK.BSTimeCodeElemEx[5];
                for (int j = 0; j < day.Times.Length; j++)
                {
                    if (i < 7)
                    {
                        if (j < day.Times.Length)
                        {
                            timeSchedule.TimeCode[i].CodeElement[j].StartTime = (ushort)day.Times[j].StartTime;
                            timeSchedule.TimeCode[i].CodeElement[j].EndTime = (ushort)day.Times[j].EndTime;
                        }
                    }
                }
            }
            // Both holiday entries are set to zero.
            timeSchedule.Holiday = new int[2];
            timeSchedule.Holiday[0] = 0;
            timeSchedule.Holiday[1] = 0;
            timeSchedule.Reserved = new int[2];

            IntPtr schedule = IntPtr.Zero;
            try
            {
                schedule = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSTimeScheduleEx)));
                Marshal.StructureToPtr(timeSchedule, schedule, true);
                int res;
                if ((res = BSSDK.AddTimeScheduleEx(this.handle, schedule)) != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_CREATE_SCHEDULE, res);
            }
            catch (Exception exc)
            {
                throw exc;
            }
            finally
            {
                this.StartCaptureEvents();
                if (schedule != IntPtr.Zero) Marshal.FreeHGlobal(schedule);
            }

            // Second phase: the access group is added only after the schedule succeeded, because
            // any exception above leaves the method. The handler is detached again for this call.
            this.StopCaptureEvents();
            BSSDK.BSAccessGroupEx accessGroup = new BSSDK.BSAccessGroupEx();
            accessGroup.Name = new byte[32];
            this.CopyToFixedByteArray(_schedule.Name, accessGroup.Name, 0, 32, 1);
            accessGroup.GroupID = _schedule.ID;
            // The group lists a single reader, this device's id. It links to the schedule through
            // the shared ID.
            accessGroup.NumOfReader = 1;
            accessGroup.ScheduleID = new int[32];
            accessGroup.ScheduleID[0] = _schedule.ID;
            accessGroup.ReaderID = new uint[32];
            accessGroup.ReaderID[0] = this.id;
            accessGroup.Reserved = new int[4];

            // Debug.WriteLine runs only in builds with DEBUG defined.
            Debug.WriteLine(Marshal.SizeOf<BSSDK.BSAccessGroupEx>(accessGroup));

            IntPtr group = IntPtr.Zero;
            try
            {
                group = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSAccessGroupEx)));
                Marshal.StructureToPtr(accessGroup, group, true);
                int res;
                if ((res = BSSDK.AddAccessGroupEx(this.handle, group)) != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_CREATE_SCHEDULE, res);
            }
            catch (Exception exc)
            {
                throw exc;
            }
            finally
            {
                this.StartCaptureEvents();
                if (group != IntPtr.Zero) Marshal.FreeHGlobal(group);
            }
        }
        /// <summary>
        /// Start Identify user.
        /// </summary>
        public override void StartIdentify()
        {
            // Identification resumes through EnableDevice, which also reattaches the log handler.
            EnableDevice();
        }
        /// <summary>
        /// Stop Identify user.
        /// </summary>
        public override void StopIdentify()
        {
            // Disables the device with an Int32.MaxValue timeout. Unlike DisableDevice, it leaves
            // the log handler subscription as it is.
            BSSDK.Disable(this.handle, Int32.MaxValue);
        }
        /// <summary>
        /// Connect device with IP informed.
        /// </summary>
        /// <param name="_ip">IP of device</param>
        public override void Connect(string _ip)
        {
            this.StopCaptureEvents();
            // Connects on the port from GetDefaultPort, with the handler detached during the base
            // connect.
            base.Connect(_ip, this.GetDefaultPort());
            this.StartCaptureEvents();
        }
        /// <summary>
        /// Connect device with IP informed.
        /// </summary>
        /// <param name="_ip">IP of device</param>
        /// <param name="_port">Port of device</param>
        public override void Connect(string _ip, long _port)
        {
            this.StopCaptureEvents();
            base.Connect(_ip, _port);
            this.StartCaptureEvents();
        }
        private void Suprema_LogCreated(LogItem item)
        {
            // The user id "0" counts as no identified user, and the work code is then reported as
            // -1. Any other id passes through with the item's work code.
            string _user = null;
            int _workCode = -1;
            if (item.IDUser == "0")
            {
                _user = null;
                _workCode = -1;
            }
            else
            {
                _user = item.IDUser;
                _workCode = item.WorkCode;
            }
            // The last user is recorded before subscribers are notified, so handlers see the
            // updated value.
            this.SetLastUser(_user);
            this.NotifySelectionEvents(this, _user, _workCode, item.Time, item.Access);
        }
        /// <summary>
        /// Sets the Ip of device.
        /// </summary>
        /// <param name="_ip"></param>
        public override void SetIP(string _ip)
        {
            this.StopCaptureEvents();
            BSSDK.BSIPConfig parameter = new BSSDK.BSIPConfig();
            parameter.address = new char[32];
            parameter.gateway = new char[32];
            parameter.server = new char[32];
            parameter.subnetmask = new char[32];
            parameter.dhcp = false;
            // The port is written from GetDefaultPort, with DHCP off and Ethernet selected.
            parameter.port = (uint)GetDefaultPort();
            parameter.type = BSSDK.BSIPConfig.Type.BS_IP_ETHERNET;

            for (int i = 0, l = Math.Min(32, _ip.ToCharArray().Length); i < l; i++) parameter.address[i] = _ip.ToCharArray()[i];
            for (int i = 0, l = Math.Min(32, "0.0.0.0".ToCharArray().Length); i < l; i++) parameter.gateway[i] = "0.0.0.0".ToCharArray()[i];
            for (int i = 0, l = Math.Min(32, "0.0.0.0".ToCharArray().Length); i < l; i++) parameter.server[i] = "0.0.0.0".ToCharArray()[i];
            for (int i = 0, l = Math.Min(32, "0.0.0.0".ToCharArray().Length); i < l; i++) parameter.subnetmask[i] = "0.0.0.0".ToCharArray()[i];

            IntPtr pointer = IntPtr.Zero;
            try
            {
                pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSIPConfig)));
                Marshal.StructureToPtr(parameter, pointer, true);
                int result;
                // A nonzero SDK result becomes ERR_CANNOT_OPERATE. The finally block still
                // reattaches the handler and frees the buffer.
                if ((result = BSSDK.WriteIPConfig(this.handle, pointer)) != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_OPERATE, result);
            }
            catch (Exception exc)
            {
                throw exc;
            }
            finally
            {
                this.StartCaptureEvents();
                if (pointer != IntPtr.Zero) Marshal.FreeHGlobal(pointer);
            }
        }
        /// <summary>
        /// Get the firmware version of device.
        /// </summary>
        /// <returns>Return firmware version</returns>
        public override string GetFirmwareVersion()
        {
            return new IxriTecException(ErrorMessage.ERR_NOT_IMPLEMENTED).ToString();
        }
        /// <summary>
        /// Set background.
        /// </summary>
        /// <param name="_image"></param>
        public void SetBackground(byte[] _image)
        {
            // The SDK takes a file path, so the image bytes are first written to a fresh temporary
            // file.
            string path = Path.GetTempFileName();
            FileStream fs = File.OpenWrite(path);
            fs.Write(_image, 0, _image.Length);
            fs.Close();

            this.StopCaptureEvents();
            int res;
            // The image goes to background index 0. The temporary file is deleted and capture
            // restored on both the failure and success paths.
            if ((res = BSSDK.SetBackground(this.handle, 0, path)) != 0)
            {
                File.Delete(path);
                this.StartCaptureEvents();
                throw new IxriTecException(ErrorMessage.ERR_CANNOT_OPERATE, res);
            }
            File.Delete(path);

            this.StartCaptureEvents();
        }
        /// <summary>
        /// Set the PrivateInfo for User.
        /// </summary>
        /// <param name="_id"></param>
        /// <param name="_dept"></param>
        /// <param name="_message"></param>
        /// <param name="_duration"></param>
        /// <param name="_image"></param>
        public void SetUserInfo(string _id, string _dept, string _message, int _duration, byte[] _image)
        {
            // Unlike most methods here, this one does not detach the log handler around the SDK
            // call.
            BSSDK.BSPrivateInfo infoPriv = new BSSDK.BSPrivateInfo();
            infoPriv.id = UInt32.Parse(_id);
            infoPriv.departament = new char[33];
            // At most 33 chars of _dept are copied. _dept must be non-null, since ToCharArray is
            // called on it. A null _message leaves the message field all zeros.
            for (int i = 0, l = Math.Min(33, _dept.ToCharArray().Length); i < l; i++) infoPriv.departament[i] = _dept.ToCharArray()[i];
            infoPriv.message = new char[65];
            if (_message != null)
            {
                for (int i = 0, l = Math.Min(65, _message.ToCharArray().Length); i < l; i++) infoPriv.message[i] = _message.ToCharArray()[i];
            }
            // The flag is true only when an image with at least one byte is supplied. It stays in
            // step with whether a file path is passed below.
            infoPriv.image = _image != null && _image.Length != 0;
            infoPriv.duration = (uint)_duration;
            // count is set to Int32.MaxValue and the checksum to zero before the struct is
            // marshalled.
            infoPriv.count = Int32.MaxValue;
            infoPriv.checksum = 0x0;

            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.AllocHGlobal(Marshal.SizeOf<BSSDK.BSPrivateInfo>(infoPriv));
                Marshal.StructureToPtr(infoPriv, ptr, false);

                int res;
                // With no image, an empty path is passed and no temporary file is created or
                // deleted.
                string path = "";
                if (_image != null && _image.Length != 0)
                {
                    path = Path.GetTempFileName();
                    FileStream fs = File.OpenWrite(path);
                    fs.Write(_image, 0, _image.Length);
                    fs.Close();
                }
                if ((res = BSSDK.SetPrivateInfo(this.handle, 0, ptr, path)) != 0)
                {
                    if (path != "") File.Delete(path);
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_OPERATE, res);
                }
                if (path != "") File.Delete(path);
            }
            finally
            {
                if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr);
            }
        }
        /// <summary>
        /// Get the PrivateInfo for User.
        /// </summary>
        /// <param name="_id"></param>
        /// <param name="_dept"></param>
        /// <param name="_message"></param>
        /// <param name="_duration"></param>
        /// <param name="_image"></param>
        public bool GetUserInfo(string _id, ref string _dept, ref string _message, ref int _duration, ref byte[] _image)
        {
            throw new IxriTecException(ErrorMessage.ERR_CANNOT_OPERATE, 0);
        }
        /// <summary>
        /// Set event information (customize text, controls input duration, relay...)
        /// </summary>
        /// <param name="_key">0-15 index of device event</param>
        /// <param name="_event">Event informations</param>
        public void SetEvent(int _key, Event _event)
        {            
            // No detach here. SetEvents wraps a batch of calls with the handler detached.
            IntPtr pStructure = IntPtr.Zero;
            try
            {
                pStructure = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSTnaEventConfig)));
                // Read-modify-write: the whole configuration is read so that the other fifteen
                // slots are written back unchanged.
                int err = BSSDK.ReadTnaEventConfig(this.handle, pStructure);
                if (err != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_OPERATE, err);
                BSSDK.BSTnaEventConfig configuration = (BSSDK.BSTnaEventConfig)Marshal.PtrToStructure(pStructure, typeof(BSSDK.BSTnaEventConfig));
                configuration.enabled[_key] = (byte)(_event.enabled ? 1 : 0);
                configuration.useRelay[_key] = (byte)(_event.relay ? 1 : 0);
                // Each key owns a 16-byte slot in eventStr. At most 15 encoded bytes are copied,
                // and the rest of the slot is zeroed, so the slot always ends in a zero. For key 2
                // and "Lunch" in a single-byte encoding, bytes 32–36 are filled and 37–47 cleared.
                byte[] message = Encoding.Default.GetBytes(_event.message);
                int charsToCopy = Math.Min(message.Length, 15);
                int offset = _key * 16;
                Array.Copy(message, 0, configuration.eventStr, offset, charsToCopy);
                Array.Clear(configuration.eventStr, offset + charsToCopy, 16 - charsToCopy);
                Marshal.StructureToPtr(configuration, pStructure, true);
                err = BSSDK.WriteTnaEventConfig(this.handle, pStructure);
                if (err != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_OPERATE, err);
            }
            catch (Exception exc)
            {
                throw exc;
            }
            finally
            {
                if (pStructure != IntPtr.Zero) Marshal.FreeHGlobal(pStructure);
            }
        }
        /// <summary>
        /// Set multi Event information.
        /// </summary>
        /// <param name="events"></param>
        public void SetEvents(EventRecord[] events)
        {
            // Disable Driver events because SetEvent method not working with events...            
            this.StopCaptureEvents();

            // The handler is reattached in finally even if one SetEvent call throws. Events after
            // the failing one are not written.
            try
            {
                for (int i = 0; i < events.Length; i++)
                {
                    EventRecord eventAtual = events[i];

                    this.SetEvent(eventAtual.Key, eventAtual.Event);
                }
            }
            finally
            {
                this.StartCaptureEvents();
            }
        }
        /// <summary>
        /// Get event information (customize text, controls input duration, relay...)
        /// </summary>
        /// <param name="_key">0-15 index of device event</param>
        public Event GetEvent(int _key)
        {
            Event _event;

            this.StopCaptureEvents();

            IntPtr pStructure = IntPtr.Zero;
            try
            {
                pStructure = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSTnaEventConfig)));
                int err = BSSDK.ReadTnaEventConfig(this.handle, pStructure);
                if (err != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_OPERATE, err);
                BSSDK.BSTnaEventConfig configuration = (BSSDK.BSTnaEventConfig)Marshal.PtrToStructure(pStructure, typeof(BSSDK.BSTnaEventConfig));

                _event = new Event();
                _event.enabled = configuration.enabled[_key] != 0;
                _event.relay = configuration.useRelay[_key] != 0;
                // Decodes the key's full 16-byte slot and drops trailing zeros. A slot holding
                // "Lunch" plus eleven zeros returns "Lunch".
                _event.message = new string(Encoding.Default.GetChars(configuration.eventStr, _key * 16, 16)).TrimEnd('\0');
            }
            catch (Exception exc)
            {
                throw exc;
            }
            finally
            {
                this.StartCaptureEvents();

                if (pStructure != IntPtr.Zero) Marshal.FreeHGlobal(pStructure);
            }

            return _event;
        }
        /// <summary>
        /// Get all Events registered.
        /// </summary>
        public EventRecord[] GetEvents()
        {
            this.StopCaptureEvents();

            EventRecord[] events = null;

            IntPtr pStructure = IntPtr.Zero;
            try
            {
                pStructure = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSTnaEventConfig)));
                int err = BSSDK.ReadTnaEventConfig(this.handle, pStructure);
                if (err != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_OPERATE, err);
                BSSDK.BSTnaEventConfig configuration = (BSSDK.BSTnaEventConfig)Marshal.PtrToStructure(pStructure, typeof(BSSDK.BSTnaEventConfig));
                // A single configuration read fills all 16 slots, with index k holding the event
                // for key k.
                events = new EventRecord[16];
                for (int _key = 0; _key < 16; _key++)
                {
                    Event _event = new Event();
                    _event.enabled = configuration.enabled[_key] != 0;
                    _event.relay = configuration.useRelay[_key] != 0;
                    _event.message = new string(Encoding.Default.GetChars(configuration.eventStr, _key * 16, 16)).TrimEnd('\0');

                    events[_key] = new EventRecord(_key, _event);
                }
            }
            catch (Exception exc)
            {
                throw exc;
            }
            finally
            {
                this.StartCaptureEvents();

                if (pStructure != IntPtr.Zero) Marshal.FreeHGlobal(pStructure);
            }

            return events;
        }
        /// <summary>
        /// Delete an Event registered.
        /// </summary>
        /// <param name="_key"></param>
        public bool DeleteEvent(int _key)
        {
            this.StopCaptureEvents();

            IntPtr pStructure = IntPtr.Zero;
            try
            {
                pStructure = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSTnaEventConfig)));
                int err = BSSDK.ReadTnaEventConfig(this.handle, pStructure);
                if (err != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_OPERATE, err);
                BSSDK.BSTnaEventConfig configuration = (BSSDK.BSTnaEventConfig)Marshal.PtrToStructure(pStructure, typeof(BSSDK.BSTnaEventConfig));
                // Only the enabled flag is cleared. Relay setting and text stay in the device
                // configuration.
                configuration.enabled[_key] = 0;
                Marshal.StructureToPtr(configuration, pStructure, true);
                err = BSSDK.WriteTnaEventConfig(this.handle, pStructure);
                if (err != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_OPERATE, err);
            }
            catch (Exception exc)
            {
                throw exc;
            }
            finally
            {
                this.StartCaptureEvents();

                if (pStructure != IntPtr.Zero) Marshal.FreeHGlobal(pStructure);
            }

            // Returns true whenever no exception was thrown.
            return true;
        }
        /// <summary>
        /// Delete all Events registered.
        /// </summary>
        public bool DeleteAllEvents()
        {
            // Makes sixteen separate read-write cycles, each detaching and reattaching the
            // handler.
            for (int i = 0; i < 16; i++)
            {
                this.DeleteEvent(i);
            }
            return true;
        }
        public event NewEventsEventHandler NewEvents;
        /// <summary>
        /// Raises NewEvents with this driver when at least one handler is attached.
        /// </summary>
        protected virtual void NotifyNewEvents(IDisplayDevice display)
        {
            if (this.NewEvents != null)
                this.NewEvents(this);
        }
    }
}
