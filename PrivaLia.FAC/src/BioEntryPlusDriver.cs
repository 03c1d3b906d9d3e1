using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using GarleLio;

namespace PrivaLia.FAC
{
    /// <summary>
    /// Driver para el control de los dispositivos BioEntry Plus de Suprema
    /// </summary>
    [DriverName("bioentryplus")]
    public class BioEntryPlusDriver : Suprema, IDisplayDevice
    {
        /// <summary>
        /// deviceIP and deviceID are set by Connect and reused by SetIP and CreateSchedule, so
        /// those need a prior Connect.
        /// </summary>
        string deviceIP;
        uint deviceID;

        public BioEntryPlusDriver() : base(Encoding.Unicode) { }

        /// <summary>
        /// Adds the handler on every call, so calls must stay paired with StopCaptureEvents, or
        /// each log is notified once per extra subscription. Every SDK method below stops capture
        /// first and restarts it in finally.
        /// </summary>
        public override void StartCaptureEvents()
        {
            LogCreated += BioEntryPlusDriver_LogCreated;
        }

        public override void StopCaptureEvents()
        {
            LogCreated -= BioEntryPlusDriver_LogCreated;
        }

        protected override void DisableDevice() { }
        protected override void EnableDevice() { }

        /// <summary>
        /// Obtiene el puerto por defecto para el modelo de controlador correspondiente a la instancia del objeto
        /// </summary>
        /// <returns>Puerto por defecto del controlador</returns>
        protected override long GetDefaultPort()
        {
            return 1471;
        }

        public override void Connect(string _ip)
        {
            Connect(_ip, GetDefaultPort());
        }

        /// <summary>
        /// User ID "0" is reported as no user, with work code -1.
        /// </summary>
        void BioEntryPlusDriver_LogCreated(LogItem item)
        {
            string user;
            int workCode;

            if (item.IDUser == "0")
            {
                user = null;
                workCode = -1;
            }
            else
            {
                user = item.IDUser;
                workCode = item.WorkCode;
            }

            SetLastUser(user);

            NotifySelectionEvents(this, user, workCode, item.Time, item.Access);
        }

        /// <summary>
        /// Creates all the users defined in the User[] and posts the notifications to OnUserCreate event delegate
        /// </summary>
        /// <param name="_user">The list of users to create</param>
        /// <seealso cref="User"/>
        public override void CreateUsers(User[] _user, Fingerprints[][] _fingers)
        {
            //Se paran los eventos
            StopCaptureEvents();

            // All users go in one SDK call. pUser holds the headers back to back, and pTemplates
            // holds each user's templates in the same order, two TEMPLATE_SIZE blocks per finger.
            // _fingers must have one entry per user.
            IntPtr pUser = IntPtr.Zero;
            IntPtr pTemplates = IntPtr.Zero;

            try
            {
                //Se reserva la memoria 
                pUser = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BEUserHdr)) * _user.Length);

                int pTemplatesLength = 0;

                // Sized from _fingers, e.g. users with 1 and 2 fingers need (1 + 2) * 2 *
                // TEMPLATE_SIZE bytes.
                for (int i = 0; i < _fingers.Length; i++) pTemplatesLength += _fingers[i].Length * 2 * TEMPLATE_SIZE;

                pTemplates = Marshal.AllocHGlobal(pTemplatesLength);

                // Reused from here on as the write offset into pTemplates.
                pTemplatesLength = 0;

