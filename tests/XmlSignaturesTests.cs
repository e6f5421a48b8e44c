using System;
using VOEvent;
using Xunit;

namespace Dakota.Tests
{
	public class XmlSignaturesTests
	{
		[Fact]
		public void VerifyGivesBackTheSignerAndRefusesTamperedText()
		{
			string packet = BrokerFixture.Packet( "v2.0.xml" );
			string signed = TestKeys.Signatures( TestKeys.SubscriberIvorn ).Sign( packet );
			Assert.True( XmlSignatures.SignaturePresent( signed ) );

			XmlSignatures sigs = TestKeys.Signatures( "" );
			string verified = sigs.Verify( signed, true );
			Assert.Equal( TestKeys.SubscriberIvorn, sigs.SignerIvorn );
			Assert.Matches( "^[0-9A-F]{8}$", sigs.SignerKeyId );
			Assert.StartsWith( "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<!--\r\nSignature made ", verified );
			Assert.Contains( "Good signature from \"" + TestKeys.SubscriberIvorn + "\"-->", verified );
			Assert.False( XmlSignatures.SignaturePresent( verified ) );

			Assert.Throws<ApplicationException>( () => sigs.Verify( signed.Replace( "12.5", "13.5" ), false ) );
		}

		[Fact]
		public void VerifyListsCountersigners()
		{
			TestKeys.Gpg( TestKeys.Home, "--batch --yes --default-key " + TestKeys.OtherIvorn + " --sign-key " + TestKeys.BrokerIvorn, "" );
			XmlSignatures sigs = TestKeys.Signatures( "" );
			sigs.Verify( TestKeys.Signatures( TestKeys.BrokerIvorn ).Sign( BrokerFixture.Packet( "v2.0.xml" ) ), false );
			Assert.Equal( new string[] { TestKeys.OtherIvorn }, sigs.CountersignerIvornList );
		}
	}
}
