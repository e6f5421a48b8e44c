using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;


namespace VOEvent {
    /// <summary>
    /// Wire format: a 4-byte big-endian byte length, then that many UTF-8 bytes.
    /// </summary>
    public class SimpleTcp {
        // Convenience method to get a logger that writes to the console
        private void ConsoleLogger (string msg, bool debug) { Console.WriteLine(msg); }


        /**
         * Members
         */
        private const int MAX_VO_SIZE = 65536;      // Per the VOEvent spec, a VOEvent MUST NOT be greater than 64 kB in size

        private Logger            _LogHdlr;         // Message logging delegate
        /// <summary>
        /// Dispose sets this flag from another thread; the loops check it after each blocking call.
        /// </summary>
        private Boolean           _Disposing;       // Class is Dispose()'ing
        private Boolean           _DoingReconn;     // Trying reconnect after comm failure
        /// <summary>
        /// This is in milliseconds, while RetryInterval uses seconds. The default 30000 reads as
        /// 30, and setting 45 stores 45000.
        /// </summary>
        private int               _ReconnIntv;      // Reconnect, not sooner than - millis
        private TcpListener       _tcpListener;     // Server mode TcpListener object
        private TcpClient         _tcpClient;       // Client mode TcpClient object
        private NetworkStream     _tcpStream;       // TcpClient's NetworkStream object
        private Queue<string>     _messageQueue;    // Message queue
       

        // Delegate used by Listener and ConnectedListener
        public delegate string MessageHandler(string Message, string RemoteIP);
        // Delegate the Logger method must implement.  This allows the logger to be replaced
        public delegate void Logger(string LogMsg, bool debug);


        /**
         * Constructors
         */
        public SimpleTcp()  {
            _Disposing   = false;
            _DoingReconn = false;
            // Log output goes to the console until LoggingHandler is replaced.
            _LogHdlr     = new Logger(ConsoleLogger);
            _ReconnIntv  = 30000;
            _messageQueue = new Queue<string>();
        }
        public SimpleTcp(TcpClient client) : this()  {
            _tcpClient = client;
            // This is for an already-connected socket, used with SendMessage(string).
            _tcpStream = client.GetStream();
        }


        /**
         * Properties
         */
        public Logger LoggingHandler {
            get { return _LogHdlr;  }
            set { _LogHdlr = value; }
        }
        public Boolean DoingReconnect {
            get { return this._DoingReconn; }
        }
        public int RetryInterval {
            // Integer division, so 1500 ms reads as 1.
            get {  return this._ReconnIntv / 1000; }
            set { this._ReconnIntv = value * 1000; }
        }
        // whichever side it is, get my own IP address the other side sees
        public string LocalIP  {
            get {
                if (this._tcpClient != null) {
                    return ((System.Net.IPEndPoint)this._tcpClient.Client.LocalEndPoint).Address.ToString();
                }
                return "";
            }
        }
        // IP address of the other side
        public string RemoteIP {
            get {
                if (this._tcpClient != null) {
                    // "" once the connection is reset, as the socket no longer knows its peer
                    try {
                        // RemoteEndPoint throws once the connection is reset.
                        return ((System.Net.IPEndPoint)this._tcpClient.Client.RemoteEndPoint).Address.ToString();
                    }
                    catch (Exception) { }
                }
                return "";
            }
        }


        /**
         * Methods
         */
        // Tear it down for good and all
        public void Dispose() {
            // The flag is set before Close, so an exception thrown in a blocked listening thread
            // is read as shutdown.
            _LogHdlr.Invoke("Disposing SimpleTCP", true);
            _Disposing = true;
            Close();
        }

        // Reset just the instances
        public void Close() {
            // Close leaves _Disposing alone, so ConnectedListener reconnects after it.
            if (this._tcpStream != null)  { this._tcpStream.Close();  }
            this._tcpStream = null;
            if (this._tcpClient != null)  { this._tcpClient.Close();  }
            this._tcpClient = null;
            // Stopping the listener makes a blocked AcceptTcpClient throw.
            if (this._tcpListener != null)  { this._tcpListener.Stop();  }
            this._tcpListener = null;
        }

