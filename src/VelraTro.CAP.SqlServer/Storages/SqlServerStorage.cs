/*
 * Extends CAP's SQL Server storage with tables that carry deduplication columns, and hands out
 * connections that carry the message packer. GetConnection builds a new SqlServerStorageConnection
 * on each call from the options and packer given to the constructor. CreateDbTablesScript returns
 * DDL for the schema and for the Received and Published tables, with each part guarded so that
 * running it again leaves existing objects as they are. PublishedFullField and ReceivedFullField
 * are the select lists that the publisher and the connection use when reading rows back.
 */
using DotNetCore.CAP;
using DotNetCore.CAP.SqlServer;
using DotNetCore.CAP.SqlServer.Diagnostics;
using VelraTro.CAP.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text;

namespace VelraTro.CAP.SqlServer
{
    /// <summary>
    /// SQL Server SqlServerStorage.
    /// </summary>
    public class SqlServerStorage : DotNetCore.CAP.SqlServer.SqlServerStorage
    {
        /// <summary>
        /// Dapper maps the selected columns to the message properties with the same names, so this
        /// list has to stay in step with those types.
        /// </summary>
        internal const string PublishedFullField = "[Id],[Version],[Name],[Content],[Retries],[Added],[ExpiresAt],[StatusName]";

        /// <summary>
        /// Differs from the published list only by [Group].
        /// </summary>
        internal const string ReceivedFullField = "[Id],[Version],[Name],[Group],[Content],[Retries],[Added],[ExpiresAt],[StatusName]";

        /// <summary>
        /// The constructor arguments are kept so that GetConnection can pass them on.
        /// </summary>
        private readonly IOptions<CapOptions> _capOptions;

        private readonly IOptions<SqlServerOptions> _options;

        private readonly IMessagePacker _msgPacker;

        /// <summary>
        /// SQL Server SqlServerStorage.
        /// </summary>
        /// <param name="logger">Logger</param>
        /// <param name="capOptions">CAP options.</param>
        /// <param name="options">SQL Server option.</param>
        /// <param name="diagnosticProcessorObserver">Diagnostics option.</param>
        /// <param name="msgPacker">Compress provider.</param>
        public SqlServerStorage(ILogger<SqlServerStorage> logger,
            IOptions<CapOptions> capOptions,
            IOptions<SqlServerOptions> options,
            DiagnosticProcessorObserver diagnosticProcessorObserver,
            IMessagePacker msgPacker)
            : base(logger, capOptions, options, diagnosticProcessorObserver)
        {
            _options = options;
            _capOptions = capOptions;
            _msgPacker = msgPacker;
        }

        /// <summary>
        /// Get storage connection.
        /// </summary>
        /// <returns>Storage connection.</returns>
        public IStorageConnection GetConnection()
        {
            // A new instance is returned on each call.
            return new SqlServerStorageConnection(_options, _capOptions, _msgPacker);
        }

        #region private method

