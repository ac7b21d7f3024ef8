namespace DataMaxNet.Commands {
	/// <summary>
	/// Summary description for CmdPOPConnects.
	/// </summary>
	internal class CmdPOPConnects : CmdConnectBase {
		/// <summary>
		/// Connection listing for POPMax; logic lives in CmdConnectBase.
		/// </summary>
		public CmdPOPConnects() : base(ServiceType.POPMax) {
		}

		protected override UserCommand Clone() {
			return new CmdPOPConnects();
		}
	}
}
