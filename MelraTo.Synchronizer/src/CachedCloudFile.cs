/*
 * Pairs an entry ID string with a modification time in a serializable value type.
 */
using System;

namespace MelraTo.Synchronizer
{
	[Serializable]
	internal struct CachedCloudFile
	{
		public string EntryId;
		public DateTime Modified;
	}
}
