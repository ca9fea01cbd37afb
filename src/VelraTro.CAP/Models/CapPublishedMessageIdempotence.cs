using System;

namespace VelraTro.CAP.Models
{
    /// <summary>
    /// What makes a published message unique.
    /// </summary>
    public class CapPublishedMessageIdempotence
    {
        /// <summary>Batch number.</summary>
        public Guid BatchNo { get; set; }

        /// <summary>MD5 of the body, 32 lower-case hex digits.</summary>
        public string BodyMD5 { get; set; }

        /// <summary>Delay before the message is sent.</summary>
        public TimeSpan Delay { get; set; }
    }
}