                for (int i = 0; i < _user.Length; i++)
                {
                    //Se construye el usuario
                    BSSDK.BEUserHdr user = new BSSDK.BEUserHdr();
                    user.Version = 1;
                    // IDs must be numeric and fit in a uint, or uint.Parse throws.
                    user.UserID = uint.Parse(_user[i].ID);
                    user.StartTime = 0;
                    user.ExpiryTime = 0;
                    user.AdminLevel = (ushort)(_user[i].SecurityLevel == User.SecurityLevels.Normal ? 0 : 1);
                    user.SecurityLevel = 0;
                    user.AccessGroupMask = 0xFFFF0201;
                    user.NumOfFinger = (ushort)_fingers[i].Length;
                    user.FingerChecksum = new ushort[2];
                    user.IsDuress = new byte[2];
                    user.Disabled = _user[i].Enabled ? 0 : 1;
                    user.OpMode = 1020;
                    user.Password = new char[16];
                    user.Reserved2 = new int[15];

                    // Card is "cardID" or "customID|cardID", e.g. "5|1234" gives custom ID 5 and
                    // card 1234. The custom ID must fit in a byte.
                    if (_user[i].Card != "")
                    {
                        string[] aux = _user[i].Card.Split('|');

                        if (aux.Length == 1)
                        {
                            user.CardCustomID = 0;
                            user.CardID = uint.Parse(aux[0]);
                        }
                        else
                        {
                            user.CardCustomID = byte.Parse(aux[0]);
                            user.CardID = uint.Parse(aux[1]);
                        }

                        user.CardFlag = 1;
                        user.CardVersion = 19;
                    }

                    //Si la contraseña está definida
                    if (_user[i].Password != null) Array.Copy(_user[i].Password.ToCharArray(), user.Password, _user[i].Password.Length > 15 ? 15 : _user[i].Password.Length);

                    // Each template must decode from Base64 to at least TEMPLATE_SIZE bytes; only
                    // the first TEMPLATE_SIZE bytes are kept.
                    byte[] data = new byte[user.NumOfFinger * 2 * TEMPLATE_SIZE];
                    for (int j = 0; j < user.NumOfFinger; j++)
                    {
                        Array.Copy(Convert.FromBase64String(_fingers[i][j].Templates[0]), 0, data, 2 * j * TEMPLATE_SIZE, TEMPLATE_SIZE);
                        Array.Copy(Convert.FromBase64String(_fingers[i][j].Templates[1]), 0, data, (2 * j + 1) * TEMPLATE_SIZE, TEMPLATE_SIZE);
                    }

                    // Each finger gets one checksum: the byte sum of its two templates, kept to 16
                    // bits, so a sum of 70000 is stored as 4464. FingerChecksum has two slots, so
                    // a user can carry at most two fingers.
                    for (int j = 0; j < user.NumOfFinger * 2; j++)
                    {
                        if (j % 2 == 0)
                        {
                            user.FingerChecksum[j / 2] = 0;
                        }

                        for (int k = 0; k < TEMPLATE_SIZE; k++)
                        {
                            user.FingerChecksum[j / 2] = (ushort)(user.FingerChecksum[j / 2] + data[j * TEMPLATE_SIZE + k]);
                        }
                    }

                    // Appends this user's templates after those of the earlier users.
                    Marshal.Copy(data, 0, (IntPtr)(pTemplates.ToInt64() + pTemplatesLength), data.Length);
                    pTemplatesLength += data.Length;

                    //Se copia el usuario en la memoria reservada
                    Marshal.StructureToPtr(user, new IntPtr(pUser.ToInt64() + i * Marshal.SizeOf(typeof(BSSDK.BEUserHdr))), false);
                }

