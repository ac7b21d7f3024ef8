namespace DataMaxNet.Commands {
	/// <summary>
	/// Summary description for CmdIMAPConnects.
	/// </summary>
	internal class CmdIMAPConnects : CmdConnectBase {
		/// <summary>
		/// Connection listing for IMAPMax; all logic is in CmdConnectBase.
		/// </summary>
		public CmdIMAPConnects()
			:
			base(ServiceType.IMAPMax) {
		}
		protected override UserCommand Clone() {
			return new CmdIMAPConnects();
		}
	}
}
