/*
 * Declares the serializable data shapes that devices exchange: fingerprint sets, log entries and
 * weekly schedule segments. It also holds the scan-state and result codes, an exception that
 * formats ErrorMessage text with optional codes, and the delegate signatures that device events
 * use. Two small helpers complete it: one drives an IStoreDevice user by user, and one checks
 * whether a host answers an ICMP echo.
 */
using System;
using System.Text;
using System.Runtime.Serialization;

namespace GarleLio
{
    #region Structs

    /// <summary>
    /// Serialization goes through the DataMember properties rather than the private fields. Nothing
    /// here keeps Count in step with Templates.Length, so callers must set both consistently.
    /// </summary>
    [DataContract]
    public struct Fingerprints
    {
        private int count;
        private String[] templates;
        private int finger;

        [DataMember]
        public int Count
        {
            get { return this.count; }
            set { this.count = value; }
        }
        [DataMember]
        public String[] Templates
        {
            get { return this.templates; }
            set { this.templates = value; }
        }
        [DataMember]
        public int Finger
        {
            get { return this.finger; }
            set { this.finger = value; }
        }
    }

    /// <summary>
    /// Entries come back from ILoggerDevice.GetLog and are passed to LogEventHandler subscribers.
    /// </summary>
    [DataContract]
    public struct LogItem
    {
        private string idUser;
        private int log;
        private DateTime time;
        private int code;
        private bool access;

        [DataMember]
        public string IDUser
        {
            get { return this.idUser; }
            set { this.idUser = value; }
        }
        [DataMember]
        public int Log
        {
            get { return this.log; }
            set { this.log = value; }
        }
        [DataMember]
        public DateTime Time
        {
            get { return this.time; }
            set { this.time = value; }
        }
        [DataMember]
        public int WorkCode
        {
            get { return this.code; }
            set { this.code = value; }
        }
        [DataMember]
        public bool Access
        {
            get { return this.access; }
            set { this.access = value; }
        }
    }

    [DataContract]
    public struct SchedulingDay
    {
        private int day;
        private TimeSegment[] times;

        [DataMember]
        public int Day
        {
            get { return this.day; }
            set { this.day = value; }
        }
        [DataMember]
        public TimeSegment[] Times
        {
            get { return this.times; }
            set { this.times = value; }
        }
    }

    /// <summary>
    /// Both bounds count minutes from midnight, so 8:30 to 17:00 is stored as 510 and 1020. A short
    /// easily holds the 1440 minutes of a day. Nothing here checks that StartTime comes before
    /// EndTime.
    /// </summary>
    [DataContract]
    public struct TimeSegment
    {
        private short startTime;
        private short endTime;

        /// <summary>
        /// Tiempo de inicio en minutos. 0 = 12 am
        /// </summary>
        [DataMember]
        public short StartTime
        {
            get { return this.startTime; }
            set { this.startTime = value; }
        }
        /// <summary>
        /// Tiempo de finalización en minutos. 0 = 12 am
        /// </summary>
        [DataMember]
        public short EndTime
        {
            get { return this.endTime; }
            set { this.endTime = value; }
        }
    }

    #endregion //Structs

    #region Enums

    /// <summary>
    /// The values are not sequential: the verification states sit around 0 to 12, with
    /// Scan4VerSuccess at 0 and ScanningForVerification at 1, and the enrollment states start at
    /// 100. Do not assume that ordering comparisons between members mean anything.
    /// </summary>
    public enum OldScanState
    {
        Idle = -1,
        ScanningForVerification = 1,
        Scan4VerSuccess = 0,
        ScanError2 = 2,
        ScanError3 = 3,
        ScanError = 4,
        ScanError5 = 5,
        Scan4EnrSuccess = 11,
        Identify = 12,

        ScanningForEnrollment = 100,
        Enroll1 = 101,
        Enroll2 = 102,
        Enroll3 = 103,
        SaveAndContinue = 200,
        SaveAndContinue1 = 201,
    }

