namespace DataMaxNet.Commands {
	/// <summary>
	/// Summary description for CmdIMAPTrace.
	/// </summary>
	internal class CmdIMAPTrace : CmdTraceBase {
		/// <summary>
		/// Starts tracing for IMAPMax through CmdTraceBase.
		/// </summary>
		public CmdIMAPTrace()
			:
			base(ServiceType.IMAPMax) {
		}

		protected override UserCommand Clone() {
			return new CmdIMAPTrace();
		}
	}
}
