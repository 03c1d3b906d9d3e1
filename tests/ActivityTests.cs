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

            Terminals.Feed("127.0.0.20 log 5 55 2");
            Terminals.Feed("127.0.0.20 log 6 56");
            Terminals.Feed("127.0.0.20 log 7 1");
            Terminals.Feed("127.0.0.99 log 8 55");

            LogItem[] log = device.GetLog();
            Assert.Equal(new[] { "5", "6" }, log.Select(item => item.IDUser));
            Assert.Equal(new[] { 55, 56 }, log.Select(item => item.Log));
            Assert.Equal(new[] { 2, 0 }, log.Select(item => item.WorkCode));
            Assert.Equal(new[] { true, false }, log.Select(item => item.Access));
            Assert.InRange(log[0].Time, time, time.AddSeconds(5));

            device.ClearLog();
            Assert.Empty(device.GetLog());
        }

        [Fact]
        public void LiveEventsReachLogCreatedAndSelectionEventsOnce()
        {
            Suprema device = Terminals.Open<Suprema>("driver=bioentryplus;ip=127.0.0.21");
            List<LogItem> created = new List<LogItem>();
            List<string> selected = new List<string>();
            device.LogCreated += item => { lock (created) created.Add(item); };
            device.SelectionEvents += (scanner, idUser, workCode, time, success) => { lock (selected) selected.Add(idUser + "/" + workCode + "/" + success); };

            Terminals.Feed("127.0.0.21 log 9 39 4");
            Terminals.Feed("127.0.0.21 log 0 40");
            WaitUntil(() => selected.Count == 2);
            Thread.Sleep(1500);

            Assert.Equal(new[] { "9", "0" }, created.Select(item => item.IDUser));
            Assert.Equal(new[] { "9/4/True", "/-1/False" }, selected);
        }

        [Fact]
        public void FingerprintCaptureGivesTheTemplateOnTheSensor()
        {
            IScannerDevice device = Terminals.Open<IScannerDevice>("driver=xpass;ip=127.0.0.22");
            int scanned = 0;
            device.Scanned += (scanner, userId) => Interlocked.Increment(ref scanned);
            string template = Convert.ToBase64String(Enumerable.Range(0, 384).Select(i => (byte)i).ToArray());

            Terminals.Feed("127.0.0.22 finger " + template);
            device.StartScan(ScanMode.Enrollment);
            WaitUntil(() => scanned == 1);
            Assert.False(device.IsRunning());
            Assert.Equal(ScanResult.Success, device.GetLastResult());
            Assert.Equal(template, device.GetLastTemplate());

            device.StartScan(ScanMode.Enrollment);
            Assert.True(device.IsRunning());
            WaitUntil(() => scanned == 2);
            Assert.Equal(ScanResult.Error, device.GetLastResult());

            device.StartScan(ScanMode.Enrollment);
            device.CancelScan();
            Assert.False(device.IsRunning());
        }

        [Fact]
        public void CardReadingGivesTheCardAtTheReader()
        {
            ICardReaderDevice device = Terminals.Open<ICardReaderDevice>("driver=biolitenet;ip=127.0.0.23");

            Terminals.Feed("127.0.0.23 card 5 1234");
            Assert.Equal(1234u, device.ReadCard());

            device.CardScan();
            Assert.Equal(1, device.GetCardScanState());
            Terminals.Feed("127.0.0.23 card 7 99");
            WaitUntil(() => device.GetCardScanState() != 1);
            Assert.Equal(0, device.GetCardScanState());
            Assert.Equal("7|99", device.ReadLastCardScanNumber());

            device.CardScan();
            WaitUntil(() => device.GetCardScanState() != 1);
            Assert.Equal(-315, device.GetCardScanState());

            device.CardScan();
            device.CancelCardScan();
            Thread.Sleep(3500);
            Assert.Equal(0, device.GetCardScanState());
        }

        [Fact]
        public void StopIdentifyKeepsAccessEventsOutOfTheLog()
        {
            Suprema device = Terminals.Open<Suprema>("driver=bioentryplus;ip=127.0.0.24");

            device.StopIdentify();
            Terminals.Feed("127.0.0.24 log 11 55");
            Assert.Empty(device.GetLog());

            device.StartIdentify();
            Terminals.Feed("127.0.0.24 log 12 55");
            Assert.Equal(new[] { "12" }, device.GetLog().Select(item => item.IDUser));
        }
    }
}
