/*
 * Stores outgoing messages in the SQL Server Published table, inserting a row only when none with
 * the same batch number, name and body MD5 exists, then reads back a matching row that can still
 * be retried. The constructor resolves the SQL Server options, CAP options and message packer from
 * the service provider. ExecuteAsync uses the packer to build an idempotence record, binds the
 * message and that record as parameters, and runs the script from PrepareSql on its own connection
 * or on the caller's transaction. It then copies the returned row back into the message.
 * PublishCallbackAsync passes a message straight to the base class publishing path.
 */
using DotNetCore.CAP;
using DotNetCore.CAP.Models;
using Dapper;
using VelraTro.CAP.Abstractions;
using VelraTro.CAP.Models;
using System;
using System.Data;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace VelraTro.CAP.SqlServer.Abstractions
{
    /// <summary>Sql server publisher.</summary>
    public abstract class SqlServerPublisherBase : CapPublisherBase, ICallbackPublisher
    {
        /// <summary>
        /// Packer that ToIdempotence uses to derive the batch number, body MD5 and delay that key
        /// each stored row; it is resolved once in the constructor.
        /// </summary>
        private readonly IMessagePacker _msgPacker;

        /// <summary>
        /// Sql server options.
        /// </summary>
        protected DotNetCore.CAP.SqlServerOptions Options { get; private set; }

        /// <summary>
        /// CAP options.
        /// </summary>
        protected DotNetCore.CAP.CapOptions CapOptions { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="provider">Service provider.</param>
        public SqlServerPublisherBase(IServiceProvider provider) : base(provider)
        {
            // Option values are captured once here, so PrepareSql keeps using the schema,
            // connection string, version and retry limit that were present when this publisher was
            // created.
            Options = ServiceProvider.GetService<Microsoft.Extensions.Options.IOptions<DotNetCore.CAP.SqlServerOptions>>().Value;
            CapOptions = ServiceProvider.GetService<Microsoft.Extensions.Options.IOptions<DotNetCore.CAP.CapOptions>>().Value;

            _msgPacker = ServiceProvider.GetService<IMessagePacker>();
        }

        /// <summary>Publish message.</summary>
        /// <param name="message">Published message.</param>
        /// <returns>The <see cref="T:System.Threading.Tasks.Task"/> representing the asynchronous operation.</returns>
        public async Task PublishCallbackAsync(CapPublishedMessage message)
        {
            // Delegates wholly to the base class; no SQL is run in this method itself.
            await base.PublishAsyncInternal(message);
        }

        /// <summary>Execute sql script.</summary>
        /// <param name="message">Published message.</param>
        /// <param name="transaction">Cap transaction.</param>
        /// <param name="cancel">Cancellation token.</param>
        /// <returns>The <see cref="T:System.Threading.Tasks.Task"/> representing the asynchronous operation.</returns>
        protected override async Task ExecuteAsync(CapPublishedMessage message, ICapTransaction transaction = null, CancellationToken cancel = default)
        {
            if (message is null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            // The idempotence record supplies the BatchNo and BodyMD5 that the insert guard and
            // the read-back both filter on; a null record is rejected like a null message.
            CapPublishedMessageIdempotence idempotence = message.ToIdempotence(_msgPacker);
            if (idempotence is null)
            {
                throw new ArgumentNullException(nameof(idempotence));
            }

            // Dapper binds these properties to the @ parameters in PrepareSql by name, so renaming
            // one breaks the script. Delay is stored as whole milliseconds and a zero or negative
            // delay becomes 0; for example, a delay of 1.5 s is stored as 1500.
            object param = new
            {
                message.Id,
                message.Name,
                message.Content,
                message.Retries,
                message.Added,
                message.ExpiresAt,
                message.StatusName,
                Delay = idempotence.Delay > TimeSpan.Zero ? idempotence.Delay.TotalMilliseconds : 0,
                idempotence.BatchNo,
                idempotence.BodyMD5
            };

            CapPublishedMessage result;
            // Without a caller transaction, the statement runs on a short-lived connection and
            // commits by itself; with one, the insert joins the caller's transaction and commits
            // or rolls back with the caller's other writes.
            if (transaction is null)
            {
                using (SqlConnection connection = new SqlConnection(Options.ConnectionString))
                {
                    result = await connection.QueryFirstOrDefaultAsync<CapPublishedMessage>(PrepareSql(), param);
                }
            }
            else
            {
                IDbTransaction dbTrans = transaction.DbTransaction as IDbTransaction;
                // The caller may hold a plain ADO.NET transaction or an EF Core
                // IDbContextTransaction; GetDbTransaction unwraps the latter so both cases run on
                // the same underlying connection.
                if (dbTrans == null && transaction.DbTransaction is IDbContextTransaction dbContextTrans)
                {
                    dbTrans = dbContextTrans.GetDbTransaction();
                }
                IDbConnection conn = dbTrans?.Connection;

                // The transaction must be passed explicitly, since SqlClient rejects commands on a
                // connection that has a pending local transaction unless they are enlisted in it.
                result = await conn.QueryFirstOrDefaultAsync<CapPublishedMessage>(PrepareSql(), param, dbTrans);
            }

            // The returned row may be the one just inserted or an earlier one with the same key,
            // and its values overwrite the caller's, so a repeated publish takes on the stored Id.
            if (result != null)
            {
                message.Id = result.Id;
                message.Name = result.Name;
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
        /// Create database DML script.
        /// </summary>
        /// <returns>DML script.</returns>
        protected virtual string PrepareSql()
        {
            // Builds two statements: an insert guarded by IF NOT EXISTS on BatchNo, Name and
            // BodyMD5, then a select for the same key limited to rows with Retries below
            // FailedRetryCount and a status of Failed or Scheduled. The schema, version, retry
            // limit and status names are formatted into the text, and all message values travel as
            // parameters; for example, a FailedRetryCount of 50 yields "[Retries]<50".
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat("IF NOT EXISTS(SELECT NULL FROM [{0}].[Published] WHERE [BatchNo]=@BatchNo AND [Name]=@Name AND [BodyMD5]=@BodyMD5)", Options.Schema);
            builder.AppendLine();
            builder.AppendLine("BEGIN");
            builder.AppendFormat("INSERT INTO [{0}].[Published] ([Id],[Version],[Name],[Content],[Retries],[Added],[ExpiresAt],[Delay],[BatchNo],[BodyMD5],[StatusName])", Options.Schema);
            builder.AppendLine();
            builder.AppendFormat("VALUES(@Id,'{0}',@Name,@Content,@Retries,@Added,@ExpiresAt,@Delay,@BatchNo,@BodyMD5,@StatusName);", CapOptions.Version);
            builder.AppendLine();
            builder.AppendLine("END;");

            // WITH (readpast) skips rows locked by other transactions, so a locked row produces no
            // result instead of a wait, and ExecuteAsync takes its zero-Id branch.
            builder.AppendFormat("SELECT {0} FROM [{1}].[Published] WITH (readpast) WHERE [BatchNo]=@BatchNo AND [Name]=@Name AND [BodyMD5]=@BodyMD5 AND [Retries]<{2} AND ([StatusName]='{3}' OR [StatusName]='{4}');", SqlServerStorage.PublishedFullField, Options.Schema, CapOptions.FailedRetryCount, nameof(StatusName.Failed), nameof(StatusName.Scheduled));

            return builder.ToString().TrimEnd();
        }
        #endregion
    }
}
