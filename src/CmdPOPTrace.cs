namespace DataMaxNet.Commands {
	/// <summary>
	/// Summary description for CmdPOPTrace.
	/// </summary>
	internal class CmdPOPTrace : CmdTraceBase {
		/// <summary>
		/// Starts tracing for POPMax through CmdTraceBase.
		/// </summary>
		public CmdPOPTrace() : base(ServiceType.POPMax) {
		}

		protected override UserCommand Clone() {
			return new CmdPOPTrace();
		}
	}
}
