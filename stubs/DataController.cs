// Stand-in for the WELVANIX.Data library, which no registry serves: the named connection strings of the
// program's config file, the first one listed being the default.
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace WELVANIX.Data
{
    public class Connection
    {
        public string Name { get; set; }
        public string ConnectString { get; set; }
    }

    public class ConnectionProfile
    {
        public Dictionary<string, Connection> Connections { get; set; }
    }

    public static class DataController
    {
        private static readonly List<Connection> Listed = ConfigurationManager.ConnectionStrings
            .Cast<ConnectionStringSettings>()
            .Where(c => c.ElementInformation.Source != null) // the program's own, not the machine's
            .Select(c => new Connection { Name = c.Name, ConnectString = c.ConnectionString })
            .ToList();

        public static ConnectionProfile ConnectionProfile { get; } = new ConnectionProfile { Connections = Listed.ToDictionary(c => c.Name) };

        public static Connection DefaultConnection => Listed[0];
    }
}
