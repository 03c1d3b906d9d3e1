/*
 * Takes a connection string from the first argument and asks a factory over PrivaLia.FAC.dll for
 * the matching device. It then prints either the terminal addresses that a utility device
 * discovers, or the clock and users of a terminal.
 */
using System;
using System.Collections.Specialized;
using GarleLio;

namespace Example
{
    /// <summary>
    /// A host of the library: opens the device that a connection string names, through a
    /// DeviceFactory over PrivaLia.FAC.dll, and prints what it holds.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // Without an argument there is no connection string to parse, so it prints usage and
            // stops.
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: Example.exe \"driver=<name>;ip=<address>\"");
                return;
            }

            DeviceFactory factory = new DeviceFactory(new StringCollection { "PrivaLia.FAC.dll" });
            IDevice device = factory.GetDevice(new ConnectionStringHandler(args[0]));

            // GetDevice reports a failed lookup as null rather than as an exception, so this check
            // has to come before any cast.
            if (device == null)
            {
                Console.WriteLine("No device for \"{0}\": unknown driver, or no ip.", args[0]);
            }
            else if (device is IUtilityDevice)
            {
                foreach (string ip in (device as IUtilityDevice).DetectDevicesIPs())
                    Console.WriteLine("Terminal at {0}", ip);
            }
            else
            {
                Console.WriteLine("Clock: {0}", (device as ILoggerDevice).Time);
                User[] users = (device as IStoreDevice).GetUsers();
                Console.WriteLine("{0} users", users.Length);
                foreach (User user in users)
                    Console.WriteLine("User {0} {1}: {2}, {3}", user.ID, user.Name, user.SecurityLevel, user.Enabled ? "enabled" : "disabled");
            }
        }
    }
}
