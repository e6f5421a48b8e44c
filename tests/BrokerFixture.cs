using System;
using System.Collections.Generic;
using System.IO;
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

		public BrokerFixture()
		{
			Broker.Start();
		}

		public void Dispose()
		{
			Broker.Stop();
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

	[CollectionDefinition("Broker")]
	public class BrokerCollection : ICollectionFixture<BrokerFixture>
	{
	}

	// A subscriber as another broker would run it: a SimpleTcp ConnectedListener that keeps what it
	// receives and answers with an ack, or with what Answer makes of the message.
	public class TestSubscriber : IDisposable
	{
		public List<string> Received = new List<string>();
		public Func<string, string> Answer = msg => "<?xml version='1.0' encoding='UTF-8'?><trn:Transport xmlns:trn='http://www.telescope-networks.org/xml/Transport/v1.1' role='ack' version='1.1'/>";
		private SimpleTcp _tcp = new SimpleTcp();

		public TestSubscriber( int port = BrokerFixture.SubscriberPort )
		{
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
				Monitor.PulseAll( Received );
			}
			return Answer( msg );
		}

		// Waits until count messages have come, and returns them
		public List<string> WaitFor( int count, int millis = 5000 )
		{
			lock ( Received )
			{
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
