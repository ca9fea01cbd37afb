/*
 * Stores incoming messages in the Received table using the same pattern as the publisher: insert
 * only when no row with the same batch number, name and body MD5 exists, then read back a row that
 * can still be retried. StoreReceivedMessage builds the idempotence record through the packer and
 * runs the script from PrepareStoreReceivedMessageSql inside a local transaction on a fresh
 * connection. It then copies the returned row into the message, or marks the message with a zero
 * Id. CreateTransaction returns a SqlServerStorageTransaction that takes its schema and connection
 * string from this object's options.
 */
using DotNetCore.CAP.Models;
using DotNetCore.CAP.SqlServer;
using System.Data.SqlClient;
using Microsoft.Extensions.Options;
using System;
using System.Data;
using System.Text;
using Dapper;
using VelraTro.CAP.Abstractions;
using VelraTro.CAP.Models;

namespace VelraTro.CAP.SqlServer.Abstractions
{
    /// <summary>
    /// SQL server storage connection.
    /// </summary>
    public class SqlServerStorageConnectionBase : DotNetCore.CAP.SqlServer.SqlServerStorageConnection, IStorageConnection, DotNetCore.CAP.IStorageConnection
    {
        private readonly IMessagePacker _msgPacker;

        /// <summary>
        /// Kept here for the version and FailedRetryCount that are formatted into the Received
        /// script.
        /// </summary>
        protected DotNetCore.CAP.CapOptions CapOptions { get; private set; }

        /// <summary>
        /// SqlServer storage connection.
        /// </summary>
        /// <param name="options">Sql server option.</param>
        /// <param name="capOptions">CAP options.</param>
        /// <param name="msgPacker">Compress provider.</param>
        public SqlServerStorageConnectionBase(IOptions<DotNetCore.CAP.SqlServerOptions> options, IOptions<DotNetCore.CAP.CapOptions> capOptions, IMessagePacker msgPacker) : base(options, capOptions)
        {
            CapOptions = capOptions.Value;
            _msgPacker = msgPacker;
        }

        /// <summary>Create transaction.</summary>
        /// <returns>Storage transaction.</returns>
        public IStorageTransaction CreateTransaction()
        {
            // The returned transaction opens its own SqlConnection; only the options are taken
            // from this object.
            return new SqlServerStorageTransaction(this);
        }

        /// <summary>Store message.</summary>
        /// <param name="message">Received message.</param>
        public void StoreReceivedMessage(CapReceivedMessage message)
        {
            if (message is null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            // Supplies the BatchNo, BodyMD5 and UserId columns; a null record is rejected like a
            // null message.
            CapReceivedMessageIdempotence idempotence = message.ToIdempotence(_msgPacker);
            if (idempotence is null)
            {
                throw new ArgumentNullException(nameof(idempotence));
            }

            // Property names must match the @ parameters in the script. Cost is not bound here
            // because the insert writes a literal 0.
            object param = new
            {
                message.Id,
                message.Name,
                message.Group,
                message.Content,
                message.Retries,
                message.Added,
                message.ExpiresAt,
                message.StatusName,
                idempotence.BatchNo,
                idempotence.BodyMD5,
                idempotence.UserId
            };

            CapReceivedMessage result = null;
            using (IDbConnection connection = new SqlConnection(Options.ConnectionString))
            {
                // The connection must be open before BeginTransaction can be called on it.
                connection.Open();
                using (IDbTransaction trans = connection.BeginTransaction())
                {
                    try
                    {
                        // The guarded insert and the read-back run in one transaction, so the
                        // insert is committed only after the select has returned; the async query
                        // is waited on because this method is synchronous.
                        result = connection.QueryFirstOrDefaultAsync<CapReceivedMessage>(PrepareStoreReceivedMessageSql(), param, trans).GetAwaiter().GetResult();
                        trans.Commit();
                    }
                    catch (Exception)
                    {
                        // Any failure, including a unique-key violation from a concurrent insert
                        // of the same key, rolls back the insert and is rethrown, so the message
                        // fields are left unchanged.
                        trans.Rollback();
                        throw;
                    }
                }
            }

            // The stored row's values replace the caller's, so a duplicate delivery takes on the
            // Id of the first stored copy while that copy is still Failed or Scheduled and under
            // the retry limit.
            if (result != null)
            {
                message.Id = result.Id;
                message.Name = result.Name;
                message.Group = result.Group;
                message.Content = result.Content;
                message.Retries = result.Retries;
                message.Added = result.Added;
                message.ExpiresAt = result.ExpiresAt;
                message.StatusName = result.StatusName;
            }
            else
            {
                message.Id = 0; //设置为0,表示已经存在消息,用于跳出
                message.Content = string.Empty;
            }
        }

        #region private method

        /// <summary>
        /// Save Received message DML script.
        /// </summary>
        /// <returns>DML script.</returns>
        protected virtual string PrepareStoreReceivedMessageSql()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat("IF NOT EXISTS(SELECT NULL FROM [{0}].[Received] WHERE [BatchNo]=@BatchNo AND [Name]=@Name AND [BodyMD5]=@BodyMD5)", Options.Schema);
            builder.AppendLine();
            builder.AppendLine("BEGIN");
            builder.AppendFormat("INSERT INTO [{0}].[Received] ([Id],[Version],[Name],[Group],[Content],[Retries],[Added],[ExpiresAt],[BatchNo],[BodyMD5],[UserId],[Cost],[StatusName])", Options.Schema);
            builder.AppendLine();
            builder.AppendFormat("VALUES(@Id,'{0}',@Name,@Group,@Content,@Retries,@Added,@ExpiresAt,@BatchNo,@BodyMD5,@UserId,0,@StatusName);", CapOptions.Version);
            builder.AppendLine();
            builder.AppendLine("END;");

            // WITH (readpast) skips locked rows, so a copy being processed elsewhere yields null
            // instead of a wait.
            builder.AppendFormat("SELECT {0} FROM [{1}].[Received] WITH (readpast) WHERE [BatchNo]=@BatchNo AND [Name]=@Name AND [BodyMD5]=@BodyMD5 AND [Retries]<{2} AND ([StatusName]='{3}' OR [StatusName]='{4}');", SqlServerStorage.ReceivedFullField, Options.Schema, CapOptions.FailedRetryCount, nameof(DotNetCore.CAP.Models.StatusName.Failed), nameof(DotNetCore.CAP.Models.StatusName.Scheduled));

            return builder.ToString().TrimEnd();
        }
        #endregion
    }
}
