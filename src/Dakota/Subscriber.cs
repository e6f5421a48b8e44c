using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections;

namespace VOEvent
{
	// Class handles operations and data related to a single subscriber
	public class Subscriber
	{
		// Constant boilerplate message template that we re-use all the time for transport messages.
		// Insert name of message type in _ROL_, the version in _VER_, name in _CON_, and time stamp in _DAT_
		private const string trnMsgTmpl =
@"<?xml version='1.0' encoding='UTF-8'?>
<trn:Transport role=""_ROL_"" version=""1.1""
 xmlns:trn=""http://www.telescope-networks.org/xml/Transport/v1.1""
 xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
 xsi:schemaLocation=""http://www.telescope-networks.org/xml/Transport/v1.1 http://www.telescope-networks.org/schema/Transport-v1.1.xsd"">
  <Origin>_IVO_</Origin>
  <TimeStamp>_DAT_</TimeStamp>
  <Meta>
    <Param name=""broker"" value=""_VER_"" />
    <Param name=""contact"" value=""_CON_"" />
  </Meta>
</trn:Transport>
";

		// The following are private information members
		private bool _disposing;			// Flag to tell subscriber we are exiting
		/// <summary>
		/// This is captured once at connect, so it is still available for logging after the socket
		/// is reset.
		/// </summary>
		private string _remoteIP;			// IP of this subscriber
		private SimpleTcp _simpleTcp;		// SimpleTcp object,  used to send messages
		private Thread _senderThread;		// thread to maintain heartbeat with subscriber and to send queued messages
		private Queue<string> _messageQueue;// Queue for messages the subscript hasn't had a chance to receive yet
		private AutoResetEvent _msgReadyEvent;	// Event signaled to wake up the sender thread
		private Random _randGen;
		private string _signerId;			// Authenicated signer id (this subscriber creates at runtime)


		// Constructor
		public Subscriber( TcpClient client )
		{
			_disposing = false;
			_signerId = "";
			// SimpleTcp.SendMessage sets ReceiveTimeout to 15000 before every receive, replacing
			// this value.
			client.ReceiveTimeout = 5000;	// The following line could throw an exception
			_remoteIP = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
			// The generator is used only to jitter the heartbeat interval.
			_randGen = new Random( (int) DateTime.Now.Ticks);
			_simpleTcp = new SimpleTcp( client );
			_simpleTcp.LoggingHandler = new SimpleTcp.Logger( Broker.LogSimpleTcp );
			_messageQueue = new Queue<string>();
			_msgReadyEvent = new AutoResetEvent( false );
			_senderThread = new Thread( SenderThread );
			_senderThread.Name = "Subscriber@" + _remoteIP;
			// The sender thread runs from connect, before and during authentication.
			_senderThread.Start();
		}

		// Accessor to determine if object is valid, or it disposed itself due to error
		public bool Alive
		{
			// This becomes false once _simpleTcp is cleared, either by Dispose or by a failed
			// send. The Broker drops such subscribers on the next event.
			get { return _simpleTcp != null;  }
		}

		public string RemoteIP
		{	
			get { return _remoteIP; }
			set { _remoteIP = value; }
		}

		public string SignerId
		{
			get { return _signerId; }
		}


		// Disposer handles cleanup of object.
		public void Dispose()
		{
			// The flag is set before signalling, so the thread sees it when it wakes.
			_disposing = true;				// This flag is our exit sign to the worker thread
			_msgReadyEvent.Set();			// Normally not used to wake up thread,  but will do it now
			// This waits at most 1 s. If a send is still in progress, it continues against the
			// socket that is closed next.
			_senderThread.Join( 1000 );		// We wait for responsive timeout
			if ( Alive ) { _simpleTcp.Dispose(); _simpleTcp = null; }
			// Broker disposes and removes a subscriber under one hold of its list lock, and a
			// rejected subscriber is never added, so QueueMessage is not called after this.
			_msgReadyEvent.Close();
			_messageQueue.Clear();
			_messageQueue = null;
			_senderThread = null;

		}

