using System;
using System.Xml;
using System.Xml.XPath;
using System.Threading;
using System.Net.Sockets;

namespace VOEvent
{
	// This class is a TCP messaging response server thread that handles requests from
	// a remote broker to publish messages. It doesn't do much but respond and pass messages to the
	// main Broker logic, but abstracts away the differing protocol details between the broker and subscribers.
	internal class RemoteBroker
	{
		/// <summary>
		/// This is the host exactly as written in the RemoteBrokers setting.
		/// </summary>
		private string _remoteAddr;					// We only know the address they contacted us on, not IP
		private int _remotePort;					// Port that we will contact broker on
		private Thread _remoteBrokerThread;			// Thread for connection to this broker
		/// <summary>
		/// RemoteBrokerThread assigns this, not the constructor.
		/// </summary>
		private SimpleTcp _listener;				// The listener that handles requests

		// Response template is used to reply to authenticate, iamalive, or nak (Broker uses it to ack).
		internal const string responseTmpl =
@"<?xml version='1.0' encoding='UTF-8'?>
<trn:Transport role=""_ROL_"" version=""1.1""
 xmlns:trn=""http://www.telescope-networks.org/xml/Transport/v1.1""
 xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
 xsi:schemaLocation=""http://www.telescope-networks.org/xml/Transport/v1.1 http://www.telescope-networks.org/schema/Transport-v1.1.xsd"">
  <Origin>_ORG_</Origin>
  <Response>_IVO_</Response>
  <TimeStamp>_DAT_</TimeStamp>
  <Meta>
    <Param name=""broker"" value=""_VER_"" />
    <Param name=""contact"" value=""_CON_"" />
    <Result>_RES_</Result>
  </Meta>
</trn:Transport>
";

		// Constructor
		public RemoteBroker(string addr, int port)
		{
			_remoteAddr = addr;
			_remotePort = port;
			// Connection failures surface only in the log, since the thread keeps retrying.
			_remoteBrokerThread = new Thread( RemoteBrokerThread );
			_remoteBrokerThread.Name = "RemoteBroker@" + _remoteAddr + ":" + _remotePort;
			_remoteBrokerThread.Start();
		}

		// Accessor for IP address of remote broker
		public string IP
		{
			get { return _listener.RemoteIP; }
		}
		
		// Disposer that clears up resources
		public void Dispose()
		{
			_listener.Dispose();
			// This waits at most 1 s for the thread to leave ConnectedListener.
			_remoteBrokerThread.Join(1000);
		}

