using System;

namespace DataMaxNet.Commands {
	/// <summary>
	/// Base for commands that start tracing one of the services.
	/// </summary>
	internal abstract class CmdTraceBase : NormalCommand {
		private ServiceType _svcType;

		public CmdTraceBase(ServiceType t) {
			_svcType = t;
		}

		/// <summary>
		/// Fields are a nonblank name and an integer level; any parse or start error is sent as a
		/// Nak.
		/// </summary>
		public override void Execute() {
			try {
				string name = GetStringNonBlank(0);
				int level = GetInt(1);
				Parent.StartTracing(_svcType, name, level);
			} catch (Exception x) {
				Nak(x.Message);
			}
			EndCommand();
		}
	}
}
