/*
 * Holds one activity entry, deserialized from the JSON array that the activity query returns.
 */
using System;
using Newtonsoft.Json;

namespace ZeusApi
{
	public class CloudActivity
	{
		public CloudActivityType Activity { get; set; }
		public DateTime Time { get; set; }
		public bool IsFolder { get; set; }
		public string FileName { get; set; }
		public string FilePath { get; set; }
		/// <summary>
		/// A long, so sizes beyond the Int32 range fit.
		/// </summary>
		public long FileSize { get; set; }
		public string Username { get; set; }
		public string EventId { get; set; }
	}
}
