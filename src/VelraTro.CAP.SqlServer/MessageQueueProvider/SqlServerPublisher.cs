using VelraTro.CAP.SqlServer.Abstractions;
using System;

namespace VelraTro.CAP.SqlServer
{
    /// <summary>Sql server publisher.</summary>
    public class SqlServerPublisher : SqlServerPublisherBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SqlServerPublisher"/> class.
        /// </summary>
        /// <param name="provider">The provider.</param>
        public SqlServerPublisher(IServiceProvider provider) : base(provider) { }
    }
}
