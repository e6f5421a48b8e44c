using System.Collections.Generic;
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

				Thread.Sleep( 500 );
				Assert.Equal( new List<string> { first, second }, a.WaitFor( 2 ) );
				Assert.Equal( new List<string> { first, second }, b.WaitFor( 2 ) );
			}
		}

		[Fact]
		public void DisconnectedSubscriberIsDropped()
		{
			string packet = BrokerFixture.Packet( "v2.0.xml" );
			using ( TestSubscriber stays = new TestSubscriber() )
			{
				TestSubscriber leaves = new TestSubscriber();
				leaves.Dispose();
				Thread.Sleep( 200 );
				BrokerFixture.Publish( packet );		// finds it gone
				Thread.Sleep( 500 );
				Assert.Contains( "sent to 1 subscribers", BrokerFixture.Publish( packet ) );
				Assert.Equal( 2, stays.WaitFor( 2 ).Count );
				Assert.Empty( leaves.Received );
			}
		}
	}
}
