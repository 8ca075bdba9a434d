// Stand-in for SMO's WMI part (Microsoft.SqlServer.Management.Smo.Wmi) on a machine without
// Windows services: the folder that SMO_SERVICES names holds one file a service, named as the
// service (MSSQL$SQLEXPRESS), whose text is the name of its state (Running, Stopped, Paused, ...).
using System;
using System.IO;

namespace Microsoft.SqlServer.Management.Smo.Wmi
{
	public enum ServiceState { Stopped, StartPending, StopPending, Running, ContinuePending, PausePending, Paused, Unknown }

	public class ManagedComputer
	{
		public ServiceCollection Services { get; } = new ServiceCollection();

		internal static string Folder
		{
			get { return Environment.GetEnvironmentVariable("SMO_SERVICES"); }
		}
	}

	public class ServiceCollection
	{
		// The service of that name, or null where there is none.
		public Service this[string name]
		{
			get {
				string path = Path.Combine(ManagedComputer.Folder, name);
				return File.Exists(path) ? new Service(path) : null;
			}
		}
	}

	public class Service
	{
		private readonly string l_path;

		internal Service(string path)
		{
			l_path = path;
			Refresh();
		}

		public ServiceState ServiceState { get; private set; }

		public void Refresh()
		{
			ServiceState state;
			ServiceState = Enum.TryParse(File.ReadAllText(l_path).Trim(), out state) ? state : ServiceState.Unknown;
		}

		public void Start()
		{
			File.WriteAllText(l_path, ServiceState.Running.ToString());
		}

		public void Resume()
		{
			Start();
		}

		public void Stop()
		{
			File.WriteAllText(l_path, ServiceState.Stopped.ToString());
		}
	}
}
