/*
 * Exposes the device LAN search as the "suprema" utility driver.
 */
namespace PrivaLia.FAC
{
	using GarleLio;

	[DriverName("suprema")]
	public class Utility : IUtilityDevice
	{
		#region IUtilityDevice Members

		public string[] DetectDevicesIPs()
		{
			return Suprema.SearchDevices();
		}
		#endregion
	}
}
