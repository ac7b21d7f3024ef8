/*
 * Runs one client connection of a line-oriented text protocol over a socket. Received bytes are
 * split at carriage returns into requests, each request's two-character code is looked up in a
 * shared table of command prototypes, and replies are turned into bytes and written one
 * asynchronous send at a time. Only one command runs per connection at a time; requests that
 * arrive meanwhile wait in a queue that EndCommand drains. A connection can also register as a
 * service host, counted in process-wide totals and holding mailbox locks in a static table, or it
 * can listen to such a host for trace events. Cleanup runs once from TerminateConnection and
 * releases the counts, the locks and the listener links.
 */
using System;
using System.Net.Sockets;
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.Security.Cryptography;

using DataMaxNet.Commands;

namespace DataMaxNet
{
	internal sealed class UserConnection
	{
		/// <summary>
		/// Size of the single receive buffer that every read reuses; a line longer than this spans
		/// several reads and is joined together in _currentString.
		/// </summary>
		const int DataBufferSize = 8192;
		
		// client connection
		Socket _port;
		// receive buffer
		byte[] _inBuff = new byte[DataBufferSize];
		// for handling recieving of line oriented commands
		string _currentString = null;
		// for keeping track of login status
		public bool LoggedIn = false;
		// send queuing
		Queue _outQueue = new Queue(4, 2);
		/// <summary>
		/// Set when a BeginSend is issued and cleared when SendDone finds the queue empty; while it
		/// is set, Send only enqueues, so at most one send is in flight and blocks leave in the
		/// order they were queued.
		/// </summary>
		bool _busySending = false;
		// should the connection be discarded when the current queue is flushed?
		public bool DisconnectWhenFlushed = false;

		// request identifier handling
		public bool _useIdentifier;
		/// <summary>
		/// Holds the nine-character tag taken from an '@' request, the '@' included; TagReply puts
		/// it in front of replies while _useIdentifier is set.
		/// </summary>
		public string _identifier;
		/// <summary>
		/// Host name given when the connection registers as a service; it appears in the connect
		/// and disconnect log lines.
		/// </summary>
		public string _hostName;

		public UserConnection(Socket s) {
			_port = s;
			try {
				// Starts the first receive; ReceiveDone posts each following one, so reading
				// continues as a chain. If this fails, the connection is torn down at once.
				_port.BeginReceive(_inBuff, 0, DataBufferSize, SocketFlags.None, _cbReceiveDone, this);
			} catch (System.Exception) {
				TerminateConnection();
			}
		}

		/// <summary>
		/// One delegate shared by all connections; the instance travels in AsyncState, and
		/// ProcessSendResults routes the completion back to it.
		/// </summary>
		private static AsyncCallback _AsyncSendCallback = new AsyncCallback(ProcessSendResults);

		/// <summary>
		/// Field separator for Split: the ASCII unit separator character 0x1F.
		/// </summary>
		private static char[] FS = new char[]{'\x1F'};

		/// <summary>
		/// The command now running, or null when idle; DoCommand queues requests while it is set,
		/// and EndCommand clears it.
		/// </summary>
		private DataMaxNet.Commands.UserCommand _currentCommand = null;
		/// <summary>
		/// Pending request lines. The queue is also the lock object that serializes DoCommand and
		/// EndCommand; because lock is reentrant for one thread, EndCommand can be entered on the
		/// same thread while DoCommand still holds it.
		/// </summary>
		private Queue _commandQueue = new Queue();
		/// <summary>
		/// Maps each two-character command code to a prototype instance; it is built once in the
		/// static constructor and read by every connection, and StartCommand clones the prototype
		/// for each request.
		/// </summary>
		private static Hashtable _CmdTable;

		private static AsyncCallback _cbReceiveDone = new AsyncCallback(_ReceiveDone);

		/// <summary>
		/// Static entry point for receive completions; it recovers the instance from AsyncState.
		/// </summary>
		private static void _ReceiveDone(IAsyncResult ar) {
			UserConnection uc = (UserConnection) ar.AsyncState;
			uc.ReceiveDone(ar);
		}