        //
        // Mode 1:  Server side, blocks waiting for remote to call in. Loops forever.
        //          Just calls the Message Handler with data.
        //          Uses instance._tcpListener and _tcpClient;
        //
        public void Listener(string locAddr, int locPort, MessageHandler HandleMessage) {
            // One message and one reply per connection; the next pass closes that connection and
            // accepts another.
            while (true) {
                try {
                    if (this._tcpListener == null) {
                        IPAddress Addr;
                        if (locAddr.ToLower() == "any") {
                            Addr = IPAddress.Any;
                        } else {
                            Addr = IPAddress.Parse(locAddr);
                        }
                        _LogHdlr.Invoke("Listening for incoming connections on " + Addr.ToString() + ":" + locPort + "...", false);
                        _tcpListener = new TcpListener(Addr, locPort);
                        _tcpListener.Start();
                    }
                    // The previous connection is closed only here, after its reply has been sent.
                    if (this._tcpClient != null)  { this._tcpClient.Close();  this._tcpClient = null; }
                    _tcpClient = _tcpListener.AcceptTcpClient();
                    
                    if (this._Disposing)  break;

                    _tcpStream = _tcpClient.GetStream();
                    string RemIP = this.RemoteIP;
                    _LogHdlr.Invoke("...connection received from " + RemIP, true);

                    // A caller that stays silent blocks the listener for at most 15 s.
                    _tcpStream.ReadTimeout = 15000;
                    string vom = _receive();
                    
                    if (this._Disposing)  break;

                    _LogHdlr.Invoke("Request received, dispatching...", true);
                    string response = HandleMessage.Invoke(vom, RemIP);

                    _LogHdlr.Invoke("...request handled, sending response...", true);
                    _send(response);
                    _LogHdlr.Invoke("...response sent", true);
                }
                catch (Exception ex) {
                    // After Dispose any exception ends the loop. Otherwise it is logged and
                    // accepting continues.
                    if (this._Disposing)  break;

                    _LogHdlr.Invoke("**Receive error from " + ((this.RemoteIP != "") ? this.RemoteIP : "?.?.?.?") + " on local port " + locPort + ":" + ex.Message, false);
                    _LogHdlr.Invoke(ex.ToString(), true);
                }
            }
        }

        //
        // Mode 2:  Client side, blocks waiting for remote to call in. Loops forever.
        //          Tries to connect, if fails, sleeps and retries forever.  Provides
        //          the remote a message handler method and calls it for each inbound message.
        //          Uses instance._tcpClient; reentry check uses instance._tcpClient.
        //
        public void ConnectedListener(string remAddr, int remPort, MessageHandler HandleMessage) {
            string vom = "";

            // This reconnects after every receive or send failure, and ends only on Dispose or
            // when the handler throws.
            while (!this._Disposing) {
                if (this._tcpClient == null) { 
                    try {
                        _LogHdlr.Invoke("Connecting to " + remAddr + ":" + remPort + "...", true);
                        // On failure Close resets the instance, then the thread sleeps _ReconnIntv
                        // before trying again.
                        _tcpClient = new TcpClient(remAddr, remPort);
                        _tcpStream = _tcpClient.GetStream();
                        _LogHdlr.Invoke("Connected to " + remAddr + ":" + remPort + ".", false);
                        this._DoingReconn = false;
                    } 
                    catch (Exception ex) {
                        if (this._Disposing) break;
                        this._DoingReconn = true;
                        _LogHdlr.Invoke("**Connection to " + remAddr + ":" + remPort + " failed. Wait " + this.RetryInterval + " sec...", false);
                        _LogHdlr.Invoke(ex.ToString(), true);
                        Close();
                        System.Threading.Thread.Sleep(this._ReconnIntv);
                        _LogHdlr.Invoke("Retrying connect to " + remAddr + ":" + remPort + "...", true);
                        continue;
                    }
                }

                try {
                    // No read timeout is set on this connection, so this waits for as long as the
                    // remote stays connected and silent.
                    vom = _receive();

                    if (this._Disposing) break;

                    _LogHdlr.Invoke("Got a message", true);
                } 
                catch (Exception ex) {
                    if (this._Disposing) break;
                    this._DoingReconn = true;

                    _LogHdlr.Invoke("**Lost connection to " + remAddr + ":" + remPort + ". Wait " + this.RetryInterval + " sec...", false);
                    _LogHdlr.Invoke(ex.ToString(), true);
                    Close();                
                    System.Threading.Thread.Sleep(this._ReconnIntv); 
                    _LogHdlr.Invoke("Retrying connect to " + remAddr + ":" + remPort + "...", true);

                    continue;
                }

                string response;
                try {
                    // A handler exception ends ConnectedListener for good, with no reconnect.
                    response = HandleMessage(vom, this.RemoteIP);
                }
                catch (Exception ex) {
                    _LogHdlr.Invoke("**Fatal error handling message from " + this.RemoteIP, false);
                    _LogHdlr.Invoke("  " + ex.Message, false);
                    _LogHdlr.Invoke(ex.ToString(), true);
                    _LogHdlr.Invoke("  Connection to " + this.RemoteIP + " will be terminated", false);
                    break;
                }
                _LogHdlr.Invoke("Sending response...", true);
                try {
                    _send(response);
                }
                catch (Exception ex) {
                    if (this._Disposing) break;
                    _LogHdlr.Invoke("**Lost connection to " + remAddr + ":" + remPort + " while sending response, reconnecting...", false);
                    _LogHdlr.Invoke(ex.ToString(), true);
                    // After a failed send it reconnects at once, without the sleep.
                    Close();
                    continue;
                }
                _LogHdlr.Invoke("...sent", true);
            } // while (!this._Disposing)
        }

