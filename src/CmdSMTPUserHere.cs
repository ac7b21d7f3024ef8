/*
 * Passes true to CmdSMTPUserBase, so Execute adds a user and reports a connect.
 */
namespace DataMaxNet.Commands {
	internal class CmdSMTPUserHere : CmdSMTPUserBase {
		public CmdSMTPUserHere() : base(true) { }

		#region UserCommand implementation

		protected override UserCommand Clone() {
			return new CmdSMTPUserHere();
		}

		#endregion
	}
}
