// Stand-in for SMO (Microsoft.SqlServer.Management.Common) on a machine without SQL Server:
// the SQL goes to the MariaDB server on HOST of HOST\INSTANCE, port 3306, through MySqlConnector.
using System;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Microsoft.SqlServer.Management.Common
{
	public class ServerConnection
	{
		public string ServerInstance { get; set; }
		public bool LoginSecure { get; set; }
		public string Login { get; set; }
		public string Password { get; set; }

		// CREATE LOGIN [name] WITH PASSWORD = N'pw' and sp_addsrvrolemember N'name', 'sysadmin'
		private static readonly Regex l_createLogin = new Regex(@"^CREATE LOGIN \[((?:[^\]]|\]\])*)\] WITH PASSWORD = N'((?:[^']|'')*)'$");
		private static readonly Regex l_addSysadmin = new Regex(@"^sp_addsrvrolemember N'((?:[^']|'')*)', 'sysadmin'$");

		// Opens a connection to the server, in the given database where one is named.
		internal MySqlConnection Open(string database)
		{
			MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();
			builder.Server = (ServerInstance ?? string.Empty).Split('\\')[0];
			builder.Port = 3306;
			builder.UserID = Login;
			builder.Password = Password;
			builder.Database = database ?? string.Empty;
			MySqlConnection con = new MySqlConnection(builder.ConnectionString);
			try {
				con.Open();
			}
			catch (MySqlException e) {
				con.Dispose();
				throw new ConnectionFailureException("Failed to connect to server " + ServerInstance + ".", e);
			}
			return con;
		}

		// Runs sql in the given database; the parameters are name and value pairs.
		internal object Execute(string database, string sql, bool scalar, params object[] parameters)
		{
			using (MySqlConnection con = Open(database))
			using (MySqlCommand cmd = new MySqlCommand(sql, con)) {
				for (int i = 0; i < parameters.Length; i += 2) {
					cmd.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
				}
				return scalar ? cmd.ExecuteScalar() : cmd.ExecuteNonQuery();
			}
		}

		public int ExecuteNonQuery(string sqlCommand)
		{
			Match m = l_createLogin.Match(sqlCommand);
			if (m.Success) {
				return (int)Execute(null, "CREATE USER @name IDENTIFIED BY @pw", false,
					"@name", m.Groups[1].Value.Replace("]]", "]"), "@pw", m.Groups[2].Value.Replace("''", "'"));
			}
			m = l_addSysadmin.Match(sqlCommand);
			if (m.Success) {
				return (int)Execute(null, "GRANT ALL PRIVILEGES ON *.* TO @name WITH GRANT OPTION", false,
					"@name", m.Groups[1].Value.Replace("''", "'"));
			}
			return (int)Execute(null, sqlCommand, false);
		}
	}

	public class ConnectionFailureException : Exception
	{
		public ConnectionFailureException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