                int result;
                // Any nonzero SDK result throws; the finally block still frees both buffers and
                // restarts capture.
                if ((result = BSSDK.EnrollMultipleUserBEPlus(handle, _user.Length, pUser, pTemplates)) != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_CREATE_USER);
            }
            finally
            {
                if (pUser != IntPtr.Zero) Marshal.FreeHGlobal(pUser);
                if (pTemplates != IntPtr.Zero) Marshal.FreeHGlobal(pTemplates);

                //Se reinician los eventos
                StartCaptureEvents();
            }
        }

        /// <summary>
        /// Creates the user defined in the paremeter and posts the notification to OnUserCreate event delegate
        /// </summary>
        /// <param name="_user">The user to create</param>
        /// <seealso cref="User"/>
        public override void CreateUser(User _user, Fingerprints[] _fingers)
        {
            //Se construye el usuario
            BSSDK.BEUserHdr user = new BSSDK.BEUserHdr();
            // Same header and template layout as CreateUsers, sent with the single-user SDK call.
            user.Version = 1;
            user.UserID = uint.Parse(_user.ID);
            user.StartTime = 0;
            user.ExpiryTime = 0;
            user.AdminLevel = (ushort)(_user.SecurityLevel == User.SecurityLevels.Normal ? 0 : 1);
            user.SecurityLevel = 0;
            user.AccessGroupMask = 0xFFFF0201;
            user.NumOfFinger = (ushort)_fingers.Length;
            user.FingerChecksum = new ushort[2];
            user.IsDuress = new byte[2];
            user.Disabled = _user.Enabled ? 0 : 1;
            user.OpMode = 1020;
            user.Password = new char[16];
            user.Reserved2 = new int[15];

            if (_user.Card != "")
            {
                string[] aux = _user.Card.Split('|');

                if (aux.Length == 1)
                {
                    user.CardCustomID = 0;
                    user.CardID = uint.Parse(aux[0]);
                }
                else
                {
                    user.CardCustomID = byte.Parse(aux[0]);
                    user.CardID = uint.Parse(aux[1]);
                }

                user.CardFlag = 1;
                user.CardVersion = 19;
            }

            //Si la contraseña está definida
            if (_user.Password != null) Array.Copy(_user.Password.ToCharArray(), user.Password, _user.Password.Length > 15 ? 15 : _user.Password.Length);

            //Se paran los eventos
            StopCaptureEvents();

            // The header is built before capture stops, so a bad ID or card string throws while
            // events are still running.
            IntPtr pFinger = IntPtr.Zero;
            IntPtr pUser = IntPtr.Zero;
            try
            {
                //Se reserva la memoria 
                pFinger = Marshal.AllocHGlobal(user.NumOfFinger * 2 * TEMPLATE_SIZE);
                pUser = Marshal.AllocHGlobal(Marshal.SizeOf<BSSDK.BEUserHdr>(user));

                user.FingerChecksum = new ushort[2];

                byte[] data = new byte[user.NumOfFinger * 2 * TEMPLATE_SIZE];
                for (int i = 0; i < user.NumOfFinger; i++)
                {
                    Array.Copy(Convert.FromBase64String(_fingers[i].Templates[0]), 0, data, 2 * i * TEMPLATE_SIZE, TEMPLATE_SIZE);
                    Array.Copy(Convert.FromBase64String(_fingers[i].Templates[1]), 0, data, (2 * i + 1) * TEMPLATE_SIZE, TEMPLATE_SIZE);
                }

                for (int i = 0; i < user.NumOfFinger * 2; i++)
                {
                    if (i % 2 == 0)
                    {
                        user.FingerChecksum[i / 2] = 0;
                    }

                    for (int j = 0; j < TEMPLATE_SIZE; j++)
                    {
                        user.FingerChecksum[i / 2] = (ushort)(user.FingerChecksum[i / 2] + data[i * TEMPLATE_SIZE + j]);
                    }
                }

                //Se copia el usuario en la memoria reservada
                Marshal.StructureToPtr(user, pUser, true);

                //Se copia el template en la memoria reservada
                Marshal.Copy(data, 0, pFinger, data.Length);

                int result;
                // Unlike CreateUsers, this includes the SDK result code in the exception.
                if ((result = BSSDK.EnrollUserBEPlus(handle, pUser, pFinger)) != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_CREATE_USER, result);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                //Se libera la memoria
                if (pFinger != IntPtr.Zero) Marshal.FreeHGlobal(pFinger);
                if (pUser != IntPtr.Zero) Marshal.FreeHGlobal(pUser);

                //Se reinician los eventos
                StartCaptureEvents();
            }
        }

        /// <summary>
        /// Establece la conexión con el controlador
        /// </summary>
        /// <param name="_ip">Dirección ip del controlador</param>
        /// <seealso cref="GetDefaultPort"/>
        /// <seealso cref="Disconnect"/>
        public override void Connect(string _ip, long _port)
        {
            //Se paran los eventos para no perder eventos y poder preparar el control para la conexión
            StopCaptureEvents();

            //Se hace la conexión en el control padre
            base.Connect(_ip, _port);

            //Se obtiene el ID del dispositivo
            deviceID = 0;
            // The device ID is read and then written back on every connect. Each call must return
            // zero, or ERR_CANNOT_CONNECT is thrown with the result code.
            int bAutoConfig = 0;
            int result = BSSDK.GetDeviceID(handle, ref deviceID, ref bAutoConfig);
            if (result != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_CONNECT, result);

            //Siempre se establece el ID del dispositivo
            result = BSSDK.SetDeviceID(handle, deviceID, bAutoConfig);
            if (result != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_CONNECT, result);

            //Se registra la ip del dispositivo para otros menesteres (p.e. configurar la IP)
            deviceIP = _ip;

            //Se reinician los eventos
            StartCaptureEvents();
        }

        /// <summary>
        /// Obtiene las huellas del usuario indicado
        /// </summary>
        /// <param name="_idUser">Código del usuario al que pertenecen las huellas</param>
        /// <returns>Huellas del usuario indicado registradas en el control</returns>
        /// <seealso cref="Fingerprints"/>
        /// <seealso cref="SetUserFingerprint"/>
        public override Fingerprints[] GetUserFingerprints(string _idUser)
        {
            StopCaptureEvents();

            BSSDK.BEUserHdr user = new BSSDK.BEUserHdr();

            IntPtr pUser = IntPtr.Zero;
            IntPtr pFinger = IntPtr.Zero;
            List<Fingerprints> fingers;

            try
            {
                //Se reserva la memoria
                pUser = Marshal.AllocHGlobal(Marshal.SizeOf(user));
                // Fixed-size template buffer; templates are read back from it two per finger.
                pFinger = Marshal.AllocHGlobal(7680);

                //Se obtiene el usuario
                int result;
                if ((result = BSSDK.GetUserBEPlus(handle, uint.Parse(_idUser), pUser, pFinger)) != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_GET_TEMPLATE);

                //Se copia la estructura en memoria
                user = (BSSDK.BEUserHdr)Marshal.PtrToStructure(pUser, typeof(BSSDK.BEUserHdr));
                fingers = new List<Fingerprints>();
                for (int i = 0; i < user.NumOfFinger; i++)
                {
                    Fingerprints finger = new Fingerprints();
                    finger.Count = 2;
                    // Finger holds the index in the device's list, and each finger always carries
                    // exactly two templates.
                    finger.Finger = i;
                    finger.Templates = new string[2];

                    byte[] image1 = new byte[TEMPLATE_SIZE];
                    byte[] image2 = new byte[TEMPLATE_SIZE];

                    Marshal.Copy(new IntPtr(pFinger.ToInt64() + i * 2 * TEMPLATE_SIZE), image1, 0, TEMPLATE_SIZE);
                    Marshal.Copy(new IntPtr(pFinger.ToInt64() + ((i * 2) + 1) * TEMPLATE_SIZE), image2, 0, TEMPLATE_SIZE);

                    finger.Templates[0] = Convert.ToBase64String(image1);
                    finger.Templates[1] = Convert.ToBase64String(image2);

                    fingers.Add(finger);
                }
            }
            finally
            {
                //Se libera la memoria
                if (pUser != IntPtr.Zero) Marshal.FreeHGlobal(pUser);
                if (pFinger != IntPtr.Zero) Marshal.FreeHGlobal(pFinger);

                //Se reinician los eventos
                StartCaptureEvents();
            }

            return fingers.ToArray();
        }

        /// <summary>
        /// Obtiene la información del usuario con código pasado
        /// </summary>
        /// <param name="_id">Código del usuario a obtener</param>
        /// <returns>Información del usuario pedido</returns>
        /// <seealso cref="SetUser"/>
        /// <seealso cref="User"/>
        /// <seealso cref="GetUsers"/>
        public override User GetUser(string _id)
        {
            // A non-numeric ID throws with code 0 before capture is stopped.
            if (!uint.TryParse(_id, out uint id)) throw new IxriTecException(ErrorMessage.ERR_CANNOT_GET_USER_INFO, 0);

            //Se paran los eventos
            StopCaptureEvents();

            IntPtr pUser = IntPtr.Zero;
            User user;

            try
            {
                //Se reserva la memoria
                pUser = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BEUserHdr)));

                //Se obtiene el usuario
                int result = BSSDK.GetUserInfoBEPlus(handle, id, pUser);

                // Result -306 is answered with an empty User, whose ID is null, instead of an
                // exception.
                if (result == -306)
                {
                    return new User();
                }
                else if (result != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_GET_USER_INFO, result);

                //Se lee el usuario de la posición obtenida
                user = new User();

                //Se copia la estructura en memoria
                BSSDK.BEUserHdr beUser = (BSSDK.BEUserHdr)Marshal.PtrToStructure(pUser, typeof(BSSDK.BEUserHdr));

                user.ID = beUser.UserID.ToString() ?? "";
                // The device keeps no name, so Name is always empty.
                user.Name = "";
                // The password field is NUL padded, so the text is cut at the first NUL, e.g.
                // "1234" followed by NULs gives "1234". CreateUser copies at most 15 characters,
                // which leaves room for at least one NUL.
                user.Password = new string(beUser.Password);
                if (user.Password.EndsWith("\0")) user.Password = user.Password.Remove(user.Password.IndexOf('\0'));
                user.SecurityLevel = beUser.AdminLevel == 0 ? User.SecurityLevels.Normal : User.SecurityLevels.Administrator;
                user.Enabled = beUser.Disabled == 0;
                // Always "customID|cardID", even for users without a card, e.g. "0|0"; CreateUser
                // accepts this form back.
                user.Card = beUser.CardCustomID.ToString() + "|" + beUser.CardID.ToString();
            }
            finally
            {
                //Se libera la memoria
                if (pUser != IntPtr.Zero) Marshal.FreeHGlobal(pUser);

                //Se reinician los eventos
                StartCaptureEvents();
            }

            return user;
        }

        /// <summary>
        /// Obtiene la lista de usuarios definidos en el control. Por cada usuario solo devuelve código de usuario,
        /// contraseña, nivel de acceso y si está activado
        /// </summary>
        /// <returns>Lista de usuarios definidos en el control</returns>
        /// <seealso cref="User"/>
        /// <seealso cref="SetUser"/>
        /// <seealso cref="GetUser"/>
        /// 
        public override User[] GetUsers()
        {
            //Se paran los eventos
            StopCaptureEvents();

            // The count from GetUserDBInfo sizes the buffer. GetAllUserInfoBEPlus may update it,
            // and the returned array is sized from the updated count.
            int userCount = 0;
            int startPos = 0;

            IntPtr pUser = IntPtr.Zero;
            User[] users = null;

            try
            {
                //Se obtiene los usuarios en memoria
                int result = BSSDK.GetUserDBInfo(handle, ref userCount, ref startPos);
                if (result != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_GET_USER_INFO, result);

                //Se reserva la memoria
                pUser = Marshal.AllocHGlobal(userCount * Marshal.SizeOf(typeof(BSSDK.BEUserHdr)));

                //Se obtiene el usuario
                result = BSSDK.GetAllUserInfoBEPlus(handle, pUser, ref userCount);

                // Result -306 gives an empty array instead of an exception.
                if (result == -306)
                {
                    return new User[0];
                }
                else if (result != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_GET_USER_INFO, result);

                users = new User[userCount];
                for (int i = 0; i < userCount; i++)
                {
                    //Se lee el usuario de la posición obtenida
                    BSSDK.BEUserHdr beUser = (BSSDK.BEUserHdr)Marshal.PtrToStructure(new IntPtr(pUser.ToInt64() + i * Marshal.SizeOf(typeof(BSSDK.BEUserHdr))), typeof(BSSDK.BEUserHdr));
                    users[i] = new User();

                    //Se copia la estructura en memoria
                    users[i].ID = beUser.UserID.ToString() ?? "";
                    users[i].Name = "";
                    users[i].Password = new string(beUser.Password);
                    if (users[i].Password.EndsWith("\0")) users[i].Password = users[i].Password.Remove(users[i].Password.IndexOf('\0'));
                    users[i].SecurityLevel = beUser.AdminLevel == 0 ? User.SecurityLevels.Normal : User.SecurityLevels.Administrator;
                    users[i].Enabled = beUser.Disabled == 0;
                    users[i].Card = beUser.CardCustomID.ToString() + "|" + beUser.CardID.ToString();
                }
            }
            finally
            {
                //Se libera la memoria
                if (pUser != IntPtr.Zero) Marshal.FreeHGlobal(pUser);

                //Se reinician los eventos
                StartCaptureEvents();
            }

            return users;
        }

        /// <summary>
        /// Almacena un evento en el buffer de eventos
        /// </summary>
        /// <param name="item">El evento almacenado en el buffer de eventos</param>
        /// <seealso cref="GetNextLog"/>
        /// <seealso cref="LogItem"/>
        public override void RecordLog(LogItem item)
        {
            /*BioEntry Plus has no buffer*/
        }

        /// <summary>
        /// Establece el horario de acceso de un usuario
        /// </summary>
        /// <param name="_idUser">Usuario al establecerle el horario</param>
        /// <param name="_idSchedule">Horario a establecer</param>
        public override void SetUserSchedule(string _idUser, long _idSchedule)
        {
            //Se paran los eventos
            StopCaptureEvents();

            IntPtr pUser = IntPtr.Zero;
            IntPtr templates = IntPtr.Zero;

            try
            {
                //Se reserva la memoria
                pUser = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BEUserHdr)));
                templates = Marshal.AllocHGlobal(1536);

                int result;
                // The user is read back with its templates and enrolled again with only
                // AccessGroupMask changed.
                if ((result = BSSDK.GetUserBEPlus(handle, uint.Parse(_idUser), pUser, templates)) != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_SCHEDULE_USER, result);

                BSSDK.BEUserHdr user = (BSSDK.BEUserHdr)Marshal.PtrToStructure(pUser, typeof(BSSDK.BEUserHdr));
                // The low byte becomes the schedule ID and the upper three bytes are all set, so
                // ID 3 gives 0xFFFFFF03. Only the low 8 bits of _idSchedule are kept, so 259 also
                // gives 0xFFFFFF03.
                user.AccessGroupMask = 0xFFFFFF00 | (byte)_idSchedule;
                Marshal.StructureToPtr(user, pUser, true);

                if (BSSDK.EnrollUserBEPlus(handle, pUser, templates) != 0) throw new IxriTecException(ErrorMessage.ERR_CANNOT_SCHEDULE_USER);
            }
            finally
            {
                //Se libera la memoria
                if (pUser != IntPtr.Zero) Marshal.FreeHGlobal(pUser);
                if (templates != IntPtr.Zero) Marshal.FreeHGlobal(templates);

                //Se reinician los eventos
                StartCaptureEvents();
            }
        }

        /// <summary>
        /// Habilita el dispositivo para que identifique usuarios
        /// </summary>
        /// <seealso cref="StopIdentify"/>
        /// 
        public override void StartIdentify()
        {
            //Se paran los eventos para no perderlos cuando estoy cambiando de estado
            StopCaptureEvents();

            // Failures are only traced, not thrown.
            int result = BSSDK.Enable(handle);
            if (result != 0) tracer.TraceEvent(TraceEventType.Error, 0, "BioEntryPlusDriver.StartIdentify error: Call to BSSDK.Enable({0}) returns {1}", handle, result);

            //Se reinician los eventos
            StartCaptureEvents();
        }

        /// <summary>
        /// Capture is stopped here and not restarted; events stay off until StartIdentify or
        /// another method restarts them.
        /// </summary>
        public override void StopIdentify()
        {
            //Se paran los eventos para no perderlos cuando estoy cambiando de estado
            StopCaptureEvents();

            int result = BSSDK.Disable(handle, 60);
            if (result != 0) tracer.TraceEvent(TraceEventType.Error, 0, "BioEntryPlusDriver.StopIdentify error: Call to BSSDK.Disable({0}) returns {1}", handle, result);
        }

        /// <summary>
        /// Crea un horario y un modo de acceso asociado al mismo ID
        /// </summary>
        /// <param name="_schedule">Horario a crear</param>
        public override void CreateSchedule(Schedule _schedule)
        {
            //Se paran los eventos
            StopCaptureEvents();

            //Se elimina el horario definido con ese id
            int result = BSSDK.DeleteTimeScheduleEx(handle, _schedule.ID);
            if (result != 0) tracer.TraceInformation("{0}, error={1}", ErrorMessage.ERR_CANNOT_DELETE_SCHEDULE, result);                                 //No me preocupa que falle

            // TimeCode has nine slots; only 0 to 6 are filled from the weekdays and the rest stay
            // zero.
            BSSDK.BSTimeScheduleEx TSE = new BSSDK.BSTimeScheduleEx();

            //Se construye la estructura con todo sin uno y cero que es lo que indican que sea
            TSE.ScheduleID = _schedule.ID;
            TSE.Name = new byte[32];
            CopyToFixedByteArray(_schedule.Name, TSE.Name, 0, 32, 2);
            TSE.Holiday = new int[2];
            TSE.TimeCode = new BSSDK.BSTimeCodeEx[9];

            // Days may come in any order, but every weekday 0 to 6 must be present or the search
            // runs past the end of the array and throws.
            for (int i = 0; i < 7; i++)
            {
                //Se jode, pero compruebo todas las posiciones para que se copie el día en la posición correcta
                int j = 0;
                while (_schedule.Days[j].Day != i) j++;
                SchedulingDay day = _schedule.Days[j];

                // Five elements per day, so a day holds at most five time segments; unused
                // elements stay zero.
                TSE.TimeCode[i].CodeElement = new BSSDK.BSTimeCodeElemEx[5];

                for (int k = 0; k < day.Times.Length; k++)
                {
                    if (i < 7 && k < day.Times.Length)
                    {
                        // Minutes after midnight, cast to ushort.
                        TSE.TimeCode[i].CodeElement[k].StartTime = (ushort)day.Times[k].StartTime;
                        TSE.TimeCode[i].CodeElement[k].EndTime = (ushort)day.Times[k].EndTime;
                    }
                }
            }

            TSE.Reserved = new int[2];

            //Se copia el horario en la memoria reservada
            IntPtr pTimeScheduleX = IntPtr.Zero;
            IntPtr pAccessGroupEX = IntPtr.Zero;

            try
            {
                pTimeScheduleX = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSTimeScheduleEx)));
                Marshal.StructureToPtr(TSE, pTimeScheduleX, true);

                if ((result = BSSDK.AddTimeScheduleEx(handle, pTimeScheduleX)) != 0)
                {
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_CREATE_SCHEDULE, result);
                }

                //Se elimina el grupo de acceso asociado al horario
                BSSDK.DeleteAccessGroupEx(handle, _schedule.ID);

                //Se construye el grupo de acceso con todo a cero que es lo que indican que sea
                BSSDK.BSAccessGroupEx group = new BSSDK.BSAccessGroupEx();

                group.Name = new byte[32];
                CopyToFixedByteArray(_schedule.Name, group.Name, 0, 32, 2);
                // The access group reuses the schedule ID and covers one reader, this device's ID
                // obtained in Connect.
                group.GroupID = _schedule.ID;
                group.NumOfReader = 1;
                group.ScheduleID = new int[32];
                group.ScheduleID[0] = _schedule.ID;
                group.ReaderID = new uint[32];
                group.ReaderID[0] = deviceID;
                group.Reserved = new int[4];      //NO USAR!!!!
                Debug.WriteLine(Marshal.SizeOf(group));

                pAccessGroupEX = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSAccessGroupEx)));
                Marshal.StructureToPtr(group, pAccessGroupEX, true);

                if ((result = BSSDK.AddAccessGroupEx(handle, pAccessGroupEX)) != 0)
                {
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_CREATE_ACCESS_GROUP, result);
                }
            }
            finally
            {
                //Se libera la memoria
                if (pTimeScheduleX != IntPtr.Zero) Marshal.FreeHGlobal(pTimeScheduleX);
                if (pAccessGroupEX != IntPtr.Zero) Marshal.FreeHGlobal(pAccessGroupEX);

                //Se reinician los eventos
                StartCaptureEvents();
            }
        }

        /// <summary>
        /// Cambia la IP del controlador
        /// </summary>
        /// <param name="_ip">Nueva Dirección IP del controlador</param>
        /// <seealso cref="SetSubnetMask"/>
        /// <seealso cref="SetGateway"/>
        /// <seealso cref="IP"/>
        public override void SetIP(string _ip)
        {
            //Se paran los eventos
            StopCaptureEvents();

            int rLen = 0;
            int usocket = -1;
            // Configuration goes over a separate UDP socket addressed by the current deviceIP and
            // deviceID, so Connect must have run first. The socket is closed in finally.
            BSSDK.OpenInternalUDP(ref usocket);

            //Se reserva la memoria
            IntPtr pConfigData = IntPtr.Zero;

            try
            {
                pConfigData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BEConfigData)));
                int result;
                // IPAddress.Address holds the four IPv4 bytes in one integer and throws for IPv6
                // addresses.
                if ((result = BSSDK.ReadConfigUDP(usocket, (uint)(System.Net.IPAddress.Parse(deviceIP).Address), deviceID, 80, ref rLen, pConfigData)) != 0)
                {
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_OPERATE, result);
                }

                // The whole configuration is read, only IpAddr is changed, and the rest is written
                // back as read.
                BSSDK.BEConfigData config = (BSSDK.BEConfigData)Marshal.PtrToStructure(pConfigData, typeof(BSSDK.BEConfigData));
                config.IpAddr = (uint)System.Net.IPAddress.Parse(_ip).Address;
                Marshal.StructureToPtr(config, pConfigData, true);

                if ((result = BSSDK.WriteConfigUDP(usocket, (uint)(System.Net.IPAddress.Parse(deviceIP).Address), deviceID, 80, rLen, pConfigData)) != 0)
                {
                    throw new IxriTecException(ErrorMessage.ERR_CANNOT_OPERATE, result);
                }

                // deviceIP follows the new address only after the write succeeds.
                deviceIP = _ip;
            }
            finally
            {
                //Se libera la memoria
                if (pConfigData != IntPtr.Zero) Marshal.FreeHGlobal(pConfigData);
                BSSDK.CloseInternalUDP(usocket);

                //Se reinician los eventos
                StartCaptureEvents();
            }
        }

        public override string GetFirmwareVersion()
        {
            // Returns the not-implemented exception's text instead of throwing.
            return new IxriTecException(ErrorMessage.ERR_NOT_IMPLEMENTED).ToString();
        }

        public void SetBackground(byte[] _image)
        {
            // All display members from here on throw ERR_NOT_IMPLEMENTED.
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
        /// <summary>
        /// Evento lanzado cuando se crean nuevos eventos en el visualizador
        /// </summary>
        public event NewEventsEventHandler NewEvents;


        /// <summary>
        /// The display argument is ignored; subscribers always receive this instance.
        /// </summary>
        protected virtual void NotifyNewEvents(IDisplayDevice display)
        {
            if (NewEvents != null) NewEvents(this);
        }
    }
}
