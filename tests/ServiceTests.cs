/*
 * Runs the built broker as its own process under mono-service with the shipped config. It waits
 * for the log to show both listeners, then checks that a publisher's event on port 8098 reaches a
 * subscriber on 8099. Finally it checks that a kill makes the process exit after logging the stop
 * line that Broker.Stop writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Dakota.Tests
{
	public class ServiceTests
	{
		// Dakota.exe under mono-service, with the shipped Dakota.exe.config, serves a publisher and a subscriber
		[Fact]
		public void RunsUnderMonoServiceAndStopsOnKill()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			string log = Path.Combine( dir, "Dakota.log" );
			string lockFile = Path.Combine( dir, "Dakota.lock" );
			File.Delete( log );
			File.Delete( lockFile );
			// --no-daemon keeps mono-service in the foreground, so service.Id is the process the
			// kill below reaches.
			Process service = Process.Start( new ProcessStartInfo( "mono-service", "--no-daemon -l:" + lockFile + " Dakota.exe" )
			{
				WorkingDirectory = dir, UseShellExecute = false
			} );
			try
			{
				string listening = "";
				// Polls every 100 ms for at most 100 tries, about 10 s, because the log appears
				// only once Start runs.
				for ( int i = 0; i < 100 && ! listening.Contains( "Listening for subscribers" ); i++ )
				{
					Thread.Sleep( 100 );
					listening = File.Exists( log ) ? File.ReadAllText( log ) : "";
				}
				Assert.Contains( "Listening for incoming connections on 0.0.0.0:8098", listening );
				Assert.Contains( "Listening for subscribers on 0.0.0.0:8099", listening );

				string packet = BrokerFixture.Packet( "v2.0.xml" );
				using ( TestSubscriber subscriber = new TestSubscriber( 8099 ) )
				{
					Assert.Equal( "ack", BrokerTests.Role( BrokerFixture.Publish( packet, 8098 ) ) );
					Assert.Equal( packet, subscriber.WaitFor( 1 )[0] );
				}

				// A plain kill sends SIGTERM, and the service must exit within 10 s.
				Process.Start( "kill", service.Id.ToString() ).WaitForExit();
				Assert.True( service.WaitForExit( 10000 ) );
				Assert.Contains( "Dakota stopping", File.ReadAllText( log ) );
			}
			finally
			{
				if ( ! service.HasExited )
					service.Kill();
			}
		}
	}
}
