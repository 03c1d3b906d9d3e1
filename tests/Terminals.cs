using System;
using System.Collections.Specialized;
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

        static Terminals()
        {
            Environment.SetEnvironmentVariable("BSSDK_TERMINALS", string.Join(" ", Enumerable.Range(1, 30).Select(i => "127.0.0." + i)));
            Factory = new DeviceFactory(new StringCollection { "PrivaLia.FAC.dll" });
        }

        public static T Open<T>(string connectionString)
        {
            return (T)Factory.GetDevice(new ConnectionStringHandler(connectionString));
        }
    }
}
