/*
 * Drives a networked fingerprint terminal through the native BSSDK calls, turning device user
 * headers, fingerprint templates, time schedules, access groups and configuration blocks into the
 * program's User, Fingerprints, Schedule and Event types and back. Almost every public operation
 * first detaches the log handler with StopCaptureEvents, talks to the device, and reattaches it
 * with StartCaptureEvents, so device log events are not delivered while a command is in progress.
 * Native data is marshalled through unmanaged buffers from Marshal.AllocHGlobal, which each method
 * frees in a finally block. Connect must run first: it fixes the device ID and loads the Config
 * and SysInfo copies that the IP, firmware and event methods then use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

using GarleLio;

namespace PrivaLia.FAC
{
    /// <summary>
    /// Operations that reattach capture in a finally block resume log delivery even when the device
    /// call fails; those without one (Time, GetEvent, GetEvents, GetFirmwareVersion, OpenRelay,
    /// StartIdentify, Connect) leave capture detached if an exception escapes before the reattach.
    /// </summary>
    [DriverName("biolitenet")]
    public class BioLiteNetDriver : PrivaLia.FAC.Suprema, IDisplayDevice
    {
        //Constructor por defecto
        public BioLiteNetDriver() : base(Encoding.Unicode)
        {
        }


        #region Metodos privados
        /// <summary>
        /// Handles each device log record: the user ID "0" is reported as no user (null) with work
        /// code -1, otherwise the record's own user and work code are passed on; the user is stored
        /// as the last user and the selection event is raised with the record's time and access
        /// result.
        /// </summary>
        private void Suprema_LogCreated(LogItem item)
        {
            string userID;
            int workCode;

            if (item.IDUser == "0")
            {
                userID = null;
                workCode = -1;
            }
            else
            {
                userID = item.IDUser;
                workCode = item.WorkCode;
            }

            SetLastUser(userID);
            NotifySelectionEvents(this, userID, workCode, item.Time, item.Access);
        }
        #endregion


        /// <summary>
        /// Reading or setting the device clock goes through the base class with log capture
        /// detached around the call.
        /// </summary>
        public override DateTime Time
        {
            get
            {
                StopCaptureEvents();
                DateTime time = base.Time;
                StartCaptureEvents();
                return time;
            }
            set
            {
                StopCaptureEvents();
                base.Time = value;
                StartCaptureEvents();
            }
        }
        /// <summary>
        /// Port used by Connect(String) when the caller gives none.
        /// </summary>
        protected override long GetDefaultPort()
        {
            return 1471;
        }

        /// <summary>
        /// Does nothing for this device.
        /// </summary>
        protected override void DisableDevice()
        {
        }
        /// <summary>
        /// Does nothing for this device.
        /// </summary>
        protected override void EnableDevice()
        {
        }

        #region IUserDevice members obtener/crear de un usuario

        /// <summary>
        /// A non-numeric ID, or one outside the uint range, is rejected before the device is
        /// touched, so capture is never detached in that case.
        /// </summary>
        public override User GetUser(string _id)
        {

            if (!UInt32.TryParse(_id, out uint id))
                throw new IxriTecException(ErrorMessage.ERR_CANNOT_GET_USER_INFO, 0);

            StopCaptureEvents();

            IntPtr ptrUser = IntPtr.Zero;

            try
            {
                //Libera http://www.supremainc.com/en/support/document_library/biolite_net/?mod=document&uid=15405

                ptrUser = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BEUserHdr)));
                // Fills the single header buffer allocated just above with the user's header only;
                // templates are not read here.
                int ret = BSSDK.GetUserInfoBEPlus(handle, id, ptrUser);
                // An unknown user yields an empty User rather than an exception, so callers must
                // check the returned ID.
                if (ret == -306/*ERROR_INVALID_USER_ID*/)
                    return new User();
                if (ret != 0)
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_GET_USER_INFO, ret);

                User oUser = new User();
                BSSDK.BEUserHdr beUser = (BSSDK.BEUserHdr)Marshal.PtrToStructure(ptrUser, typeof(BSSDK.BEUserHdr));
                // Builds the user from the header: the name is always empty and the card is
                // written as "CardCustomID|CardID", for example 3 and 123456 give "3|123456", the
                // same form CreateUser parses back.
                oUser.ID = beUser.UserID.ToString() ?? "";
                oUser.Name = "";
                // The fixed password char array is cut at the first NUL when it ends in one:
                // "1234" followed by twelve NULs becomes "1234"; a password filling every slot
                // with no trailing NUL is kept whole.
                oUser.Password = new string(beUser.Password); if (oUser.Password.EndsWith("\0")) oUser.Password = oUser.Password.Remove(oUser.Password.IndexOf('\0'));
                // Any non-zero admin level maps to Administrator; Enabled is true only when the
                // device's Disabled flag is 0.
                oUser.SecurityLevel = (beUser.AdminLevel == 0) ? User.SecurityLevels.Normal : User.SecurityLevels.Administrator;
                oUser.Enabled = beUser.Disabled == 0;
                oUser.Card = beUser.CardCustomID.ToString() + '|' + beUser.CardID.ToString();
                return oUser;
            }
            finally
            {
                StartCaptureEvents();
                //Ojo con la... http://www.supremainc.com/en/support/document_library/biolite_net/?mod=document&uid=15405
                if (ptrUser != IntPtr.Zero)
                    Marshal.FreeHGlobal(ptrUser);
            }
        }
        /// <summary>
        /// Reads all user headers in one device call and converts each one the same way GetUser
        /// does.
        /// </summary>
        public override User[] GetUsers()
        {
            int size = 0;
            int count = 0;

            StopCaptureEvents();

            IntPtr ptrUsers = IntPtr.Zero;
            User[] users = null;
            try
            {
                // Fills size and count from the device's user database; size is then used to size
                // the header buffer.
                int ret = BSSDK.GetUserDBInfo(handle, ref size, ref count);
                if (ret != 0)
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_GET_USER_INFO, ret);

                //http://www.supremainc.com/en/support/document_library/biolite_net/?mod=document&uid=15405
                //Pareces que no se puede liberar, más copias, supongo...
                ptrUsers = Marshal.AllocHGlobal(size * Marshal.SizeOf(typeof(BSSDK.BEUserHdr)));

                // On return size holds the number of headers written, and that value drives the
                // conversion loop below.
                ret = BSSDK.GetAllUserInfoBEPlus(handle, ptrUsers, ref size);
                if (ret == -306)//ERROR_INVALID_USER_ID
                {
                    // No users on the device gives an empty array instead of an error.
                    return new User[0];
                }
                if (ret != 0)
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_GET_USER_INFO, ret);

                users = new User[size];
                for (int i = 0; i < size; ++i)
                {
                    // Headers sit back to back in the buffer, so header i is read at offset i
                    // times the marshalled header size.
                    BSSDK.BEUserHdr beUser = (BSSDK.BEUserHdr)Marshal.PtrToStructure(new IntPtr(ptrUsers.ToInt64() + i * Marshal.SizeOf(typeof(BSSDK.BEUserHdr))), typeof(BSSDK.BEUserHdr));

                    users[i] = new User();
                    users[i].ID = beUser.UserID.ToString() ?? "";
                    users[i].Name = "";
                    users[i].Password = new string(beUser.Password); if (users[i].Password.EndsWith("\0")) users[i].Password = users[i].Password.Remove(users[i].Password.IndexOf('\0'));
                    users[i].SecurityLevel = (beUser.AdminLevel == 0) ? User.SecurityLevels.Normal : User.SecurityLevels.Administrator;
                    users[i].Enabled = beUser.Disabled == 0;
                    users[i].Card = beUser.CardCustomID.ToString() + '|' + beUser.CardID.ToString();
                }
            }
            finally
            {
                StartCaptureEvents();
                if (ptrUsers != IntPtr.Zero)
                    Marshal.FreeHGlobal(ptrUsers);
            }
            return users;
        }

        /// <summary>
        /// Returns each finger as two Base64 templates read from the block that follows the user
        /// header; the ID must parse as a uint or uint.Parse throws before any device call, while
        /// capture is already detached.
        /// </summary>
        public override Fingerprints[] GetUserFingerprints(string _idUser)
        {
            StopCaptureEvents();

            BSSDK.BEUserHdr beUser = new BSSDK.BEUserHdr();

            IntPtr ptrUser = IntPtr.Zero;
            IntPtr ptrFingers = IntPtr.Zero;

            try
            {
                //Esto se supone que es así
                //el header no lo usamos, suponemos que todos los dedos que devuelve
                //son del usuario
                ptrUser = Marshal.AllocHGlobal(
                    Marshal.SizeOf<BSSDK.BEUserHdr>(beUser));
                // Template buffer of fixed size handed to the device to fill.
                ptrFingers = Marshal.AllocHGlobal(1536 * 5);

                int res = BSSDK.GetUserBEPlus(
                    handle,
                    uint.Parse(_idUser),
                    ptrUser,
                    ptrFingers);

                if (res != 0)
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_GET_TEMPLATE);

                // Only NumOfFinger is taken from the header; it sets how many fingers are read.
                beUser = (BSSDK.BEUserHdr)Marshal.PtrToStructure(ptrUser, typeof(BSSDK.BEUserHdr));

                List<Fingerprints> oFingerList = new List<Fingerprints>();


                //El número de dedos es 1, supongo que significa 1 completo
                //aunque lo normal serían 2 (normal normal, duress normal, duress)
                for (int finger = 0; finger < beUser.NumOfFinger; ++finger)
                {
                    // Each finger holds two templates, stored back to back after the previous
                    // finger's pair.
                    Fingerprints fp = new Fingerprints();
                    fp.Count = 2;//Creo que son dos
                    fp.Finger = finger;
                    fp.Templates = new string[2];

                    // no se que hace....
                    byte[] tpl1 = new byte[TEMPLATE_SIZE];
                    byte[] tpl2 = new byte[TEMPLATE_SIZE];
                    // Finger f's first template starts at 2*f*TEMPLATE_SIZE and its second at
                    // (2*f+1)*TEMPLATE_SIZE; for f = 1 these are 2 and 3 template lengths in.
                    Marshal.Copy(new IntPtr(ptrFingers.ToInt64() + finger * 2 * TEMPLATE_SIZE), tpl1, 0, TEMPLATE_SIZE);
                    Marshal.Copy(new IntPtr(ptrFingers.ToInt64() + (finger * 2 + 1) * TEMPLATE_SIZE), tpl2, 0, TEMPLATE_SIZE);
                    fp.Templates[0] = Convert.ToBase64String(tpl1);
                    fp.Templates[1] = Convert.ToBase64String(tpl2);
                    oFingerList.Add(fp);
                }
                // A header with zero fingers gives an empty array.
                return oFingerList.ToArray();
            }
            finally
            {
                StartCaptureEvents();
                if (ptrUser != IntPtr.Zero) Marshal.FreeHGlobal(ptrUser);
                if (ptrFingers != IntPtr.Zero) Marshal.FreeHGlobal(ptrFingers);
            }
        }
        /// <summary>
        /// Enrolls several users in a single device call; _user and _fingers are parallel arrays,
        /// where _fingers[x] lists the fingers of _user[x], so _fingers needs at least as many
        /// entries as _user.
        /// </summary>
        public override void CreateUsers(User[] _user, Fingerprints[][] _fingers)
        {
            StopCaptureEvents();

            IntPtr ptrUsers = IntPtr.Zero;
            IntPtr ptrTemplates = IntPtr.Zero;
            try
            {
                ptrUsers = Marshal.AllocHGlobal(
                    Marshal.SizeOf(typeof(BSSDK.BEUserHdr)) * _user.Length);

                // Total template bytes are two TEMPLATE_SIZE blocks for every finger of every
                // user, so all templates fit in one contiguous buffer.
                Int32 cbLength = 0;
                for (int i = 0; i < _fingers.Length; ++i)
                    cbLength += _fingers[i].Length * 2 * TEMPLATE_SIZE;
                ptrTemplates = Marshal.AllocHGlobal(cbLength);

                // cbLength is reused from here as the running write offset into that buffer,
                // advancing by each user's template bytes.
                cbLength = 0;
                for (int x = 0; x < _user.Length; ++x)
                {
                    //Algunos parámetros no nulos
                    //http://www.supremainc.com/en/support/document_library/biolite_net/?mod=document&uid=15405
                    //Faltan algunos, pero viene en el header
                    BSSDK.BEUserHdr beUser = new BSSDK.BEUserHdr();
                    beUser.Version = 1;
                    beUser.UserID = uint.Parse(_user[x].ID);
                    beUser.StartTime = 0;
                    beUser.ExpiryTime = 0;
                    // Only Normal maps to admin level 0; every other security level is sent as 1.
                    beUser.AdminLevel = (ushort)((_user[x].SecurityLevel == User.SecurityLevels.Normal) ? 0 : 1);
                    beUser.SecurityLevel = 0;
                    // Every user created here gets this same fixed access group mask;
                    // SetUserSchedule later replaces it.
                    beUser.AccessGroupMask = 0xffff0001;
                    beUser.NumOfFinger = (ushort)_fingers[x].Length;
                    beUser.FingerChecksum = new ushort[2];
                    beUser.IsDuress = new byte[2];
                    beUser.Disabled = _user[x].Enabled ? 0 : 1;
                    beUser.OpMode = 1020;
                    beUser.Password = new char[16];
                    beUser.Reserved2 = new int[15];

                    // The card string is either "cardID" or "customID|cardID": "123456" gives
                    // custom ID 0 and card 123456, "3|123456" gives custom ID 3. An empty string
                    // leaves the card fields at their defaults; a custom ID above 255 makes
                    // byte.Parse throw.
                    if (_user[x].Card != "")
                    {
                        string[] s = _user[x].Card.Split(new char[] { '|' });
                        if (s.Length == 1)
                        {
                            beUser.CardCustomID = 0;
                            beUser.CardID = uint.Parse(s[0]);
                        }
                        else
                        {
                            beUser.CardCustomID = byte.Parse(s[0]);
                            beUser.CardID = uint.Parse(s[1]);
                        }
                        beUser.CardFlag = 1;//CSN
                        beUser.CardVersion = 19;
                    }

                    // At most 15 characters are copied into the 16-char field, so the last char
                    // stays NUL: a 20-character password keeps only its first 15.
                    if (_user[x].Password != null)//El password
                        Array.Copy(_user[x].Password.ToCharArray(), beUser.Password,
                             _user[x].Password.Length > 15 ? 15 : _user[x].Password.Length);

                    // Lays out this user's templates as pairs, first then second template of each
                    // finger, matching the layout GetUserFingerprints reads back.
                    byte[] templates = new byte[beUser.NumOfFinger * 2 * TEMPLATE_SIZE];
                    for (int _finger = 0; _finger < beUser.NumOfFinger; ++_finger)
                    {
                        Array.Copy(Convert.FromBase64String(_fingers[x][_finger].Templates[0]), 0, templates, 2 * _finger * TEMPLATE_SIZE,
                        TEMPLATE_SIZE);

                        Array.Copy(Convert.FromBase64String(_fingers[x][_finger].Templates[1]), 0, templates, (2 * _finger + 1) * TEMPLATE_SIZE,
                        TEMPLATE_SIZE);
                    }

                    //Es así... pero si no pongo el header no distingue
                    //los que son del mismo usuario...
                    for (int i = 0; i < beUser.NumOfFinger * 2; ++i)
                    {
                        // Each finger's checksum is the sum of all bytes of both its templates,
                        // reset at the start of each pair and wrapping at 65536 because the target
                        // is a ushort: byte sums of 40000 and 30000 store 70000 - 65536 = 4464.
                        if (i % 2 == 0) beUser.FingerChecksum[i / 2] = 0;
                        for (int j = 0; j < TEMPLATE_SIZE; ++j)
                            beUser.FingerChecksum[i / 2] += templates[i * TEMPLATE_SIZE + j];
                    }

                    // Appends this user's templates after the previous users' ones; the device
                    // matches them to headers by each header's NumOfFinger, in header order.
                    Marshal.Copy(templates, 0, new IntPtr(ptrTemplates.ToInt64() + cbLength), templates.Length);
                    cbLength += templates.Length;

                    // The freshly allocated header slot holds no earlier structure, so nothing is
                    // released before writing (fDeleteOld false).
                    Marshal.StructureToPtr(beUser,
                        new IntPtr(ptrUsers.ToInt64() + x * Marshal.SizeOf(typeof(BSSDK.BEUserHdr))), false);
                }

                //El enrollar si se puede...
                int ret = BSSDK.EnrollMultipleUserBEPlus(handle, _user.Length, ptrUsers, ptrTemplates);
                // Any non-zero result fails the whole batch with one exception; no per-user result
                // is reported.
                if (ret != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_CREATE_USER);
            }
            finally
            {
                StartCaptureEvents();
                if (ptrUsers != IntPtr.Zero) Marshal.FreeHGlobal(ptrUsers);
                if (ptrTemplates != IntPtr.Zero) Marshal.FreeHGlobal(ptrTemplates);
            }
        }
        /// <summary>
        /// Enrolls one user with the same header rules as CreateUsers; the header is built before
        /// capture is detached, so a bad ID or card string throws here with capture untouched.
        /// </summary>
        public override void CreateUser(User _user, Fingerprints[] _fingers)
        {
            //Algunos parámetros no nulos
            //http://www.supremainc.com/en/support/document_library/biolite_net/?mod=document&uid=15405
            //Faltan algunos, pero viene en el header
            BSSDK.BEUserHdr beUser = new BSSDK.BEUserHdr();
            beUser.Version = 1;
            beUser.UserID = uint.Parse(_user.ID);
            beUser.StartTime = 0;
            beUser.ExpiryTime = 0;
            beUser.AdminLevel = (ushort)((_user.SecurityLevel == User.SecurityLevels.Normal) ? 0 : 1);
            beUser.SecurityLevel = 0;
            beUser.AccessGroupMask = 0xffff0001;
            beUser.NumOfFinger = (ushort)_fingers.Length;
            beUser.FingerChecksum = new ushort[2];
            beUser.IsDuress = new byte[2];
            beUser.Disabled = _user.Enabled ? 0 : 1;
            beUser.OpMode = 1020;
            beUser.Password = new char[16];
            beUser.Reserved2 = new int[15];
            if (_user.Card != "")
            {
                string[] s = _user.Card.Split(new char[] { '|' });
                if (s.Length == 1)
                {
                    beUser.CardCustomID = 0;
                    beUser.CardID = uint.Parse(s[0]);
                }
                else
                {
                    beUser.CardCustomID = byte.Parse(s[0]);
                    beUser.CardID = uint.Parse(s[1]);
                }

                beUser.CardFlag = 1;//CSN
                beUser.CardVersion = 19;
            }
            if (_user.Password != null)
                Array.Copy(_user.Password.ToCharArray(), beUser.Password, _user.Password.Length > 15 ? 15 : _user.Password.Length);

            StopCaptureEvents();

            IntPtr ptrTemplates = IntPtr.Zero;
            IntPtr ptrUser = IntPtr.Zero;
            try
            {
                ptrTemplates = Marshal.AllocHGlobal(beUser.NumOfFinger * 2 * TEMPLATE_SIZE);
                ptrUser = Marshal.AllocHGlobal(Marshal.SizeOf<BSSDK.BEUserHdr>(beUser));

                // The checksum array is replaced so the sums below start from zero for this
                // enrollment.
                beUser.FingerChecksum = new ushort[2];
                // Template pairs are laid out and checksummed exactly as in CreateUsers: two
                // TEMPLATE_SIZE blocks per finger, checksum per finger as the wrapped byte sum of
                // both.
                byte[] templates = new byte[beUser.NumOfFinger * 2 * TEMPLATE_SIZE];
                for (int _finger = 0; _finger < beUser.NumOfFinger; ++_finger)
                {
                    Array.Copy(Convert.FromBase64String(_fingers[_finger].Templates[0]), 0, templates, 2 * _finger * TEMPLATE_SIZE,
                        TEMPLATE_SIZE);

                    Array.Copy(Convert.FromBase64String(_fingers[_finger].Templates[1]), 0, templates, (2 * _finger + 1) * TEMPLATE_SIZE,
                        TEMPLATE_SIZE);
                }

                //Es así... pero si no pongo el byte[7]
                //no distigue entre plantillas duplicadas del mismo usuario
                for (int i = 0; i < beUser.NumOfFinger * 2; ++i)
                {
                    if (i % 2 == 0) beUser.FingerChecksum[i / 2] = 0;
                    for (int j = 0; j < TEMPLATE_SIZE; ++j)
                        beUser.FingerChecksum[i / 2] += templates[i * TEMPLATE_SIZE + j];
                }

                // Header and templates go into separate buffers because the enrollment call takes
                // them as two pointers.
                Marshal.StructureToPtr(beUser, ptrUser, true);
                Marshal.Copy(templates, 0, ptrTemplates, templates.Length);

                int ret = 0;
                if ((ret = BSSDK.EnrollUserBEPlus(handle, ptrUser, ptrTemplates)) != 0)
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_CREATE_USER, ret);
            }
            catch (Exception ex)
            {
                // Rethrows the same exception object; the finally block still reattaches capture
                // and frees both buffers.
                throw ex;
            }
            finally
            {
                StartCaptureEvents();
                if (ptrTemplates != IntPtr.Zero) Marshal.FreeHGlobal(ptrTemplates);
                if (ptrUser != IntPtr.Zero) Marshal.FreeHGlobal(ptrUser);
            }
        }


        #endregion
        /// <summary>
        /// Assigns a schedule by reading the user's header and templates from the device, changing
        /// only the access group mask, and enrolling the user again with the same templates.
        /// </summary>
        public override void SetUserSchedule(string _idUser, long _idSchedule)
        {
            StopCaptureEvents();

            IntPtr ptrUser = IntPtr.Zero;
            IntPtr ptrTemplates = IntPtr.Zero;
            try
            {
                ptrUser = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BEUserHdr)));
                ptrTemplates = Marshal.AllocHGlobal(1536);

                int ret;
                if ((ret = BSSDK.GetUserBEPlus(handle, uint.Parse(_idUser), ptrUser, ptrTemplates)) != 0)
                {
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_SCHEDULE_USER, ret);
                }

                BSSDK.BEUserHdr beUser = (BSSDK.BEUserHdr)Marshal.PtrToStructure(ptrUser, typeof(BSSDK.BEUserHdr));
                // The top three bytes of the mask become 0xFF and the low byte is the schedule ID:
                // ID 5 gives 0xFFFFFF05, while ID 260 is truncated by the byte cast to 4, giving
                // 0xFFFFFF04.
                beUser.AccessGroupMask = 0xFFFFFF00 | (byte)_idSchedule;
                Marshal.StructureToPtr(beUser, ptrUser, true);

                // Re-enrolling with the header just read back and the unchanged template buffer
                // overwrites the existing user.
                if (BSSDK.EnrollUserBEPlus(handle, ptrUser, ptrTemplates) != 0)
                {
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_SCHEDULE_USER);
                }
            }
            finally
            {
                StartCaptureEvents();
                if (ptrUser != IntPtr.Zero) Marshal.FreeHGlobal(ptrUser);
                if (ptrTemplates != IntPtr.Zero) Marshal.FreeHGlobal(ptrTemplates);
            }
        }
        /// <summary>
        /// Replaces the device schedule with the same ID and then rebuilds an access group of that
        /// same ID tying the schedule to this device.
        /// </summary>
        public override void CreateSchedule(Schedule _schedule)
        {
            StopCaptureEvents();
            //Al final suprema no tiene horarios por reloj...
            //parece que es uno común para todos

            int ret = BSSDK.DeleteTimeScheduleEx(handle, _schedule.ID);
            // A failed delete is only traced, so creating a schedule that does not yet exist still
            // goes on.
            if (ret != 0) tracer.TraceInformation("{0}, error={1}", ErrorMessage.ERR_CANNOT_DELETE_SCHEDULE, ret);

            BSSDK.BSTimeScheduleEx beSchedule = new BSSDK.BSTimeScheduleEx();
            beSchedule.ScheduleID = _schedule.ID;
            beSchedule.Name = new byte[32];
            // The name is stored in a 32-byte fixed field.
            CopyToFixedByteArray(_schedule.Name, beSchedule.Name, 0, 32, 2);
            beSchedule.Holiday = new int[2];
            // Nine time codes are allocated but only the first seven, weekdays 0 to 6, are filled
            // below; the rest stay zeroed.
            beSchedule.TimeCode = new BSSDK.BSTimeCodeEx[7 + 2];
            for (int i = 0; i < 7; ++i)
            {
                // Finds the Days entry for weekday i by linear search, so Days may be in any order
                // but must hold an entry for each of the seven days.
                int pos = 0;
                while (_schedule.Days[pos].Day != i) ++pos;

                SchedulingDay d = _schedule.Days[pos];
                // Each day has five slots, so a day may carry at most five time intervals.
                beSchedule.TimeCode[i].CodeElement = new BSSDK.BSTimeCodeElemEx[5];
                for (int j = 0; j < d.Times.Length; ++j)
                {
                    if (i < 7 && j < d.Times.Length)
                    {
                        // Start and end times are cast straight to ushort, so they must already be
                        // in the device's time unit and within 0 to 65535.
                        beSchedule.TimeCode[i].CodeElement[j].StartTime = (ushort)d.Times[j].StartTime;
                        beSchedule.TimeCode[i].CodeElement[j].EndTime = (ushort)d.Times[j].EndTime;
                    }
                }
            }
            beSchedule.Reserved = new int[2];

            IntPtr ptrSchedule = IntPtr.Zero;
            IntPtr ptrAccessGroup = IntPtr.Zero;
            try
            {
                ptrSchedule = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSTimeScheduleEx)));
                Marshal.StructureToPtr(beSchedule, ptrSchedule, true);

                if ((ret = BSSDK.AddTimeScheduleEx(handle, ptrSchedule)) != 0)
                {
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_CREATE_SCHEDULE, ret);
                }

                // re-create access group based on new schedules
                BSSDK.DeleteAccessGroupEx(handle, _schedule.ID);
                BSSDK.BSAccessGroupEx BEaccessGroup = new BSSDK.BSAccessGroupEx();
                BEaccessGroup.Name = new byte[32];
                CopyToFixedByteArray(_schedule.Name, BEaccessGroup.Name, 0, 32, 2);
                BEaccessGroup.GroupID = _schedule.ID;
                // The group lists one reader, this device's ID read at Connect, with the new
                // schedule in slot 0; the remaining reader and schedule slots stay zero.
                BEaccessGroup.NumOfReader = 1;
                BEaccessGroup.ScheduleID = new int[32];
                BEaccessGroup.ScheduleID[0] = _schedule.ID;
                BEaccessGroup.ReaderID = new uint[32];
                BEaccessGroup.ReaderID[0] = deviceID;
                BEaccessGroup.Reserved = new int[4];

                // Writes the marshalled access group size to the debug output.
                Debug.WriteLine(Marshal.SizeOf(BEaccessGroup));
                ptrAccessGroup = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSAccessGroupEx)));
                Marshal.StructureToPtr(BEaccessGroup, ptrAccessGroup, true);
                if ((ret = BSSDK.AddAccessGroupEx(handle, ptrAccessGroup)) != 0)
                {
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_CREATE_ACCESS_GROUP, ret);
                }
            }
            catch (Exception ex)
            {
                // Rethrows the same exception object; the finally block reattaches capture and
                // frees whichever buffers were allocated.
                throw ex;
            }
            finally
            {
                StartCaptureEvents();
                if (ptrSchedule != IntPtr.Zero) Marshal.FreeHGlobal(ptrSchedule);
                if (ptrAccessGroup != IntPtr.Zero) Marshal.FreeHGlobal(ptrAccessGroup);
            }
        }
        /// <summary>
        /// Logs are not written to this device; the call returns at once.
        /// </summary>
        public override void RecordLog(LogItem item)
        {
            return;
        }
        /// <summary>
        /// Enables the device for identification; a failure is only traced, not thrown, and capture
        /// is reattached in either case.
        /// </summary>
        public override void StartIdentify()
        {
            StopCaptureEvents();

            int ret = BSSDK.Enable(handle);
            if (ret != 0)
                tracer.TraceEvent(TraceEventType.Error, 0,
                    "BioEntryPlusDriver.StartIdentify error: Call to BSSDK.Enable({0}) returns {1}", handle, ret);

            StartCaptureEvents();
        }
        /// <summary>
        /// Disables the device via BSSDK.Disable; a failure is only traced. Log capture stays
        /// detached afterwards until StartIdentify or another operation reattaches it.
        /// </summary>
        public override void StopIdentify()
        {
            StopCaptureEvents();

            int ret = BSSDK.Disable(handle, 60);
            if (ret != 0)
                tracer.TraceEvent(TraceEventType.Error, 0,
                    "BioEntryPlusDriver.StopIdentify error: Call to BSSDK.Disable({0}) returns {1}", handle, ret);
        }

        /// <summary>
        /// Opens the relay through the base class with capture detached for the call.
        /// </summary>
        public override void OpenRelay(int _time)
        {
            StopCaptureEvents();

            base.OpenRelay(_time);

            StartCaptureEvents();
        }

        #region Conexión
        /// <summary>
        /// Configuration block and system info copies loaded by Connect; the IP, firmware and event
        /// methods read and write these copies, not fresh device reads.
        /// </summary>
        BioLiteNetDriver.Config config;
        BioLiteNetDriver.SysInfo sysInfo;
        /// <summary>
        /// Device ID read at Connect and used as the reader ID in access groups built by
        /// CreateSchedule.
        /// </summary>
        UInt32 deviceID = 0;
        /// <summary>
        /// IP passed to the last successful Connect.
        /// </summary>
        String deviceIP = "";


        public override void Connect(String _ip)
        {
            Connect(_ip, GetDefaultPort());
        }
        /// <summary>
        /// After the base connection is open, reads the device ID and port and sets them back on
        /// the handle; either call failing throws with capture still detached.
        /// </summary>
        public override void Connect(String _ip, long _port)
        {
            StopCaptureEvents();

            base.Connect(_ip, _port);

            deviceID = 0;
            int port = 0;
            int ret = BSSDK.GetDeviceID(handle, ref deviceID, ref port);
            if (ret != 0)
            {
                throw new IxriTecException(ErrorMessage.ERR_CANNOT_CONNECT, ret);
            }
            ret = BSSDK.SetDeviceID(handle, deviceID, port);
            if (ret != 0)
            {
                throw new IxriTecException(ErrorMessage.ERR_CANNOT_CONNECT, ret);
            }

            deviceIP = _ip;

            // Loads the configuration block, turns on duplicate checking and writes it back at
            // once, so every connection leaves that option enabled.
            config = new Config(handle);
            config.ConfigData.useCheckDuplicate = true;
            config.Save();

            sysInfo = new SysInfo(handle);

            StartCaptureEvents();
        }
        /// <summary>
        /// Capture stays detached after disconnecting; the next Connect reattaches it.
        /// </summary>
        public override void Disconnect()
        {
            StopCaptureEvents();

            base.Disconnect();
        }
        /// <summary>
        /// Capture stays detached after the restart request.
        /// </summary>
        public override void Restart()
        {
            StopCaptureEvents();
            base.Restart();
        }

        public override void StartCaptureEvents()
        {
            // Removing first makes the handler subscribed exactly once however many times this is
            // called, since removing a handler that is not attached does nothing.
            LogCreated -= Suprema_LogCreated;  // nunca dos veces
            LogCreated += Suprema_LogCreated;
        }
        public override void StopCaptureEvents()
        {
            LogCreated -= Suprema_LogCreated;
        }

        /// <summary>
        /// Writes a new IP address into the stored configuration block and saves it to the device.
        /// </summary>
        public override void SetIP(String _ip)
        {
            StopCaptureEvents();
            try
            {
                config.ConfigData.ipAddr = (uint)IPAddress.Parse(_ip).Address;
                config.Save();
            }
            finally
            {
                StartCaptureEvents();
            }
        }
        /// <summary>
        /// Not available on this device; always throws.
        /// </summary>
        public void SetBackground(byte[] _image)
        {
            throw new IxriTecException(ErrorMessage.ERR_NOT_IMPLEMENTED);
        }
        /// <summary>
        /// Takes the firmware string from the system info loaded at Connect, decoded as ASCII and
        /// cut at the first NUL.
        /// </summary>
        public override string GetFirmwareVersion()
        {
            StopCaptureEvents();

            String version = Encoding.ASCII.GetString(sysInfo.SysInfoData.FirmwareVer).Split('\0')[0];

            StartCaptureEvents();
            return version;
        }


        /// <summary>
        /// Not available on this device; always throws.
        /// </summary>
        public void SetUserInfo(string _id, string _dept, string _message, int _duration, byte[] _image)
        {
            throw new IxriTecException(ErrorMessage.ERR_NOT_IMPLEMENTED);
        }


        /// <summary>
        /// Not available on this device; always throws.
        /// </summary>
        public bool GetUserInfo(string _id, ref string _dept, ref string _message, ref int _duration, ref byte[] _image)
        {
            throw new IxriTecException(ErrorMessage.ERR_NOT_IMPLEMENTED);
        }

        /// <summary>
        /// Updates one of the configuration's event slots and writes the whole configuration to the
        /// device at once; it does not detach capture itself, SetEvents does that around its loop.
        /// </summary>
        public void SetEvent(int _key, Event _event)
        {
            config.ConfigData.tnaEventConfig.enabled[_key] = (_event.enabled ? (byte)1 : (byte)0);
            config.ConfigData.tnaEventConfig.useRelay[_key] = (_event.relay ? (byte)1 : (byte)0);
            // Each slot's message occupies 16 bytes of eventStr starting at _key * 16, so slot 2
            // uses bytes 32 to 47.
            CopyToFixedByteArray(_event.message, config.ConfigData.tnaEventConfig.eventStr, _key * 16, 16, 2);
            config.Save();
        }

        /// <summary>
        /// Applies each record through SetEvent, so the configuration is written once per record
        /// and an exception stops at the failing record with earlier ones already saved.
        /// </summary>
        public void SetEvents(EventRecord[] events)
        {
            StopCaptureEvents();

            try
            {
                for (int i = 0; i < events.Length; ++i)
                {
                    EventRecord record = events[i];
                    SetEvent(record.Key, record.Event);
                }
            }
            finally
            {
                StartCaptureEvents();
            }
        }


        /// <summary>
        /// Reads one slot from the configuration copy without touching the device.
        /// </summary>
        public Event GetEvent(int _key)
        {
            StopCaptureEvents();
            Event event_ = new Event();
            event_.enabled = config.ConfigData.tnaEventConfig.enabled[_key] == 1;
            // The 16 message bytes are decoded as UTF-16, giving at most eight characters, with
            // trailing NULs trimmed.
            event_.message = new string(Encoding.Unicode.GetChars(config.ConfigData.tnaEventConfig.eventStr, _key * 16, 16)).TrimEnd('\0');
            event_.relay = config.ConfigData.tnaEventConfig.useRelay[_key] == 1;
            StartCaptureEvents();
            return event_;
        }

        /// <summary>
        /// Returns all 16 slots decoded the same way as GetEvent, each paired with its slot index.
        /// </summary>
        public EventRecord[] GetEvents()
        {
            StopCaptureEvents();

            EventRecord[] events = new EventRecord[16];
            for (int i = 0; i < 16; ++i)
            {
                Event event_ = new Event();
                event_.enabled = config.ConfigData.tnaEventConfig.enabled[i] == 1;
                event_.message = new string(Encoding.Unicode.GetChars(config.ConfigData.tnaEventConfig.eventStr, i * 16, 16)).TrimEnd('\0');
                event_.relay = config.ConfigData.tnaEventConfig.useRelay[i] == 1;
                events[i] = new EventRecord(i, event_);
            }

            StartCaptureEvents();

            return events;
        }

        /// <summary>
        /// Only clears the slot's enabled flag; its message and relay setting stay in the
        /// configuration. Always returns true unless Save throws.
        /// </summary>
        public bool DeleteEvent(int _key)
        {
            StopCaptureEvents();
            try
            {
                config.ConfigData.tnaEventConfig.enabled[_key] = 0;
                config.Save();
            }
            finally
            {
                StartCaptureEvents();
            }
            return true;
        }

        /// <summary>
        /// Clears slots 0 to 15 one at a time, saving the configuration on each call.
        /// </summary>
        public bool DeleteAllEvents()
        {
            for (int i = 0; i < 16; ++i)
            {
                DeleteEvent(i);
            }
            return true;
        }


        public event NewEventsEventHandler NewEvents;
        /// <summary>
        /// Raises NewEvents with this driver as the sender when any handler is attached.
        /// </summary>
        protected virtual void NotifyNewEvents(IDisplayDevice display)
        {
            if (NewEvents != null) NewEvents(this);
        }
        #endregion
        /// <summary>
        /// Holds the device's configuration block: the constructor reads it into an unmanaged
        /// buffer of the block's marshalled size and keeps a managed copy; Save marshals that copy
        /// back into the same buffer and writes it to the device.
        /// </summary>
        private struct Config : IDisposable
        {
            private static int sizeAlloc = Marshal.SizeOf(typeof(BSSDK.BEConfigDataBLN));
            public Config(int handle)
            {
                ptr = IntPtr.Zero;
                try
                {
                    this.handle = handle;

                    ptr = Marshal.AllocHGlobal(sizeAlloc);
                    int ret;

                    int size = sizeAlloc;
                    // The read must return exactly the marshalled size; a failed call or any size
                    // difference throws, and the catch frees the buffer before rethrowing.
                    ret = BSSDK.ReadConfig(handle, 112/*BP_CONFIG_BLN*/, ref size, ptr);
                    if (ret != 0)
                        throw new Exception("cannot read config! (" + ret + ")");
                    if (sizeAlloc != size)
                        throw new Exception(String.Format(
                            "differences found between 'read requested data size ({0})' and 'found data size ({1})'",
                            sizeAlloc, size));

                    configData = (BSSDK.BEConfigDataBLN)Marshal.PtrToStructure(ptr, typeof(BSSDK.BEConfigDataBLN));

                    disposed = false;
                }
                catch (Exception)
                {
                    if (ptr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(ptr);
                        ptr = IntPtr.Zero;
                    }
                    throw;
                }
            }

            /// <summary>
            /// Changes made to the object returned here are what Save writes, as Connect, SetIP and
            /// SetEvent rely on.
            /// </summary>
            public BSSDK.BEConfigDataBLN ConfigData
            {
                get { return configData; }
            }

            public void Save()
            {
                // fDeleteOld is true because the buffer already holds the structure read or saved
                // earlier.
                Marshal.StructureToPtr(configData, ptr, true);
                int ret = BSSDK.WriteConfig(handle, 112/*BP_CONFIG_BLN*/, sizeAlloc, ptr);
                if (ret != 0) throw new Exception("cannot write config! ( " + ret + ")");
            }

            /// <summary>
            /// Frees the buffer once; later calls on the same instance return at once.
            /// </summary>
            public void Dispose()
            {
                if (disposed) return;
                if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr);
                disposed = true;
            }

            private int handle;
            private IntPtr ptr;
            private BSSDK.BEConfigDataBLN configData;
            private bool disposed;
        }
        /// <summary>
        /// Holds a read-only copy of the device's system information, read the same way as Config
        /// with the same exact-size check and cleanup on failure.
        /// </summary>
        private struct SysInfo : IDisposable
        {
            private static int sizeAlloc = Marshal.SizeOf(typeof(BSSDK.BESysInfoData));
            public SysInfo(int handle)
            {
                ptr = IntPtr.Zero;
                try
                {
                    this.handle = handle;

                    ptr = Marshal.AllocHGlobal(sizeAlloc);
                    int ret;

                    int size = sizeAlloc;
                    ret = BSSDK.ReadConfig(handle, 113/*BP_SYS_INFO*/, ref size, ptr);
                    if (ret != 0)
                        throw new Exception("cannot read config! (" + ret + ")");
                    if (sizeAlloc != size)
                        throw new Exception(String.Format(
                            "differences found between 'read requested data size ({0})' and 'found data size ({1})'",
                            sizeAlloc, size));

                    sysInfoData = (BSSDK.BESysInfoData)Marshal.PtrToStructure(ptr, typeof(BSSDK.BESysInfoData));

                    disposed = false;
                }
                catch (Exception)
                {
                    if (ptr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(ptr);
                        ptr = IntPtr.Zero;
                    }
                    throw;
                }
            }

            public BSSDK.BESysInfoData SysInfoData
            {
                get { return sysInfoData; }
            }

            /// <summary>
            /// Frees the buffer once; later calls on the same instance return at once.
            /// </summary>
            public void Dispose()
            {
                if (disposed) return;
                if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr);
                disposed = true;
            }

            private int handle;
            private IntPtr ptr;
            private BSSDK.BESysInfoData sysInfoData;
            private bool disposed;
        }
    }
}
