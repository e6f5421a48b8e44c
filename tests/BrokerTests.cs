using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using VOEvent;
using Xunit;

namespace Dakota.Tests
{
	[Collection("Broker")]
	public class BrokerTests
	{
		public static XmlElement Reply( string xml )
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml( xml );
			return doc.DocumentElement;
		}

		public static string Role( string xml )
		{
			return Reply( xml ).GetAttribute( "role" );
		}

		[Fact]
		public void PublishedEventsReachEverySubscriberInOrder()
		{
			string first = BrokerFixture.Packet( "v2.0.xml" );
			// Differs only in its IVORN, so the acks and the order received can be told apart.
			string second = first.Replace( "events#1", "events#2" );
			using ( TestSubscriber a = new TestSubscriber() )
			using ( TestSubscriber b = new TestSubscriber() )
			{
				XmlElement ack = Reply( BrokerFixture.Publish( first ) );
				Assert.Equal( "ack", ack.GetAttribute( "role" ) );
				Assert.Equal( "ivo://dakota.test/events#1", ack["Origin"].InnerText );
				Assert.Equal( "ivo://dakota.test/events#2", Reply( BrokerFixture.Publish( second ) )["Origin"].InnerText );

				XmlElement nak = Reply( BrokerFixture.Publish( "<voe:VOEvent garbled" ) );
				Assert.Equal( "nak", nak.GetAttribute( "role" ) );
				Assert.StartsWith( "Invalid XML", nak["Meta"]["Result"].InnerText );

				Thread.Sleep( 500 );			// what was wrongly sent has come by now
				// Exact list equality checks order and that the garbled packet reached no one.
				Assert.Equal( new List<string> { first, second }, a.WaitFor( 2 ) );
				Assert.Equal( new List<string> { first, second }, b.WaitFor( 2 ) );
			}
		}

		// A publisher that resets its connection leaves the broker listening, and each publisher's
		// connection is closed once it has its reply
		[Fact]
		public void PublisherConnectionIsClosedAfterItsReplyAndAResetDoesNoHarm()
		{
			// Linger on with zero time makes the close send a reset rather than a normal shutdown.
			using ( TcpClient reset = new TcpClient( "127.0.0.1", BrokerFixture.PublisherPort ) )
				reset.LingerState = new LingerOption( true, 0 );
			using ( TcpClient publisher = new TcpClient( "127.0.0.1", BrokerFixture.PublisherPort ) )
			{
				Assert.Equal( "ack", Role( new SimpleTcp( publisher ).SendMessage( BrokerFixture.Packet( "v2.0.xml" ) ) ) );
				// Read returning 0 means the broker closed its end after replying.
				Assert.Equal( 0, publisher.GetStream().Read( new byte[1], 0, 1 ) );
			}
		}

		[Fact]
		public void DisconnectedSubscriberIsDropped()
		{
			string packet = BrokerFixture.Packet( "v2.0.xml" );
			using ( TestSubscriber stays = new TestSubscriber() )
			{
				// Disposed at once, so the broker still lists it until a send fails.
				TestSubscriber leaves = new TestSubscriber();
				leaves.Dispose();
				Thread.Sleep( 200 );
				BrokerFixture.Publish( packet );		// finds it gone
				Thread.Sleep( 500 );
				// By now the broker has dropped leaves, so only stays is counted.
				Assert.Contains( "sent to 1 subscribers", BrokerFixture.Publish( packet ) );
				Assert.Equal( 2, stays.WaitFor( 2 ).Count );
				Assert.Empty( leaves.Received );
			}
		}

		// Packets are validated before they go out: an invalid one gets a nak naming the error and
		// reaches nobody; valid 1.1 packets, and packets in a namespace no schema covers, go through.
		[Fact]
		public void OnlyValidPacketsAreDistributed()
		{
			string invalid = BrokerFixture.Packet( "v2.0.xml" ).Replace( "role=\"test\"", "role=\"bogus\"" );
			string v11 = BrokerFixture.Packet( "v1.1.xml" );
			string v011 = BrokerFixture.Packet( "v2.0.xml" ).Replace( "VOEvent/v2.0", "VOEvent/v0.11" );
			using ( TestSubscriber subscriber = new TestSubscriber() )
			{
				XmlElement nak = Reply( BrokerFixture.Publish( invalid ) );
				Assert.Equal( "nak", nak.GetAttribute( "role" ) );
				Assert.Contains( "'bogus' is invalid", nak["Meta"]["Result"].InnerText );
				Assert.Equal( "ack", Role( BrokerFixture.Publish( v11 ) ) );
				Assert.Equal( "ack", Role( BrokerFixture.Publish( v011 ) ) );
				Thread.Sleep( 500 );			// what was wrongly sent has come by now
				Assert.Equal( new List<string> { v11, v011 }, subscriber.WaitFor( 2 ) );
			}
		}

		// With AuthenticateSubscribers, only a subscriber that signs its answer with the key of the
		// IVORN it names is kept; one that answers unsigned, or signs with another IVORN's key, is dropped.
		[Fact]
		public void AuthenticateSubscribersKeepsOnlyTheRightlySigned()
		{
			Broker.AuthenticateSubscribers = true;
			// Static broker settings: AuthenticateSubscribers is reset in finally so later tests
			// in the collection see it off.
			Broker.GnuPgKeyringPath = TestKeys.Home;
			try
			{
				using ( TestSubscriber unsigned = new TestSubscriber( answer: msg => TestKeys.Transport( "authenticate", TestKeys.SubscriberIvorn ) ) )
				using ( TestSubscriber otherKey = new TestSubscriber( answer: msg => TestKeys.Signatures( TestKeys.OtherIvorn ).Sign( TestKeys.Transport( "authenticate", TestKeys.SubscriberIvorn ) ) ) )
				using ( TestSubscriber signed = new TestSubscriber( answer: msg => TestKeys.Signatures( TestKeys.SubscriberIvorn ).Sign( TestKeys.Transport( "authenticate", TestKeys.SubscriberIvorn ) ) ) )
				{
					// The broker takes subscribers in turn: once the last is kept, the others are judged
					string packet = BrokerFixture.Packet( "v2.0.xml" );
					// Up to 40 tries 250 ms apart, about 10 s, until only the signed subscriber is
					// kept.
					for ( int i = 0; i < 40 && ! BrokerFixture.Publish( packet ).Contains( "sent to 1 subscribers" ); i++ )
						Thread.Sleep( 250 );
					// The authenticate request comes first, then the packet.
					Assert.Equal( packet, signed.WaitFor( 2 )[1] );
					// The dropped subscribers got only the authenticate request.
					Assert.Single( unsigned.Received );
					Assert.Single( otherKey.Received );
					Assert.Equal( "authenticate", Role( unsigned.Received[0] ) );
				}
			}
			finally
			{
				Broker.AuthenticateSubscribers = false;
			}
		}
	}
}
