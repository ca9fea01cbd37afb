using VelraTro.CAP.Abstractions;
using VelraTro.CAP.SqlServer.Abstractions;
using Microsoft.Extensions.Options;

namespace VelraTro.CAP.SqlServer
{
    /// <summary>
    /// SQL server storage connection.
    /// </summary>
    public class SqlServerStorageConnection : SqlServerStorageConnectionBase
    {
        /// <summary>
        /// SqlServer storage connection.
        /// </summary>
        /// <param name="options">Sql server option.</param>
        /// <param name="capOptions">CAP options.</param>
        /// <param name="msgPacker">Compress provider.</param>
        public SqlServerStorageConnection(IOptions<DotNetCore.CAP.SqlServerOptions> options, IOptions<DotNetCore.CAP.CapOptions> capOptions, IMessagePacker msgPacker) : base(options, capOptions, msgPacker) { }
    }
}