		// Called by main Broker logic to give us a message to queue for sending
		public void QueueMessage( string msg )
		{
			// A dead subscriber silently drops messages.
			if ( ! Alive )
				return;
			lock( _messageQueue )
				_messageQueue.Enqueue( msg );
			// Several Set calls before the thread wakes count as one, but the thread drains the
			// whole queue, so no message is left behind.
			_msgReadyEvent.Set();
		}

		// Called to have subscriber authenticate via signed message protocol
		public bool SignatureAuthenticate()
		{
			// The subscriber must answer with a signed authenticate message whose Response names
			// the same IVORN as the signing key. "NAK" is this class's own send-failure marker,
			// not a Transport nak, and that failure also clears the connection.
			string response = trnMsgTmpl;
			response = response.Replace("_ROL_", "authenticate");
			response = response.Replace("_VER_", Broker.Version);
			response = response.Replace("_CON_", Broker.Contact);
			response = response.Replace( "_IVO_", Broker.IVORN );
			response = response.Replace( "_DAT_", DateTime.UtcNow.ToString("s") );

			// Seems silly to send a spoofable message.. but we are authenticating the subscriber
			// We would never be able to read his signed response if he isn't their anyhow.
			response = SendMessage(response, _remoteIP);

			// Check simple case of error transmitting
			if ( response == "NAK" )
				return false;

			XmlDocument tmpDoc;
			try
			{
				tmpDoc = new XmlDocument();
				tmpDoc.XmlResolver = null;
				tmpDoc.LoadXml( response );
			}
			catch	(Exception ex)
			{
				Broker.Log( "Bad XML response to authenticate message", Broker.LogLevels.Normal );
				Broker.Log( ex.Message, Broker.LogLevels.Normal );
				return false;
			}
			Broker.Log( "Received from " + _remoteIP + ":", Broker.LogLevels.Debug );
			Broker.Log( response, Broker.LogLevels.Debug );
			XPathNavigator nav = tmpDoc.CreateNavigator();
			string role = "";
			// The role is read from the root element.
			if ( nav.MoveToFirstChild() )
				role = nav.GetAttribute("role", "");
			if ( role != "authenticate" )
			{
				Broker.Log( "Subscriber did not respond with authenticate message.", Broker.LogLevels.Normal );
				return false;
			}
			// This check is cheap and runs before gpg.
			if( ! XmlSignatures.SignaturePresent( response ) )
			{
				Broker.Log( "Subscriber did not sign authenticate response.", Broker.LogLevels.Normal );
				return false;
			}

			string origin;
			// The navigator is on the root element, and Response holds the subscriber's claimed
			// IVORN.
			if ( nav.MoveToChild("Response", "") )
				origin = nav.Value;
			else
				origin = "unknown";
			bool sigOk = false;
			try
			{
				// No key or passphrase is needed, since verifying uses the public keyring only.
				XmlSignatures sigs = new XmlSignatures("","");
				sigs.GnuPgPath = Broker.GnuPgPath;
				sigs.GnuPgKeyringPath = Broker.GnuPgKeyringPath;
				// Any exception, such as a bad signature or an unknown key, leaves sigOk false.
				sigs.Verify( response, false );
				_signerId = sigs.SignerIvorn;
				sigOk = true;
			}
			catch	(Exception ex)
			{
				Broker.Log( "'authenticate' from " + origin + " failed sig validation.", Broker.LogLevels.Verbose );
				Broker.Log( ex.Message, Broker.LogLevels.Verbose );
			}
			if ( ! sigOk )
			{
				Broker.Log( "Subscriber signature validation failed:", Broker.LogLevels.Normal );
				Broker.Log( "  Message corrupt or unknown public key " + origin, Broker.LogLevels.Normal );
			}
			else if ( origin != _signerId )
			{
				// A valid signature from a key other than the claimed IVORN is still refused.
				// _signerId keeps that signer even so.
				sigOk = false;
				Broker.Log( "Subscriber signature authentication failed. Wrong subscriber IVORN.", Broker.LogLevels.Normal );
				Broker.Log( "  IVORN:  " + origin, Broker.LogLevels.Normal );
				Broker.Log( "  Key ID: " + _signerId, Broker.LogLevels.Normal );
			}
			else
			{
				Broker.Log( "Subscriber " + _signerId + " authenticated via signature.", Broker.LogLevels.Verbose );
			}
			return sigOk;
		}


