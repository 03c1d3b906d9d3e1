/*
 * STAND-IN for Suprema's BioStar SDK (the BSSDK wrapper of the native BS_SDK.dll) and its terminals,
 * which can't be had here. It is not the SDK: it simulates terminals inside this process, and nothing
 * in it sends traffic anywhere. Only the members that the drivers call are here.
 *
 * - One simulated terminal at each address listed in the environment variable BSSDK_TERMINALS
 *   (comma or space separated; default 127.0.0.1), each with its own memory for the life of the
 *   process: users and templates, time schedules, access groups, clock, relay, backgrounds,
 *   private info, configuration and log.
 * - OpenSocket to an address with no terminal fails; each open gives a new handle; a call on a
 *   closed or unknown handle fails (returns nonzero). A terminal whose IP configuration is written
 *   with its network disabled leaves the LAN.
 * - Activity at the terminals is read from the text file named by the environment variable
 *   BSSDK_INPUT, as it grows (lines appended later are read by later calls to ReadLog, ReadLogCache,
 *   ScanTemplate and BS_ReadCardIDEx). One happening a line, at the terminal whose address starts it:
 *     <address> log <userID> <eventType> [<tnaEvent>]   an access event, e.g. 127.0.0.1 log 5 55
 *         (recorded at the terminal's time; dropped while the terminal is disabled)
 *     <address> finger <base64 of a 384-byte template>  what the next ScanTemplate returns
 *     <address> card <customID> <cardID>                what the next BS_ReadCardIDEx returns
 *   A line for an address with no terminal, or malformed, is dropped. ScanTemplate and
 *   BS_ReadCardIDEx wait a few seconds for their input, without holding the lock.
 * - The structs are laid out sequentially, with the array sizes the drivers allocate; those with
 *   char arrays are CharSet.Unicode, the one char marshaling that round-trips under Mono.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PrivaLia.FAC
{
    /// <summary>
    /// Simulated terminals live in one list, and that list also serves as the lock that nearly
    /// every call takes; most calls turn their handle into a Terminal through Find, and UDP handles
    /// map to null, so only SearchDeviceInLAN and the UDP config calls accept them. ReadLog,
    /// ReadLogCache, ScanTemplate and BS_ReadCardIDEx first run ReadInput, which passes new input
    /// lines to Terminal.Take; a log line is added to the terminal's Log and to the cache of every
    /// handle open on it, and ReadLogCache empties that cache. The last two of those four poll
    /// every 100 ms, taking the lock only for each check. A user is kept with its header in its own
    /// struct type, so BSUserHdrEx and BEUserHdr users don't see each other, and templates take
    /// NumOfFinger times 2 times 384 bytes. Reading config 80 or 112 puts the current address into
    /// its first four bytes, writing one moves the terminal to the address it holds, and config 113
    /// holds the firmware text and cannot be written.
    /// </summary>
    public static class BSSDK
    {
        const int ERROR = -1;
        const int ERROR_INVALID_USER_ID = -306;
        const int ERROR_NO_CARD = -315;
        const int TEMPLATE_SIZE = 384;
        const int INPUT_TIMEOUT = 3000;  // Ms that ScanTemplate and BS_ReadCardIDEx wait for a finger or a card
        const string FIRMWARE_VERSION = "BSSDK stand-in 1.0";

        #region Structs

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct BSUserHdrEx
        {
            public uint ID;
            public int Version;
            public ushort AdminLevel;
            public ushort SecurityLevel;
            public uint AccessGroupMask;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
            public char[] Name;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public char[] Password;
            public ushort NumOfFinger;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
            public ushort[] Checksum;
            public bool Disabled;
            public uint StartDateTime;
            public uint ExpireDateTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct BEUserHdr
        {
            public int Version;
            public uint UserID;
            public int StartTime;
            public int ExpiryTime;
            public uint CardID;
            public byte CardCustomID;
            public byte CardVersion;
            public byte CardFlag;
            public int Disabled;
            public ushort OpMode;
            public ushort AdminLevel;
            public ushort SecurityLevel;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public char[] Password;
            public uint AccessGroupMask;
            public ushort NumOfFinger;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public ushort[] FingerChecksum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] IsDuress;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
            public int[] Reserved2;
        }

        public struct BSTimeCodeElemEx
        {
            public ushort StartTime;
            public ushort EndTime;
        }

        public struct BSTimeCodeEx
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
            public BSTimeCodeElemEx[] CodeElement;
        }

        public struct BSTimeScheduleEx
        {
            public int ScheduleID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] Name;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public int[] Holiday;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
            public BSTimeCodeEx[] TimeCode;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public int[] Reserved;
        }

        public struct BSAccessGroupEx
        {
            public int GroupID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] Name;
            public int NumOfReader;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public uint[] ReaderID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public int[] ScheduleID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public int[] Reserved;
        }

        public struct BSLogRecord
        {
            public byte EventType;
            public ushort TnaEvent;
            public int EventTime;
            public uint UserID;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct BSIPConfig
        {
            public enum Type { BS_IP_ETHERNET, BS_IP_DISABLE }

            public Type type;
            public bool dhcp;
            public uint port;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public char[] address;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public char[] subnetmask;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public char[] gateway;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public char[] server;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct BSPrivateInfo
        {
            public uint id;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
            public char[] departament;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 65)]
            public char[] message;
            public bool image;
            public uint duration;
            public int count;
            public uint checksum;
        }

        /// <summary>
        /// T&amp;A event keys 0-15: 16 bytes of text each.
        /// </summary>
        public struct BSTnaEventConfig
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] enabled;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] useRelay;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public byte[] eventStr;
        }

        // The address is the first field of BEConfigDataBLN and BEConfigData.
        [StructLayout(LayoutKind.Sequential)]
        public class BEConfigDataBLN
        {
            public uint ipAddr;
            public bool useCheckDuplicate;
            public BSTnaEventConfig tnaEventConfig;
        }

        public struct BEConfigData
        {
            public uint IpAddr;
        }

        public struct BESysInfoData
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] FirmwareVer;
        }

        #endregion //Structs

        #region Terminals

        class UserRecord
        {
            public object Header;
            public byte[] Templates;
        }

        class Terminal
        {
            public uint ID;
            public string Address;
            public SortedDictionary<uint, UserRecord> Users = new SortedDictionary<uint, UserRecord>();
            public SortedDictionary<int, BSTimeScheduleEx> Schedules = new SortedDictionary<int, BSTimeScheduleEx>();
            public SortedDictionary<int, BSAccessGroupEx> AccessGroups = new SortedDictionary<int, BSAccessGroupEx>();
            public long ClockOffset;
            public bool Relay;
            public Dictionary<int, byte[]> Backgrounds = new Dictionary<int, byte[]>();
            public Dictionary<uint, BSPrivateInfo> PrivateInfo = new Dictionary<uint, BSPrivateInfo>();
            public Dictionary<uint, byte[]> PrivateImages = new Dictionary<uint, byte[]>();
            public byte[] TnaEventConfig = new byte[Marshal.SizeOf(typeof(BSTnaEventConfig))];
            public Dictionary<int, byte[]> Configs = new Dictionary<int, byte[]>();
            public List<BSLogRecord> Log = new List<BSLogRecord>();
            public DateTime DisabledUntil = DateTime.MinValue;
            public byte[] Finger;
            public uint? CardID;
            public int CardCustomID;

            public Terminal(uint id, string address)
            {
                this.ID = id;
                this.Address = address;
                this.Configs[80] = new byte[Marshal.SizeOf(typeof(BEConfigData))];
                this.Configs[112] = new byte[Marshal.SizeOf(typeof(BEConfigDataBLN))];
                this.Configs[113] = new byte[Marshal.SizeOf(typeof(BESysInfoData))];
                Encoding.ASCII.GetBytes(FIRMWARE_VERSION).CopyTo(this.Configs[113], 0);
            }

            /// <summary>
            /// Takes one line of input: "log", "finger" or "card" and their values.
            /// </summary>
            public void Take(string[] words)
            {
                switch (words[1])
                {
                    case "log":
                        if (DateTime.Now < this.DisabledUntil) return;

                        BSLogRecord record = new BSLogRecord();
                        record.UserID = uint.Parse(words[2]);
                        record.EventType = byte.Parse(words[3]);
                        record.TnaEvent = words.Length > 4 ? ushort.Parse(words[4]) : (ushort)0;
                        record.EventTime = (int)(Seconds(DateTime.Now) + this.ClockOffset);
                        this.Log.Add(record);
                        foreach (KeyValuePair<int, Terminal> handle in handles)
                        {
                            if (handle.Value == this) logCaches[handle.Key].Add(record);
                        }
                        break;
                    case "finger":
                        byte[] template = Convert.FromBase64String(words[2]);
                        if (template.Length == TEMPLATE_SIZE) this.Finger = template;
                        break;
                    case "card":
                        this.CardCustomID = int.Parse(words[2]);
                        this.CardID = uint.Parse(words[3]);
                        break;
                }
            }

            public uint IPAddr
            {
                get { return (uint)IPAddress.Parse(this.Address).Address; }
            }

            public int ReadConfig(int configType, ref int size, IntPtr data)
            {
                byte[] config;
                if (!this.Configs.TryGetValue(configType, out config)) return ERROR;

                Marshal.Copy(config, 0, data, config.Length);
                if (configType != 113) Marshal.WriteInt32(data, (int)this.IPAddr);
                size = config.Length;
                return 0;
            }

            /// <summary>
            /// Keeps the configuration and moves the terminal to the address it holds.
            /// </summary>
            public int WriteConfig(int configType, int size, IntPtr data)
            {
                if (configType == 113 || !this.Configs.ContainsKey(configType) || this.Configs[configType].Length != size) return ERROR;

                Marshal.Copy(data, this.Configs[configType], 0, size);
                this.Address = new IPAddress((uint)Marshal.ReadInt32(data)).ToString();
                return 0;
            }
        }

        static readonly List<Terminal> terminals = new List<Terminal>();
        static readonly Dictionary<int, Terminal> handles = new Dictionary<int, Terminal>();
        static readonly Dictionary<int, List<BSLogRecord>> logCaches = new Dictionary<int, List<BSLogRecord>>();
        static int nextHandle = 1;
        static readonly string inputFile = Environment.GetEnvironmentVariable("BSSDK_INPUT");
        static long inputRead = 0;

        static BSSDK()
        {
            string addresses = Environment.GetEnvironmentVariable("BSSDK_TERMINALS") ?? "127.0.0.1";
            foreach (string address in addresses.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                terminals.Add(new Terminal((uint)(terminals.Count + 1), address));
        }

        static Terminal Find(int handle)
        {
            Terminal terminal;
            handles.TryGetValue(handle, out terminal);
            return terminal;
        }

        /// <summary>
        /// Hands each complete line added to the input file since the last call to its terminal.
        /// </summary>
        static void ReadInput()
        {
            if (inputFile == null || !File.Exists(inputFile)) return;

            byte[] input;
            int length;
            using (FileStream stream = new FileStream(inputFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (stream.Length < inputRead) inputRead = 0;  // a new file is read from its start
                stream.Position = inputRead;
                input = new byte[stream.Length - inputRead];
                length = stream.Read(input, 0, input.Length);
            }

            int end = length == 0 ? 0 : Array.LastIndexOf(input, (byte)'\n', length - 1) + 1;
            inputRead += end;
            foreach (string line in Encoding.UTF8.GetString(input, 0, end).Split('\n'))
            {
                string[] words = line.Split(new char[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                Terminal terminal = words.Length < 3 ? null : terminals.Find(t => t.Address == words[0]);
                if (terminal == null) continue;

                try
                {
                    terminal.Take(words);
                }
                catch (Exception)
                {
                    // A malformed line is dropped
                }
            }
        }

        static int Seconds(DateTime time)
        {
            return (int)(time - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        #endregion //Terminals

        #region Connection

        public static int OpenSocket(string ipAddr, int port, ref int handle)
        {
            lock (terminals)
            {
                Terminal terminal = terminals.Find(t => t.Address == ipAddr);
                if (terminal == null) return ERROR;

                handle = nextHandle++;
                handles[handle] = terminal;
                logCaches[handle] = new List<BSLogRecord>();
                return 0;
            }
        }

        public static int CloseSocket(int handle)
        {
            lock (terminals)
            {
                logCaches.Remove(handle);
                return handles.Remove(handle) ? 0 : ERROR;
            }
        }

        public static int OpenInternalUDP(ref int handle)
        {
            lock (terminals)
            {
                handle = nextHandle++;
                handles[handle] = null;
                return 0;
            }
        }

        public static int CloseInternalUDP(int handle)
        {
            lock (terminals) return handles.Remove(handle) ? 0 : ERROR;
        }

        public static int SearchDeviceInLAN(int handle, ref int numOfDevice, uint[] deviceIDs, int[] deviceTypes, uint[] deviceAddrs)
        {
            lock (terminals)
            {
                if (!handles.ContainsKey(handle)) return ERROR;

                numOfDevice = Math.Min(terminals.Count, deviceIDs.Length);
                for (int i = 0; i < numOfDevice; i++)
                {
                    deviceIDs[i] = terminals[i].ID;
                    deviceTypes[i] = 0;
                    deviceAddrs[i] = terminals[i].IPAddr;
                }
                return 0;
            }
        }

        public static int GetDeviceID(int handle, ref uint deviceID, ref int deviceType)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                deviceID = terminal.ID;
                deviceType = 0;
                return 0;
            }
        }

        public static int SetDeviceID(int handle, uint deviceID, int deviceType)
        {
            lock (terminals) return Find(handle) == null ? ERROR : 0;
        }

        public static int CheckSystemStatus(int handle)
        {
            lock (terminals) return Find(handle) == null ? ERROR : 0;
        }

        /// <summary>
        /// Only the handle is checked here, and the terminal keeps its users, log, clock and open
        /// handles, whereas the SDK call restarts the terminal.
        /// </summary>
        public static int Reset(int handle)
        {
            lock (terminals) return Find(handle) == null ? ERROR : 0;
        }

        public static int Enable(int handle)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                terminal.DisabledUntil = DateTime.MinValue;
                return 0;
            }
        }

        /// <summary>
        /// The terminal takes no access events until Enable or until timeout seconds have passed.
        /// </summary>
        public static int Disable(int handle, int timeout)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                terminal.DisabledUntil = DateTime.Now.AddSeconds(timeout);
                return 0;
            }
        }

        #endregion //Connection

        #region Users

        static int Enroll<T>(int handle, int numOfUser, IntPtr userHdr, IntPtr templateData, Func<T, uint> userID, Func<T, int> numOfFinger)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                long offset = 0;
                for (int i = 0; i < numOfUser; i++)
                {
                    T header = (T)Marshal.PtrToStructure(new IntPtr(userHdr.ToInt64() + i * Marshal.SizeOf(typeof(T))), typeof(T));
                    UserRecord user = new UserRecord();
                    user.Header = header;
                    user.Templates = new byte[numOfFinger(header) * 2 * TEMPLATE_SIZE];
                    Marshal.Copy(new IntPtr(templateData.ToInt64() + offset), user.Templates, 0, user.Templates.Length);
                    offset += user.Templates.Length;

                    terminal.Users[userID(header)] = user;
                }
                return 0;
            }
        }

        /// <summary>
        /// A user enrolled with another header type (another terminal model) is not found.
        /// </summary>
        static int GetUser<T>(int handle, uint userID, IntPtr userHdr, IntPtr templateData)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                UserRecord user;
                if (!terminal.Users.TryGetValue(userID, out user) || !(user.Header is T)) return ERROR_INVALID_USER_ID;

                Marshal.StructureToPtr(user.Header, userHdr, false);
                if (templateData != IntPtr.Zero) Marshal.Copy(user.Templates, 0, templateData, user.Templates.Length);
                return 0;
            }
        }

        static int GetAllUsers<T>(int handle, IntPtr userHdr, ref int numOfUser)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                numOfUser = 0;
                foreach (UserRecord user in terminal.Users.Values)
                {
                    if (user.Header is T)
                        Marshal.StructureToPtr(user.Header, new IntPtr(userHdr.ToInt64() + numOfUser++ * Marshal.SizeOf(typeof(T))), false);
                }
                return numOfUser == 0 ? ERROR_INVALID_USER_ID : 0;
            }
        }

        public static int EnrollUserEx(int handle, IntPtr userHdr, IntPtr templateData)
        {
            return EnrollMultipleUserEx(handle, 1, userHdr, templateData);
        }

        public static int EnrollMultipleUserEx(int handle, int numOfUser, IntPtr userHdr, IntPtr templateData)
        {
            return Enroll<BSUserHdrEx>(handle, numOfUser, userHdr, templateData, u => u.ID, u => u.NumOfFinger);
        }

        public static int EnrollUserBEPlus(int handle, IntPtr userHdr, IntPtr templateData)
        {
            return EnrollMultipleUserBEPlus(handle, 1, userHdr, templateData);
        }

        public static int EnrollMultipleUserBEPlus(int handle, int numOfUser, IntPtr userHdr, IntPtr templateData)
        {
            return Enroll<BEUserHdr>(handle, numOfUser, userHdr, templateData, u => u.UserID, u => u.NumOfFinger);
        }

        public static int GetUserEx(int handle, uint userID, IntPtr userHdr, IntPtr templateData)
        {
            return GetUser<BSUserHdrEx>(handle, userID, userHdr, templateData);
        }

        public static int GetUserBEPlus(int handle, uint userID, IntPtr userHdr, IntPtr templateData)
        {
            return GetUser<BEUserHdr>(handle, userID, userHdr, templateData);
        }

        public static int GetUserInfoBEPlus(int handle, uint userID, IntPtr userHdr)
        {
            return GetUser<BEUserHdr>(handle, userID, userHdr, IntPtr.Zero);
        }

        public static int GetAllUserInfoEx(int handle, IntPtr userHdr, ref int numOfUser)
        {
            return GetAllUsers<BSUserHdrEx>(handle, userHdr, ref numOfUser);
        }

        public static int GetAllUserInfoBEPlus(int handle, IntPtr userHdr, ref int numOfUser)
        {
            return GetAllUsers<BEUserHdr>(handle, userHdr, ref numOfUser);
        }

        public static int GetUserDBInfo(int handle, ref int numOfUser, ref int numOfTemplate)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                numOfUser = terminal.Users.Count;
                numOfTemplate = 0;
                foreach (UserRecord user in terminal.Users.Values)
                    numOfTemplate += user.Templates.Length / TEMPLATE_SIZE;
                return 0;
            }
        }

        public static int DeleteUser(int handle, uint userID)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                return terminal.Users.Remove(userID) ? 0 : ERROR_INVALID_USER_ID;
            }
        }

        public static int DeleteAllUser(int handle)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                terminal.Users.Clear();
                return 0;
            }
        }

        #endregion //Users

        #region Schedules

        public static int AddTimeScheduleEx(int handle, IntPtr schedule)
        {
            BSTimeScheduleEx timeSchedule = (BSTimeScheduleEx)Marshal.PtrToStructure(schedule, typeof(BSTimeScheduleEx));
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                terminal.Schedules[timeSchedule.ScheduleID] = timeSchedule;
                return 0;
            }
        }

        public static int GetAllTimeScheduleEx(int handle, ref int numOfSchedule, IntPtr schedules)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                numOfSchedule = 0;
                foreach (BSTimeScheduleEx timeSchedule in terminal.Schedules.Values)
                    Marshal.StructureToPtr(timeSchedule, new IntPtr(schedules.ToInt64() + numOfSchedule++ * Marshal.SizeOf(typeof(BSTimeScheduleEx))), false);
                return 0;
            }
        }

        public static int DeleteTimeScheduleEx(int handle, int scheduleID)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                return terminal != null && terminal.Schedules.Remove(scheduleID) ? 0 : ERROR;
            }
        }

        public static int DeleteAllTimeScheduleEx(int handle)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                terminal.Schedules.Clear();
                return 0;
            }
        }

        public static int AddAccessGroupEx(int handle, IntPtr group)
        {
            BSAccessGroupEx accessGroup = (BSAccessGroupEx)Marshal.PtrToStructure(group, typeof(BSAccessGroupEx));
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                terminal.AccessGroups[accessGroup.GroupID] = accessGroup;
                return 0;
            }
        }

        public static int DeleteAccessGroupEx(int handle, int groupID)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                return terminal != null && terminal.AccessGroups.Remove(groupID) ? 0 : ERROR;
            }
        }

        public static int DeleteAllAccessGroupEx(int handle)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                terminal.AccessGroups.Clear();
                return 0;
            }
        }

        #endregion //Schedules

        #region Clock, relay and display

        public static int GetTime(int handle, ref int timeVal)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                timeVal = (int)(Seconds(DateTime.Now) + terminal.ClockOffset);
                return 0;
            }
        }

        public static int SetTime(int handle, int timeVal)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                terminal.ClockOffset = (long)timeVal - Seconds(DateTime.Now);
                return 0;
            }
        }

        public static int DoorControl(int handle, int door, bool open)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                terminal.Relay = open;
                return 0;
            }
        }

        public static int SetBackground(int handle, int index, string imageFile)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                terminal.Backgrounds[index] = File.ReadAllBytes(imageFile);
                return 0;
            }
        }

        public static int SetPrivateInfo(int handle, int type, IntPtr privateInfo, string imageFile)
        {
            BSPrivateInfo info = (BSPrivateInfo)Marshal.PtrToStructure(privateInfo, typeof(BSPrivateInfo));
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                terminal.PrivateInfo[info.id] = info;
                terminal.PrivateImages[info.id] = info.image ? File.ReadAllBytes(imageFile) : null;
                return 0;
            }
        }

        #endregion //Clock, relay and display

        #region Configuration

        public static int ReadTnaEventConfig(int handle, IntPtr config)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                Marshal.Copy(terminal.TnaEventConfig, 0, config, terminal.TnaEventConfig.Length);
                return 0;
            }
        }

        public static int WriteTnaEventConfig(int handle, IntPtr config)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                Marshal.Copy(config, terminal.TnaEventConfig, 0, terminal.TnaEventConfig.Length);
                return 0;
            }
        }

        public static int ReadConfig(int handle, int configType, ref int size, IntPtr data)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                return terminal == null ? ERROR : terminal.ReadConfig(configType, ref size, data);
            }
        }

        public static int WriteConfig(int handle, int configType, int size, IntPtr data)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                return terminal == null ? ERROR : terminal.WriteConfig(configType, size, data);
            }
        }

        public static int ReadConfigUDP(int handle, uint targetAddr, uint targetID, int configType, ref int size, IntPtr data)
        {
            lock (terminals)
            {
                Terminal terminal = terminals.Find(t => t.IPAddr == targetAddr && t.ID == targetID);
                return !handles.ContainsKey(handle) || terminal == null || configType != 80 ? ERROR : terminal.ReadConfig(configType, ref size, data);
            }
        }

        public static int WriteConfigUDP(int handle, uint targetAddr, uint targetID, int configType, int size, IntPtr data)
        {
            lock (terminals)
            {
                Terminal terminal = terminals.Find(t => t.IPAddr == targetAddr && t.ID == targetID);
                return !handles.ContainsKey(handle) || terminal == null || configType != 80 ? ERROR : terminal.WriteConfig(configType, size, data);
            }
        }

        public static int WriteIPConfig(int handle, IntPtr config)
        {
            BSIPConfig ipConfig = (BSIPConfig)Marshal.PtrToStructure(config, typeof(BSIPConfig));
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                terminal.Address = new string(ipConfig.address).TrimEnd('\0');
                if (ipConfig.type == BSIPConfig.Type.BS_IP_DISABLE) terminals.Remove(terminal);  // off the network
                return 0;
            }
        }

        #endregion //Configuration

        #region Log, scan and card

        /// <summary>
        /// startTime and endTime are ignored, so every record in the terminal's log is written out,
        /// whereas the SDK call returns only the records in that time range.
        /// </summary>
        public static int ReadLog(int handle, int startTime, int endTime, ref int numOfLog, IntPtr logRecord)
        {
            lock (terminals)
            {
                ReadInput();
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                numOfLog = 0;
                foreach (BSLogRecord record in terminal.Log)
                    Marshal.StructureToPtr(record, new IntPtr(logRecord.ToInt64() + numOfLog++ * Marshal.SizeOf(typeof(BSLogRecord))), false);
                return 0;
            }
        }

        public static int DeleteAllLog(int handle, int numOfLog, ref int deletedCount)
        {
            lock (terminals)
            {
                Terminal terminal = Find(handle);
                if (terminal == null) return ERROR;

                deletedCount = terminal.Log.Count;
                terminal.Log.Clear();
                return 0;
            }
        }

        public static int ClearLogCache(int handle)
        {
            lock (terminals)
            {
                if (Find(handle) == null) return ERROR;

                logCaches[handle].Clear();
                return 0;
            }
        }

        public static int ReadLogCache(int handle, ref int numOfLog, IntPtr logRecord)
        {
            lock (terminals)
            {
                ReadInput();
                if (Find(handle) == null) return ERROR;

                numOfLog = 0;
                foreach (BSLogRecord record in logCaches[handle])
                    Marshal.StructureToPtr(record, new IntPtr(logRecord.ToInt64() + numOfLog++ * Marshal.SizeOf(typeof(BSLogRecord))), false);
                logCaches[handle].Clear();
                return 0;
            }
        }

        public static int ScanTemplate(int handle, IntPtr templateData)
        {
            for (DateTime end = DateTime.Now.AddMilliseconds(INPUT_TIMEOUT); DateTime.Now < end; Thread.Sleep(100))
            {
                lock (terminals)
                {
                    ReadInput();
                    Terminal terminal = Find(handle);
                    if (terminal == null) return ERROR;

                    if (terminal.Finger != null)
                    {
                        Marshal.Copy(terminal.Finger, 0, templateData, TEMPLATE_SIZE);
                        terminal.Finger = null;
                        return 0;
                    }
                }
            }
            return ERROR;
        }

        public static int BS_ReadCardIDEx(int handle, ref uint cardID, ref int customID)
        {
            for (DateTime end = DateTime.Now.AddMilliseconds(INPUT_TIMEOUT); DateTime.Now < end; Thread.Sleep(100))
            {
                lock (terminals)
                {
                    ReadInput();
                    Terminal terminal = Find(handle);
                    if (terminal == null) return ERROR;

                    if (terminal.CardID != null)
                    {
                        cardID = terminal.CardID.Value;
                        customID = terminal.CardCustomID;
                        terminal.CardID = null;
                        return 0;
                    }
                }
            }
            return ERROR_NO_CARD;
        }

        #endregion //Log, scan and card
    }
}