        /// <summary>
        /// Create database DDL script.
        /// </summary>
        /// <param name="schema">Table schema</param>
        /// <returns>DDL script.</returns>
        protected override string CreateDbTablesScript(string schema)
        {
            StringBuilder builder = new StringBuilder();
            // CREATE SCHEMA must be the only statement in its batch, so it is run through EXEC
            // inside the IF block.
            builder.AppendFormat("IF NOT EXISTS (SELECT NULL FROM sys.schemas WHERE [name]='{0}')", schema);
            builder.AppendLine();
            builder.AppendLine("BEGIN");
            builder.AppendFormat(" EXEC('CREATE SCHEMA [{0}]')", schema);
            builder.AppendLine();
            builder.AppendLine("END;");

            // OBJECT_ID with type 'U' checks for a user table, and the table is created only when
            // it is missing; changes to the column list below therefore do not alter a table that
            // already exists.
            builder.AppendFormat("IF OBJECT_ID(N'[{0}].[Received]',N'U') IS NULL", schema);
            builder.AppendLine();
            builder.AppendLine("BEGIN");
            builder.AppendFormat(" CREATE TABLE [{0}].[Received](", schema);
            builder.AppendLine();
            builder.AppendLine(" [Id] [bigint] NOT NULL PRIMARY KEY,");
            builder.AppendLine(" [Version] [nvarchar](16) NOT NULL DEFAULT (''),");
            builder.AppendLine(" [Name] [nvarchar](256) NOT NULL DEFAULT (''),");
            builder.AppendLine(" [Group] [nvarchar](256) NOT NULL DEFAULT (''),");
            builder.AppendLine(" [Content] [nvarchar](MAX) NOT NULL DEFAULT (''),");
            builder.AppendLine(" [Retries] [int] NOT NULL DEFAULT (0),");
            builder.AppendLine(" [Added] [datetime2](7) NOT NULL DEFAULT (GETDATE()),");
            builder.AppendLine(" [ExpiresAt] [datetime2](7) NULL DEFAULT (GETDATE()),");
            builder.AppendLine(" [BatchNo] [uniqueidentifier] NOT NULL DEFAULT ('00000000-0000-0000-0000-000000000000'),");
            builder.AppendLine(" [BodyMD5] [VARCHAR](32) NOT NULL DEFAULT '',");
            builder.AppendLine(" [UserId] [VARCHAR](32) NOT NULL DEFAULT '',");
            // Cost starts at 0; the transaction class resets it to 0 when a row is claimed and
            // writes it on update.
            builder.AppendLine(" [Cost] [BIGINT] NOT NULL DEFAULT (0),");
            builder.AppendLine(" [StatusName] [nvarchar](32) NOT NULL DEFAULT (''),");
            // Backs the IF NOT EXISTS guard at the database level: if two concurrent inserts of
            // the same BatchNo, Name and BodyMD5 both pass the check, the second fails with a
            // unique violation instead of storing a duplicate.
            builder.AppendLine(" CONSTRAINT [IDX_KEY] UNIQUE ([BatchNo] ASC,[Name] ASC,[BodyMD5] ASC),");
            // Covers the columns in the read-back's WHERE clause, with Added appended at the end.
            builder.AppendLine(" INDEX [IDX_Select] NONCLUSTERED ([BatchNo] ASC, [Name] ASC, [BodyMD5] ASC, [Retries] ASC, [StatusName] ASC, [Added] ASC),");
            builder.AppendLine(" INDEX [IDX_ExpiresAt] NONCLUSTERED ([ExpiresAt] ASC)");
            builder.AppendLine(" );");
            builder.AppendLine("END;");

            builder.AppendFormat("IF OBJECT_ID(N'[{0}].[Published]',N'U') IS NULL", schema);
            builder.AppendLine();
            builder.AppendLine("BEGIN");
            builder.AppendFormat(" CREATE TABLE [{0}].[Published](", schema);
            builder.AppendLine();
            builder.AppendLine(" [Id] [bigint] NOT NULL PRIMARY KEY,");
            builder.AppendLine(" [Version] [nvarchar](16) NOT NULL DEFAULT (''),");
            builder.AppendLine(" [Name] [nvarchar](256) NOT NULL DEFAULT (''),");
            builder.AppendLine(" [Content] [nvarchar](MAX) NOT NULL DEFAULT (''),");
            builder.AppendLine(" [Retries] [int] NOT NULL DEFAULT (0),");
            builder.AppendLine(" [Added] [datetime2](7) NOT NULL DEFAULT (GETDATE()),");
            builder.AppendLine(" [ExpiresAt] [datetime2](7) NULL DEFAULT (GETDATE()),");
            // Holds the delay in milliseconds as computed in the publisher, where 0 means no
            // delay.
            builder.AppendLine(" [Delay] [bigint] NOT NULL DEFAULT (0),");
            builder.AppendLine(" [BatchNo] [uniqueidentifier] NOT NULL DEFAULT ('00000000-0000-0000-0000-000000000000'),");
            builder.AppendLine(" [BodyMD5] [VARCHAR](32) NOT NULL DEFAULT '',");
            builder.AppendLine(" [StatusName] [nvarchar](32) NOT NULL DEFAULT (''),");
            // Constraint names must be unique within a schema, so this constraint cannot reuse
            // IDX_KEY from Received; index names are scoped to their table, so IDX_Select can
            // repeat.
            builder.AppendLine(" CONSTRAINT [IDX_Published_KEY] UNIQUE ([BatchNo] ASC,[Name] ASC,[BodyMD5] ASC),");
            builder.AppendLine(" INDEX [IDX_Select] NONCLUSTERED ([BatchNo] ASC, [Name] ASC, [BodyMD5] ASC, [Retries] ASC, [StatusName] ASC, [Added] ASC),");
            builder.AppendLine(" INDEX [IDX_ExpiresAt] NONCLUSTERED ([ExpiresAt] ASC)");
            builder.AppendLine(" );");
            builder.AppendLine("END;");

            // Trim strips the newline left by the final AppendLine.
            return builder.ToString().Trim();
        }
        #endregion
    }
}
