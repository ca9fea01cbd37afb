// Stand-in for DotNetCore.CAP 2.x and DotNetCore.CAP.SqlServer 2.x (not served by NuGet): options and the loading step, only what the plug-in calls.
using System;
using System.Collections.Generic;
using DotNetCore.CAP;
using DotNetCore.CAP.SqlServer.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace DotNetCore.CAP
{
    public interface ICapOptionsExtension
    {
        void AddServices(IServiceCollection services);
    }

    public class CapOptions
    {
        public string Version { get; set; } = "v1";

        public int FailedRetryCount { get; set; } = 50;

        public IList<ICapOptionsExtension> Extensions { get; } = new List<ICapOptionsExtension>();

        public void RegisterExtension(ICapOptionsExtension extension)
        {
            Extensions.Add(extension);
        }
    }

    public class EFOptions
    {
        public string Schema { get; set; } = "Cap";
    }

    public class SqlServerOptions : EFOptions
    {
        public string ConnectionString { get; set; }
    }

    internal class SqlServerCapOptionsExtension : ICapOptionsExtension
    {
        private readonly Action<IServiceCollection> _configure;

        public SqlServerCapOptionsExtension(Action<IServiceCollection> configure)
        {
            _configure = configure;
        }

        /// <summary>
        /// Registers only the diagnostic observer and the options action, while the real SQL Server
        /// extension also registers CAP's SQL Server storage, storage connection and publishers.
        /// </summary>
        public void AddServices(IServiceCollection services)
        {
            services.AddSingleton<DiagnosticProcessorObserver>();
            _configure(services);
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class CapServiceCollectionExtensions
    {
        /// <summary>
        /// Stores the options and runs each extension's AddServices, whereas the real AddCap also
        /// registers CAP's own core services such as its publisher and bootstrapper.
        /// </summary>
        public static IServiceCollection AddCap(this IServiceCollection services, Action<CapOptions> setupAction)
        {
            var options = new CapOptions();
            setupAction(options);
            services.AddSingleton(Microsoft.Extensions.Options.Options.Create(options));
            foreach (var extension in options.Extensions)
            {
                extension.AddServices(services);
            }
            return services;
        }

        public static CapOptions UseSqlServer(this CapOptions options, Action<SqlServerOptions> configure)
        {
            options.RegisterExtension(new SqlServerCapOptionsExtension(services => services.Configure(configure)));
            return options;
        }

        public static CapOptions UseEntityFramework<TContext>(this CapOptions options, Action<EFOptions> configure) where TContext : DbContext
        {
            options.RegisterExtension(new SqlServerCapOptionsExtension(services =>
                services.AddOptions<SqlServerOptions>().Configure<IServiceProvider>((sqlServerOptions, provider) =>
                {
                    configure(sqlServerOptions);
                    using (var scope = provider.CreateScope())
                    {
                        sqlServerOptions.ConnectionString = scope.ServiceProvider.GetRequiredService<TContext>().Database.GetDbConnection().ConnectionString;
                    }
                })));
            return options;
        }
    }
}
