// Stand-in for Windows' service manager, which can't run on Linux: a table of services kept in the
// program's memory, each Stopped until started. Only the members that the local service commands
// call.
using System.Collections.Generic;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		StartPending = 2,
		Running = 4,
		Paused = 7,
	}

	public class ServiceController
	{
		private static Dictionary<string, ServiceControllerStatus> _states = new Dictionary<string, ServiceControllerStatus>();
		private string _name;

		public ServiceController(string name)
		{
			_name = name;
		}

		public ServiceControllerStatus Status
		{
			get
			{
				lock (_states)
				{
					ServiceControllerStatus status;
					return _states.TryGetValue(_name, out status) ? status : ServiceControllerStatus.Stopped;
				}
			}
		}

		public bool CanStop
		{
			get { return Status == ServiceControllerStatus.Running; }
		}

		public void Start()
		{
			lock (_states)
			{
				_states[_name] = ServiceControllerStatus.Running;
			}
		}

		public void Stop()
		{
			lock (_states)
			{
				_states[_name] = ServiceControllerStatus.Stopped;
			}
		}
	}
}
