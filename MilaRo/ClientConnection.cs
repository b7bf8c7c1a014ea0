/*
 * Keeps one line-based protocol session over TCP, optionally inside TLS. Caller threads and a
 * background worker share byte buffers guarded by mySyncRoot. Send formats a numbered transaction
 * line and appends it to the output buffer. The worker writes that buffer, reads incoming bytes,
 * cuts them into header-and-body messages and queues each as a response or an event. Receive polls
 * the response queue for one transaction number, while a dispatcher thread, started on the first
 * event, passes events to the watches whose numbers match. Connect must run first: it starts the
 * worker, reads the greeting, then either authenticates or sends a noop to learn the connection
 * id.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Threading;

namespace MilaRo
{
	sealed class ClientConnection
	{
		public static Encoding ServerEncoding = System.Text.Encoding.UTF8;
		
		internal ClientConnection() : this(false, null)
		{
		}

		internal ClientConnection(bool useSSL) : this(useSSL, null)
		{
		}

		// Member Variables...
		const int BUFFER_SIZE = 65536;
		/// <summary>
		/// Seconds that Receive and ReceiveLine wait before throwing TimeoutException.
		/// </summary>
		const int INTERNAL_TIMEOUT = 120;
		WatchRegisterHandler myWatchRegisterHandler;
		WatchUnregisterHandler myWatchUnregisterHandler;
		/// <summary>
		/// Set by the worker when its loop fails; Receive and ReceiveLine stop waiting and wrap it
		/// in a ConnectionException.
		/// </summary>
		Exception myConnectionException;
		DateTime myLastSentData;
		/// <summary>
		/// Lets only one Server_Request run its send-and-receive pair at a time.
		/// </summary>
		private object myRequestLock = new object();
		string myRemoteHost;
		int myRemotePort;
		System.Threading.Thread myWorker;
		System.Threading.Thread myDispatcher;
		TcpClient myClient;
		string myUsername;
		string myPassword;
		/// <summary>
		/// Bytes queued by Send and written by the worker; it is read and replaced only while
		/// holding mySyncRoot.
		/// </summary>
		byte[] myOutputBuffer;
		/// <summary>
		/// Bytes the worker has read but not yet parsed; the worker appends under mySyncRoot, and
		/// both ReceiveLine and the worker's parser cut consumed bytes off the front.
		/// </summary>
		byte[] myInputBuffer;
		/// <summary>
		/// Non-event messages, waiting for Receive to match them by transaction number.
		/// </summary>
		Queue<ResponseMessage> myResponseQueue;
		/// <summary>
		/// Event messages waiting for the dispatcher thread.
		/// </summary>
		Queue<ResponseMessage> myEventQueue;
		List<Watch> myWatches;
		private object mySyncRoot = new object();
		/// <summary>
		/// Next transaction number; the worker resets it to 1000 when it starts, and Send and
		/// RegisterWatch take it and increment it under mySyncRoot.
		/// </summary>
		int myTID;
		LogEventHandler myLogHandler;
		string myProtocolVersion;
		string myServerVersion;
		string myConnectionId;
		List<string> myServerFeatures;
		bool myUseSSL;
		Exception mySslException;
		ServerRequestHandler myServerRequestHandler;
		/// <summary>
		/// Deadline of the current Receive, which the worker also moves to 60 seconds after each
		/// read. Example: a Receive started at t=0 has a deadline of 120; a read at t=5 moves it to
		/// 65, and a read at t=100 moves it to 160.
		/// </summary>
		DateTime recvEnd;

		/// <summary>
		/// Only prepares state; no socket is opened until Connect.
		/// </summary>
		internal ClientConnection(bool useSSL, LogEventHandler Handler)
		{
			// Logging Subsytem...
			myLogHandler = Handler;
			// Networking...
			myRemoteHost = null;
			// -1 stands for no endpoint until Connect sets one.
			myRemotePort = -1;
			// Authentication (goes out as plaintext)...
			myUsername = null;
			myPassword = null;
			// Communications...
			myResponseQueue = new Queue<ResponseMessage>();
			myEventQueue = new Queue<ResponseMessage>();
			myDispatcher = null;
			myWorker = null;
			myClient = null;
			myOutputBuffer = new byte[0];
			myInputBuffer = new byte[0];
			myTID = 0;
			myWatches = new List<Watch>();
			myServerFeatures = new List<string>();
			myUseSSL = useSSL;
			mySslException = null;
			myConnectionId = null;
			// Handler References...
			myServerRequestHandler = new ServerRequestHandler(this.Server_Request);
			// Watch Handlers
			myWatchRegisterHandler = new WatchRegisterHandler(this.Watch_Register);
			myWatchUnregisterHandler = new WatchUnregisterHandler(this.Watch_Unregister);
		}

		public string ConnectionId
		{
			get {
				return myConnectionId;
			}
		}
		
		internal string ProtocolVersion
		{
			get { return myProtocolVersion; }
		}

		internal string ServerVersion
		{
			get { return myServerVersion; }
		}

		internal bool AuthRequired
		{
			// True when the server's greeting listed the auth-required feature token.
			get { return HasFeature("auth-required"); }
		}

		public bool IsConnected
		{
			get {
				// The worker clears myWorker in its finally block, so this turns false once the
				// pump loop ends.
				return ((myWorker != null) && myWorker.IsAlive && (myClient != null));
			}
		}

		internal string RemoteHost
		{
			get { return myRemoteHost; }
		}

		internal int RemotePort
		{
			get { return myRemotePort; }
		}

		internal int TransactionID
		{
			get { return myTID; }
		}

		internal ServerRequestHandler ServerRequest
		{
			get { return myServerRequestHandler; }
		}
		
		internal bool HasFeature(string name)
		{
			return myServerFeatures.Contains(name);
		}

		internal void AttachLogHandler(LogEventHandler Handler)
		{
			myLogHandler = Handler;
		}

		/// <summary>
		/// Formats the command with the sender's rule index or object name as argument {0}, sends
		/// it with or without a payload, and blocks until the matching reply arrives, which it
		/// stores in e.Response.
		/// </summary>
		private void Server_Request(object sender, ServerRequestArgs e)
		{
			// Handles requests sent through the internal handler!
			lock(myRequestLock) {
				// Apply replacements as neccessary...
				string command = e.Command;
				MilaRoObjectBase obj = sender as MilaRoObjectBase;
				if (sender is Rule)
				{
					// Example: a command "rule {0} show" from a rule with index 3 becomes "rule 3
					// show"; senders that are not MilaRoObjectBase leave the command unchanged.
					command = String.Format(e.Command, ((Rule)sender).RuleIndex);
				}
				else if(sender is MilaRoObjectBase) 
				{
					command = String.Format(e.Command, obj.Name);
				}
				// Send it...
				int tr = -1;
				// A string payload goes through Send(Plugin, Message, string), which appends its
				// byte length and then the data.
				if (e.Data != null)
				{
					tr = Send(e.PluginNamespace, command, e.Data);
				}
				else
				{
					tr = Send(e.PluginNamespace, command);
				}
				// Receive it...
				e.Response = Receive(tr);
			}
		}

		/// <summary>
		/// Opens a separate connection to the same endpoint, connecting right away with the stored
		/// credentials and log handler.
		/// </summary>
		internal ClientConnection Clone()
		{
			ClientConnection clone = new ClientConnection(myUseSSL, myLogHandler);
			clone.Connect(myRemoteHost, myRemotePort, myUsername, myPassword);
			return clone;
		}

		internal void Connect(string RemoteHost, int RemotePort)
		{
			Connect(RemoteHost, RemotePort, null, null);
		}
		
		internal void Connect(string RemoteHost, int RemotePort, string Username, string Password)
		{
			// Set up remote endpoint information
			string greeting;
			string[] greetingTokens;
			int tokenIndex;
			
			myRemoteHost = RemoteHost;
			myRemotePort = RemotePort;
			// Reset queues...
			myResponseQueue = new Queue<ResponseMessage>();
			// Fresh queues and watch list for this session, so nothing left from an earlier
			// Connect is matched.
			myEventQueue = new Queue<ResponseMessage>();
			myWatches = new List<Watch>();
			// Set up authentication...
			myUsername = Username;
			myPassword = Password;
			// Connect...
			myClient = new TcpClient(RemoteHost, RemotePort);
			// Start-up communications thread
			myWorker = new System.Threading.Thread(this._WorkerProc);
			myWorker.Name = "Connection Thread " + RemoteHost + ":" + RemotePort.ToString();
			myWorker.IsBackground = true;
			// The worker must be running before the greeting is read, because the worker is what
			// fills myInputBuffer.
			myWorker.Start();
			// Greet the server, negotiate auth as necessary...
			greeting = ReceiveLine(true);
			// The greeting is split on spaces: token 1 is the server version, token 3 the protocol
			// version, and each token from index 4 on is a feature name. Example: "milaro x proto
			// y auth-required" gives server version x, protocol version y and the single feature
			// auth-required.
			greetingTokens = greeting.Split(' ');
			myServerVersion = greetingTokens[1];
			myProtocolVersion = greetingTokens[3];
			for (tokenIndex = 4; tokenIndex < greetingTokens.Length; tokenIndex++)
			{
				myServerFeatures.Add(greetingTokens[tokenIndex]);
			}
			// Authentication runs when the server demands it or when both a username and a
			// password were given; a demand with either value missing throws
			// AuthenticationRequiredException.
			if ((AuthRequired) || ((Username != null && Username != "") && (Password != null && Password != "")))
			{
				// Authenticate...
				if (Username == null || Username == "" || Password == null || Password == "")
				{
					throw new MilaRo.AuthenticationRequiredException();
				}
				Auth(Username, Password);
				// This path returns before the noop, so ConnectionId is not read after
				// authenticating.
				return;
			}
			// Read our connection ID...
			int tr = Send(null, "noop");
			ResponseMessage response = Receive(tr);
			myConnectionId = response.Header.From;
		}
		
		/// <summary>
		/// Sends "user auth" with both values as space-separated words and waits for the reply.
		/// Receive turns a non-zero return code into an exception, such as
		/// AuthenticationFailedException for code 11.
		/// </summary>
		public void Auth(string user, string password)
		{
			int transactionId = Send(null, string.Format("user auth {0} {1}", user, password));
			Receive(transactionId);
		}
		
		internal void Disconnect()
		{
			// Shutdown Communications Thread...
			// Aborting the worker runs its finally block, which clears myWorker, so the thread is
			// held in a local for the Join.
			System.Threading.Thread worker = myWorker;
			if (worker != null)
			{
				worker.Abort();
				System.Threading.Thread.MemoryBarrier();
				worker.Join();
				myWorker = null;
			}
			if (myClient != null)
			{
				myClient.Close();
			}
			if (myDispatcher != null)
			{
				myDispatcher.Abort();
				myDispatcher.Join();
				myDispatcher = null;
			}
			// With myClient cleared, later Send and Receive calls throw
			// ConnectionTerminatedException.
			myClient = null;
		}

		internal int Send(string Plugin, string Message)
		{
			return Send(Plugin, Message, false);
		}
		
		/// <summary>
		/// Takes the next transaction number and queues "&lt;id&gt; [plugin: ]message" for the
		/// worker; the caller passes the returned id to Receive. Example: with myTID at 1005,
		/// Send("p", "x") queues "1005 p: x\r\n" and returns 1005.
		/// </summary>
		internal int Send(string Plugin, string Message, bool SuppressTerminator)
		{
			lock(mySyncRoot)
			{
				if (myClient == null || !myClient.Connected)
				{
					throw new MilaRo.ConnectionTerminatedException();
				}
				// Acquire and initiate transaction(s)...
				int transactionID = myTID;
				myTID = myTID + 1;
				// Build output message...
				string outputMessage = transactionID.ToString() + " ";
				if (Plugin != null && Plugin != "")
				{
					outputMessage += Plugin + ": ";
				}
				outputMessage += Message;
				// SuppressTerminator lets the payload overloads supply their own line end followed
				// by the data.
				if (!SuppressTerminator)
				{
					outputMessage += "\r\n";
				}
				AppendOutput(ServerEncoding.GetBytes(outputMessage));
				return transactionID;
			}
		}

		/// <summary>
		/// Appends bytes to the output buffer that the worker writes; callers hold mySyncRoot.
		/// </summary>
		private void AppendOutput(byte[] outputBytes)
		{
			// Example: 3 pending bytes plus 4 new ones give a 7-byte buffer, with the old bytes
			// first.
			if (myOutputBuffer.Length > 0)
			{
				byte[] buffer = new byte[myOutputBuffer.Length + outputBytes.Length];
				Array.Copy(myOutputBuffer, 0, buffer, 0, myOutputBuffer.Length);
				Array.Copy(outputBytes, 0, buffer, myOutputBuffer.Length, outputBytes.Length);
				myOutputBuffer = buffer;
			}
			else
			{
				// With nothing pending, the given array itself becomes the buffer, so the caller
				// must not change it afterwards.
				myOutputBuffer = outputBytes;
			}
		}
		
		/// <summary>
		/// mySyncRoot is held across both appends so that neither the worker nor another sender can
		/// get between the header line and the payload; the inner Send re-enters the same lock.
		/// Example: "put" with 5 bytes queues "&lt;id&gt; put 5\r\n" followed by those 5 bytes.
		/// </summary>
		internal int Send(string Plugin, string Message, byte[] Data)
		{
			// The length sent is the raw byte count, and the bytes follow the line as they are.
			lock(mySyncRoot)
			{
				int transactionID = Send(Plugin, Message + " " + Data.Length.ToString() + "\r\n", true);
				AppendOutput(Data);
				return transactionID;
			}
		}

		/// <summary>
		/// The length is counted in encoded bytes rather than characters, so "é" counts as 2 in
		/// UTF-8; the header and the data go out in one append.
		/// </summary>
		public int Send(string Plugin, string Message, string Data)
		{
			return Send(Plugin, Message + " " + ServerEncoding.GetBytes(Data).Length.ToString() + "\r\n" + Data, true);
		}

		internal ResponseMessage Receive(int TransactionID)
		{
			return Receive(TransactionID, true);
		}
		
		/// <summary>
		/// Polls the response queue every 10 ms until a message with this transaction number
		/// arrives, the worker records a failure, or the deadline in recvEnd passes.
		/// </summary>
		internal ResponseMessage Receive(int TransactionID, bool ThrowOnError)
		{
			// Loop on input queue waiting for our data...
			recvEnd = DateTime.Now.AddSeconds(INTERNAL_TIMEOUT);
			while (DateTime.Now < recvEnd && myConnectionException == null)
			{
				if (myClient == null || !myClient.Connected)
				{
					throw new MilaRo.ConnectionTerminatedException();
				}
				// Each message is dequeued once per pass, under the queue's lock that the worker also
				// takes. Messages for other transactions are put back for their callers unless they
				// are over 60 seconds old, in which case they are dropped.
				lock(((ICollection)myResponseQueue).SyncRoot)
				{
					for (int x=0; x<myResponseQueue.Count; x++)
					{
						ResponseMessage message = myResponseQueue.Dequeue();
						if (message != null)
						{
							// A non-zero return code on this transaction, or on transaction 0, is
							// thrown as an exception instead of being returned; codes 12, 10 and
							// 11 get their own exception types.
							if (message != null && message.Header.ReturnCode != 0)
							{
								if (message.TrID == TransactionID || message.TrID == 0)
								{
									// Potentially an "connect" error...
									switch(message.Header.ReturnCode)
									{
										case 12: throw new MilaRo.InsufficientPermissionsException();
										case 10: throw new MilaRo.AuthenticationRequiredException();
										case 11: throw new MilaRo.AuthenticationFailedException();
										default: throw new MilaRo.MilaRoException(message);
									}
								}
							}
							if (message != null)
							{
								if (message.TrID == TransactionID)
								{
									return message;
								}
							}
							if (message != null)
							{
								if (message.Stamp.AddSeconds(60) >= DateTime.Now)
								{
									// Not timed out yet...
									myResponseQueue.Enqueue(message);
								}
							}
						}
					}
				}
				System.Threading.Thread.Sleep(10);
			}
			// A recorded worker failure is reported in preference to the timeout.
			if (myConnectionException != null)
			{
				throw new ConnectionException("Error while receiving data.", myConnectionException);
			}
			throw new System.TimeoutException();
		}
		
		internal string ReceiveLine()
		{
			return ReceiveLine(false);
		}
		
		/// <summary>
		/// Waits for one CRLF-terminated line at the front of the input buffer, removes it together
		/// with its terminator, logs it and returns it decoded.
		/// </summary>
		internal string ReceiveLine(bool expectGreeting)
		{
			// Loop on input queue waiting for our data...
			System.DateTime recvEnd = System.DateTime.Now.AddSeconds(INTERNAL_TIMEOUT);
			while (System.DateTime.Now < recvEnd && myConnectionException == null)
			{
				System.Threading.Thread.Sleep(10);
				// The first 6 bytes must read "milaro" or the server is rejected.
				if (expectGreeting && myInputBuffer.Length >= 6)
				{
					lock(mySyncRoot)
					{
						// Make sure it is a milaro server...
						byte[] header = new byte[6];
						Array.Copy(myInputBuffer, header, 6);
						if (ServerEncoding.GetString(header) != "milaro")
						{
							throw new InvalidServerException();
						}
					}
				}
				// Parse Input Buffer, under the lock that the worker takes to append to it...
				lock(mySyncRoot)
				{
					int eol = Array.IndexOf(myInputBuffer, (byte)'\r');
					// Because eol must be greater than 0, an empty line is never returned, and the
					// '\n' must already have arrived. Example: the buffer "ab\r\ncd" gives eol 2,
					// returns "ab" and leaves "cd".
					if (eol > 0 && eol + 1 < myInputBuffer.Length && myInputBuffer[eol+1] == '\n')
					{
						// Got a message!
						// Breakup the messages...
						byte[] line = new byte[eol];
						Array.Copy(myInputBuffer, 0, line, 0, eol);
						byte[] remaining = new byte[myInputBuffer.Length - eol - 2];
						Array.Copy(myInputBuffer, eol + 2, remaining, 0, remaining.Length);
						// Put the remaining part of the buffer back...
						myInputBuffer = remaining;
						// Log and fireback
						if (myLogHandler != null)
						{
							myLogHandler(this, new LogEventArgs(ServerEncoding.GetString(line)));
						}
						return ServerEncoding.GetString(line);
					}
				}
			}
			if (myConnectionException != null)
			{
				throw new ConnectionException("Error while receiving data.", myConnectionException);
			}
			throw new System.TimeoutException();
		}

		/// <summary>
		/// A watch with TrID 0 gets a fresh number from the same counter that Send uses, so events
		/// carrying that number reach it.
		/// </summary>
		internal void RegisterWatch(Watch watch)
		{
			if (watch.TrID == 0)
			{
				// Automatically acquire TID so that it can be tracked...
				int watchTID = 0;
				lock(mySyncRoot)
				{
					watchTID = myTID;
					myTID++;
				}
				watch.TrID = watchTID;
			}
			lock(myWatches)
			{
				myWatches.Add(watch);
			}
		}

		internal void UnregisterWatch(Watch watch)
		{
			lock(myWatches)
			{
				myWatches.Remove(watch);
			}
		}

		/// <summary>
		/// Runs on the dispatcher thread and drains the event queue every 50 ms until IsConnected
		/// turns false.
		/// </summary>
		private void _DispatcherProc()
		{
			while ((myEventQueue != null && IsConnected))
			{
				if(myEventQueue.Count > 0)
				{
					this._DispatchEvents();
				}
				System.Threading.Thread.MemoryBarrier();
				System.Threading.Thread.Sleep(50);
			}
		}

		private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			// Accepts the server certificate only when TLS validation reported no policy errors.
			return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
		}


		/// <summary>
		/// Owns the stream. It sets up TLS when asked, then every 10 ms writes pending output,
		/// reads any available input and cuts complete messages from the input buffer. Any
		/// exception ends the loop and is stored in myConnectionException; the finally block closes
		/// the stream and the client and clears myWorker.
		/// </summary>
		private void _WorkerProc()
		{
			System.Net.Security.SslStream sslStream = null;
			NetworkStream netStream = null;
			Stream activeStream = null;
			
			// Transaction numbers start at 1000 for each worker, and Connect starts one worker per
			// call.
			myTID = 1000;
			try {
				// Obtain stream...
				if (myUseSSL)
				{
					netStream = myClient.GetStream();
					try {
						activeStream = sslStream = new System.Net.Security.SslStream(netStream, false, ValidateServerCertificate, null);
						// The handshake uses the host name given to Connect; a failure is kept in
						// mySslException and then ends the worker.
						sslStream.AuthenticateAsClient(myRemoteHost);
					}
					catch(System.Exception ex)
					{
						mySslException = ex;
						throw;
					}
				}
				else
				{
					activeStream = netStream = myClient.GetStream();
				}
				// Create buffers...
				byte[] workBuffer = new byte[BUFFER_SIZE];
				// Begin pumping data...
				while (activeStream != null && activeStream.CanRead && activeStream.CanWrite)
				{
					// Send pending data before we receive so that our calls go out first.
					lock(mySyncRoot)
					{
						if ((myOutputBuffer != null && myOutputBuffer.Length > 0))
						{
							myLastSentData = DateTime.Now;
							activeStream.Write(myOutputBuffer, 0, myOutputBuffer.Length);
							if (myLogHandler != null)
							{
								string debugData = ServerEncoding.GetString(myOutputBuffer);
								myOutputBuffer = new byte[0];
								myLogHandler(this, new LogEventArgs(debugData));
							}
							else
							{
								myOutputBuffer = new byte[0];
							}
						}
					}
					// Receive pending data...
					if (netStream.DataAvailable)
					{
						// Stream: Pull down...
						int readLength = activeStream.Read(workBuffer, 0, BUFFER_SIZE);
						recvEnd = DateTime.Now.AddSeconds(60);
						// Assemble queues...
						lock(mySyncRoot)
						{
							// Build new array of right length...
							byte[] workingTemp = new byte[myInputBuffer.Length + readLength];
							if (myInputBuffer.Length > 0)
							{
								Array.Copy(myInputBuffer, 0, workingTemp, 0, myInputBuffer.Length);
							}
							Array.Copy(workBuffer, 0, workingTemp, myInputBuffer.Length, readLength);
							// Assign it back
							myInputBuffer = workingTemp;
						}
					}
					// Parse Input Buffer...
		            if (myInputBuffer.Length > 0)
		            {
						// Extract Message Content, ONE message at a time
						for (int eol = Array.IndexOf(myInputBuffer, (byte)'\r'); eol >= 0 && eol < myInputBuffer.Length - 3; eol = Array.IndexOf(myInputBuffer, (byte)'\r', eol))
						{
							// A message header ends at a blank line, "\r\n\r\n"; the loop
							// condition keeps three bytes after eol so these indexes exist.
							if (myInputBuffer[eol+1] == '\n' && myInputBuffer[eol+2] == '\r' && myInputBuffer[eol+3] == '\n')
							{
								// Got a message head...
								byte[] message = new byte[eol];
								Array.Copy(myInputBuffer, 0, message, 0, eol);
								// A blank line at the very front of the buffer gives an empty
								// header, which is stepped over instead of parsed.
								if (message.Length > 0)
								{
									if (myLogHandler != null)
									{
										myLogHandler(this, new LogEventArgs(ServerEncoding.GetString(message)));
									}
									ResponseMessage packet = null;
									// Header lines become name/value pairs; a Content-Size above
									// zero means a body of that many bytes follows the blank line.
									ResponseHeader header = new ResponseHeader(this._ParseHeaderData(message));
									if (header.GetHeaderInfo("Content-Size") != null && header.ContentSize > 0)
									{
										// Example: with eol at 20 and Content-Size 10, the buffer
										// needs at least 34 bytes (20 + 4 + 10) before the body is
										// cut.
										if ((myInputBuffer.Length - eol - 4) < header.ContentSize)
										{
											// Wait for more data...
											break;
										}
										// we got a message body too...
										message = new byte[header.ContentSize];
										Array.Copy(myInputBuffer, eol + 4, message, 0, header.ContentSize);
										if (myLogHandler != null)
										{
											myLogHandler(this, new LogEventArgs(ServerEncoding.GetString(message)));
										}
										string data = ServerEncoding.GetString(message);
										packet = new ResponseMessage(header, data);
										// Adding the body length lets the removal below drop the
										// header, the blank line and the body together.
										eol += header.ContentSize;
									}
									else
									{
										packet = new ResponseMessage(header, null);
									}
									// Remove processed part of message...
									if (packet != null)
									{
										// The consumed bytes are cut off and eol restarts at 0, so
										// the search for the next message begins at the new front.
										byte[] remainder = new byte[myInputBuffer.Length - (eol + 4)];
										Array.Copy(myInputBuffer, eol + 4, remainder, 0, remainder.Length);
										eol = 0;
										myInputBuffer = remainder;
										remainder = null;

										// Enqueue...
										if (packet.isEvent)
										{
											// SIMP hellos are not events...
											if (NotSIMPHello(packet))
											{
												lock(((ICollection)myEventQueue).SyncRoot)
												{
													myEventQueue.Enqueue(packet);
												}
												// The dispatcher thread is started on the first
												// queued event; only Disconnect sets myDispatcher
												// back to null.
												if (myDispatcher == null)
												{
													myDispatcher = new System.Threading.Thread(new ThreadStart(_DispatcherProc));
													myDispatcher.Name = "Dispatcher Thread " + myRemoteHost + ":" + RemotePort.ToString();
													myDispatcher.IsBackground = true;
													myDispatcher.Start();
												}
											}
										}
										else
										{
											// Every non-event message goes to the response queue
											// for Receive.
											lock(((ICollection)myResponseQueue).SyncRoot)
											{
												myResponseQueue.Enqueue(packet);
											}
										}
									}
								}
								else
								{
									eol++;
								}
							}
							else
							{
								// Not a header end, so the search resumes from the next byte.
								eol++;
							}
						}
					}
					// Maybe a little sleepy time?
					System.Threading.Thread.MemoryBarrier();
					System.Threading.Thread.Sleep(10);
				}
			}
			catch (System.Exception ex)
			{
				// Stored instead of rethrown, because no caller waits on this thread; Receive and
				// ReceiveLine pick it up.
				myConnectionException = ex;
			}
			finally {
				// Cleanup...
				if (activeStream != null)
				{
					activeStream.Close();
				}
				myClient.Close();
				// Clearing myWorker makes IsConnected false, which also ends the dispatcher loop.
				myWorker = null;
			}
		}
		
		/// <summary>
		/// Returns false only when the first message element has blocked="1" and exactly the inner
		/// text checked below; the worker drops such events instead of dispatching them.
		/// </summary>
		private bool NotSIMPHello(ResponseMessage message)
		{
			bool notSimpHello = true;
			if (message.Document.SelectSingleNode("//message") != null)
			{
				if ((message.Document.SelectSingleNode("//message").Attributes["blocked"] != null))
				{
					if ((message.Document.SelectSingleNode("//message").Attributes["blocked"].Value == "1"))
					{
						if ((message.Document.SelectSingleNode("//message").InnerText == "<textsecway />"))
						{
							// A SIMP Hello...
							notSimpHello = false;
						}
					}
				}
			}
			return notSimpHello;
		}
		
		/// <summary>
		/// Splits the header bytes into lines and cuts each line at its first ": ". Lines without a
		/// separator, or starting with one, are skipped, and repeated names keep every value.
		/// Example: "Content-Size: 12" adds Content-Size = 12.
		/// </summary>
		private NameValueCollection _ParseHeaderData(byte[] Data)
		{
			NameValueCollection headerData = new NameValueCollection();
			string[] messageLines = ServerEncoding.GetString(Data).Replace("\r\n", "\n").Split('\n');
			foreach (string messageLine in messageLines)
			{
				int sepLoc = messageLine.IndexOf(": ");
				if (sepLoc > 0)
				{
					headerData.Add(messageLine.Substring(0, sepLoc), messageLine.Substring(sepLoc+2, messageLine.Length - sepLoc - 2));
				}
			}
			return headerData;
		}

		/// <summary>
		/// Drains the event queue and hands each event, wrapped in an EventMessage that points at
		/// the watch, to every registered watch with an equal TrID; an event with no matching watch
		/// is discarded.
		/// </summary>
		private void _DispatchEvents()
		{
			while (myEventQueue.Count > 0)
			{
				ResponseMessage eventMessage;
				lock(((ICollection)myEventQueue).SyncRoot)
				{
					eventMessage = myEventQueue.Dequeue();
				}
				// The watches are copied under their lock, since they are registered on other threads.
				Watch[] watches;
				lock(myWatches)
				{
					watches = myWatches.ToArray();
				}
				for (int i=0; i<watches.Length; i++)
				{
					Watch watch = watches[i];
					if (watch != null)
					{
						if (eventMessage.TrID == watch.TrID)
						{
							EventMessage eventMessageEx = new EventMessage(eventMessage);
							eventMessageEx.RelatedWatch = watch;
							watch.Dispatch(eventMessageEx);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Delegates that add a watch to, or remove one from, this connection's list through
		/// RegisterWatch and UnregisterWatch.
		/// </summary>
		internal WatchRegisterHandler WatchRegister
		{
			get { return myWatchRegisterHandler; }
		}
		internal WatchUnregisterHandler WatchUnregister
		{
			get { return myWatchUnregisterHandler; }
		}

		private void Watch_Register(object sender, WatchRegisterArgs e)
		{
			this.RegisterWatch(e.Instance);
		}
		
		private void Watch_Unregister(object sender, WatchRegisterArgs e)
		{
			this.UnregisterWatch(e.Instance);
		}
	}
}
