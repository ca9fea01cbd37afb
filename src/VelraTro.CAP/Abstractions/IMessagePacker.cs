using VelraTro.CAP.Models;

namespace VelraTro.CAP.Abstractions
{
    /// <summary>
    /// Message packer: reads the package that a message's content carries.
    /// </summary>
    public interface IMessagePacker
    {
        /// <summary>Unpack message content.</summary>
        /// <param name="content">Message content.</param>
        /// <returns>Message package.</returns>
        CapMessagePackage Unpack(string content);
    }
}
