/*
 * Checks how the Suprema drivers behave while a terminal is active: the event log, events raised
 * as activity arrives, fingerprint capture, card reading and the identify switch. Tests drive a
 * device by appending text lines through Terminals.Feed; each line starts with the address it is
 * meant for and a kind such as log, finger or card. Results come back on other threads, so the
 * tests poll with WaitUntil and sometimes sleep longer before asserting that nothing extra
 * arrived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GarleLio;
using PrivaLia.FAC;
using Xunit;

namespace Tests
{
    public class ActivityTests
    {
        /// <summary>
        /// Polls the condition up to 100 times at 100 ms apart, about ten seconds in all, and
        /// returns quietly on timeout so that the following assertion reports the failure.
        /// </summary>
        static void WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        }

        [Fact]
        public void AccessLogKeepsAccessEventsAtTheTerminalTime()
        {
            ILoggerDevice device = Terminals.Open<ILoggerDevice>("driver=biostation;ip=127.0.0.20");
            DateTime time = new DateTime(2030, 1, 2, 3, 4, 5);
            device.Time = time;

            // The log must hold the first two lines with their work codes, 2 when given and 0 when
            // left out, and must leave out the line with code 1 and the line for another address.
            Terminals.Feed("127.0.0.20 log 5 55 2");
            Terminals.Feed("127.0.0.20 log 6 56");
            Terminals.Feed("127.0.0.20 log 7 1");
            Terminals.Feed("127.0.0.99 log 8 55");

            LogItem[] log = device.GetLog();
            Assert.Equal(new[] { "5", "6" }, log.Select(item => item.IDUser));
            Assert.Equal(new[] { 55, 56 }, log.Select(item => item.Log));
            Assert.Equal(new[] { 2, 0 }, log.Select(item => item.WorkCode));
            Assert.Equal(new[] { true, false }, log.Select(item => item.Access));
            // The entry's time must fall within five seconds after the clock just set, so log
            // times come from the terminal's clock, not the host's.
            Assert.InRange(log[0].Time, time, time.AddSeconds(5));

            device.ClearLog();
            Assert.Empty(device.GetLog());
        }

        [Theory]
        [InlineData("driver=bioentryplus;ip=127.0.0.21")]
        [InlineData("driver=biostation;ip=127.0.0.25")]
        [InlineData("driver=biolitenet;ip=127.0.0.26")]
        [InlineData("driver=xpass;ip=127.0.0.27")]
        public void LiveEventsReachLogCreatedAndSelectionEventsOnce(string connectionString)
        {
            Suprema device = Terminals.Open<Suprema>(connectionString);
            string ip = new ConnectionStringHandler(connectionString)[ConnectionStringHandler.PARAM_NAME_IP];
            List<LogItem> created = new List<LogItem>();
            List<string> selected = new List<string>();
            // Both handlers lock their list because the events may be raised on another thread
            // while the test reads the lists.
            device.LogCreated += item => { lock (created) created.Add(item); };
            device.SelectionEvents += (scanner, idUser, workCode, time, success) => { lock (selected) selected.Add(idUser + "/" + workCode + "/" + success); };

            Terminals.Feed(ip + " log 9 39 4");
            Terminals.Feed(ip + " log 0 40");
            WaitUntil(() => selected.Count == 2);
            // The extra wait lets any duplicate event arrive, so the exact-list assertions below
            // also show that each line is reported once.
            Thread.Sleep(1500);

            Assert.Equal(new[] { "9", "0" }, created.Select(item => item.IDUser));
            // The line for user 0 with code 40 still reaches LogCreated as user "0", but its
            // selection event carries an empty user, work code -1 and failure.
            Assert.Equal(new[] { "9/4/True", "/-1/False" }, selected);

            // Each of these leaves capture on, once: empty reads, refused and failed calls, the clock and schedules
            Action[] operations =
            {
                () => device.GetSchedules(),
                () => device.Time = DateTime.Now,
                () => device.GetUsers(),
                () => device.GetUser("99"),
                () => device.CreateUser(new User { ID = "98", Name = "", Password = "", Card = "x" }, new Fingerprints[0]),
                () => device.DeleteSchedule(99),
            };
            foreach (Action operation in operations)
            {
                Try(operation);
                Terminals.Feed(ip + " log 10 55");
                // The target is taken before waiting, so one new selection event is expected per
                // operation; the final assertion then needs exactly one "10/0/True" per operation,
                // so no operation may stop live events or add a second delivery.
                int count = selected.Count + 1;
                WaitUntil(() => selected.Count >= count);
            }
            Thread.Sleep(1500);

            Assert.Equal(Enumerable.Repeat("10/0/True", operations.Length), selected.Skip(2));
        }

        /// <summary>
        /// Swallows every exception, since some of the operations are meant to fail and only the
        /// event flow afterwards matters.
        /// </summary>
        static void Try(Action action)
        {
            try
            {
                action();
            }
            catch (Exception)
            {
            }
        }

        [Fact]
        public void FingerprintCaptureGivesTheTemplateOnTheSensor()
        {
            IScannerDevice device = Terminals.Open<IScannerDevice>("driver=xpass;ip=127.0.0.22");
            int scanned = 0;
            device.Scanned += (scanner, userId) => Interlocked.Increment(ref scanned);
            // 384 bytes counting 0 to 255 and wrapping back to 0 at i = 256, so comparing the
            // Base64 text checks the template byte for byte.
            string template = Convert.ToBase64String(Enumerable.Range(0, 384).Select(i => (byte)i).ToArray());

            Terminals.Feed("127.0.0.22 finger " + template);
            device.StartScan(ScanMode.Enrollment);
            WaitUntil(() => scanned == 1);
            Assert.False(device.IsRunning());
            Assert.Equal(ScanResult.Success, device.GetLastResult());
            Assert.Equal(template, device.GetLastTemplate());

            // With nothing fed, the scan is running right after the start, then ends with an Error
            // result and still raises Scanned.
            device.StartScan(ScanMode.Enrollment);
            Assert.True(device.IsRunning());
            WaitUntil(() => scanned == 2);
            Assert.Equal(ScanResult.Error, device.GetLastResult());

            int selected = 0;
            device.SelectionEvents += (scanner, idUser, workCode, time, success) => Interlocked.Increment(ref selected);
            device.StartScan(ScanMode.Enrollment);
            Thread.Sleep(500);
            // CancelScan stops the capture at once: IsRunning is false right after the call.
            device.CancelScan();
            Assert.False(device.IsRunning());

            // A cancelled capture gives the terminal's access events back
            Terminals.Feed("127.0.0.22 log 5 55");
            WaitUntil(() => selected == 1);
            Assert.Equal(1, selected);
        }

        [Fact]
        public void CardReadingGivesTheCardAtTheReader()
        {
            ICardReaderDevice device = Terminals.Open<ICardReaderDevice>("driver=biolitenet;ip=127.0.0.23");

            Terminals.Feed("127.0.0.23 card 5 1234");
            Assert.Equal(1234u, device.ReadCard());

            // CardScan runs in the background: its state is 1 while waiting and 0 after a read,
            // and the result joins the two card fields with '|', here "7|99", the same form as
            // User.Card.
            device.CardScan();
            Assert.Equal(1, device.GetCardScanState());
            Terminals.Feed("127.0.0.23 card 7 99");
            WaitUntil(() => device.GetCardScanState() != 1);
            Assert.Equal(0, device.GetCardScanState());
            Assert.Equal("7|99", device.ReadLastCardScanNumber());

            device.CardScan();
            WaitUntil(() => device.GetCardScanState() != 1);
            // With no card fed, the scan ends on its own with this error code as its state.
            Assert.Equal(-315, device.GetCardScanState());

            int selected = 0;
            ((IScannerDevice)device).SelectionEvents += (scanner, idUser, workCode, time, success) => Interlocked.Increment(ref selected);
            device.CardScan();
            Thread.Sleep(500);
            device.CancelCardScan();
            // The long pause lets the cancelled scan wind down before its state, back at 0, is
            // checked.
            Thread.Sleep(3500);
            Assert.Equal(0, device.GetCardScanState());

            // A cancelled card read gives the terminal's access events back
            Terminals.Feed("127.0.0.23 log 5 55");
            WaitUntil(() => selected == 1);
            Assert.Equal(1, selected);

            // A reader that fails gives its error as the scan's state, and no unhandled exception
            object unhandled = null;
            UnhandledExceptionEventHandler onUnhandled = (sender, e) => unhandled = e.ExceptionObject;
            AppDomain.CurrentDomain.UnhandledException += onUnhandled;
            ((INetDevice)device).Disconnect();
            device.CardScan();
            WaitUntil(() => device.GetCardScanState() != 1);
            Thread.Sleep(500);
            // The handler is removed before the assertions so it can't catch exceptions from later
            // tests.
            AppDomain.CurrentDomain.UnhandledException -= onUnhandled;
            Assert.Equal(-1, device.GetCardScanState());
            Assert.Null(unhandled);
        }

        [Fact]
        public void StopIdentifyKeepsAccessEventsOutOfTheLog()
        {
            Suprema device = Terminals.Open<Suprema>("driver=bioentryplus;ip=127.0.0.24");

            device.StopIdentify();
            Terminals.Feed("127.0.0.24 log 11 55");
            // Called right after Feed with no waiting, so the fed line must stay out of GetLog
            // while identify is stopped and show up at once after StartIdentify.
            Assert.Empty(device.GetLog());

            device.StartIdentify();
            Terminals.Feed("127.0.0.24 log 12 55");
            Assert.Equal(new[] { "12" }, device.GetLog().Select(item => item.IDUser));
        }
    }
}
