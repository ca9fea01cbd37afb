using System;
using DotNetCore.CAP;
using VelraTro.CAP.SqlServer;
using Microsoft.EntityFrameworkCore;

namespace Microsoft.Extensions.DependencyInjection
{
    /// <summary>
    /// MS dependency injection extensions.
    /// </summary>
    public static partial class CapOptionsExtensions
    {
        /// <summary>
        /// Configure SQL Server connection string.
        /// </summary>
        /// <param name="options">CAP global options</param>
        /// <param name="connectionString">Connection string</param>
        /// <returns>CAP global options</returns>
        public static CapOptions UseCapSqlServer(this CapOptions options, string connectionString)
        {
            // Delegates to the Action overload, so both overloads register the same extension.
            return options.UseCapSqlServer(opt =>
            {
                opt.ConnectionString = connectionString;
            });
        }

        /// <summary>
        /// Configure Entity Framework with default options.
        /// </summary>
        /// <param name="options">CAP global options</param>
        /// <typeparam name="TContext">TDbContext</typeparam>
        /// <returns>CAP global options</returns>
        public static CapOptions UseCapEntityFramework<TContext>(this CapOptions options) where TContext : DbContext
        {
            // An empty delegate keeps the EFOptions defaults.
            return options.UseCapEntityFramework<TContext>(opt => { });
        }

        /// <summary>
        /// Configure SQL Server options.
        /// </summary>
        /// <param name="options">CAP global options</param>
        /// <param name="configure">SQL Server options</param>
        /// <returns>CAP global options</returns>
        public static CapOptions UseCapSqlServer(this CapOptions options, Action<SqlServerOptions> configure)
        {
            // The base CAP call supplies SqlServerOptions. The extension registered next replaces
            // the storage, connection and publisher services with this project's types.
            options.UseSqlServer(configure);
            options.RegisterExtension(new SqlServerCapOptionsExtension());
            return options;
        }

        /// <summary>
        /// Configure Entity Framework options.
        /// </summary>
        /// <param name="options">CAP global options</param>
        /// <param name="configure">Entity Framework options</param>
        /// <typeparam name="TContext">TDbContext</typeparam>
        /// <returns>CAP global options</returns>
        public static CapOptions UseCapEntityFramework<TContext>(this CapOptions options, Action<EFOptions> configure) where TContext : DbContext
        {
            // Registers the same extension as UseCapSqlServer, so both paths end with the same
            // service replacements.
            options.UseEntityFramework<TContext>(configure);
            options.RegisterExtension(new SqlServerCapOptionsExtension());
            return options;
        }
    }
}
