/*
 * Polls a device's log cache on a timer and raises LogCreated once for each returned item. Start
 * must run before polling, because it clears the cache and lets the device allocate its read
 * buffer.
 */
using System.Threading;
using GarleLio;

namespace PrivaLia.FAC
{
	public class SupremaNotifier : INotifierDevice
    {
		Timer notifier;
		Suprema device;
		
		public SupremaNotifier(Suprema device)
		{
			this.device=device;
			// The timer is created disabled and fires only after Start sets a period.
			notifier=new Timer(CheckNewEvents, null, Timeout.Infinite, Timeout.Infinite);
		}

		~SupremaNotifier()
		{
			notifier.Dispose();
		}

		void CheckNewEvents(object state)
		{
			// Skips the device read when nobody is subscribed. Null results from ReadLogCache are
			// ignored.
			if (LogCreated==null) return;
			
            LogItem[] items = device.ReadLogCache();
            if (items != null)
            {
                foreach (LogItem item in items)
                {
                    LogCreated?.Invoke(item);
                }
            }
		}


		public void Start(int checkPeriod) 
		{
			// The cache is cleared before the timer is enabled, so the first tick reads only newer
			// entries.
			device.ClearLogCache();

			notifier.Change(checkPeriod, checkPeriod);
		}

		public void Stop()
		{
			notifier.Change(Timeout.Infinite, Timeout.Infinite);
		}


		#region ILoggerDevice Members

		// Lets a user subscribe and receive one event for log item read
		public event LogEventHandler LogCreated;

		#endregion

        #region INotifierDevice Members

        public bool HasTargets()
        {
            return LogCreated != null;
        }

        #endregion
    }
}
