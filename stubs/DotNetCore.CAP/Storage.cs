// Stand-in for DotNetCore.CAP 2.x and DotNetCore.CAP.SqlServer 2.x (not served by NuGet): the storage types, only what the plug-in calls.
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using DotNetCore.CAP.SqlServer.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DotNetCore.CAP
{
    public interface IStorage
    {
        Task InitializeAsync(CancellationToken cancellationToken);
    }

    public interface IStorageConnection
    {
    }
}

namespace DotNetCore.CAP.SqlServer
{
    public abstract class SqlServerStorage : IStorage
    {
        private readonly IOptions<SqlServerOptions> _options;

        /// <summary>
        /// Keeps only the SQL Server options, and ignores the logger, CAP options and observer that
        /// the real storage keeps.
        /// </summary>
        protected SqlServerStorage(ILogger logger, IOptions<CapOptions> capOptions, IOptions<SqlServerOptions> options, DiagnosticProcessorObserver diagnosticProcessorObserver)
        {
            _options = options;
        }

        public async Task InitializeAsync(CancellationToken cancellationToken)
        {
            using (var connection = new SqlConnection(_options.Value.ConnectionString))
            using (var command = new SqlCommand(CreateDbTablesScript(_options.Value.Schema), connection))
            {
                await connection.OpenAsync(cancellationToken);
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        protected abstract string CreateDbTablesScript(string schema);
    }

    public class SqlServerStorageConnection : IStorageConnection
    {
        public SqlServerStorageConnection(IOptions<SqlServerOptions> options, IOptions<CapOptions> capOptions)
        {
            Options = options.Value;
        }

        public SqlServerOptions Options { get; }
    }
}

namespace DotNetCore.CAP.SqlServer.Diagnostics
{
    public class DiagnosticProcessorObserver
    {
    }
}
