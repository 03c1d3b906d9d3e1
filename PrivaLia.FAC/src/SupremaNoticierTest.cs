/*
 * Two console programs that print device log events. The first stops capture and drives a
 * standalone SupremaNotifier directly. The second subscribes through the device's LogCreated
 * event, which creates and starts the notifier itself. Both wait for a key before unsubscribing or
 * stopping.
 */
using System;

namespace PrivaLia.FAC
{
	public class SupremaNoticierTest
	{
		public static void Main(string[] args)
		{
			// Upload parameters
			string ip=args.Length > 0 ? args[0] : "192.168.1.200";

			Console.WriteLine("Connecting to device (ip={0})...", ip);
			Suprema device = new BioStationDriver();
			device.Connect(ip);
			// This driver stops capture itself, because it polls through its own notifier instead
			// of the device's event.
			device.StopCaptureEvents();

			Console.WriteLine("Creating noticier...");
			// This notifier is separate from the one the device creates for LogCreated
			// subscribers.
			SupremaNotifier noticier=new SupremaNotifier(device);
			noticier.LogCreated+=new GarleLio.LogEventHandler(noticier_LogCreated);
			noticier.Start(1000);

			Console.WriteLine("Waiting for log events... (press ENTER to stop)");
			Console.ReadKey();

			noticier.Stop();
			Console.WriteLine("Stopped event listening. (press ENTER to finish)");
			Console.ReadKey();
		}

		static void noticier_LogCreated(GarleLio.LogItem item)
		{
			Console.WriteLine("New log: userID={0}, time={1}, workCode={2}, access={3}",item.IDUser, item.Time, item.WorkCode, item.Access);
		}
	}

    public class SupremaNoticierTest2
    {
        public static void Main(string[] args)
        {
            // Upload parameters
            string ip = args.Length > 0 ? args[0] : "192.168.1.200";

            Console.WriteLine("Connecting to device (ip={0})...", ip);
            Suprema device = new BioStationDriver();
            device.Connect(ip);

            Console.WriteLine("Creating noticier...");
            // The first subscription makes the device create a notifier and start polling every
            // 1000 ms.
            device.LogCreated += new GarleLio.LogEventHandler(device_LogCreated);

            Console.WriteLine("Waiting for log events... (press ENTER to stop)");
            Console.ReadKey();

            // A new delegate for the same static method compares equal, so this removes the
            // earlier handler and stops polling.
            device.LogCreated -= new GarleLio.LogEventHandler(device_LogCreated);

            Console.WriteLine("Stopped event listening. (press ENTER to finish)");
            Console.ReadKey();
        }

        static void device_LogCreated(GarleLio.LogItem item)
        {
            Console.WriteLine("New log: userID={0}, time={1}, workCode={2}, access={3}", item.IDUser, item.Time, item.WorkCode, item.Access);
        }
    }
}
