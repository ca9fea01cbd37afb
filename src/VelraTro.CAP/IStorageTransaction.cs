using DotNetCore.CAP.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VelraTro.CAP
{
    /// <summary>
    /// Storage transaction.
    /// </summary>
    public interface IStorageTransaction : IDisposable
    {
        /// <summary>Update message.</summary>
        /// <param name="message">Published message.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        Task UpdateMessageAsync(CapPublishedMessage message, CancellationToken cancellationToken = default);

        /// <summary>Update message.</summary>
        /// <param name="message">Received message.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        Task UpdateMessageAsync(CapReceivedMessage message, CancellationToken cancellationToken = default);

        /// <summary>Is succeeded?</summary>
        /// <param name="message">Published message.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        Task<bool> IsSucceededAsync(CapPublishedMessage message, CancellationToken cancellationToken = default);

        /// <summary>Is succeeded?</summary>
        /// <param name="message">Received message.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        Task<bool> IsSucceededAsync(CapReceivedMessage message, CancellationToken cancellationToken = default);

        /// <summary>Commits the transaction.</summary>
        Task CommitAsync();
    }
}