        //
        // Mode 3:  Client side initiated connect to server. Doesn't loop.  Requires connect
        //          info (remAddr, remPort). Sends a message, returns server response. Resets
        //          the instance's connection afterwards.
        public string SendMessage(string smsg, string remAddr, int remPort) {
            _LogHdlr.Invoke("Connecting to " + remAddr + ":" + remPort + "...", true);

            // Close first drops any earlier connection or listener of this instance.
            Close();
            _tcpClient = new TcpClient(remAddr, remPort);
            _tcpStream = _tcpClient.GetStream();
            _LogHdlr.Invoke("...connected.", true);
                      
            _send(smsg);
            _LogHdlr.Invoke("Message sent...", true);
            
            // The client's ReceiveTimeout also governs reads on its stream.
            this._tcpClient.ReceiveTimeout = 15000;
            string rmsg = _receive();
            _LogHdlr.Invoke("...remote responded", true);
            
            this.Close();

            return rmsg;
        }

        //
        // Mode 3a:  Client side initiated connected.  Requires that _tcpClient reference
        //          a valid TCPClient object, already connected to the server. Sends a
        //          message, returns server response. Does not reset _tcpClient.
        public string SendMessage(string smsg) {
            _send(smsg);
            _LogHdlr.Invoke("Message sent...", true);
            
            // _tcpClient must already be connected; this timeout replaces any set by the caller.
            this._tcpClient.ReceiveTimeout = 15000;
            string rmsg = _receive();
            _LogHdlr.Invoke("...remote responded", true);

            return rmsg;
        }

        //
        // Semi-private methods
        //
        private void _send(string smsg) {
            // The length is in bytes, not characters. A 10-character string containing one "é"
            // encodes to 11 bytes.
            int len = Encoding.UTF8.GetByteCount(smsg);
            // HostToNetworkOrder makes the prefix big-endian: 300 is sent as 00 00 01 2C.
            Byte[] preface = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(len));
            this._tcpStream.Write(preface, 0, 4);

            Byte[] msg = Encoding.UTF8.GetBytes(smsg);
            this._tcpStream.Write(msg, 0, len);
        }

        private string _receive() {
            Byte[] Buf = new Byte[MAX_VO_SIZE];
            Byte[] preface = new Byte[4];
            int Byt, nRead = 0;

            do {
                // Read may return fewer bytes than requested, so the loop runs until all 4 are in.
                // A return of 0 means the peer closed.
                if ((Byt = _tcpStream.Read(preface, nRead, 4 - nRead)) == 0) {
                    throw new Exception("Connection lost or other read failure");
                }
                nRead += Byt;
            } while (nRead < 4);

            int MsgSize = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(preface, 0));
            // The limit is 65536 bytes, which is also the buffer size. A larger length means the
            // framing is lost.
            if (MsgSize > MAX_VO_SIZE) {
                // VOEvents can't be larger than MAX_VO_SIZE, if we're out of sync we could be reading
                // bytes we are not supposed to.  If there are buffered waiting bytes, empty the buffer
                // and fall through so we kick out the connection and wait for a new session.
                while (_tcpStream.DataAvailable) {
                    // This discards only the bytes already buffered. The exception then drops the
                    // connection in both listener modes.
                    _tcpStream.Read(Buf, 0, 1);
                }
                throw new Exception("Huge message size, out of sync");
            }

            nRead = 0;
            do {
                // Reads never go past MsgSize, so bytes of the next frame stay in the stream.
                if ((Byt = this._tcpStream.Read(Buf, nRead, (nRead < MsgSize) ? MsgSize - nRead : 0)) == 0) {
                    throw new Exception("Connection lost or other read failure");
                }
                nRead += Byt;
            } while (nRead < MsgSize);

            return Encoding.UTF8.GetString(Buf, 0, nRead);
        }
    }
}
