/*
 * Data contract for a registration record that pairs Popn and a serial number with warranty
 * validity and expiration.
 */
using System;
using System.Runtime.Serialization;

namespace SwerveApi
{
    [DataContract]
    public class PopnRegistration
    {
        [DataMember]
        public string Popn { get; set; }

        [DataMember]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Left out of the serialized output when null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string RegistrationCode { get; set; }

        [DataMember]
        public bool ValidWarranty { get; set; }

        [DataMember]
        public DateTime ExpirationDate { get; set; }

    }
}
