/*
 * Specializes CmdTraceBase for the SMTPMax service type; Clone returns a fresh instance.
 */
namespace DataMaxNet.Commands {
	internal class CmdSMTPTrace : CmdTraceBase {
		public CmdSMTPTrace() : base(ServiceType.SMTPMax) { }

		#region UserCommand implementation
		protected override UserCommand Clone() {
			return new CmdSMTPTrace();
		}
		#endregion
	}
}