		// Handler passed to TCP listener to handle messages from broker
		public string HandleReceivedMessage( string msg, string remIP )
		{
			string role;

			// Every placeholder in responseTmpl must be replaced on each path before the reply
			// goes out.
			string response = responseTmpl;
			response = response.Replace("_VER_", Broker.Version);
			response = response.Replace("_CON_", Broker.Contact);

			response = response.Replace( "_DAT_", DateTime.UtcNow.ToString("s") );
			response = response.Replace( "_IVO_", Broker.IVORN );

			// Parse message as XML, get the role attribute of the root node.
			XmlDocument tmpDoc;			
			try
			{
				tmpDoc = new XmlDocument();
				tmpDoc.XmlResolver = null;
				tmpDoc.LoadXml( msg );
			}
			catch ( Exception ex )
			{
				response = response.Replace("_ROL_", "nak");
				response = response.Replace("_ORG_", "unknown");
				response = response.Replace("_RES_", "Invalid XML: " + ex.Message);
				Broker.Log( "NAK! Garbled message failed to load as XML", Broker.LogLevels.Normal );
				Broker.Log( msg, Broker.LogLevels.Normal );
				return response;
			}

			// We are supposed to log messages to the Debug Level exactly as they are received/sent by general logic
			// This means that we will get blocked up output for each message from any source that causes us to respond
			// This should make it much easier to follow traffic flow in the logs. Apologies to your editor.
			Broker.Log( "Received from " + _remoteAddr + ":", Broker.LogLevels.Debug );
			Broker.Log( msg, Broker.LogLevels.Debug );

			// If a MoveToChild fails, the navigator stays on the document node, so each test below
			// starts from the same place.
			XPathNavigator nav = tmpDoc.CreateNavigator();
			// The VOEvent 1.1 namespace is tried first, then 2.0, then any root element, which
			// covers Transport messages. A missing role attribute gives "".
			if ( nav.MoveToChild("VOEvent", "http://www.ivoa.net/xml/VOEvent/v1.1") )
				role = nav.GetAttribute("role", "");														// Process as VOEvent 1.1
			else if ( nav.MoveToChild("VOEvent", "http://www.ivoa.net/xml/VOEvent/v2.0") )
				role = nav.GetAttribute("role", "");														// Process as VOEvent 2.0
			else if ( nav.MoveToFirstChild() )
				role = nav.GetAttribute("role", "");														// Process as VOEvent 0.11????
			else
				role = "";

			// process message
			switch( role )
			{
				// Ignore invalid XML files, must have role attribute in Root element
				case "":
					response = response.Replace("_ROL_", "nak");
					response = response.Replace("_ORG_", "unknown");
					response = response.Replace("_RES_", "Error: Message not VOEvent 1.1/2.0 or Transport");
					Broker.Log( "NAK! Message not VOEvent 1.1/2.0 or Transport", Broker.LogLevels.Normal );
					Broker.Log( msg, Broker.LogLevels.Normal );
					break;

				// return iamalive and origin(IVORN)
				case "iamalive" :
					response = response.Replace("_ROL_", "iamalive");
					// The navigator is now on the root element, and Origin is looked up with no
					// namespace.
					if ( nav.MoveToChild("Origin", "") )
						response = response.Replace("_ORG_", nav.Value);
					else
						response = response.Replace("_ORG_", "unknown");
					response = response.Replace("_RES_", "I am still here!");
					Broker.Log( "Replied to " + _remoteAddr + ":", Broker.LogLevels.Debug );
					Broker.Log( response, Broker.LogLevels.Debug );
					break;

				// return authenticate and origin
				case "authenticate" :
					if ( nav.MoveToChild("Origin", "") )
						response = response.Replace("_ORG_", nav.Value);
					else
						response = response.Replace("_ORG_", "unknown");
					XmlSignatures sigs = new XmlSignatures( Broker.SignKeyId, Broker.SignKeyPassphrase );
					sigs.GnuPgPath = Broker.GnuPgPath;
					sigs.GnuPgKeyringPath = Broker.GnuPgKeyringPath;
					// A nak is sent only when a key is configured but signing is unavailable. With
					// no key configured, the reply goes out unsigned.
					if ( (!sigs.Available) && Broker.SignKeyId != "" && Broker.SignKeyPassphrase != "" )
					{	// gpg key configured,  but we are not able to sign due to installtion problems
						response = response.Replace("_ROL_", "nak");
						response = response.Replace("_RES_", "Error: Cannot sign due to configuration or installation.");
					}
					else
					{	// Ideally we can sign,  or signing isn't set up (its okay to not sign anonymously)
						response = response.Replace("_ROL_", "authenticate");
						response = response.Replace("_RES_", "Here is my signed response");
						// Signing happens after every placeholder is filled, because the signature
						// covers the final text.
						if ( Broker.SignKeyId != "" )
							response = sigs.Sign( response );
					}
					Broker.Log( "Replied to " + _remoteAddr + ":", Broker.LogLevels.Debug );
					Broker.Log( response, Broker.LogLevels.Debug );
					break;

				// Non transport messages (even VOEvent 0.11) are passed to Broker for handling
				default :
					// Every role other than the transport roles above goes through
					// DistributeMessage, which validates it and builds its own full reply.
					response = Broker.DistributeMessage( msg, remIP );
					Broker.Log( "Replied to " + _remoteAddr + ":", Broker.LogLevels.Debug );
					Broker.Log( response, Broker.LogLevels.Debug );
					break;
			}

			return response;
		}


		// Thread we spawn to keep a connection tor each remote broker.
		public void RemoteBrokerThread()
		{
			// ConnectedListener blocks until Dispose, or until the handler throws.
			_listener = new SimpleTcp();
			_listener.LoggingHandler = new SimpleTcp.Logger( Broker.LogSimpleTcp );
			// This side dials out; the remote broker then sends messages over this connection, and
			// each reply goes back on it.
			_listener.ConnectedListener( _remoteAddr, _remotePort, new SimpleTcp.MessageHandler(HandleReceivedMessage) );
		}

	}
}