    public enum NotificationTypes
    {
        Identify = 0,
        Incidency = 1
    }

    public enum ScanMode
    {
        Verification = 0x00,
        Enrollment = 0x01,
        Identify = 0x02
    }

    /// <summary>
    /// This is the value that IScannerDevice.GetLastResult reports.
    /// </summary>
    public enum ScanResult
    {
        None = 0x00,
        Success = 0x01,
        Error = 0x02,
        Enroll1 = 0x03,
        Enroll2 = 0x04,
        Enroll3 = 0x05,
        SaveAndContinue = 0x06,
        SaveAndContinue1 = 0x07,
        Identify = 0x08
    }

    #endregion //Enums

    #region Exception

    /// <summary>
    /// Each constructor builds the base message from ErrorMessage.Message. For example, the text
    /// "Timeout" with code 5 becomes "Timeout (5)", and with errmsg "busy" it becomes "Timeout (5):
    /// busy".
    /// </summary>
    public class IxriTecException : Exception
    {
        public IxriTecException(ErrorMessage _message)
            : base(_message.Message)
        { }

        public IxriTecException(ErrorMessage _message, int _code)
            : base(string.Format("{0} ({1})", _message.Message, _code))
        { }

        public IxriTecException(ErrorMessage _message, int _code, string errmsg)
            : base(string.Format("{0} ({1}): {2}", _message.Message, _code, errmsg))
        { }
    }

    #endregion //Exception

    #region Delegates

    public delegate void LogEventHandler(LogItem item);

    public delegate void ScanEventHandler(IScannerDevice scanner, string userId);

    public delegate void SelectionEventsEventHandler(IScannerDevice scanner, string idUser, int workCode, DateTime time, bool success);

    public delegate void NewEventsEventHandler(IDisplayDevice display);

    #endregion //Delegates

    #region Generic class

    public class Generic
    {
        /// <summary>
        /// Users and fingerprint arrays are paired by index, so _fingers needs at least
        /// _user.Length entries or an IndexOutOfRangeException is thrown. Users are created one
        /// call at a time, so a failure partway leaves the earlier users already stored.
        /// </summary>
        public static void CreateUsers(IStoreDevice _device, User[] _user, Fingerprints[][] _fingers)
        {
            for (int i = 0; i < _user.Length; i++)
                _device.CreateUser(_user[i], _fingers[i]);
        }

        /// <summary>
        /// The full list is read before deleting, so the loop does not iterate over storage it is
        /// modifying. The bool returned by DeleteUser is ignored, and a user that fails to delete
        /// is silently skipped.
        /// </summary>
        public static void DeleteAllUsers(IStoreDevice _device)
        {
            User[] users = _device.GetUsers();
            foreach (User user in users)
            {
                _device.DeleteUser(user.ID);
            }
        }
    }

    #endregion //Generic class

    #region Utilities class

    public class Utilities
    {
        /// <summary>
        /// Returns true only when the reply status is Success. Any exception, such as an
        /// unresolvable host or an invalid timeout, is caught and reported as false. _timeout is in
        /// milliseconds, as Ping.Send expects.
        /// </summary>
        public static bool DoPing(string _ip, int _timeout)
        {
            try
            {
                System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping();
                System.Net.NetworkInformation.PingOptions options = new System.Net.NetworkInformation.PingOptions();

                // Use the default Ttl value which is 128, 
                // but change the fragmentation behavior.
                options.DontFragment = true;

                // Create a buffer of 32 bytes of data to be transmitted.
                string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
                // The 32 ASCII characters produce a 32-byte echo payload.
                byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);

                // Wait seconds for a reply.
                System.Net.NetworkInformation.PingReply reply = pingSender.Send(_ip, _timeout, buffer, options);
                pingSender.Dispose();

                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                    return true;
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }
    }

    #endregion //Utilities class
}
