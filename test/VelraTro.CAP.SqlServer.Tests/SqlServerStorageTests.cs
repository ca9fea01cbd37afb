using System;
using System.Data.SqlClient;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using DotNetCore.CAP;
using DotNetCore.CAP.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using SqlServerStub;
using VelraTro.CAP.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelraTro.CAP.SqlServer.Tests
{
    public class TestContext : DbContext
    {
        public TestContext(DbContextOptions<TestContext> options) : base(options) { }
    }

    public class SqlServerStorageTests
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which Port then reads back. Because the
        /// server is static, it and its tables outlive each single test.
        /// </summary>
        private static readonly TdsServer Server = new TdsServer(0);
        private static readonly string ConnectionString = $"Server=127.0.0.1,{Server.Port};User ID=sa;Password=x;Encrypt=false";

        /// <summary>
        /// With no setup, CAP is configured through UseCapSqlServer with the shared connection
        /// string. The TestContext registration is what the UseCapEntityFramework test and the EF
        /// transaction test resolve.
        /// </summary>
        private static ServiceProvider Provider(Action<CapOptions> setup = null)
        {
            var services = new ServiceCollection().AddLogging();
            services.AddDbContext<TestContext>(options => options.UseSqlServer(ConnectionString));
            return services.AddCap(setup ?? (x => x.UseCapSqlServer(ConnectionString))).BuildServiceProvider();
        }

        /// <summary>
        /// Tests that only check registrations or null arguments use Provider without this step.
        /// </summary>
        private static async Task<ServiceProvider> Initialized()
        {
            ServiceProvider provider = Provider();
            await provider.GetRequiredService<IStorage>().InitializeAsync(default);
            return provider;
        }

        /// <summary>
        /// Each call resolves from a new scope.
        /// </summary>
        private static ICallbackPublisher Publisher(IServiceProvider provider) => provider.CreateScope().ServiceProvider.GetRequiredService<ICallbackPublisher>();

        /// <summary>
        /// The body and user id are fixed, so only the batch number and delay tell these messages
        /// apart. A delaySeconds of 1.5 gives a Delay of 1.5 s, which the publish test expects
        /// stored as 1500.
        /// </summary>
        private static string Content(Guid batchNo, double delaySeconds = 0) =>
            JsonSerializer.Serialize(new CapMessagePackage { BatchNo = batchNo, Body = "order-1", UserId = "user-7", Delay = TimeSpan.FromSeconds(delaySeconds) });

        /// <summary>
        /// NextInt64(1, long.MaxValue) never yields 0, so an Id of 0 after a call can only come
        /// from the plug-in, and the duplicate tests take it to mean the message was dropped.
        /// </summary>
        private static CapPublishedMessage Published(Guid batchNo, double delaySeconds = 0) =>
            new CapPublishedMessage { Id = Random.Shared.NextInt64(1, long.MaxValue), Name = "order.created", Content = Content(batchNo, delaySeconds), Added = DateTime.Today, StatusName = StatusName.Scheduled };

        private static CapReceivedMessage Received(Guid batchNo) =>
            new CapReceivedMessage { Id = Random.Shared.NextInt64(1, long.MaxValue), Name = "order.created", Group = "orders", Content = Content(batchNo), Added = DateTime.Today, StatusName = StatusName.Scheduled };

        /// <summary>
        /// Stores one published message through the callback publisher and one received message
        /// through the storage connection, each with its own fresh batch number.
        /// </summary>
        private static async Task<(CapPublishedMessage, CapReceivedMessage)> Stored(ServiceProvider provider)
        {
            CapPublishedMessage published = Published(Guid.NewGuid());
            CapReceivedMessage received = Received(Guid.NewGuid());
            await Publisher(provider).PublishCallbackAsync(published);
            provider.GetRequiredService<IStorageConnection>().StoreReceivedMessage(received);
            return (published, received);
        }

        /// <summary>
        /// QueryFirstOrDefault gives default(T) when no row has the id: 0 for a long, null for a
        /// string. The rollback test relies on this.
        /// </summary>
        private static T Row<T>(string table, long id, string columns)
        {
            using var connection = new SqlConnection(ConnectionString);
            return connection.QueryFirstOrDefault<T>($"SELECT {columns} FROM [Cap].[{table}] WHERE [Id]=@id", new { id });
        }

        [Fact]
        public void UseCapSqlServer_RegistersEachServiceWithTheConnectionString()
        {
            using ServiceProvider provider = Provider();
            IServiceProvider scope = provider.CreateScope().ServiceProvider;
            Assert.IsType<SqlServerStorage>(provider.GetRequiredService<IStorage>());
            Assert.Equal(ConnectionString, Assert.IsType<SqlServerStorageConnection>(provider.GetRequiredService<IStorageConnection>()).Options.ConnectionString);
            // The plug-in's connection must be one instance under both its own interface and
            // CAP's, and within one scope the SQL Server publisher must serve as both
            // ICapPublisher and ICallbackPublisher.
            Assert.Same(provider.GetRequiredService<IStorageConnection>(), provider.GetRequiredService<DotNetCore.CAP.IStorageConnection>());
            Assert.Same(Assert.IsType<SqlServerPublisher>(scope.GetRequiredService<ICapPublisher>()), scope.GetRequiredService<ICallbackPublisher>());
            Assert.IsType<SqlServerCapTransaction>(scope.GetRequiredService<CapTransactionBase>());
        }

        [Fact]
        public void UseCapEntityFramework_TakesTheConnectionStringOfTheDbContext()
        {
            using ServiceProvider provider = Provider(x => x.UseCapEntityFramework<TestContext>());
            // Only host and port are compared, since this connection string comes from the
            // DbContext. The schema is expected to default to Cap.
            DotNetCore.CAP.SqlServerOptions options = ((SqlServerStorageConnection)provider.GetRequiredService<IStorageConnection>()).Options;
            Assert.Contains($"127.0.0.1,{Server.Port};", options.ConnectionString);
            Assert.Equal("Cap", options.Schema);
            Assert.IsType<SqlServerPublisher>(Publisher(provider));
        }

        [Fact]
        public async Task NullMessages_AreRefused()
        {
            using ServiceProvider provider = Provider();
            IStorageConnection storage = provider.GetRequiredService<IStorageConnection>();
            using IStorageTransaction transaction = storage.CreateTransaction();
            // Each entry point, both overloads of each transaction method included, is expected to
            // throw ArgumentNullException on a null message.
            await Assert.ThrowsAsync<ArgumentNullException>(() => Publisher(provider).PublishCallbackAsync(null));
            Assert.Throws<ArgumentNullException>(() => storage.StoreReceivedMessage(null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => transaction.UpdateMessageAsync((CapPublishedMessage)null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => transaction.UpdateMessageAsync((CapReceivedMessage)null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => transaction.IsSucceededAsync((CapPublishedMessage)null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => transaction.IsSucceededAsync((CapReceivedMessage)null));
        }

        [Fact]
        public async Task InitializeAsync_CreatesTheTablesAndASecondRunChangesNothing()
        {
            using ServiceProvider provider = await Initialized();
            (CapPublishedMessage published, CapReceivedMessage received) = await Stored(provider);
            // A second InitializeAsync over existing tables must keep the rows already stored,
            // which are found again by Id.
            await provider.GetRequiredService<IStorage>().InitializeAsync(default);
            Assert.Equal(published.Id, Row<long>("Published", published.Id, "[Id]"));
            Assert.Equal(received.Id, Row<long>("Received", received.Id, "[Id]"));
        }

        [Fact]
        public async Task Publish_StoresOncePerBatchNameAndBody()
        {
            using ServiceProvider provider = await Initialized();
            ICallbackPublisher publisher = Publisher(provider);
            Guid batchNo = Guid.NewGuid();
            // first has a 1.5 s delay and repeat has none, yet both share the batch, name and
            // body.
            CapPublishedMessage first = Published(batchNo, 1.5), repeat = Published(batchNo), other = Published(Guid.NewGuid());
            long id = first.Id, otherId = other.Id;
            await publisher.PublishCallbackAsync(first);
            // An unchanged Id means the message was stored, and its 1.5 s delay must come back as
            // 1500 in the Delay column.
            Assert.Equal(id, first.Id);
            Assert.Equal((batchNo, "6e7f85a9d0fe9b5dfb504c6f2991d744", 1500L), Row<(Guid, string, long)>("Published", id, "[BatchNo],[BodyMD5],[Delay]"));
            CapPublishedMessage renamed = Published(batchNo);
            renamed.Name = "order.paid";
            long renamedId = renamed.Id;
            // The same batch and body under another name is still expected to be stored.
            await publisher.PublishCallbackAsync(renamed);
            Assert.Equal(renamedId, renamed.Id);

            first.StatusName = StatusName.Succeeded;
            // Once first is marked Succeeded, repeat, which differs only in its delay, is expected
            // to be dropped with its Id set to 0, while other, from another batch, keeps its Id.
            await provider.GetRequiredService<IStorageConnection>().CreateTransaction().UpdateMessageAsync(first);
            await publisher.PublishCallbackAsync(repeat);
            Assert.Equal(0, repeat.Id);
            await publisher.PublishCallbackAsync(other);
            Assert.Equal(otherId, other.Id);
        }

        [Fact]
        public async Task Publish_InTheCallersTransaction_CommitsAndRollsBackWithIt()
        {
            using ServiceProvider provider = await Initialized();
            // Rollback runs first, then commit, each in its own scope with fresh messages, once
            // over a plain SqlTransaction and once over an EF Core transaction.
            foreach (bool commit in new[] { false, true })
            {
                IServiceProvider scope = provider.CreateScope().ServiceProvider;
                var publisher = (ICallbackPublisher)scope.GetRequiredService<ICapPublisher>();
                var capTransaction = scope.GetRequiredService<CapTransactionBase>();
                // Resolving ICapPublisher again in the same scope reaches the instance that
                // publisher came from, so setting its AsyncLocal Transaction here makes the
                // scope's CapTransactionBase the ambient transaction for the publish calls below.
                scope.GetRequiredService<ICapPublisher>().Transaction.Value = capTransaction;
                CapPublishedMessage ado = Published(Guid.NewGuid()), ef = Published(Guid.NewGuid());

                using (var connection = new SqlConnection(ConnectionString))
                {
                    connection.Open();
                    using SqlTransaction transaction = connection.BeginTransaction();
                    // The CAP transaction only carries the caller's transaction object, and the
                    // message row is expected to follow that transaction's commit or rollback.
                    capTransaction.DbTransaction = transaction;
                    await publisher.PublishCallbackAsync(ado);
                    if (commit) { transaction.Commit(); } else { transaction.Rollback(); }
                }
                using (IDbContextTransaction transaction = scope.GetRequiredService<TestContext>().Database.BeginTransaction())
                {
                    capTransaction.DbTransaction = transaction;
                    await publisher.PublishCallbackAsync(ef);
                    if (commit) { transaction.Commit(); } else { transaction.Rollback(); }
                }
                // Row yields 0 for a missing row, so after a rollback neither message may be
                // found.
                Assert.Equal(commit ? ado.Id : 0, Row<long>("Published", ado.Id, "[Id]"));
                Assert.Equal(commit ? ef.Id : 0, Row<long>("Published", ef.Id, "[Id]"));
            }
        }

        [Fact]
        public async Task StoreReceivedMessage_StoresOnceWithItsUserId()
        {
            using ServiceProvider provider = await Initialized();
            IStorageConnection storage = provider.GetRequiredService<IStorageConnection>();
            Guid batchNo = Guid.NewGuid();
            CapReceivedMessage first = Received(batchNo), repeat = Received(batchNo);
            long id = first.Id;
            storage.StoreReceivedMessage(first);
            // An unchanged Id means the message was stored. The row must keep the user id from the
            // package and the message's group.
            Assert.Equal(id, first.Id);
            Assert.Equal(("user-7", "orders"), Row<(string, string)>("Received", id, "[UserId],[Group]"));
            CapReceivedMessage renamed = Received(batchNo);
            renamed.Name = "order.paid";
            long renamedId = renamed.Id;
            storage.StoreReceivedMessage(renamed);
            // The same batch and body under another name is still expected to be stored.
            Assert.Equal(renamedId, renamed.Id);

            first.StatusName = StatusName.Succeeded;
            await storage.CreateTransaction().UpdateMessageAsync(first);
            // After first is marked Succeeded, an identical repeat is expected to be dropped, with
            // its Id set to 0.
            storage.StoreReceivedMessage(repeat);
            Assert.Equal(0, repeat.Id);

            using ServiceProvider uninitialized = Provider(x => x.UseCapSqlServer(o => (o.ConnectionString, o.Schema) = (ConnectionString, "None")));
            // No test initializes schema None, so storing there must fail with a SqlException from
            // the server.
            Assert.Throws<SqlException>(() => uninitialized.GetRequiredService<IStorageConnection>().StoreReceivedMessage(Received(Guid.NewGuid())));
        }

        [Fact]
        public async Task IsSucceededAsync_ClaimsAMessageOnce()
        {
            using ServiceProvider provider = await Initialized();
            (CapPublishedMessage published, CapReceivedMessage received) = await Stored(provider);
            using IStorageTransaction transaction = provider.GetRequiredService<IStorageConnection>().CreateTransaction();
            // The first IsSucceededAsync call claims each message, returning false and setting its
            // status to Running. The second call finds it already claimed and returns true.
            Assert.False(await transaction.IsSucceededAsync(published));
            Assert.False(await transaction.IsSucceededAsync(received));
            Assert.Equal("Running", Row<string>("Published", published.Id, "[StatusName]"));
            Assert.Equal("Running", Row<string>("Received", received.Id, "[StatusName]"));
            Assert.True(await transaction.IsSucceededAsync(published));
            Assert.True(await transaction.IsSucceededAsync(received));
        }

        [Fact]
        public async Task UpdateMessageAsync_PersistsTheMessage()
        {
            using ServiceProvider provider = await Initialized();
            (CapPublishedMessage published, CapReceivedMessage received) = await Stored(provider);
            DateTime expiresAt = DateTime.Today.AddDays(1);

            // The changes are expected to persist once CommitAsync runs. The received message's
            // ExpiresAt is never set, so it must read back as null.
            IStorageTransaction transaction = provider.GetRequiredService<IStorageConnection>().CreateTransaction();
            (published.Retries, published.ExpiresAt, published.StatusName) = (3, expiresAt, StatusName.Failed);
            (received.Retries, received.Cost, received.StatusName) = (2, 42, StatusName.Succeeded);
            await transaction.UpdateMessageAsync(published);
            await transaction.UpdateMessageAsync(received);
            await transaction.CommitAsync();
            transaction.Dispose();

            Assert.Equal((3, expiresAt, "Failed"), Row<(int, DateTime?, string)>("Published", published.Id, "[Retries],[ExpiresAt],[StatusName]"));
            Assert.Equal((2, (DateTime?)null, 42L, "Succeeded"), Row<(int, DateTime?, long, string)>("Received", received.Id, "[Retries],[ExpiresAt],[Cost],[StatusName]"));
        }

        [Fact]
        public async Task GetConnection_StoresAndClaims()
        {
            using ServiceProvider provider = await Initialized();
            // A connection taken straight from GetConnection must store and claim messages as the
            // registered one does.
            IStorageConnection connection = ((SqlServerStorage)provider.GetRequiredService<IStorage>()).GetConnection();
            CapReceivedMessage received = Received(Guid.NewGuid());
            long id = received.Id;
            connection.StoreReceivedMessage(received);
            Assert.Equal(id, received.Id);

            using IStorageTransaction transaction = connection.CreateTransaction();
            Assert.False(await transaction.IsSucceededAsync(received));
            Assert.True(await transaction.IsSucceededAsync(received));
        }
    }
}
