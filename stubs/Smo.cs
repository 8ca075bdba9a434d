// Stand-in for SMO (Microsoft.SqlServer.Management.Smo) on a machine without SQL Server: a server
// is the MariaDB server that ServerConnection reaches, a database is a MariaDB database, and the
// instances on this machine are the services in the SMO_SERVICES folder (see Wmi.cs).
using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo.Wmi;
using MySqlConnector;

namespace Microsoft.SqlServer.Management.Smo
{
	public enum CompatibilityLevel { Version80 = 80, Version90 = 90, Version100 = 100, Version110 = 110 }

	public class Server
	{
		private Version l_version;

		public Server(ServerConnection serverConnection)
		{
			ConnectionContext = serverConnection;
			Databases = new DatabaseCollection(this);
			Information = new Information(this);
		}

		internal ServerConnection ConnectionContext { get; }
		public DatabaseCollection Databases { get; }
		public Information Information { get; }

		public int VersionMajor
		{
			get { return Information.Version.Major; }
		}

		// The server's own version, "10.11.19-MariaDB-..." giving 10.11.19; reading it connects.
		internal Version Version
		{
			get {
				if (l_version == null) {
					string text = (string)ConnectionContext.Execute(null, "SELECT VERSION()", true);
					l_version = new Version(Regex.Match(text, @"^\d+(\.\d+)+").Value);
				}
				return l_version;
			}
		}
	}

	public class Information
	{
		private readonly Server l_server;

		internal Information(Server server)
		{
			l_server = server;
		}

		public Version Version
		{
			get { return l_server.Version; }
		}
	}

	public class DatabaseCollection
	{
		private readonly Server l_server;

		internal DatabaseCollection(Server server)
		{
			l_server = server;
		}

		// The database of that name, or null where there is none.
		public Database this[string name]
		{
			get {
				object comment = l_server.ConnectionContext.Execute(null,
					"SELECT SCHEMA_COMMENT FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = @name", true, "@name", name);
				return comment == null ? null : new Database(l_server, name, (string)comment);
			}
		}
	}

	public class Database
	{
		private readonly Server l_server;
		private readonly string l_name;

		// The level is kept as the database's schema comment; one that never had one reports the
		// level of the server's major version.
		internal Database(Server server, string name, string comment)
		{
			int level;
			l_server = server;
			l_name = name;
			CompatibilityLevel = (CompatibilityLevel)(int.TryParse(comment, out level) ? level : server.VersionMajor * 10);
		}

		public CompatibilityLevel CompatibilityLevel { get; set; }

		public void Alter()
		{
			l_server.ConnectionContext.Execute(null, "ALTER DATABASE " + Quoted + " COMMENT = @level", false,
				"@level", ((int)CompatibilityLevel).ToString());
		}

		public void Drop()
		{
			l_server.ConnectionContext.Execute(null, "DROP DATABASE " + Quoted, false);
		}

		public void ExecuteNonQuery(string sqlCommand)
		{
			l_server.ConnectionContext.Execute(l_name, sqlCommand, false);
		}

		public DataSet ExecuteWithResults(string sqlCommand)
		{
			DataSet ds = new DataSet();
			using (MySqlConnection con = l_server.ConnectionContext.Open(l_name))
			using (MySqlDataAdapter adapter = new MySqlDataAdapter(sqlCommand, con)) {
				adapter.Fill(ds);
			}
			return ds;
		}

		private string Quoted
		{
			get { return "`" + l_name.Replace("`", "``") + "`"; }
		}
	}

	public static class SmoApplication
	{
		// A row for each SQL Server service in the SMO_SERVICES folder: MSSQL$NAME is the instance
		// NAME of this machine, MSSQLSERVER its default instance.
		public static DataTable EnumAvailableSqlServers(bool localOnly)
		{
			DataTable table = new DataTable();
			table.Columns.Add("Server");
			table.Columns.Add("Instance");
			foreach (string path in Directory.GetFiles(ManagedComputer.Folder)) {
				string name = Path.GetFileName(path);
				if (name == "MSSQLSERVER" || name.StartsWith("MSSQL$")) {
					table.Rows.Add(Environment.MachineName, name == "MSSQLSERVER" ? string.Empty : name.Substring(6));
				}
			}
			return table;
		}
	}
}
