/*
 * Runs Validator directly on the test packets and collects only errors, showing when strict or
 * lenient mode refuses a packet. Strict cases change one part of a valid 2.0 packet and expect
 * exactly one error that names it. Lenient cases take a legacy 1.1 packet that strict mode refuses
 * and expect lenient mode to pass it.
 */
using System.Collections.Generic;
using System.Xml.Schema;
using VOEvent.Utility;
using Xunit;

namespace Dakota.Tests
{
	public class ValidatorTests
	{
		// Validates xml and returns the errors reported
		private static List<string> Errors( string xml, bool lenient )
		{
			List<string> errors = new List<string>();
			// Warnings are ignored, just as DistributeMessage only logs them, so an empty list
			// means the broker would ack.
			Validator validator = new Validator( ( sender, e ) => { if ( e.Severity == XmlSeverityType.Error ) errors.Add( e.Message ); } );
			validator.Lenient = lenient;
			validator.Validate( xml );
			return errors;
		}

		[Fact]
		public void StrictPassesValidPackets()
		{
			Assert.Empty( Errors( BrokerFixture.Packet( "v2.0.xml" ), false ) );
			Assert.Empty( Errors( BrokerFixture.Packet( "v1.1.xml" ), false ) );
		}

		[Theory]
		[InlineData( " ivorn=\"ivo://dakota.test/events#1\"", "", "'ivorn' is missing" )]
		[InlineData( "role=\"test\"", "role=\"bogus\"", "'bogus' is invalid" )]
		[InlineData( "unit=\"mag\"", "units=\"mag\"", "'units' attribute is not declared" )]
		public void StrictRefusesInvalid20Packets( string part, string replacement, string error )
		{
			List<string> errors = Errors( BrokerFixture.Packet( "v2.0.xml" ).Replace( part, replacement ), false );
			Assert.Contains( error, Assert.Single( errors ) );
		}

		// Old 1.1 forms: default namespace on the root, EventID, FK5-UTC-GEO, and an empty Citations
		[Theory]
		[InlineData( "<Citations>" )]
		[InlineData( "<Citations/>" )]
		public void LenientPassesOld11Forms( string citations )
		{
			string legacy = BrokerFixture.Packet( "v1.1-legacy.xml" );
			if ( citations == "<Citations/>" )
				legacy = legacy.Substring( 0, legacy.IndexOf( "<Citations>" ) ) + "<Citations/>\n</VOEvent>";
			// Strict mode must refuse the legacy form first, or the lenient check would prove
			// nothing.
			Assert.NotEmpty( Errors( legacy, false ) );
			Assert.Empty( Errors( legacy, true ) );
		}
	}
}
