using System;

namespace VelraTro.CAP.Models
{
    /// <summary>
    /// What a message's content carries.
    /// </summary>
    public class CapMessagePackage
    {
        /// <summary>Batch number.</summary>
        public Guid BatchNo { get; set; }

        /// <summary>User id.</summary>
        public string UserId { get; set; }

        /// <summary>Delay before the message is sent.</summary>
        public TimeSpan Delay { get; set; }

        /// <summary>Message body.</summary>
        public string Body { get; set; }
    }
}
