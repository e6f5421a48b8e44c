using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using VOEvent.Utility;

namespace VOEvent
{
	// Main broker logic: holds the settings, listens for publishers and subscribers, keeps the
	// connections to remote brokers, and passes every event received on to all subscribers.
	public static class Broker
	{
		/// <summary>
		/// Order matters: Log writes a message when its level is at or below LogLevel, so Normal
		/// &lt; Verbose &lt; Debug, and Debug logs everything.
		/// </summary>
		public enum LogLevels { Normal, Verbose, Debug }

		// Settings, read from the application config file by Start()
		public static string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
		/// <summary>
		/// Start replaces every one of these defaults from the config file, and a missing string
		/// key leaves null.
		/// </summary>
		public static string Contact = "";
		public static string IVORN = "";
		public static string SignKeyId = "";
		public static string SignKeyPassphrase = "";
		public static string GnuPgPath = "gpg1";
		public static string GnuPgKeyringPath = "";
		public static string LogFile = "";
		public static LogLevels LogLevel = LogLevels.Normal;
		public static bool LenientValidation = false;
		public static bool AuthenticateSubscribers = false;

		private static SimpleTcp _publisherListener;		// Listener for publishers' events
		private static Thread _publisherThread;				// Thread that runs the publisher listener
		private static TcpListener _subscriberListener;		// Listener for subscribers to connect on
		private static Thread _subscriberThread;			// Thread that accepts subscribers
		/// <summary>
		/// The list is its own lock, taken by both the accept thread and DistributeMessage.
		/// </summary>
		private static List<Subscriber> _subscribers = new List<Subscriber>();
		private static List<RemoteBroker> _remoteBrokers = new List<RemoteBroker>();
		private static object _logLock = new object();		// One writer at a time for the log file


		// Read the settings and start listening for publishers, subscribers and remote brokers
		public static void Start()
		{
			Contact = ConfigurationManager.AppSettings["Contact"];
			IVORN = ConfigurationManager.AppSettings["IVORN"];
			SignKeyId = ConfigurationManager.AppSettings["SignKeyId"];
			SignKeyPassphrase = ConfigurationManager.AppSettings["SignKeyPassphrase"];
			GnuPgPath = ConfigurationManager.AppSettings["GnuPgPath"];
			GnuPgKeyringPath = ConfigurationManager.AppSettings["GnuPgKeyringPath"];
			// If the LogFile setting is an absolute path, Path.Combine returns it as it is instead
			// of placing it under the base directory.
			LogFile = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["LogFile"] );
			// A missing or malformed setting throws here, before any listener opens, so Start
			// fails with nothing left running. Enum.Parse is case-sensitive, so the value must be
			// spelled "Normal", "Verbose" or "Debug".
			LogLevel = (LogLevels) Enum.Parse( typeof(LogLevels), ConfigurationManager.AppSettings["LogLevel"] );
			LenientValidation = bool.Parse( ConfigurationManager.AppSettings["LenientValidation"] );
			AuthenticateSubscribers = bool.Parse( ConfigurationManager.AppSettings["AuthenticateSubscribers"] );
			int publisherPort = int.Parse( ConfigurationManager.AppSettings["PublisherPort"] );
			int subscriberPort = int.Parse( ConfigurationManager.AppSettings["SubscriberPort"] );
			// This comes after LogFile is set, since Log writes nothing while LogFile is "".
			Log( "Dakota " + Version + " starting as " + IVORN, LogLevels.Normal );

			_publisherListener = new SimpleTcp();
			_publisherListener.LoggingHandler = new SimpleTcp.Logger( LogSimpleTcp );
			// Listener never returns, so it needs its own thread. Publishers get
			// DistributeMessage's ack or nak as the reply.
			_publisherThread = new Thread( delegate() { _publisherListener.Listener( "any", publisherPort, DistributeMessage ); } );
			_publisherThread.Name = "Publishers@" + publisherPort;
			_publisherThread.Start();

			_subscriberListener = new TcpListener( IPAddress.Any, subscriberPort );
			// The port is bound on the calling thread, so a port already in use makes Start throw
			// instead of failing silently on a worker thread.
			_subscriberListener.Start();
			Log( "Listening for subscribers on " + _subscriberListener.LocalEndpoint, LogLevels.Normal );
			_subscriberThread = new Thread( SubscriberThread );
			_subscriberThread.Name = "Subscribers@" + subscriberPort;
			_subscriberThread.Start();

			// The format is "host:port" entries separated by ';', and empty entries are skipped.
			// An entry without ':' throws, and a missing key throws here.
			foreach ( string entry in ConfigurationManager.AppSettings["RemoteBrokers"].Split( new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries ) )
			{
				string[] hostPort = entry.Trim().Split( ':' );
				// Each RemoteBroker starts its own connecting thread in its constructor, so a
				// remote that cannot be reached does not delay Start.
				_remoteBrokers.Add( new RemoteBroker( hostPort[0], int.Parse( hostPort[1] ) ) );
			}
		}

		// Stop listening and drop all connections
		public static void Stop()
		{
			Log( "Dakota stopping", LogLevels.Normal );
			// Dispose sets the disposing flag before closing the socket, so the publisher thread
			// treats the resulting exception as shutdown rather than retrying.
			_publisherListener.Dispose();
			// Stopping the listener makes the blocked AcceptTcpClient throw, which ends
			// SubscriberThread.
			_subscriberListener.Stop();
			foreach ( RemoteBroker remote in _remoteBrokers )
				remote.Dispose();
			_remoteBrokers.Clear();
			lock ( _subscribers )
			{
				foreach ( Subscriber sub in _subscribers )
					sub.Dispose();
				_subscribers.Clear();
			}
			// Each join waits at most 1 s, so Stop returns even if a thread is still blocked.
			_publisherThread.Join( 1000 );
			_subscriberThread.Join( 1000 );
		}

