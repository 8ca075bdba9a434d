/*
 * Runs ServiceOp.exe as a child process under mono, giving each test its own temporary folder
 * through SMO_SERVICES, where a service is a file named after it that holds its state text.
 * Service seeds that file and backdates it, and Run passes type, operation and instance path, then
 * returns the exit code once the process ends. Each test then reads the file back to see what the
 * tool did. Dispose deletes the folder with everything in it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Backend.Tests
{
	// ServiceOp.exe as the launching application starts it: under mono, with a services folder of its own.
	public class ServiceOpTests : IDisposable
	{
		/// <summary>
		/// A new Guid-named folder is made for every test instance, so tests never see one
		/// another's service files.
		/// </summary>
		private readonly string l_folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

		public void Dispose()
		{
			Directory.Delete(l_folder, true);
		}

		private string Service(string state)
		{
			string path = Path.Combine(l_folder, "MSSQL$SQLEXPRESS");
			File.WriteAllText(path, state);
			// Backdating by an hour lets the restart test prove the file was rewritten, because
			// its write time must then fall within the last minute.
			File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-1));
			return path;
		}

		// Mono splits the arguments as a shell would, so the path is quoted to keep its backslashes.
		private int Run(string type, string operation, string path)
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", "ServiceOp.exe " + type + " " + operation + " \"" + path + "\"");
			// The relative ServiceOp.exe name resolves against this directory, which is where the
			// test assembly runs from.
			info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
			info.UseShellExecute = false;
			info.EnvironmentVariables["SMO_SERVICES"] = l_folder;
			using (Process process = Process.Start(info)) {
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		[Fact]
		public void Start_StartsStoppedService()
		{
			string path = Service("Stopped");
			Assert.Equal(0, Run("sql", "start", @"localhost\SQLEXPRESS"));
			Assert.Equal("Running", File.ReadAllText(path));
		}

		[Fact]
		public void Restart_StopsAndStartsRunningService()
		{
			string path = Service("Running");
			Assert.Equal(0, Run("sql", "restart", @"localhost\SQLEXPRESS"));
			Assert.Equal("Running", File.ReadAllText(path));
			Assert.True(File.GetLastWriteTimeUtc(path) > DateTime.UtcNow.AddMinutes(-1));
		}

		/// <summary>
		/// These cases cover an unknown type, the unsupported stop operation, a path with no
		/// instance, a path with an extra segment, and an instance with no service file; in each,
		/// the file must stay Stopped.
		/// </summary>
		[Theory]
		[InlineData("db", "start", @"localhost\SQLEXPRESS")]
		[InlineData("sql", "stop", @"localhost\SQLEXPRESS")]
		[InlineData("sql", "start", @"localhost")]
		[InlineData("sql", "start", @"localhost\SQLEXPRESS\X")]
		[InlineData("sql", "start", @"localhost\OTHER")]
		public void BadInput_Exits1(string type, string operation, string servicePath)
		{
			string path = Service("Stopped");
			Assert.Equal(1, Run(type, operation, servicePath));
			Assert.Equal("Stopped", File.ReadAllText(path));
		}
	}
}
