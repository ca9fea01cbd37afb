using DotNetCore.CAP.Models;
using System;
using System.Security.Cryptography;
using System.Text;
using VelraTro.CAP.Abstractions;

namespace VelraTro.CAP.Models
{
    /// <summary>
    /// Reads the idempotence of a message from its content.
    /// </summary>
    public static class CapMessageIdempotenceExtensions
    {
        /// <summary>Idempotence of a published message.</summary>
        /// <param name="message">Published message.</param>
        /// <param name="msgPacker">Message packer.</param>
        /// <returns>Idempotence, or null when the content carries no package.</returns>
        public static CapPublishedMessageIdempotence ToIdempotence(this CapPublishedMessage message, IMessagePacker msgPacker)
        {
            CapMessagePackage package = msgPacker.Unpack(message.Content);
            if (package is null)
            {
                return null;
            }

            return new CapPublishedMessageIdempotence { BatchNo = package.BatchNo, BodyMD5 = ToMD5(package.Body), Delay = package.Delay };
        }

        /// <summary>Idempotence of a received message.</summary>
        /// <param name="message">Received message.</param>
        /// <param name="msgPacker">Message packer.</param>
        /// <returns>Idempotence, or null when the content carries no package.</returns>
        public static CapReceivedMessageIdempotence ToIdempotence(this CapReceivedMessage message, IMessagePacker msgPacker)
        {
            CapMessagePackage package = msgPacker.Unpack(message.Content);
            if (package is null)
            {
                return null;
            }

            return new CapReceivedMessageIdempotence { BatchNo = package.BatchNo, BodyMD5 = ToMD5(package.Body), UserId = package.UserId };
        }

        private static string ToMD5(string body)
        {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(body ?? string.Empty)));
        }
    }
}