		// Thread that accepts subscribers until the listener is stopped
		private static void SubscriberThread()
		{
			while ( true )
			{
				try
				{
					TcpClient client = _subscriberListener.AcceptTcpClient();
					Subscriber sub = new Subscriber( client );
					Log( "Subscriber connected from " + sub.RemoteIP, LogLevels.Normal );
					// Authentication runs on the accept thread. While one subscriber answers,
					// which can take up to SimpleTcp's 15 s receive timeout, no other subscriber
					// is accepted.
					if ( AuthenticateSubscribers && ! sub.SignatureAuthenticate() )
					{
						sub.Dispose();			// Subscriber logged why
						continue;
					}
					// A subscriber joins the list only after passing authentication, so a refused
					// one never receives events.
					lock ( _subscribers )
						_subscribers.Add( sub );
				}
				catch ( ObjectDisposedException )
				{
					break;						// Listener stopped
				}
				catch ( SocketException ex )
				{
					// Interrupted is what a blocking accept reports when the listener is stopped.
					// Any other error is logged and accepting continues.
					if ( ex.SocketErrorCode == SocketError.Interrupted )
						break;					// Listener stopped
					Log( "Error accepting subscriber: " + ex.Message, LogLevels.Normal );
				}
			}
		}

		// Handler for messages from publishers and remote brokers: passes an event to all subscribers
		// and returns the Transport reply, ack if it was passed on, nak if not.
		public static string DistributeMessage( string msg, string remIP )
		{
			// The common placeholders are filled now; _ROL_, _ORG_ and _RES_ wait for the outcome.
			string response = RemoteBroker.responseTmpl;
			response = response.Replace("_VER_", Version);
			response = response.Replace("_CON_", Contact);
			response = response.Replace( "_DAT_", DateTime.UtcNow.ToString("s") );
			response = response.Replace( "_IVO_", IVORN );

			string origin = "unknown";
			string error = "";
			try
			{
				XmlDocument tmpDoc = new XmlDocument();
				// With no resolver, external DTDs and entities referenced by the packet are never
				// fetched.
				tmpDoc.XmlResolver = null;
				tmpDoc.LoadXml( msg );
				// GetAttribute returns "" when there is no ivorn attribute, so "unknown" remains
				// only when LoadXml throws.
				origin = tmpDoc.DocumentElement.GetAttribute("ivorn");

				// Validate against the VOEvent schemas: the first error refuses the packet, warnings
				// (such as a namespace that no schema covers) are only logged.
				Validator validator = new Validator( delegate( object sender, ValidationEventArgs e )
				{
					// Only the first schema error is kept, and later ones are dropped.
					if ( e.Severity == XmlSeverityType.Warning )
						Log( "Validation warning: " + e.Message, LogLevels.Verbose );
					else if ( error == "" )
						error = "Invalid VOEvent: " + e.Message;
				} );
				validator.Lenient = LenientValidation;
				validator.Validate( msg );
			}
			catch ( Exception ex )
			{
				// An exception from Validate also lands here and replaces any schema error already
				// recorded.
				error = "Invalid XML: " + ex.Message;
			}
			if ( error != "" )
			{
				response = response.Replace("_ROL_", "nak");
				// Origin and error text come from the sender and are escaped before going into
				// XML. Contact and IVORN are inserted unescaped, so their configured values must
				// not contain markup characters.
				response = response.Replace("_ORG_", SecurityElement.Escape( origin ));
				response = response.Replace("_RES_", SecurityElement.Escape( error ));
				Log( "NAK! Message from " + remIP + " refused. " + error, LogLevels.Normal );
				Log( msg, LogLevels.Normal );
				return response;
			}

			// Drop the subscribers that died since the last message, queue the message on the others
			int count = 0;
			lock ( _subscribers )
			{
				// FindAll returns a copy, so removing from _subscribers inside this loop does not
				// disturb the enumeration.
				foreach ( Subscriber sub in _subscribers.FindAll( s => ! s.Alive ) )
				{
					Log( "Dropping subscriber " + sub.RemoteIP, LogLevels.Normal );
					sub.Dispose();
					_subscribers.Remove( sub );
				}
				// QueueMessage only enqueues; each subscriber's own thread does the network send,
				// so the lock is held briefly.
				foreach ( Subscriber sub in _subscribers )
					sub.QueueMessage( msg );
				// This counts subscribers the message was queued to, not deliveries that
				// succeeded.
				count = _subscribers.Count;
			}
			Log( "Event " + origin + " from " + remIP + " sent to " + count + " subscribers", LogLevels.Normal );

			response = response.Replace("_ROL_", "ack");
			response = response.Replace("_ORG_", SecurityElement.Escape( origin ));
			response = response.Replace("_RES_", "Event sent to " + count + " subscribers");
			return response;
		}

		// Append a time-stamped line to the log file, if the level is logged
		public static void Log( string msg, LogLevels level )
		{
			// With LogFile "", which is the state before Start, nothing is written.
			if ( level > LogLevel || LogFile == "" )
				return;
			// The lock keeps lines from concurrent threads in this process from interleaving.
			lock ( _logLock )
				File.AppendAllText( LogFile, DateTime.UtcNow.ToString("s") + " " + msg + Environment.NewLine );
		}

		// The SimpleTcp.Logger handed to every SimpleTcp
		public static void LogSimpleTcp( string msg, bool debug )
		{
			// SimpleTcp's non-debug messages are always logged, because Normal is the lowest
			// level.
			Log( msg, debug ? LogLevels.Debug : LogLevels.Normal );
		}
	}
}
