/*
 * Holds the warranty result returned by the service: status, versions, metacode, expiration date
 * and links, serialized through data-contract attributes.
 */
using System;
using System.Runtime.Serialization;

namespace SwerveApi
{
    public enum WarrantyStatus
    {
        Unknown,
        Expired,
        Valid,
        InvalidMetacode
    }

    [DataContract]
    public class WarrantyInfo
    {
        /// <summary>
        /// These defaults keep fields that are missing from a reply as Unknown or empty strings
        /// rather than null.
        /// </summary>
        public WarrantyInfo()
        {
            Status = WarrantyStatus.Unknown;
            VersionInstalled = "";
            Metacode = "";
            // DateTime.MinValue marks that no expiration date has been set.
            ExpirationDate = DateTime.MinValue;
            VersionAvailable = "";
            ReadmeLink = "";
            DownloadLink = "";
        }

        [DataMember]
        public WarrantyStatus Status { get; set; }

        [DataMember]
        public string VersionInstalled { get; set; }

        [DataMember]
        public string Metacode { get; set; }

        [DataMember]
        public DateTime ExpirationDate { get; set; }

        [DataMember]
        public string VersionAvailable { get; set; }
        [DataMember]
        public string ReadmeLink { get; set; }
        [DataMember]
        public string DownloadLink { get; set; }
    }
}
