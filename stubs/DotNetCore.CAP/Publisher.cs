// Stand-in for DotNetCore.CAP 2.x and DotNetCore.CAP.SqlServer 2.x (not served by NuGet): publisher, transaction and message types, only what the plug-in calls.
using System;
using System.Threading;
using System.Threading.Tasks;
using DotNetCore.CAP.Models;

namespace DotNetCore.CAP
{
    public interface ICapTransaction
    {
        object DbTransaction { get; }
    }

    public abstract class CapTransactionBase : ICapTransaction
    {
        public object DbTransaction { get; set; }
    }

    public class SqlServerCapTransaction : CapTransactionBase
    {
    }

    public interface ICapPublisher
    {
        AsyncLocal<ICapTransaction> Transaction { get; }
    }

    public interface ICallbackPublisher
    {
        Task PublishCallbackAsync(CapPublishedMessage message);
    }

    public abstract class CapPublisherBase : ICapPublisher
    {
        protected CapPublisherBase(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
        }

        protected IServiceProvider ServiceProvider { get; }

        public AsyncLocal<ICapTransaction> Transaction { get; } = new AsyncLocal<ICapTransaction>();

        /// <summary>
        /// This stub only stores the message through ExecuteAsync with the ambient transaction,
        /// whereas CAP's own method also passes the stored message on to be sent.
        /// </summary>
        protected Task PublishAsyncInternal(CapPublishedMessage message)
        {
            return ExecuteAsync(message, Transaction.Value);
        }

        protected abstract Task ExecuteAsync(CapPublishedMessage message, ICapTransaction transaction = null, CancellationToken cancel = default);
    }
}

namespace DotNetCore.CAP.Models
{
    public static class StatusName
    {
        public const string Scheduled = nameof(Scheduled);
        public const string Succeeded = nameof(Succeeded);
        public const string Failed = nameof(Failed);
    }

    public class CapPublishedMessage
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Content { get; set; }

        public int Retries { get; set; }

        public DateTime Added { get; set; }

        public DateTime? ExpiresAt { get; set; }

        public string StatusName { get; set; }
    }

    public class CapReceivedMessage
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Group { get; set; }

        public string Content { get; set; }

        public int Retries { get; set; }

        public DateTime Added { get; set; }

        public DateTime? ExpiresAt { get; set; }

        public string StatusName { get; set; }

        public long Cost { get; set; }
    }
}
