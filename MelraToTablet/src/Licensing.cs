using System.Linq;
using System.Management;

namespace Brimeto.LandSurvey
{
	public static class Licensing
	{
		/// <summary>
		/// This device's serial number: the BIOS serial number read through WMI.
		/// </summary>
		public static string GetSerialNumber()
		{
			using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
			{
				return searcher.Get().Cast<ManagementObject>().Select(o => (o["SerialNumber"] as string)?.Trim()).FirstOrDefault();
			}
		}
	}
}