		/// <summary>
		/// Maps each byte to the char with the same code, so 0-255 become U+0000-U+00FF (ISO 8859-1
		/// decoding without an Encoding object); for example 0xE9 becomes 'é'.
		/// </summary>
		private string ISO8859_1(byte[] buffer, int start, int length) {
			StringBuilder sb = new StringBuilder(length);
			for (int i = 0; i < length; i++) {
				sb.Append((char)buffer[start++]);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Process incoming data, allows multiple commands/statements to arrive on each read operation.
		/// </summary>
		private void ReceiveDone(IAsyncResult ar) {
			try {
				// EndReceive returns 0 when the peer has closed its side, and that ends the
				// connection.
				int recv = _port.EndReceive(ar);
				if (recv == 0) {
					TerminateConnection();
					return;
				} else {
					int start;
					// ignore null newlines
					for (start = 0; start < recv && _inBuff[start] == '\n'; ++start) {}
					// Line feeds at the start of the buffer are dropped, so the LF of a CR LF pair
					// split across two reads is not taken as text.
					int i = start;
					while (i < recv) {
						if (_inBuff[i] == '\r') {
							// The bytes before the '\r' complete the line begun in earlier reads,
							// and the '\r' itself is left out; concatenation treats the initial
							// null as empty. Trace: for the buffer "\nAB\rCD", start is 1, at i=3
							// "AB" is run, then start becomes 4 and "CD" is kept for later.
							_currentString += ISO8859_1(_inBuff, start, i - start);
							++i;
							// If a command is already running, DoCommand may only queue this
							// request, so the loop keeps parsing either way.
							DoCommand(_currentString);
							_currentString = "";
							// eat null newlines
							for (; i < recv && _inBuff[i] == '\n'; ++i) {}
							start = i;
						} else {
							++i;
						}
					}
					// Trailing bytes with no '\r' are kept as the start of the next line, not run.
					if (i > start) {
						_currentString += ISO8859_1(_inBuff, start, i - start);
					}
				}
				try {
					// The next read is posted only after this buffer is fully parsed, because
					// every read fills the same _inBuff.
					_port.BeginReceive(_inBuff, 0, DataBufferSize, 0, _cbReceiveDone, this);
				} catch (System.Exception) {
					TerminateConnection();
					return;
				}
			} catch (ObjectDisposedException) {
				// A closed socket or a network error ends the connection; TerminateConnection runs
				// Cleanup only once, however many paths reach it.
				TerminateConnection();
			} catch (SocketException) {
				TerminateConnection();
			}
		}

		/// <summary>
		/// Codes are case-sensitive strings, so "1u" and "1U" are separate entries. Hashtable.Add
		/// throws on a duplicate key, which would fail this static constructor and leave the type
		/// unusable, so every code added must be new.
		/// </summary>
		static UserConnection() {
			_CmdTable = new Hashtable();
			_CmdTable.Add("00", new CmdLogin());
			_CmdTable.Add("0Q", new CmdQuit());
			_CmdTable.Add("10", new CmdGetRegistration());
			_CmdTable.Add("11", new CmdGetSystemInfo());
			_CmdTable.Add("31", new CmdSetPassword());
			_CmdTable.Add("1O", new CmdGetDNSOverrides());
			_CmdTable.Add("1$", new CmdAllSystemRules());
			_CmdTable.Add("1G", new CmdAllGlobalDomainBlocks());
			_CmdTable.Add("1U", new CmdAllUserBlocks());
			_CmdTable.Add("1u", new CmdAllGlobalUserBlocks());
			_CmdTable.Add("15", new CmdAllGlobalBlocks());
			_CmdTable.Add("16", new CmdAllORBS());
			_CmdTable.Add("32", new CmdSetSystemInfo());
			_CmdTable.Add("86", new CmdClearOrbs());
			_CmdTable.Add("26", new CmdAddOrb());
			_CmdTable.Add("8$", new CmdClearSystemRules());
			_CmdTable.Add("2$", new CmdAddSystemRule());
			_CmdTable.Add("85", new CmdClearGlobalBlocks());
			_CmdTable.Add("3O", new CmdSetDNSOverrides());
			_CmdTable.Add("13", new CmdAllDomainRecords());
			_CmdTable.Add("14", new CmdAllUsers());
			_CmdTable.Add("1&", new CmdAllDomainRules());
			_CmdTable.Add("8&", new CmdClearDomainRules());
			_CmdTable.Add("33", new CmdSetDomainRecord());
			_CmdTable.Add("2&", new CmdAddDomainRule());
			_CmdTable.Add("1d", new CmdAllDomainAlias());
			_CmdTable.Add("2d", new CmdAddDomainAlias());
			_CmdTable.Add("74", new CmdFindUser());
			_CmdTable.Add("1F", new CmdAllForwards());
			_CmdTable.Add("1A", new CmdAllAlias());
			_CmdTable.Add("1#", new CmdAllUserRules());
			_CmdTable.Add("6A", new CmdGetAlias());
			_CmdTable.Add("6a", new CmdGetAdminList());
			_CmdTable.Add("34", new CmdSetUser());
			_CmdTable.Add("3a", new CmdSetAdminList());
			_CmdTable.Add("8F", new CmdClearForwards());
			_CmdTable.Add("2F", new CmdAddForward());
			_CmdTable.Add("8A", new CmdClearAlias());
			_CmdTable.Add("2A", new CmdAddAlias());
			_CmdTable.Add("8#", new CmdClearUserRules());
			_CmdTable.Add("2#", new CmdAddUserRule());
			_CmdTable.Add("1I", new CmdAllIP());
			_CmdTable.Add("73", new CmdFindDomainRecord());
			_CmdTable.Add("2I", new CmdAddIP());
			_CmdTable.Add("2S", new CmdAddServicePort());
			_CmdTable.Add("1S", new CmdAllServicePort());
			_CmdTable.Add("1i", new CmdAllIPBlocks());
			_CmdTable.Add("1D", new CmdAllDomainBlocks());
			_CmdTable.Add("3I", new CmdSetIP());
			_CmdTable.Add("8i", new CmdClearIPBlocks());
			_CmdTable.Add("sV", new CmdSetVirusUpdateStatus());
			_CmdTable.Add("20", new CmdAddVersion());
			_CmdTable.Add("30", new CmdSetRegistration());
			_CmdTable.Add("43", new CmdDelDomainRecord());
			_CmdTable.Add("44", new CmdDelUser());
			_CmdTable.Add("27", new CmdAddSpamTrap());
			_CmdTable.Add("47", new CmdDelSpamTrap());
			_CmdTable.Add("17", new CmdAllSpamTraps());
			_CmdTable.Add("4A", new CmdDelAlias());
			_CmdTable.Add("4d", new CmdDelDomainAlias());
			_CmdTable.Add("6d", new CmdGetDomainAlias());
			_CmdTable.Add("4I", new CmdDelIP());
			_CmdTable.Add("6I", new CmdGetIP());
			_CmdTable.Add("4S", new CmdDelServicePort());
			_CmdTable.Add("2G", new CmdAddGlobalDomainBlock());
			_CmdTable.Add("4G", new CmdDelGlobalDomainBlock());
			_CmdTable.Add("2u", new CmdAddGlobalUserBlock());
			_CmdTable.Add("4u", new CmdDelGlobalUserBlock());
			_CmdTable.Add("2D", new CmdAddDomainBlock());
			_CmdTable.Add("4D", new CmdDelDomainBlock());
			_CmdTable.Add("2U", new CmdAddUserBlock());
			_CmdTable.Add("4U", new CmdDelUserBlock());
			_CmdTable.Add("9v", new CmdEnableUserVirusCheck());
			_CmdTable.Add("8v", new CmdDisableUserVirusCheck());
			_CmdTable.Add("2i", new CmdAddIPBlock());
			_CmdTable.Add("3S", new CmdSetServicePort());
			_CmdTable.Add("25", new CmdAddGlobalBlock());
			_CmdTable.Add("63", new CmdGetDomainRecord());
			_CmdTable.Add("VB", new CmdVerifyBannedIP());
			_CmdTable.Add("24", new CmdAddUser());
			_CmdTable.Add("64", new CmdGetUser());
			_CmdTable.Add("6S", new CmdGetServicePort());
			_CmdTable.Add("rQ", new CmdRequestCluster());
			_CmdTable.Add("23", new CmdAddDomainRecord());
			_CmdTable.Add("04", new CmdSetUserPassword());
			_CmdTable.Add("G1", new CmdFindPOPPorts());
			_CmdTable.Add("G2", new CmdFindIMAPPorts());
			_CmdTable.Add("G3", new CmdFindSMTPPorts());
			_CmdTable.Add("eD", new CmdETRNDomain());
			_CmdTable.Add("vF", new CmdVRFYUser());
			_CmdTable.Add("|M", new CmdLiveConnectSMTPMax());
			_CmdTable.Add("|P", new CmdLiveConnectPOPMax());
			_CmdTable.Add("|I", new CmdLiveConnectIMAPMax());
			_CmdTable.Add("|Q", new CmdLiveConnectQueueMax());
			_CmdTable.Add("pA", new CmdPOPAuthentication());
			_CmdTable.Add("pI", new CmdIMAPAuthentication());
			_CmdTable.Add("pS", new CmdSMTPAuthentication());
			_CmdTable.Add("cU", new CmdClearUser());
			_CmdTable.Add("||", new CmdAllServices());
			_CmdTable.Add("ss", new CmdGetStats());
			_CmdTable.Add("u%", new CmdUnlockUser());
			_CmdTable.Add("lB", new CmdLockBox());
			_CmdTable.Add("lM", new CmdMaintenanceLock());
			_CmdTable.Add("uM", new CmdMaintenanceUnlock());
			_CmdTable.Add("<0", new CmdIMAPConnects());
			_CmdTable.Add("<1", new CmdPOPConnects());
			_CmdTable.Add("<2", new CmdSMTPConnects());
			_CmdTable.Add("uB", new CmdUnlockBox());
			_CmdTable.Add("_0", new CmdIMAPTrace());
			_CmdTable.Add("_1", new CmdPOPTrace());
			_CmdTable.Add("_2", new CmdSMTPTrace());
			_CmdTable.Add("_3", new CmdQueueTrace());
			_CmdTable.Add("+2", new CmdSMTPUserHere());
			_CmdTable.Add("-2", new CmdSMTPUserGone());
			_CmdTable.Add("uL", new CmdUpdateUserLimits());
			_CmdTable.Add("sL", new CmdSetLimitWarning());
			_CmdTable.Add("ca", new CmdCheckDuplicateAddress());
			_CmdTable.Add("LS", new CmdGetLocalServices());
			_CmdTable.Add("TS", new CmdToggleLocalService());
			_CmdTable.Add("SS", new CmdStartAllServices());
			_CmdTable.Add("Ss", new CmdStopAllServices());
			_CmdTable.Add("uR", new CmdUserRules());
			_CmdTable.Add("mT", new CmdGetMailToStatus());
			_CmdTable.Add("mF", new CmdGetMailFromStatus());
			_CmdTable.Add("0r", new CmdQuickRecipient());
			_CmdTable.Add("::", new CmdCallHome());
			_CmdTable.Add("GC", new CmdGarbageCollect());
		}

        /// <summary>
        /// Starts a new command. If the command is executed immediately, it is finished synchronously.
        /// Otherwise, EndCommand must be called when the command is completed.
        /// </summary>
        private void StartCommand(UserCommand cmd, string[] fields)
        {
            // Clone gives this request its own instance, bound to this connection and its fields.
            // It is stored before Execute, so DoCommand sees a command running.
            _currentCommand = cmd.Clone(this, fields);
            _currentCommand.Execute();
        }

        /// <summary>
        /// Called when a command is finished.
        /// </summary>
        public void EndCommand()
        {
            string request = null;
            lock (_commandQueue)
            {
                // Reset so replies to later requests are not tagged with this request's
                // identifier.
                _useIdentifier = false;
                _currentCommand = null;
                if (_commandQueue.Count > 0)
                {
                    // Only one queued request is taken here; the loop below takes more only while
                    // each one finishes without leaving a command running.
                    request = (string)_commandQueue.Dequeue();
                }
            }
            while (request != null)
            {
                DoCommand(request);
                // a request that starts no command (a ping, an error) goes on to the next one
                lock (_commandQueue)
                {
                    request = (_currentCommand == null && _commandQueue.Count > 0) ? (string)_commandQueue.Dequeue() : null;
                }
            }
        }

        /// <summary>
        /// Start processing a command.
        /// </summary>
        private void DoCommand(string s)
        {
            // Empty lines, such as the one between two CRs in "\r\r", are ignored without a reply.
            if (s.Length == 0)
            {
                return;
            }
            if (s.Length == 1)
            {
                // A one-character line cannot hold a two-character code, so it is rejected with a
                // syntax Nak.
                Nak(Error.Syntax);
                return;
            }
            lock (_commandQueue)
            {
                if (_currentCommand != null)
                {
                    // there's a command processing, this will be executed when it's done...
                    _commandQueue.Enqueue(s);
                    return;
                }

                // Cleared here so the no-op, ping and trace paths below reply untagged.
                _useIdentifier = false;
                if (s == "()")
                {
                    // null op
                    return;
                }
                if (s[0] == '?')
                {
                    // echo the ping
                    Queue(s.Substring(1) + "\r\n");
                    return;
                }
                // A '.' line is a trace event that is relayed to listeners; no reply goes back to
                // the sender.
                if (s[0] == '.')
                {
                    ProcessTrace(s);
                    return;
                }
                // Split keeps empty fields: "AB\x1Fx\x1F" gives ["AB","x",""].
                string[] fields = s.Split(FS);
                if (fields[0].Length > 0 && fields[0][0] == '@')
                {
                    try
                    {
                        // Identified request
                        // for now, just copy the first 9 characters and remove the @xxxxxxx
                        _identifier = fields[0].Substring(0, 9);
                        fields[0] = fields[0].Substring(9);
                        _useIdentifier = true;
                    }
                    catch (System.Exception)
                    {
                        // Substring throws when the first field is shorter than nine characters;
                        // _useIdentifier is still false at that point, so this Nak goes out
                        // untagged. For example, "@12345678AB" gives the identifier "@12345678"
                        // and the code "AB".
                        Nak(Error.Syntax);
                        return;
                    }
                }
                else
                {
                    _useIdentifier = false;
                }
                try
                {
                    // The first two characters are the code, and the rest of the first field
                    // becomes field 0; a first field shorter than two characters throws and falls
                    // to the catch below.
                    string commandID = fields[0].Substring(0, 2);
                    fields[0] = fields[0].Substring(2);
                    // Only a line that is the bare code, such as "14", yields no fields; "14\x1F"
                    // splits into ["14",""] and so reaches the command as two empty fields.
                    if (fields.Length == 1 && fields[0].Length == 0)
                    {
                        // handle <request>\x1f or <request>
                        fields = new string[0];
                    }
                    UserCommand command = (UserCommand)_CmdTable[commandID];
                    // Unknown codes and commands refused by CanExecute get the same syntax Nak, so
                    // the client cannot tell the two cases apart.
                    if (command == null || !command.CanExecute(this))
                    {
                        Nak(Error.Syntax);
                        return;
                    }
                    StartCommand(command, fields);
                }
                catch (System.Exception)
                {
                    // Any exception from CanExecute or StartCommand, Execute included, is also
                    // answered with a syntax Nak.
                    Nak(Error.Syntax);
                }
            }
        }

		public void TagReply(string s) {
			// the tag and its line go out in one write, so that a close when flushed keeps the line
			Queue(_useIdentifier ? _identifier + s : s);
		}

        /// <summary>
        /// Send an ack response.
        /// </summary>
		public void Ack() {
			TagReply("Z\r\n");
		}
        /// <summary>
        /// Send an ack response with a numeric value.
        /// </summary>
		public void Ack(int id) {
			StringBuilder B = new StringBuilder(10);
			// For example, id 42 gives "Z42\r\n".
			B.AppendFormat("Z{0}\r\n", id);
			TagReply(B.ToString());
		}
        /// <summary>
        /// Send a nak response with an error code.
        /// </summary>
		public void Nak(Error code) {
			StringBuilder B = new StringBuilder(5);
			// The code is zero-padded to at least two digits, so code 5 gives "X05\r\n".
			B.AppendFormat("X{0:00}\r\n", (int)code);
			TagReply(B.ToString());
		}
        /// <summary>
        /// Send a nak response with a text value.
        /// </summary>
		public void Nak(string text) {
			StringBuilder B = new StringBuilder(text.Length + 5);
			// Text naks carry the fixed "XXX" prefix, so the text "busy" gives "XXXbusy\r\n".
			B.AppendFormat("XXX{0}\r\n", text);
			TagReply(B.ToString());
		}

        /// <summary>
        /// Send a warn response.
        /// </summary>
		public void Warn() {
			TagReply("W\r\n");
		}

		/// <summary>
		/// For example, 7 gives "W7\r\n".
		/// </summary>
		public void Warn(int id) {
			StringBuilder B = new StringBuilder(10);
			B.AppendFormat("W{0}\r\n", id);
			TagReply(B.ToString());
		}

        /// <summary>
        /// Encrypt a password. Always return a base-64 encoded fixed length string.
        /// </summary>
        public static string EncryptPassword(string text) {
            // only the first 50 characters count, as CmdSetPassword stores them
            if (text.Length > 50) {
                text = text.Substring(0, 50);
            }
            MD5CryptoServiceProvider CSP = new MD5CryptoServiceProvider();
            
            // Encoding.ASCII turns each character outside 0-127 into '?' before hashing.
            byte[] txt = Encoding.ASCII.GetBytes(text);
            byte[] hashValue = CSP.ComputeHash(txt);
            
            // could do it different ways, this way doesn't need unsafe.
            ToBase64Transform B64 = new ToBase64Transform();
            // The MD5 digest is 16 bytes. Five 3-byte blocks give 20 Base64 characters; the last
            // byte is then encoded as 4 characters ending in "==", and only the first two are
            // kept, for 22 characters with no padding.
            byte[] B64hash = new byte[22];
            int i;
            for (i = 0; i < 5; ++i) {
                B64.TransformBlock(hashValue, i*3, 3, B64hash, i*4);
            }
            byte[] final = B64.TransformFinalBlock(hashValue, 15, 1);
            B64hash[20] = final[0];
            B64hash[21] = final[1];
            return Encoding.ASCII.GetString(B64hash, 0, 22);
        }

		/// <summary>
		/// Under the type-wide lock, the check against DataMax.NumQueue and the increment happen
		/// together. When the limit is reached it returns false, and only _hostName has changed.
		/// </summary>
		public bool StartQueueMax(string hostName) {
			_hostName = hostName;
			int n;
			lock (typeof(UserConnection)) {
				if (_TotalQueue >= DataMax.NumQueue) {
					return false;
				}
				n = ++_TotalQueue;
			}
			_serviceType = ServiceType.QueueMax;
			int i = 0;
			// Each queue-service connection listed by DataMax gets its position and the new total;
			// with three listed and a total of 3 they receive "000\x1F3\r\n", "001\x1F3\r\n" and
			// "002\x1F3\r\n".
			foreach (UserConnection q in DataMax.GetServiceConnections(ServiceType.QueueMax))
			{
				q.QueueMaxUpdate(i++, n);
			}
			DataMax.Log("QueueMax connected", EventLogEntryType.SuccessAudit);
			return true;
		}

		/// <summary>
		/// Does nothing unless this connection is a queue-service connection.
		/// </summary>
		public void QueueMaxUpdate(int id, int queueCount) {
			if (_serviceType == ServiceType.QueueMax) {
				Queue("00" + id.ToString() + "\x1F" + queueCount.ToString() + "\r\n");
			}
		}

		private void Cleanup() {
			ServiceType previousType = _serviceType;
			// The type is cleared first, so this connection's own QueueMaxUpdate is skipped while
			// the others get the lowered total, and a later call finds None and releases nothing
			// again.
			_serviceType = ServiceType.None;
			if (previousType == ServiceType.QueueMax) {
				int n;
				lock (typeof(UserConnection)) {
					n = --_TotalQueue;
				}
				int i = 0;
				foreach (UserConnection q in DataMax.GetServiceConnections(ServiceType.QueueMax))
				{
					q.QueueMaxUpdate(i++, n);
				}
				DataMax.Log("QueueMax disconnected", EventLogEntryType.SuccessAudit);
			} else if (previousType == ServiceType.POPMax) {
				lock (typeof(UserConnection)) {
					--_TotalPOP;
				}
				lock (_BoxLock) {
					// Keys are collected first because a Hashtable cannot be changed while it is
					// being enumerated; then every mailbox lock held by this connection is
					// released.
					ArrayList R = new ArrayList(_BoxLock.Count);
					foreach (DictionaryEntry x in _BoxLock) {
						if (x.Value == this) {
							R.Add(x.Key);
						}
					}
					foreach (int i in R) {
						_BoxLock.Remove(i);
					}
				}
				DataMax.Log("POPMax(" + _hostName + ") disconnected", EventLogEntryType.SuccessAudit);
			} else if (previousType == ServiceType.IMAPMax) {
				lock (typeof(UserConnection)) {
					--_TotalIMAP;
				}
				lock (_BoxLock) {
					ArrayList R = new ArrayList(_BoxLock.Count);
					foreach (DictionaryEntry x in _BoxLock) {
						if (x.Value == this) {
							R.Add(x.Key);
						}
					}
					foreach (int i in R) {
						_BoxLock.Remove(i);
					}
				}
				DataMax.Log("IMAPMax(" + _hostName + ") disconnected", EventLogEntryType.SuccessAudit);
			} else if (previousType == ServiceType.SMTPMax) {
				lock (typeof(UserConnection)) {
					--_TotalSMTP;
				}
				DataMax.Log("SMTPMax(" + _hostName + ") disconnected", EventLogEntryType.SuccessAudit);
			}
			// Each listener tracing this host is told the host is gone, and it closes once its
			// output is flushed.
			lock (_rptConnection) {
				foreach (UserConnection c in _rptConnection)
				{
					c.ReportGone();
				}
			}
			// If this connection was itself a listener, it leaves its host's list, which makes the
			// host send a new combined mask.
			if (ReportHost != null) {
				ReportHost.UnReportConnections(this);
			}
		}

		/// <summary>
		/// Process-wide counts of registered service connections, guarded by
		/// lock(typeof(UserConnection)) and checked against the DataMax limits in the Start
		/// methods.
		/// </summary>
		private static int _TotalQueue = 0;
		private static int _TotalPOP = 0;
		private static int _TotalIMAP = 0;
		private static int _TotalSMTP = 0;

		private ServiceType _serviceType = ServiceType.None;
		public ServiceType SVCType {
			get { return _serviceType; }
		}
		/// <summary>
		/// Lets TerminateConnection run Cleanup and DataMax.Disconnected only once.
		/// </summary>
		private bool _needCleanup = true;

		/// <summary>
		/// Listener connections that receive this connection's trace events and user reports;
		/// guarded by locking the list itself.
		/// </summary>
		private ArrayList _rptConnection = new ArrayList();
		private int _usersConnected = 0;
		/// <summary>
		/// The host this connection listens to, or null.
		/// </summary>
		public UserConnection ReportHost = null;
		/// <summary>
		/// This connection's trace mask as a listener; SendTrace compares it against each event's
		/// flags.
		/// </summary>
		private int _wantEvents = 0;

		public int UsersConnected {
			get { return _usersConnected; }
		}

		/// <summary>
		/// Adds a listener without sending a new mask to this host, unlike ReportEvents.
		/// </summary>
		public void ReportConnections(UserConnection c) {
			lock (_rptConnection) {
				_rptConnection.Add(c);
			}
		}

		public void UnReportConnections(UserConnection c) {
			lock (_rptConnection) {
				_rptConnection.Remove(c);
			}
			UpdateService();
		}

		/// <summary>
		/// ORs the masks of all listeners and sends the result to this host as "|" plus eight hex
		/// digits; masks 1 and 4 give "|00000005\r\n", and with no listeners left it sends
		/// "|00000000\r\n".
		/// </summary>
		private void UpdateService() {
			uint mask = 0;
			lock (_rptConnection) {
				foreach (UserConnection c in _rptConnection) {
					mask |= (uint)(c._wantEvents);
				}
			}
			{
				StringBuilder B = new StringBuilder(11);
				B.AppendFormat("|{0:X8}\r\n", mask);
				Queue(B.ToString());
			}
		}

		/// <summary>
		/// Returns quietly when no connection of that type and host is found, so the caller is not
		/// told.
		/// </summary>
		public void StartTracing(ServiceType t, string host, int flags) {
			ReportHost = DataMax.GetServiceConnections(t, host);
			if (ReportHost == null) {
				return;
			}
			// Set before registering, because ReportEvents recomputes the host's mask from each
			// listener's _wantEvents.
			_wantEvents = flags;
			ReportHost.ReportEvents(this);
		}

		private void ReportEvents(UserConnection c) {
			lock (_rptConnection) {
				_rptConnection.Add(c);
			}
			UpdateService();
		}

		/// <summary>
		/// Drops the link to the host, so this connection's own Cleanup does not try to unregister
		/// from it, then closes after any pending output.
		/// </summary>
		private void ReportGone() {
			ReportHost = null;
			FlushClose();
		}

		/// <summary>
		/// Same reservation pattern as StartQueueMax, but it sends "00\r\n" only to this connection
		/// once registered.
		/// </summary>
		public bool StartPOPMax(string hostName) {
			_hostName = hostName;
			lock (typeof(UserConnection)) {
				if (_TotalPOP >= DataMax.NumPOP) {
					return false;
				}
				++_TotalPOP;
			}
			_serviceType = ServiceType.POPMax;
			DataMax.Log("POPMax(" + hostName + ") connected", EventLogEntryType.SuccessAudit);
			Queue("00\r\n");
			return true;
		}

		public bool StartSMTPMax(string hostName) {
			_hostName = hostName;
			lock (typeof(UserConnection)) {
				if (_TotalSMTP >= DataMax.NumSMTP) {
					return false;
				}
				++_TotalSMTP;
			}
			_serviceType = ServiceType.SMTPMax;
			DataMax.Log("SMTPMax(" + hostName + ") connected", EventLogEntryType.SuccessAudit);
			Queue("00\r\n");
			return true;
		}

		public bool StartIMAPMax(string hostName) {
			_hostName = hostName;
			lock (typeof(UserConnection)) {
				if (_TotalIMAP >= DataMax.NumIMAP) {
					return false;
				}
				++_TotalIMAP;
			}
			_serviceType = ServiceType.IMAPMax;
			DataMax.Log("IMAPMax(" + hostName + ") connected", EventLogEntryType.SuccessAudit);
			Queue("00\r\n");
			return true;
		}

		/// <summary>
		/// A plain increment with no lock.
		/// </summary>
		public void AddUser() {
			++_usersConnected;
		}

		/// <summary>
		/// The count never goes below zero; a drop at zero is ignored.
		/// </summary>
		public void DropUser() {
			if (_usersConnected > 0) {
				--_usersConnected;
			}
		}

		/// <summary>
		/// Static map from user ID to the connection holding that mailbox, shared by all
		/// connections and guarded by locking the table.
		/// </summary>
		private static Hashtable _BoxLock = new Hashtable();

		/// <summary>
		/// Returns false when any connection already holds the lock, this one included.
		/// </summary>
		public bool LockInBox(int userID) {
			lock (_BoxLock) {
				UserConnection current = (UserConnection)_BoxLock[userID];
				if (current == null) {
					_BoxLock.Add(userID, this);
					return true;
				} else {
					return false;
				}
			}
		}

		/// <summary>
		/// Releases the lock whichever connection holds it; an ID that is not held is ignored.
		/// </summary>
		public void UnlockInBox(int userID) {
			lock (_BoxLock) {
				UserConnection current = (UserConnection)_BoxLock[userID];
				if (current != null) {
					_BoxLock.Remove(userID);
				}
			}
		}

		public bool IsLocked(int userID) {
			lock (_BoxLock) {
				UserConnection current = (UserConnection)_BoxLock[userID];
				return current != null;
			}
		}

		// Terminate the connection immediately
		private void TerminateConnection() {
			// Locking the socket keeps two failing paths, such as receive and send, from shutting
			// down and cleaning up at the same time.
			lock (_port) {
				if (_port.Connected) {
					_port.Shutdown(SocketShutdown.Both);
				}
				_port.Close();
				if (_needCleanup) {
					_needCleanup = false;
					Cleanup();
					DataMax.Disconnected(this);
				}
			}
		}

        /// <summary>
        /// Called when asynchronous send completes, dequeues and sends the next chunk if needed.
        /// </summary>
		private void SendDone(IAsyncResult ar) {
			try {
				// we need to catch the exception here, to avoid the unhandled exception in OS thread exception
				_port.EndSend(ar);
				// Done under the queue lock, so Send cannot find _busySending set after the queue
				// has emptied and leave a block unsent.
				lock (_outQueue) {
					if (_outQueue.Count > 0) {
						byte[] data = (byte[])_outQueue.Dequeue();
						if (_port.Connected) {
							try {
								_port.BeginSend(data, 0, data.Length, 0, _AsyncSendCallback, this);
							} catch (SocketException e) {
								if (e.ErrorCode != (int)SocketError.Shutdown) {
									throw e;
								}
							}
						}
					} else {
						// The chain stops here; the next Send starts a new one.
						_busySending = false;
						if (DisconnectWhenFlushed) {
							TerminateConnection();
						}
					}
				}
			} catch (System.ObjectDisposedException) {

			} catch (SocketException) {
			}
		}

        /// <summary>
        /// Handle the asynchronous send response.
        /// </summary>
		private static void ProcessSendResults(IAsyncResult ar) {
			UserConnection uc = (UserConnection)ar.AsyncState;
			uc.SendDone(ar);
		}

        /// <summary>
        /// Queues data to be sent.
        /// </summary>
		public void Send(byte[] data) {
			// The first block goes out at once, and later ones wait in _outQueue until SendDone
			// picks them up, so output order follows call order.
			lock (_outQueue) {
				if (_busySending) {
					// currently busy sending, queue
					_outQueue.Enqueue(data);
				} else {
					_busySending = true;
					if (_port.Connected) {
						try {
							_port.BeginSend(data, 0, data.Length, 0, _AsyncSendCallback, this);
						} catch (SocketException) {
						}
					}
				}
			}
		}

		/// <summary>
		/// Keeps the low byte of each char, the reverse of the byte-to-char decoding; a char above
		/// U+00FF loses its high byte, so U+0141 becomes 0x41.
		/// </summary>
		private byte[] ISO8859_1(string s) {
			int n = s.Length;
			byte[] data = new byte[n];
			for (int i = 0; i < n; ++i) {
				data[i] = (byte)s[i];
			}
			return data;
		}

		public void Queue(string s) {
			Send(ISO8859_1(s));
		}

		/// <summary>
		/// Closes at once when nothing is pending; otherwise it sets DisconnectWhenFlushed so
		/// SendDone ends the connection after the last block.
		/// </summary>
		public void FlushClose() {
			lock (_outQueue) {
				if (_busySending || _outQueue.Count > 0) {
					// will close when flushed...
					DisconnectWhenFlushed = true;
				} else {
					_port.Shutdown(SocketShutdown.Both);
					_port.Close();
				}
			}
		}

		#region "Command processing"

		/// <summary>
		/// Parses ".&lt;code&gt;&lt;digits&gt;\x1F&lt;text&gt;"; n starts at 2 to skip the dot and
		/// the one-character code. For ".A12\x1Fhello", flags is 12 and each listener gets code "A"
		/// and text "hello". No digits give flags 0, and a line with no separator is dropped
		/// silently.
		/// </summary>
		private void ProcessTrace(string text) {
			int n = 2;
			int flags = 0;
			while (n < text.Length && Char.IsDigit(text, n)) {
				flags = flags * 10 + text[n] - '0';
				++n;
			}
			if (n >= text.Length || text[n++] != '\x1f') {
				return;
			}
			lock (_rptConnection) {
				foreach (UserConnection c in _rptConnection)
				{
					c.SendTrace(flags, text.Substring(1, 1), text.Substring(n));
				}
			}
		}

		/// <summary>
		/// Sends only when the event flags share a bit with this listener's mask: flags 12 against
		/// mask 4 match and send ".Ahello\r\n", while against mask 1 nothing is sent.
		/// </summary>
		private void SendTrace(int flags, string code, string text) {
			if ((_wantEvents & flags) != 0) {
				Queue("." + code + text + "\r\n");
			}
		}

		/// <summary>
		/// Builds one record that starts with the marker character t, followed by user, domain and
		/// last IP, and queues it on this listener.
		/// </summary>
		private void _ReportChange(char t, string userName, string domainName, int lastIP) {
			FieldBuilder B = new FieldBuilder(t);
			B += userName;
			B += domainName;
			B.AddIP(lastIP);
			Queue(B);
		}

		/// <summary>
		/// These report methods differ only in the marker they send: '-' here, '+' for connect, '^'
		/// for no user, '?' for a bad password and '!' for a bad domain.
		/// </summary>
		public void ReportDisconnect(string userName, string domainName, int lastIP) {
			lock (_rptConnection) {
				foreach (UserConnection c in _rptConnection) {
					c._ReportChange('-', userName, domainName, lastIP);
				}
			}
		}

		public void ReportConnect(string userName, string domainName, int lastIP) {
			lock (_rptConnection) {
				foreach (UserConnection c in _rptConnection) {
					c._ReportChange('+', userName, domainName, lastIP);
				}
			}
		}

		public void NoUserReport(string userName, string domainName, int lastIP) {
			lock (_rptConnection) {
				foreach (UserConnection c in _rptConnection) {
					c._ReportChange('^', userName, domainName, lastIP);
				}
			}
		}

		public void BadPassReport(string userName, string domainName, int lastIP) {
			lock (_rptConnection) {
				foreach (UserConnection c in _rptConnection) {
					c._ReportChange('?', userName, domainName, lastIP);
				}
			}
		}

		public void BadDomainReport(string userName, string domainName, int lastIP) {
			lock (_rptConnection) {
				foreach (UserConnection c in _rptConnection) {
					c._ReportChange('!', userName, domainName, lastIP);
				}
			}
		}

		/// <summary>
		/// True when at least one listener is registered.
		/// </summary>
		public bool IsReportingConnects {
			get {
				lock (_rptConnection) {
					return _rptConnection.Count > 0;
				}
			}
		}

		#endregion
	}
}
