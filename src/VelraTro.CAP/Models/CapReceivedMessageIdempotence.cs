using System;

namespace VelraTro.CAP.Models
{
    /// <summary>
    /// What makes a received message unique.
    /// </summary>
    public class CapReceivedMessageIdempotence
    {
        /// <summary>Batch number.</summary>
        public Guid BatchNo { get; set; }

        /// <summary>MD5 of the body, 32 lower-case hex digits.</summary>
        public string BodyMD5 { get; set; }

        /// <summary>User id.</summary>
        public string UserId { get; set; }
    }
}
