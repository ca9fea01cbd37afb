using DotNetCore.CAP.Models;

namespace VelraTro.CAP
{
    /// <summary>
    /// Storage connection.
    /// </summary>
    public interface IStorageConnection
    {
        /// <summary>Create transaction.</summary>
        /// <returns>Storage transaction.</returns>
        IStorageTransaction CreateTransaction();

        /// <summary>Store message.</summary>
        /// <param name="message">Received message.</param>
        void StoreReceivedMessage(CapReceivedMessage message);
    }
}
