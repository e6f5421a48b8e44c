using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using VOEvent;
using Xunit;

namespace Dakota.Tests
{
	// Starts the broker once for the tests that use it, with the settings of the tests' App.config
	public class BrokerFixture : IDisposable
	{
		public const int PublisherPort = 18098;		// as App.config sets them
		public const int SubscriberPort = 18099;
		public const int UpstreamPort = 18097;

		public TcpClient Upstream;					// The link the broker's RemoteBroker opened to the tests

		/// <summary>
		/// The listener opens before Broker.Start so the RemoteBroker's connection to UpstreamPort
		/// finds it; it stops after taking that one link.
		/// </summary>
		public BrokerFixture()
		{
			TcpListener upstream = new TcpListener( IPAddress.Loopback, UpstreamPort );
			upstream.Start();
			Broker.Start();
			Upstream = upstream.AcceptTcpClient();
			upstream.Stop();
		}

		public void Dispose()
		{
			Broker.Stop();
			Upstream.Close();
		}

		public static string Packet( string name )
		{
			return File.ReadAllText( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "packets", name ) );
		}

		// Sends msg as a publisher does and returns the broker's reply
		public static string Publish( string msg, int port = PublisherPort )
		{
			return new SimpleTcp().SendMessage( msg, "127.0.0.1", port );
		}
	}

	/// <summary>
	/// Tests in the "Broker" collection share one fixture and run one at a time, as they share
	/// ports and the static Broker settings.
	/// </summary>
	[CollectionDefinition("Broker")]
	public class BrokerCollection : ICollectionFixture<BrokerFixture>
	{
	}

	// A GnuPG home folder made at run time, with a 1024-bit RSA key for each IVORN the tests sign as
	public static class TestKeys
	{
		public const string BrokerIvorn = "ivo://dakota.test/broker";		// as App.config sets it
		public const string SubscriberIvorn = "ivo://dakota.test/subscriber";
		public const string OtherIvorn = "ivo://dakota.test/other";
		/// <summary>
		/// Made on first use of TestKeys. Each key's user id is just the IVORN, so GetIvorn gives
		/// back the IVORN and a key can be chosen by it.
		/// </summary>
		public static readonly string Home = MakeKeys();

		private static string MakeKeys()
		{
			string home = Path.Combine( Path.GetTempPath(), "dakota-tests-" + Guid.NewGuid() );
			Directory.CreateDirectory( home );
			foreach ( string ivorn in new string[] { BrokerIvorn, SubscriberIvorn, OtherIvorn } )
				Gpg( home, "--batch --gen-key", "Key-Type: RSA\nKey-Length: 1024\nName-Real: " + ivorn + "\n%commit\n" );
			return home;
		}

		public static void Gpg( string home, string args, string input )
		{
			ProcessStartInfo info = new ProcessStartInfo( "gpg1", "--homedir \"" + home + "\" " + args )
			{
				UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true
			};
			using ( Process gpg = Process.Start( info ) )
			{
				gpg.StandardInput.Write( input );
				gpg.StandardInput.Close();
				// stderr is drained before waiting so gpg can't block on a full pipe.
				gpg.StandardError.ReadToEnd();
				gpg.WaitForExit();
			}
		}

		public static XmlSignatures Signatures( string keyId )
		{
			// The generated keys have no passphrase set.
			XmlSignatures sigs = new XmlSignatures( keyId, "" );
			sigs.GnuPgPath = "gpg1";
			sigs.GnuPgKeyringPath = Home;
			return sigs;
		}

		// A Transport message of the given role, naming response as the responder
		public static string Transport( string role, string response )
		{
			return "<?xml version='1.0' encoding='UTF-8'?>\n<trn:Transport xmlns:trn='http://www.telescope-networks.org/xml/Transport/v1.1' role='" + role +
				"' version='1.1'><Origin>ivo://dakota.test/upstream</Origin><Response>" + response + "</Response></trn:Transport>";
		}
	}

	// A subscriber as another broker would run it: a SimpleTcp ConnectedListener that keeps what it
	// receives and answers with an ack, or with what Answer makes of the message.
	public class TestSubscriber : IDisposable
	{
		public List<string> Received = new List<string>();
		private Func<string, string> Answer;
		private SimpleTcp _tcp = new SimpleTcp();

		public TestSubscriber( int port = BrokerFixture.SubscriberPort, Func<string, string> answer = null )
		{
			Answer = answer ?? ( msg => TestKeys.Transport( "ack", "" ) );
			Thread thread = new Thread( () => _tcp.ConnectedListener( "127.0.0.1", port, HandleMessage ) );
			thread.IsBackground = true;
			thread.Start();
			Thread.Sleep( 500 );			// Give the broker time to take us on
		}

		private string HandleMessage( string msg, string remIP )
		{
			lock ( Received )
			{
				Received.Add( msg );
				// Wakes WaitFor to count again.
				Monitor.PulseAll( Received );
			}
			return Answer( msg );
		}

		// Waits until count messages have come, and returns them
		public List<string> WaitFor( int count, int millis = 5000 )
		{
			lock ( Received )
			{
				// Each wait restarts on a new message; the loop ends at count, or after millis
				// with none, returning a copy that may be short.
				while ( Received.Count < count && Monitor.Wait( Received, millis ) )
					;
				return new List<string>( Received );
			}
		}

		public void Dispose()
		{
			_tcp.Dispose();
		}
	}
}
