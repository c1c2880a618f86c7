using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using Newtonsoft.Json;
using ZeusApi.LANTALIA;

namespace ZeusApi
{
	public enum ThumbnailSize
  {
    Regular,
    Large,
	}

	/// <summary>
	/// The explicit numbers fix the wire values. Keep them when adding or reordering members.
	/// </summary>
	public enum CloudActivityType
	{
		General = 0,
		Added = 1,
		Modified = 2,
		Deleted = 3,
		Renamed = 4,
		Undeleted = 5,
		Copied = 6,
		Moved = 7
	}

	/// <summary>
	/// Keep these explicit numbers fixed for the same reason.
	/// </summary>
	public enum ClientType
	{
		Sync = 0,
		SyncMobile = 1,
		SyncTablet = 2,
		Web = 3,
		iOS = 4,
		Android = 5
	}

	public enum DeviceType
	{
		DeviceTypeUnknown,
		DataCollector,
		GnssReceiver
	}

	public enum FilespaceActivityOrder
	{
		// Sorts the entries from past to present, that is, the time of the earliest entries will come first in the sorted list.
		FromPastToPresent = 0,
		// Sorts the entries from present to past, that is, the time of the latest entries will come first in the sorted list.
		FromPresentToPast = 1,
	}
}
