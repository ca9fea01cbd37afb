/*
 * Updates stored published and received messages and claims them for processing, using one
 * SqlConnection that is created in the constructor and held for the object's lifetime. The
 * UpdateMessageAsync overloads write retries, content, expiry and status by Id, and the received
 * overload also writes cost. Each IsSucceededAsync overload moves a Failed or Scheduled row to
 * Running inside a local transaction and returns false. It returns true when the row is in any
 * other state or missing, or when anything throws. CommitAsync closes and disposes the connection,
 * so no other call can follow it.
 */
using DotNetCore.CAP.Models;
using DotNetCore.CAP.SqlServer;
using System.Data.SqlClient;
using System;
using System.Data;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using VelraTro.CAP.Abstractions;

namespace VelraTro.CAP.SqlServer
{
    /// <summary>
    /// SQL server storage transaction.
    /// </summary>
    public class SqlServerStorageTransaction : StorageTransactionBase
    {
        /// <summary>
        /// Created unopened; IsSucceededAsync opens it when needed, and it stays open until
        /// CommitAsync or Dispose.
        /// </summary>
        private readonly IDbConnection _dbConnection;
        private readonly string _schema;

        /// <summary>
        /// SQL server storage transaction.
        /// </summary>
        /// <param name="connection">SQL server storage connection.</param>
        public SqlServerStorageTransaction(DotNetCore.CAP.SqlServer.SqlServerStorageConnection connection)
        {
            // Only the schema and the connection string are taken from the storage connection.
            DotNetCore.CAP.SqlServerOptions sqlServerOption = connection.Options;
            _schema = sqlServerOption.Schema;
            _dbConnection = new SqlConnection(sqlServerOption.ConnectionString);
        }

        /// <summary>Update message.</summary>
        /// <param name="message">Published message.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>The <see cref="T:System.Threading.Tasks.Task"/> representing the asynchronous operation.</returns>
        public override async Task UpdateMessageAsync(CapPublishedMessage message, CancellationToken cancellationToken = default)
        {
            if (message is null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            // Dapper binds @Retries, @Content, @ExpiresAt, @StatusName and @Id from the message's
            // properties by name; the update runs outside any transaction.
            string sql = $"UPDATE [{_schema}].[Published] SET [Retries] = @Retries,[Content] = @Content,[ExpiresAt] = @ExpiresAt,[StatusName]=@StatusName WHERE Id=@Id;";
            await _dbConnection.ExecuteAsync(sql, message);
        }

        /// <summary>Is succeeded?</summary>
        /// <param name="message">Published message.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Success status.</returns>
        public override async Task<bool> IsSucceededAsync(CapPublishedMessage message, CancellationToken cancellationToken = default)
        {
            // Starts at true, which is also the value reported when the script fails.
            bool result = true;

            if (message == null)
                throw new ArgumentNullException(nameof(message));

            // The connection is opened only when it is not already open, because the same
            // connection serves every call on this object.
            if (_dbConnection.State != ConnectionState.Open)
                _dbConnection.Open();

            using (IDbTransaction trans = _dbConnection.BeginTransaction())
            {
                try
                {
                    StringBuilder strSql = new StringBuilder();
                    // The status check and the update run in one transaction. For example, a row
                    // with StatusName Scheduled is set to Running and the script returns 0, so the
                    // method returns false; a row in any other status, or no row, returns 1, so
                    // the method returns true.
                    strSql.AppendLine($"IF EXISTS(SELECT NULL FROM [{_schema}].[Published] WHERE [Id]=@Id AND ([StatusName]='{nameof(StatusName.Failed)}' OR [StatusName]='{nameof(StatusName.Scheduled)}'))");
                    strSql.AppendLine("BEGIN");
                    strSql.AppendLine($"UPDATE [{_schema}].[Published] SET [StatusName]='Running' WHERE [Id]=@Id;");
                    strSql.AppendLine("SELECT [IsSucceeded]=0;");
                    strSql.AppendLine("END ELSE BEGIN");
                    strSql.AppendLine("SELECT [IsSucceeded]=1;");
                    strSql.Append("END");

                    var cmd = new CommandDefinition(strSql.ToString(), new { Id = message.Id }, transaction: trans);
                    // ExecuteScalarAsync converts the 0 or 1 selected by the script into false or
                    // true.
                    result = await _dbConnection.ExecuteScalarAsync<bool>(cmd);

                    trans.Commit();
                }
                catch (Exception)
                {
                    // On any exception the update is rolled back and true is returned, so a caller
                    // that checks this result does not treat the message as claimed.
                    result = true;
                    trans.Rollback();
                }
            }

            return result;
        }

        /// <summary>Update message.</summary>
        /// <param name="message">Received message.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>The <see cref="T:System.Threading.Tasks.Task"/> representing the asynchronous operation.</returns>
        public override async Task UpdateMessageAsync(CapReceivedMessage message, CancellationToken cancellationToken = default)
        {
            if (message is null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            // Same as the published update, but it also writes @Cost.
            string sql = $"UPDATE [{_schema}].[Received] SET [Retries] = @Retries,[Content] = @Content,[ExpiresAt] = @ExpiresAt,[Cost]=@Cost,[StatusName]=@StatusName WHERE Id=@Id;";
            await _dbConnection.ExecuteAsync(sql, message);
        }

        /// <summary>Is succeeded?</summary>
        /// <param name="message">Received message.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Success status.</returns>
        public override async Task<bool> IsSucceededAsync(CapReceivedMessage message, CancellationToken cancellationToken = default)
        {
            bool result = true;

            if (message == null)
                throw new ArgumentNullException(nameof(message));

            if (_dbConnection.State != ConnectionState.Open)
                _dbConnection.Open();

            using (IDbTransaction trans = _dbConnection.BeginTransaction())
            {
                try
                {
                    StringBuilder strSql = new StringBuilder();
                    strSql.AppendLine($"IF EXISTS(SELECT NULL FROM [{_schema}].[Received] WHERE [Id]=@Id AND ([StatusName]='{nameof(StatusName.Failed)}' OR [StatusName]='{nameof(StatusName.Scheduled)}'))");
                    strSql.AppendLine("BEGIN");
                    // Claiming a received row also resets Cost to 0.
                    strSql.AppendLine($"UPDATE [{_schema}].[Received] SET [StatusName]='Running',[Cost]=0 WHERE [Id]=@Id;");
                    strSql.AppendLine("SELECT [IsSucceeded]=0;");
                    strSql.AppendLine("END ELSE BEGIN");
                    strSql.AppendLine("SELECT [IsSucceeded]=1;");
                    strSql.Append("END");

                    var cmd = new CommandDefinition(strSql.ToString(), new { Id = message.Id }, transaction: trans);
                    result = await _dbConnection.ExecuteScalarAsync<bool>(cmd);

                    trans.Commit();
                }
                catch (Exception)
                {
                    result = true;
                    trans.Rollback();
                }
            }

            return result;
        }

        /// <summary>Commits the transaction.</summary>
        /// <returns>The <see cref="T:System.Threading.Tasks.Task"/> representing the asynchronous operation.</returns>
        public override Task CommitAsync()
        {
            // After close and dispose this instance cannot run further statements.
            _dbConnection.Close();
            _dbConnection.Dispose();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public override void Dispose()
        {
            // Disposes the shared connection whether or not CommitAsync ran first.
            _dbConnection.Dispose();
        }
    }
}
