/*
 * Integration tests that drive ClSmoAccess against a live server, plus a second class that feeds
 * it service state files instead. NewSmo fills in the instance and credentials, Connect also calls
 * ConnectServer and then picks a database, and Run executes setup or cleanup SQL from
 * information_schema. Every database or login a test creates is dropped in a finally block with IF
 * EXISTS, so cleanup still succeeds when creation failed. ServiceFolderTests sets the process-wide
 * SMO_SERVICES variable to a fresh temporary folder for each test and clears it again in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.Management.Common;
using SmoAccess;
using Xunit;

namespace Backend.Tests
{
	// ClSmoAccess against the MariaDB server that .ci/run starts, with the README's login.
	public class SmoAccessTests
	{
		private static ClSmoAccess NewSmo(string login, string password)
		{
			ClSmoAccess smo = new ClSmoAccess();
			smo.InstanceName = @"localhost\SQLEXPRESS";
			smo.Login = login;
			smo.Password = password;
			return smo;
		}

		/// <summary>
		/// The database name is set only after ConnectServer has succeeded, so a failed login
		/// throws before any database is chosen.
		/// </summary>
		private static ClSmoAccess Connect(string database, string login = "backend", string password = "backend")
		{
			ClSmoAccess smo = NewSmo(login, password);
			smo.ConnectServer();
			smo.DatabaseName = database;
			return smo;
		}

		private static void Run(string sql)
		{
			// information_schema always exists, so Run works before the test database is created
			// and after it is dropped.
			ClSmoAccess smo = Connect("information_schema");
			smo.ExecuteNonQuery(smo.AddQuery(sql));
		}

		[Fact]
		public void ConnectServer_ReturnsVersionOrThrowsOnWrongPassword()
		{
			ClSmoAccess smo = NewSmo("backend", "backend");
			string version = smo.ConnectServer();
			// The version string must begin with the major number and a dot, so a version such as
			// 10.x gives VersionMajor 10.
			Assert.StartsWith(smo.VersionMajor + ".", version);
			Assert.True(smo.VersionMajor > 0);
			Assert.Throws<ConnectionFailureException>(() => Connect("information_schema", "backend", "wrong"));
		}

		[Fact]
		public void AddLogin_NewLoginCanConnect()
		{
			ClSmoAccess smo = Connect("information_schema");
			// A login containing ] and a password containing ' check that AddLogin handles quoting
			// characters; it returns 0 on success.
			smo.AdLogin = "smo_test]login";
			smo.AdPassword = "pa'ss";
			try {
				Assert.Equal(0, smo.AddLogin());
				Assert.True(Connect("information_schema", "smo_test]login", "pa'ss").VersionMajor > 0);
			}
			finally {
				Run("DROP USER IF EXISTS 'smo_test]login'");
			}
		}

		[Fact]
		public void Queries_RunAndReadResults()
		{
			Run("CREATE DATABASE smo_test_query");
			try {
				ClSmoAccess smo = Connect("smo_test_query");
				smo.ExecuteNonQuery(smo.AddQuery("CREATE TABLE item (id INT, name VARCHAR(20))"));
				smo.ExecuteNonQuery(smo.AddQuery("INSERT INTO item VALUES (1, 'one'), (2, 'two')"));
				Assert.True(smo.ExecuteWithResults(smo.AddQuery("SELECT id, name FROM item ORDER BY id")));
				Assert.Equal(2, smo.GetColumnNumber());
				// The first index is the row and the second the column: row 1 is (2, 'two'), so
				// column 1 gives "two" and column 0 gives 2.
				Assert.Equal("two", smo.GetColumnString(1, 1));
				Assert.Equal(2, smo.GetColumnLong(1, 0));
			}
			finally {
				Run("DROP DATABASE IF EXISTS smo_test_query");
			}
		}

		[Fact]
		public void UpdateDBCmpLv_OnlyRaises()
		{
			Run("CREATE DATABASE smo_test_level");
			try {
				// A fresh database is raised to 110 and returns 0; asking again for the same level
				// or a lower one returns 1 and changes nothing, and a missing database returns -1.
				Assert.Equal(0, Connect("smo_test_level").UpdateDBCmpLv(110));
				Assert.Equal(1, Connect("smo_test_level").UpdateDBCmpLv(110));
				Assert.Equal(1, Connect("smo_test_level").UpdateDBCmpLv(90));
				Assert.Equal(-1, Connect("smo_test_missing").UpdateDBCmpLv(110));
			}
			finally {
				Run("DROP DATABASE IF EXISTS smo_test_level");
			}
		}

		[Fact]
		public void DropDatabase_RemovesDatabase()
		{
			Run("CREATE DATABASE smo_test_drop");
			Assert.True(Connect("smo_test_drop").DropDatabase());
			ClSmoAccess smo = Connect("information_schema");
			smo.ExecuteWithResults(smo.AddQuery("SHOW DATABASES"));
			// SHOW DATABASES returns one name per row in column 0, and GetColumnNumber serves here
			// as the count of rows to walk.
			Assert.DoesNotContain("smo_test_drop", Enumerable.Range(0, smo.GetColumnNumber()).Select(i => smo.GetColumnString(i, 0)));
		}
	}

	// Tests that point SMO_SERVICES at a folder of their own, one at a time.
	public class ServiceFolderTests : IDisposable
	{
		private readonly string l_folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

		public ServiceFolderTests()
		{
			// The variable is process-wide, so it is set per test in the constructor and cleared
			// in Dispose.
			Environment.SetEnvironmentVariable("SMO_SERVICES", l_folder);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("SMO_SERVICES", null);
			Directory.Delete(l_folder, true);
		}

		[Theory]
		[InlineData("Running", 0, "Running")]
		[InlineData("Paused", 0, "Running")]
		[InlineData("Unknown", -2, "Unknown")]
		public void IsServiceRunning_ResumesPausedAndRejectsUnknown(string state, int expected, string after)
		{
			// The named instance SQLEXPRESS maps to the service file MSSQL$SQLEXPRESS.
			string path = Path.Combine(l_folder, "MSSQL$SQLEXPRESS");
			File.WriteAllText(path, state);
			ClSmoAccess smo = new ClSmoAccess();
			smo.ServiceName = "SQLEXPRESS";
			Assert.Equal(expected, smo.IsServiceRunning());
			// A paused service is resumed and its file rewritten to Running, while an unknown
			// state returns -2 and leaves the file alone.
			Assert.Equal(after, File.ReadAllText(path));
		}

		[Fact]
		public void UpdateAvailableSQLServers_ListsNamedAndDefaultInstances()
		{
			// W3SVC is not an SQL service, so only two servers are listed: MSSQLSERVER as the bare
			// machine name and MSSQL$SQLEXPRESS as machine\SQLEXPRESS.
			File.WriteAllText(Path.Combine(l_folder, "MSSQL$SQLEXPRESS"), "Running");
			File.WriteAllText(Path.Combine(l_folder, "MSSQLSERVER"), "Stopped");
			File.WriteAllText(Path.Combine(l_folder, "W3SVC"), "Running");
			ClSmoAccess smo = new ClSmoAccess();
			Assert.True(smo.UpdateAvailableSQLServers());
			Assert.Equal(2, smo.GetAvailableSQLServerNumber());
			string[] names = { smo.GetAvailableSQLServerName(0), smo.GetAvailableSQLServerName(1) };
			// Sorting the names makes the check independent of the order in which the service
			// files are listed.
			Assert.Equal(new[] { Environment.MachineName, Environment.MachineName + @"\SQLEXPRESS" }, names.OrderBy(n => n));
		}
	}
}
