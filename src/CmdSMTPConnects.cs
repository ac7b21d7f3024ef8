/*
 * Specializes CmdConnectBase for the SMTPMax service type; Clone returns a fresh instance.
 */
namespace DataMaxNet.Commands {
	internal class CmdSMTPConnects : CmdConnectBase {
		public CmdSMTPConnects() : base(ServiceType.SMTPMax) { }

		#region UserCommand implementation
		protected override UserCommand Clone() {
			return new CmdSMTPConnects();
		}
		#endregion
	}
}
