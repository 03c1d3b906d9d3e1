/*
 * Exercises the Suprema drivers through the factory: user and fingerprint storage, schedules, the
 * clock, discovery and address changes, display settings, event keys, the relay and connection
 * state. NewUser, NewFingers and NewSchedule build data whose read-back can be compared field by
 * field. StoredHeader opens a separate SDK socket to the same address to check what the terminal
 * stored beneath the driver. Error paths go through AssertError, which matches the start of the
 * exception's message against an ErrorMessage text. Most tests use an address of their own, so
 * data left on one terminal doesn't reach the next test.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using GarleLio;
using PrivaLia.FAC;
using Xunit;

namespace Tests
{
    public class DriverTests
    {
        /// <summary>
        /// Shared across tests; the templates are random, so a mix-up between fingers or users
        /// shows up on read-back.
        /// </summary>
        static readonly Random random = new Random();

        static User NewUser(string id, User.SecurityLevels level, bool enabled)
        {
            // Every field differs by id; for id "1" the password is "pw1" and the card is
            // "5|1001".
            User user = new User();
            user.ID = id;
            user.Name = "Name " + id;
            user.Password = "pw" + id;
            user.SecurityLevel = level;
            user.Enabled = enabled;
            user.Card = "5|100" + id;
            return user;
        }

        static Fingerprints[] NewFingers(int count)
        {
            Fingerprints[] fingers = new Fingerprints[count];
            // Each finger gets two random 384-byte templates in Base64, with Finger set to its
            // index and Count to 2.
            for (int i = 0; i < count; i++)
            {
                byte[] template1 = new byte[384], template2 = new byte[384];
                random.NextBytes(template1);
                random.NextBytes(template2);
                fingers[i].Count = 2;
                fingers[i].Finger = i;
                fingers[i].Templates = new string[] { Convert.ToBase64String(template1), Convert.ToBase64String(template2) };
            }
            return fingers;
        }

        static Schedule NewSchedule(int id)
        {
            Schedule schedule = new Schedule();
            schedule.ID = id;
            schedule.Name = "Schedule " + id;
            schedule.Days = new SchedulingDay[7];
            // Days are written in reverse, with slot 6 - day holding day number day, and day % 3
            // gives 0, 1 or 2 segments; for day 5, slot 1 gets 485 to 720 and 785 to 1020, since
            // each start adds 300 per segment plus the day.
            for (int day = 0; day < 7; day++)
            {
                schedule.Days[6 - day].Day = day;
                schedule.Days[6 - day].Times = new TimeSegment[day % 3];
                for (int i = 0; i < day % 3; i++)
                {
                    schedule.Days[6 - day].Times[i].StartTime = (short)(480 + 300 * i + day);
                    schedule.Days[6 - day].Times[i].EndTime = (short)(720 + 300 * i);
                }
            }
            return schedule;
        }

        /// <summary>
        /// The header that the terminal keeps for a user, read through the SDK: a BSUserHdrEx or a BEUserHdr.
        /// </summary>
        static object StoredHeader(string connectionString, string id)
        {
            // The buffer and the handle are released in finally, even when an assertion throws.
            int handle = 0;
            BSSDK.OpenSocket(new ConnectionStringHandler(connectionString)[ConnectionStringHandler.PARAM_NAME_IP], 0, ref handle);
            IntPtr header = Marshal.AllocHGlobal(1024);
            try
            {
                // If GetUserEx succeeds, the BSUserHdrEx layout is used; otherwise the BEUserHdr
                // call must succeed.
                if (BSSDK.GetUserEx(handle, uint.Parse(id), header, IntPtr.Zero) == 0)
                    return Marshal.PtrToStructure(header, typeof(BSSDK.BSUserHdrEx));
                Assert.Equal(0, BSSDK.GetUserInfoBEPlus(handle, uint.Parse(id), header));
                return Marshal.PtrToStructure(header, typeof(BSSDK.BEUserHdr));
            }
            finally
            {
                Marshal.FreeHGlobal(header);
                BSSDK.CloseSocket(handle);
            }
        }

        static void AssertError(ErrorMessage expected, Action action)
        {
            // Assert.Throws needs exactly IxriTecException, not a subclass, and StartsWith lets
            // the driver add detail after the ErrorMessage text.
            IxriTecException exception = Assert.Throws<IxriTecException>(action);
            Assert.StartsWith(expected.Message, exception.Message);
        }

        [Fact]
        public void FactoryConnectsTheDriverNamedByTheConnectionString()
        {
            IDevice device = Terminals.Open<IDevice>("driver=bioentryplus;ip=127.0.0.1");
            Assert.IsType<BioEntryPlusDriver>(device);
            Assert.True(((INetDevice)device).IsAlive());

            // Without an ip, the factory gives null for this driver.
            Assert.Null(Terminals.Open<IDevice>("driver=biostation"));

            // The filter keeps only types assignable to IDisplayDevice, which leaves exactly these
            // four names, while "suprema" appears in the unfiltered factory.
            DeviceFactory displays = new DeviceFactory(new System.Collections.Specialized.StringCollection { "PrivaLia.FAC.dll" }, type => typeof(IDisplayDevice).IsAssignableFrom(type));
            Assert.Equal(new[] { "bioentryplus", "biolitenet", "biostation", "xpass" }, displays.DeviceTypes.Keys.OrderBy(name => name));
            Assert.Contains("suprema", Terminals.Factory.DeviceTypes.Keys);
        }

        [Theory]
        [InlineData("driver=biostation;ip=127.0.0.2", true, false)]
        [InlineData("driver=bioentryplus;ip=127.0.0.3", false, true)]
        [InlineData("driver=biolitenet;ip=127.0.0.4", false, true)]
        [InlineData("driver=xpass;ip=127.0.0.5", false, true)]
        public void UsersAndFingerprintsAreStoredAndDeleted(string connectionString, bool keepsName, bool keepsCard)
        {
            // keepsName and keepsCard say which fields this driver reads back: the name only on
            // biostation, and the card only on the others; a field that isn't kept reads as an
            // empty string.
            Suprema device = Terminals.Open<Suprema>(connectionString);
            User[] users = { NewUser("1", User.SecurityLevels.Administrator, true), NewUser("2", User.SecurityLevels.Normal, false), NewUser("3", User.SecurityLevels.Normal, true) };
            Fingerprints[][] fingers = { NewFingers(2), NewFingers(1), NewFingers(2) };

            device.CreateUser(users[0], fingers[0]);
            // One user goes through CreateUser and the other two go in one batch, so both paths
            // are checked.
            device.CreateUsers(users.Skip(1).ToArray(), fingers.Skip(1).ToArray());

            User[] read = device.GetUsers();
            Assert.Equal(3, read.Length);
            for (int i = 0; i < 3; i++)
            {
                // Each user is checked twice, once from the full list and once from GetUser.
                foreach (User user in new[] { read[i], device.GetUser(users[i].ID) })
                {
                    Assert.Equal(users[i].ID, user.ID);
                    Assert.Equal(keepsName ? users[i].Name : "", user.Name);
                    Assert.Equal(users[i].Password, user.Password);
                    Assert.Equal(users[i].SecurityLevel, user.SecurityLevel);
                    Assert.Equal(users[i].Enabled, user.Enabled);
                    Assert.Equal(keepsCard ? users[i].Card : "", user.Card);
                }
                Fingerprints[] readFingers = device.GetUserFingerprints(users[i].ID);
                Assert.Equal(fingers[i].Select(f => f.Templates), readFingers.Select(f => f.Templates));

                // Each finger's checksum sums the bytes of its own two templates
                object header = StoredHeader(connectionString, users[i].ID);
                // The header type picks which array holds the checksums; the expected value casts
                // the int sum to ushort, which wraps, so a sum of 70000 becomes 4464.
                ushort[] checksums = header is BSSDK.BEUserHdr ? ((BSSDK.BEUserHdr)header).FingerChecksum : ((BSSDK.BSUserHdrEx)header).Checksum;
                for (int j = 0; j < fingers[i].Length; j++)
                    Assert.Equal((ushort)fingers[i][j].Templates.SelectMany(Convert.FromBase64String).Sum(b => b), checksums[j]);
            }
            Assert.Equal(3, device.GetUsersCount());
            // Ten templates: 2 + 1 + 2 fingers, with two templates each.
            Assert.Equal(10, device.GetTemplatesCount());

            Assert.True(device.DeleteUser("2"));
            Assert.Equal(new[] { "1", "3" }, device.GetUsers().Select(u => u.ID));
            Assert.True(device.DeleteAllUsers());
            Assert.Empty(device.GetUsers());

            // The Generic helpers must reach the same state through the device.
            Generic.CreateUsers(device, users, fingers);
            Assert.Equal(3, device.GetUsersCount());
            Generic.DeleteAllUsers(device);
            Assert.Equal(0, device.GetUsersCount());

            device.Disconnect();
            // Once disconnected, creating users throws, while DeleteAllUsers reports false
            // instead.
            AssertError(ErrorMessage.ERR_CANNOT_CREATE_USER, () => device.CreateUsers(users, fingers));
            Assert.False(device.DeleteAllUsers());
        }

        [Theory]
        [InlineData("driver=biostation;ip=127.0.0.6")]
        [InlineData("driver=bioentryplus;ip=127.0.0.7")]
        [InlineData("driver=biolitenet;ip=127.0.0.8")]
        [InlineData("driver=xpass;ip=127.0.0.9")]
        public void SchedulesAreStoredAssignedAndDeleted(string connectionString)
        {
            Suprema device = Terminals.Open<Suprema>(connectionString);
            Fingerprints[] fingers = NewFingers(2);
            device.CreateUser(NewUser("7", User.SecurityLevels.Normal, true), fingers);

            device.CreateSchedule(NewSchedule(3));
            device.CreateSchedule(NewSchedule(5));

            Schedule[] schedules = device.GetSchedules();
            Assert.Equal(new[] { 3, 5 }, schedules.Select(s => s.ID));
            Assert.Equal("Schedule 5", schedules[1].Name);
            Schedule expected = NewSchedule(5);
            for (int day = 0; day < 7; day++)
            {
                // The days were written in reverse but come back indexed by day number, so the
                // check pairs read slot day with written slot 6 - day.
                Assert.Equal(day, schedules[1].Days[day].Day);
                Assert.Equal(expected.Days[6 - day].Times, schedules[1].Days[day].Times);
            }

            device.SetUserSchedule("7", 5);
            // Assigning a schedule must leave the user's fingerprints intact.
            Assert.Equal(fingers.Select(f => f.Templates), device.GetUserFingerprints("7").Select(f => f.Templates));
            object header = StoredHeader(connectionString, "7");
            if (header is BSSDK.BEUserHdr) Assert.Equal(0xFFFFFF05u, ((BSSDK.BEUserHdr)header).AccessGroupMask);  // group 5, no others

            device.DeleteSchedule(3);
            Assert.Equal(new[] { 5 }, device.GetSchedules().Select(s => s.ID));
            // Deleting a schedule that is already gone throws rather than passing silently.
            AssertError(ErrorMessage.ERR_CANNOT_DELETE_SCHEDULE, () => device.DeleteSchedule(3));

            // A newly opened device for the same address, so DeleteAllSchedules is checked without
            // earlier calls on this object.
            device = Terminals.Open<Suprema>(connectionString);
            device.DeleteAllSchedules();
            Assert.Empty(device.GetSchedules());
        }

        [Fact]
        public void ClockIsSetAndReadBack()
        {
            Suprema device = Terminals.Open<Suprema>("driver=biolitenet;ip=127.0.0.10");
            DateTime time = new DateTime(2031, 5, 17, 8, 30, 0);

            device.Time = time;

            // The clock read back may run up to two seconds past the set time.
            Assert.InRange(device.Time, time, time.AddSeconds(2));
        }

        [Fact]
        public void DiscoveryListsTerminalsAndSetIPMovesThem()
        {
            // Unlike the model drivers, driver=suprema needs no ip and gives the discovery device.
            IUtilityDevice utility = Terminals.Open<IUtilityDevice>("driver=suprema");
            Assert.Contains("127.0.0.11", utility.DetectDevicesIPs());

            Terminals.Open<INetDevice>("driver=biostation;ip=127.0.0.11").SetIP("10.0.0.11");
            Terminals.Open<INetDevice>("driver=bioentryplus;ip=127.0.0.12").SetIP("10.0.0.12");
            INetDevice bioLite = Terminals.Open<INetDevice>("driver=biolitenet;ip=127.0.0.13");
            bioLite.SetIP("10.0.0.13");

            // Discovery after SetIP lists the new addresses and drops the old one, and the
            // terminal can then be opened at its new address.
            string[] ips = utility.DetectDevicesIPs();
            Assert.Contains("10.0.0.11", ips);
            Assert.Contains("10.0.0.12", ips);
            Assert.Contains("10.0.0.13", ips);
            Assert.DoesNotContain("127.0.0.12", ips);
            Assert.Equal("BSSDK stand-in 1.0", bioLite.GetFirmwareVersion());
            Assert.NotNull(Terminals.Open<INetDevice>("driver=bioentryplus;ip=10.0.0.12"));
        }

        [Fact]
        public void BioStationKeepsBackgroundAndUserInfo()
        {
            IDisplayDevice device = Terminals.Open<IDisplayDevice>("driver=biostation;ip=127.0.0.14");

            // These calls only have to succeed; after Disconnect the same call throws with
            // ERR_CANNOT_OPERATE, even with a null last argument.
            device.SetBackground(new byte[] { 1, 2, 3 });
            device.SetUserInfo("7", "Ventas", "Hola", 5, new byte[] { 4, 5 });

            ((INetDevice)device).Disconnect();
            AssertError(ErrorMessage.ERR_CANNOT_OPERATE, () => device.SetUserInfo("7", "Ventas", "Hola", 5, null));
        }

        [Theory]
        [InlineData("driver=biostation;ip=127.0.0.15")]
        [InlineData("driver=biolitenet;ip=127.0.0.16")]
        public void EventKeysAreSetReadAndDeleted(string connectionString)
        {
            IDisplayDevice device = Terminals.Open<IDisplayDevice>(connectionString);

            device.SetEvent(3, new Event { enabled = true, message = "Lunch", relay = true });
            // One key is set on its own and one through SetEvents, so both ways of writing are
            // read back.
            device.SetEvents(new[] { new EventRecord(4, new Event { enabled = true, message = "Out", relay = false }) });

            Event read = device.GetEvent(3);
            Assert.True(read.enabled);
            Assert.True(read.relay);
            // Messages come back padded with '\0', hence the TrimEnd before comparing.
            Assert.Equal("Lunch", read.message.TrimEnd('\0'));
            EventRecord[] events = device.GetEvents();
            // Only keys 3 and 4 are enabled, and events[4] must be key 4, so the array is
            // positioned by key.
            Assert.Equal(new[] { 3, 4 }, events.Where(e => e.Event.enabled).Select(e => e.Key));
            Assert.Equal("Out", events[4].Event.message.TrimEnd('\0'));

            Assert.True(device.DeleteEvent(3));
            // After DeleteEvent the key still reads back, only disabled.
            Assert.False(device.GetEvent(3).enabled);
            Assert.True(device.DeleteAllEvents());
            Assert.DoesNotContain(device.GetEvents(), e => e.Event.enabled);
        }

        [Fact]
        public void RelayOpensAndReturns()
        {
            IRelayDevice device = Terminals.Open<IRelayDevice>("driver=biolitenet;ip=127.0.0.17");

            // Only requires OpenRelay to return without throwing.
            device.OpenRelay(10);
        }

        [Fact]
        public void ConnectionIsAliveUntilDisconnected()
        {
            INetDevice device = Terminals.Open<INetDevice>("driver=xpass;ip=127.0.0.18");
            Assert.True(device.IsAlive());
            // Restart must not throw; IsAlive is then checked as false after Disconnect, and a
            // second Disconnect throws.
            device.Restart();

            device.Disconnect();

            Assert.False(device.IsAlive());
            AssertError(ErrorMessage.ERR_CANNOT_DISCONNECT, device.Disconnect);
        }

        [Fact]
        public void ReadingAnInvalidUserIdFails()
        {
            IStoreDevice device = Terminals.Open<IStoreDevice>("driver=bioentryplus;ip=127.0.0.18");

            // A non-numeric user id gives ERR_CANNOT_GET_USER_INFO rather than a parse error.
            AssertError(ErrorMessage.ERR_CANNOT_GET_USER_INFO, () => device.GetUser("abc"));
        }

        [Fact]
        public void ConnectingWhereNoTerminalIsFails()
        {
            AssertError(ErrorMessage.ERR_CANNOT_CONNECT, () => Terminals.Open<IDevice>("driver=biostation;ip=127.0.0.99"));
        }
    }
}
