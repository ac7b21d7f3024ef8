/*
 * Handles an IMAP login check. Execute parses seven fields into instance state and queues Process.
 * Process passes them to the inherited Authorize and then ends the command. A parse failure naks
 * and ends the command at once.
 */
using System;

namespace DataMaxNet.Commands {
	/// <summary>
	/// Summary description for CmdIMAPAuthentication.
	/// </summary>
	internal class CmdIMAPAuthentication : CmdAuthBase {
		private string _localPart, _domainName, _password, _timeStamp, _hostName;
		private int _lastIP, _defaultDomain;

		protected override UserCommand Clone() {
			return new CmdIMAPAuthentication();
		}

		public override void Execute() {
			try {
				_localPart = GetStringNonBlank(0);
				_domainName = GetString(1);
				_defaultDomain = GetInt(2);
				// The password must be non-blank here. The POP variant accepts a blank one.
				_password = GetStringNonBlank(3);
				_timeStamp = GetString(4);
				_hostName = GetStringNonBlank(5);
				_lastIP = GetIP(6);
				DBPool.QueueWork(new DBPool.DataOperation(Process));
			} catch (Exception x) {
				Nak(x.Message);
				EndCommand();
			}
		}

		private void Process(System.Data.SqlClient.SqlConnection sql) {
			Authorize(sql, _localPart, _domainName, _defaultDomain, _password, _timeStamp, _lastIP, _hostName);
			EndCommand();
		}
	}
}
