using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using GarleLio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Opens devices as a host does: a DeviceFactory over PrivaLia.FAC.dll and a connection string.
    /// Each test uses its own stand-in terminal.
    /// </summary>
    static class Terminals
    {
        public static readonly DeviceFactory Factory;
        static readonly string input = Path.GetTempFileName();

        static Terminals()
        {
            Environment.SetEnvironmentVariable("BSSDK_TERMINALS", string.Join(" ", Enumerable.Range(1, 30).Select(i => "127.0.0." + i)));
            Environment.SetEnvironmentVariable("BSSDK_INPUT", input);
            Factory = new DeviceFactory(new StringCollection { "PrivaLia.FAC.dll" });
        }

        public static T Open<T>(string connectionString)
        {
            return (T)Factory.GetDevice(new ConnectionStringHandler(connectionString));
        }

        /// <summary>
        /// Appends a line of terminal activity to the stand-in's input.
        /// </summary>
        public static void Feed(string line)
        {
            // Always ends lines with "\n", not Environment.NewLine. One temp file serves every
            // test and is only appended to.
            File.AppendAllText(input, line + "\n");
        }
    }
}
