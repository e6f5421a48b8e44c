/*
 * Tests SimpleTcp's framing and reconnecting against raw loopback sockets. A message on the wire
 * is a 4-byte big-endian length followed by that many bytes. The tests write these prefixes by
 * hand, so SimpleTcp gets input a well-behaved peer would not send.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using VOEvent;
using Xunit;

namespace Dakota.Tests
{
	public class SimpleTcpTests
	{
		// Per the VOEvent spec a message is at most 64 kB: a larger length prefix is refused
		[Fact]
		public void RefusesLengthPrefixOver64kB()
		{
			// Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
			TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			Thread peer = new Thread( delegate()
			{
				using ( TcpClient client = listener.AcceptTcpClient() )
				{
					NetworkStream stream = client.GetStream();
					// Takes in the client's outgoing message before answering; "<x/>" with its
					// prefix is 8 bytes, well under 100.
					stream.Read( new byte[100], 0, 100 );
					// 65537 is one byte more than 64 kB (65536), so it is the smallest prefix the
					// size check must refuse.
					stream.Write( BitConverter.GetBytes( IPAddress.HostToNetworkOrder( 65537 ) ), 0, 4 );
					stream.Write( new byte[10], 0, 10 );
					// Keeps the socket open, so the failure comes from the prefix and not from a
					// closed link.
					Thread.Sleep( 500 );
				}
			} );
			peer.Start();

			SimpleTcp tcp = new SimpleTcp( new TcpClient( "127.0.0.1", port ) );
			Exception ex = Assert.Throws<Exception>( () => tcp.SendMessage( "<x/>" ) );
			Assert.Equal( "Huge message size, out of sync", ex.Message );
			peer.Join();
			listener.Stop();
		}

		// A connected listener whose link drops while it answers connects again, as it does when a receive fails
		[Fact]
		public void ConnectedListenerReconnectsWhenTheLinkDropsWhileItAnswers()
		{
			TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			SimpleTcp tcp = new SimpleTcp();
			// The handler sleeps 300 ms, so the reset arrives while the listener is still
			// answering.
			Thread thread = new Thread( () => tcp.ConnectedListener( "127.0.0.1", port, ( msg, ip ) => { Thread.Sleep( 300 ); return msg; } ) );
			thread.IsBackground = true;
			thread.Start();

			using ( TcpClient first = listener.AcceptTcpClient() )
			{
				first.GetStream().Write( BitConverter.GetBytes( IPAddress.HostToNetworkOrder( 4 ) ), 0, 4 );
				first.GetStream().Write( Encoding.UTF8.GetBytes( "<x/>" ), 0, 4 );
				// Lingering with a zero timeout makes the close send a reset instead of a normal
				// close.
				first.LingerState = new LingerOption( true, 0 );
			}
			// A new pending connection within 5 s is the listener connecting again.
			for ( int i = 0; i < 50 && ! listener.Pending(); i++ )
				Thread.Sleep( 100 );
			Assert.True( listener.Pending() );
			tcp.Dispose();
			listener.Stop();
		}
	}
}
