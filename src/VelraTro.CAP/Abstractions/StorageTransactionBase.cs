using DotNetCore.CAP.Models;
using System.Threading;
using System.Threading.Tasks;

namespace VelraTro.CAP.Abstractions
{
    /// <summary>
    /// Storage transaction base.
    /// </summary>
    public abstract class StorageTransactionBase : IStorageTransaction
    {
        /// <inheritdoc/>
        public abstract Task UpdateMessageAsync(CapPublishedMessage message, CancellationToken cancellationToken = default);

        /// <inheritdoc/>
        public abstract Task UpdateMessageAsync(CapReceivedMessage message, CancellationToken cancellationToken = default);

        /// <inheritdoc/>
        public abstract Task<bool> IsSucceededAsync(CapPublishedMessage message, CancellationToken cancellationToken = default);

        /// <inheritdoc/>
        public abstract Task<bool> IsSucceededAsync(CapReceivedMessage message, CancellationToken cancellationToken = default);

        /// <inheritdoc/>
        public abstract Task CommitAsync();

        /// <inheritdoc/>
        public abstract void Dispose();
    }
}
