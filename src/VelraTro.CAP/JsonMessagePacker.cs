using System.Text.Json;
using VelraTro.CAP.Abstractions;
using VelraTro.CAP.Models;

namespace VelraTro.CAP
{
    /// <summary>
    /// Message packer whose content is the package as JSON.
    /// </summary>
    public class JsonMessagePacker : IMessagePacker
    {
        /// <inheritdoc/>
        public CapMessagePackage Unpack(string content)
        {
            return JsonSerializer.Deserialize<CapMessagePackage>(content);
        }
    }
}
