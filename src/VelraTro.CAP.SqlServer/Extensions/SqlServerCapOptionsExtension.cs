/*
 * Replaces CAP's storage, storage connection, publisher and transaction registrations with this
 * library's SQL Server types, and adds a JSON message packer unless one is already registered.
 */
using DotNetCore.CAP;
using VelraTro.CAP.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace VelraTro.CAP.SqlServer
{
    /// <summary>
    /// SqlServerCapOptionsExtension.
    /// </summary>
    internal class SqlServerCapOptionsExtension : ICapOptionsExtension
    {
        /// <inheritdoc/>
        public void AddServices(IServiceCollection services)
        {
            // TryAdd keeps any IMessagePacker that the application registered earlier.
            services.TryAddSingleton<IMessagePacker, JsonMessagePacker>();

            // RemoveAll before each Add ensures that the CAP interface resolves only to this
            // library's type.
            services.RemoveAll<DotNetCore.CAP.IStorage>();
            services.AddSingleton<DotNetCore.CAP.IStorage, SqlServerStorage>();

            services.RemoveAll<DotNetCore.CAP.IStorageConnection>();
            services.AddSingleton<IStorageConnection, SqlServerStorageConnection>();
            // The factory maps the CAP interface to the same singleton as this library's
            // IStorageConnection; the cast throws if that registration is changed to another type.
            services.AddSingleton<DotNetCore.CAP.IStorageConnection>(provider => (SqlServerStorageConnection)provider.GetService<IStorageConnection>());

            services.RemoveAll<DotNetCore.CAP.ICapPublisher>();
            services.RemoveAll<DotNetCore.CAP.ICallbackPublisher>();
            services.AddScoped<ICapPublisher, SqlServerPublisher>();
            // Scoped, so within one scope both publisher interfaces resolve to the same
            // SqlServerPublisher instance.
            services.AddScoped<DotNetCore.CAP.ICallbackPublisher>(provider => (SqlServerPublisher)provider.GetService<ICapPublisher>());

            //ICapTransaction
            services.RemoveAll<DotNetCore.CAP.CapTransactionBase>();
            services.AddScoped<DotNetCore.CAP.CapTransactionBase, DotNetCore.CAP.SqlServerCapTransaction>();
        }
    }
}
