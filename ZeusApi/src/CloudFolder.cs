/*
 * Pairs a folder's own CloudFile entry with the CloudFile entries it contains.
 */
using System.Collections.Generic;

namespace ZeusApi
{
	public class CloudFolder
	{
		public CloudFile Folder { get; set; }
		public IEnumerable<CloudFile> Files { get; set; }
	}
}
