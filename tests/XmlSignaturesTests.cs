/*
 * Checks XmlSignatures against real gpg1 runs on the generated test keyring. The tests cover a
 * signing round trip, keeping a passphrase off the command line, and listing countersigners. Sign
 * embeds a signature that SignaturePresent detects. Verify, given an empty key id, reports the
 * signer. With true, Verify also returns the text with no signature and a header comment giving
 * gpg's verdict.
 */
using System;
using System.Diagnostics;
using System.IO;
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
			// SignerKeyId is the 8-hex-digit short key id.
			Assert.Matches( "^[0-9A-F]{8}$", sigs.SignerKeyId );
			Assert.StartsWith( "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<!--\r\nSignature made ", verified );
			Assert.Contains( "Good signature from \"" + TestKeys.SubscriberIvorn + "\"-->", verified );
			Assert.False( XmlSignatures.SignaturePresent( verified ) );

			// Changing one value inside the signed text must make Verify throw rather than return.
			Assert.Throws<ApplicationException>( () => sigs.Verify( signed.Replace( "12.5", "13.5" ), false ) );
		}

		// The passphrase goes to gpg on its standard input: any local user can read a process's command line
		[Fact]
		public void SignKeepsThePassphraseOffTheCommandLine()
		{
			string gpg = Path.Combine( TestKeys.Home, "gpg-logging-args" );
			// The wrapper script appends every argument it receives to a log, then runs gpg1 with
			// the same arguments, so the log holds each exact command line.
			File.WriteAllText( gpg, "#!/bin/sh\necho \"$@\" >> \"$0.log\"\nexec gpg1 \"$@\"\n" );
			Process.Start( "chmod", "+x \"" + gpg + "\"" ).WaitForExit();
			// Unlike the keys TestKeys makes, this key needs a passphrase, so signing cannot
			// succeed unless the passphrase reaches gpg.
			TestKeys.Gpg( TestKeys.Home, "--batch --gen-key", "Key-Type: RSA\nKey-Length: 1024\nName-Real: ivo://dakota.test/protected\nPassphrase: open sesame\n%commit\n" );
			XmlSignatures sigs = new XmlSignatures( "ivo://dakota.test/protected", "open sesame" );
			sigs.GnuPgPath = gpg;
			sigs.GnuPgKeyringPath = TestKeys.Home;
			Assert.True( XmlSignatures.SignaturePresent( sigs.Sign( BrokerFixture.Packet( "v2.0.xml" ) ) ) );
			Assert.DoesNotContain( "open sesame", File.ReadAllText( gpg + ".log" ) );
		}

		[Fact]
		public void VerifyListsCountersigners()
		{
			// The key of OtherIvorn signs the key of BrokerIvorn, so a packet signed by the broker
			// key lists OtherIvorn as countersigner.
			TestKeys.Gpg( TestKeys.Home, "--batch --yes --default-key " + TestKeys.OtherIvorn + " --sign-key " + TestKeys.BrokerIvorn, "" );
			XmlSignatures sigs = TestKeys.Signatures( "" );
			sigs.Verify( TestKeys.Signatures( TestKeys.BrokerIvorn ).Sign( BrokerFixture.Packet( "v2.0.xml" ) ), false );
			Assert.Equal( new string[] { TestKeys.OtherIvorn }, sigs.CountersignerIvornList );
		}
	}
}