		// Worker thread to send data to subscriber
		private void SenderThread()
		{
			string msg;
			int cnt;

			// Next(-15000, 15000) gives -15000..14999, so the wait is 60000 to 89999 ms. The
			// jitter spreads the heartbeats of many subscribers apart.
			do
			{
				// Wait for event to indicate message to send
				if ( ! _msgReadyEvent.WaitOne( 75000 + _randGen.Next(-15000, 15000) ) )
				{
					// Dispose normally wakes the thread through the event; this check covers
					// disposal that coincides with a timeout.
					if ( _disposing )
						break;						// Exit out if we timed out and are disposing

					// Timed out - send iamalive to subscriber
					msg = trnMsgTmpl;
					msg = msg.Replace("_ROL_", "iamalive");
					msg = msg.Replace("_VER_", Broker.Version);
					msg = msg.Replace("_CON_", Broker.Contact);
					msg = msg.Replace( "_IVO_", Broker.IVORN );
					msg = msg.Replace( "_DAT_", DateTime.UtcNow.ToString("s") );
					// The iamalive reply is ignored. Only a failed send matters, because it marks
					// the subscriber dead.
					SendMessage( msg, _remoteIP );
					continue;
				}

				cnt = 0;
				do
				{
					if ( _disposing )
						break;

					// Copy message and reduce number of messages in queue.
					lock( _messageQueue )
					{
						// cnt is the queue length before this dequeue, so after the decrement it
						// is the number still waiting. The send happens outside the lock, so
						// QueueMessage is not held up by the network.
						cnt = _messageQueue.Count;
						if ( cnt > 0 )
							msg = _messageQueue.Dequeue();
						else
							msg = "";					// Indicate error, exit loop
					}
					
					// Send message to subscriber
					if ( msg != "" ) {
						cnt -= 1;
						// On failure this clears _simpleTcp, and the outer loop's Alive check then
						// ends the thread.
						SendMessage( msg, _remoteIP );
					}

				}
				while ( cnt > 0 );
			}
			while ( Alive && ! _disposing );

			Broker.Log( "Subscriber (" + _remoteIP + ") SenderThread exited", Broker.LogLevels.Verbose );
		}


		// Use this routine to send message to subscriber AND log the info
		// This routine checks to make sure _simpleTcp is valid first.
		// In general,  must check dead client (this TCP sender) in called routine.
		private string SendMessage( string msg, string remIP )
		{
			// "NAK" is returned when there is no connection or the send throws.
			string response = "NAK";
			if ( _simpleTcp != null )
			{
				try
				{
					Broker.Log( "Sending to " + remIP + ":", Broker.LogLevels.Debug );
					Broker.Log( msg, Broker.LogLevels.Debug );
					response = _simpleTcp.SendMessage( msg );
					Broker.Log( "Received from " + remIP + ":", Broker.LogLevels.Debug );
					Broker.Log( response, Broker.LogLevels.Debug );
				}
				catch (Exception ex)
				{
					Broker.Log( "Error SubscSend to " + _remoteIP + ": " + ex.Message, Broker.LogLevels.Normal );
					// Clearing the connection makes Alive false, which both this thread and the
					// Broker act on.
					_simpleTcp.Dispose();
					_simpleTcp = null;		// Indicate to thread owner that we are dead - must delete us!
				}
			}
			return response;
		}
	}
}
