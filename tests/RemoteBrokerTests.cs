/*
 * Drives the broker from the upstream side of the link its RemoteBroker opened when the shared
 * fixture started it, checking each reply to events and Transport messages. Broker is static, so
 * settings changed here are seen by every test in the collection.
 */
using System.Xml;
using VOEvent;
using Xunit;

namespace Dakota.Tests
{
	// The broker as a subscriber of the tests' upstream broker, over the link its RemoteBroker opened
	[Collection("Broker")]
	public class RemoteBrokerTests
	{
		private BrokerFixture _fixture;

		public RemoteBrokerTests( BrokerFixture fixture )
		{
			_fixture = fixture;
		}

		[Fact]
		public void AnswersTheUpstreamBroker()
		{
			// Wraps the fixture's connected socket, so SendMessage writes on the broker's outgoing
			// link and reads the broker's answer from it.
			SimpleTcp upstream = new SimpleTcp( _fixture.Upstream );
			string packet = BrokerFixture.Packet( "v2.0.xml" );
			using ( TestSubscriber subscriber = new TestSubscriber() )
			{
				XmlElement ack = BrokerTests.Reply( upstream.SendMessage( packet ) );
				Assert.Equal( "ack", ack.GetAttribute( "role" ) );
				Assert.Equal( "ivo://dakota.test/events#1", ack["Origin"].InnerText );
				Assert.Equal( packet, subscriber.WaitFor( 1 )[0] );

				XmlElement alive = BrokerTests.Reply( upstream.SendMessage( TestKeys.Transport( "iamalive", "" ) ) );
				Assert.Equal( "iamalive", alive.GetAttribute( "role" ) );
				Assert.Equal( "ivo://dakota.test/upstream", alive["Origin"].InnerText );
				Assert.Equal( "nak", BrokerTests.Role( upstream.SendMessage( "not XML" ) ) );

				// No key set: an unsigned answer, and the link stays up
				string unsigned = upstream.SendMessage( TestKeys.Transport( "authenticate", "" ) );
				Assert.Equal( "authenticate", BrokerTests.Role( unsigned ) );
				Assert.False( XmlSignatures.SignaturePresent( unsigned ) );

				// A non-empty SignKeyId makes the broker sign its authenticate answer, using the
				// keyring of generated test keys.
				Broker.SignKeyId = TestKeys.BrokerIvorn;
				Broker.GnuPgKeyringPath = TestKeys.Home;
				try
				{
					XmlSignatures sigs = TestKeys.Signatures( "" );
					sigs.Verify( upstream.SendMessage( TestKeys.Transport( "authenticate", "" ) ), false );
					Assert.Equal( TestKeys.BrokerIvorn, sigs.SignerIvorn );
				}
				finally
				{
					Broker.SignKeyId = "";
				}
				// An event still acked here shows the link outlived the nak and both authenticate
				// exchanges.
				Assert.Equal( "ack", BrokerTests.Role( upstream.SendMessage( packet ) ) );
			}
		}
	}
}
