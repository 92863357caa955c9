using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;

namespace JQFramework
{
    /// <summary>
    /// Event Handler Delegate for the JQNode Events
    /// </summary>
    public delegate void JQNodeEvent(object sender, JQNodeEventArgs e);

    /// <summary>
    /// The EventArgs for the JQNode event. 
    /// The Error will contain a valid value only in some of the events. 
    /// The packet will contain a value only in the event of recieved packet.
    /// </summary>
    public class JQNodeEventArgs : EventArgs
    {
        public JQNode Node;
        public SocketError Error;
        /// <summary>
        /// Left null by the connection events; only a received packet would fill Packet.
        /// </summary>
        public JQPacket Packet;

        /// <summary>
        /// Error is SocketError.Success for normal connect and disconnect notices.
        /// </summary>
        public JQNodeEventArgs(JQNode node, SocketError lasterror, JQPacket packet)
        {
            Node = node;
            Error = lasterror;
            Packet = packet;
        }

    }

    /// <summary>
    /// JQNode represents a connection with an external node.
    /// </summary>
    public class JQNode
    {
        // Input and Output Packets Queues.
        private Queue<JQPacket> _input = new Queue<JQPacket>();
        /// <summary>
        /// Send appends here; writeoutput drains it onto the stream, in order, while connected.
        /// </summary>
        private Queue<JQPacket> _output = new Queue<JQPacket>();

        private IPEndPoint _endpoint;   // End Point of remote host
        private Socket _socket;       // Low Level Socket
        private NetworkStream _stream;   // Data transfer Stream
        /// <summary>
        /// Set only from the socket callbacks, so it stays false until the asynchronous connect
        /// completes.
        /// </summary>
        private Boolean _connected;    // true if the Node has an active connection with an external one, false if it has not

        // Events

        /// <summary>
        /// Fired when we've connected to the remote host.
        /// </summary>
        public event JQNodeEvent Connected;
        /// <summary>
        /// Fired when we've disconnected from the remote host.
        /// </summary>
        public event JQNodeEvent Disconnected;
        /// <summary>
        /// Fired in the event of an error.
        /// </summary>
        public event JQNodeEvent Error;

        /// <summary>
        /// JQNode Constructor.
        /// </summary>
        public JQNode(IPEndPoint endpoint)
        {
            _endpoint = endpoint;
            _connected = false;
        }

        /// <summary>
        /// Initiates an asynchronous connection.
        /// </summary>
        public void Connect()
        {
            // A second call made before the first connect completes passes this check, because the
            // flag changes only in the callback.
            if (_connected)
            {
                throw new InvalidOperationException("JQNode is already connected");
            }

            // Always IPv4 TCP, so the endpoint must be an IPv4 address.
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            SocketAsyncEventArgs args = new SocketAsyncEventArgs();
            args.RemoteEndPoint = _endpoint;
            args.Completed += new EventHandler<SocketAsyncEventArgs>(socketconnected);
            // ConnectAsync returns false when it completed synchronously; Completed is then not
            // raised, so socketconnected is called here.
            if (!_socket.ConnectAsync(args))
            {
                socketconnected(_socket, args);
            }
        }

        /// <summary>
        /// Initiates an asynchronous disconnection.
        /// </summary>
        public void Disconnect()
        {
            if (!_connected)
            {
                throw new InvalidOperationException("JQNode is not connected");
            }

            // The stream is closed before the socket disconnect starts, so no data can be written
            // during the disconnect.
            _stream.Close();
            SocketAsyncEventArgs args = new SocketAsyncEventArgs();
            args.Completed += new EventHandler<SocketAsyncEventArgs>(socketdisconnected);
            // The same synchronous-completion case applies to DisconnectAsync.
            if (!_socket.DisconnectAsync(args))
            {
                socketdisconnected(_socket, args);
            }
        }

        /// <summary>
        /// Send a packet to the remote node.
        /// </summary>
        /// <param name="packet">Packet to send.</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Send(JQPacket packet)
        {
            // Any number of packets is accepted, including before a connection exists; those are
            // written once the connect succeeds.
            _output.Enqueue(packet);
            writeoutput();
        }

        // Writes the queued packets to the stream while connected; synchronized with Send so that
        // writes never interleave.
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void writeoutput()
        {
            if (_connected)
            {
                BinaryFormatter formatter = new BinaryFormatter();
                while (_output.Count > 0)
                {
                    formatter.Serialize(_stream, _output.Dequeue());
                }
            }
        }

        // Socket Diconnected Event
        private void socketdisconnected(object sender, SocketAsyncEventArgs e)
        {
            // Handlers run on the socket completion thread, not the caller's.
            if (e.SocketError == SocketError.Success)
            {
                _connected = false;
                if (Disconnected != null)
                {
                    Disconnected(this, new JQNodeEventArgs(this, SocketError.Success, null));
                }
            }
            else
            {
                if (Error != null)
                {
                    Error(this, new JQNodeEventArgs(this, e.SocketError, null));
                }
            }
        }

        // Socket Connected Event
        private void socketconnected(object sender, SocketAsyncEventArgs e)
        {
            if (e.SocketError == SocketError.Success)
            {
                // The stream is created only after success, so Disconnect can rely on it whenever
                // _connected is true.
                _stream = new NetworkStream(_socket);
                _connected = true;
                writeoutput();

                if (Connected != null)
                {
                    Connected(this, new JQNodeEventArgs(this, SocketError.Success, null));
                }
            }
            else
            {
                // After a failed connect _connected stays false, so Connect can be called again.
                if (Error != null)
                {
                    Error(this, new JQNodeEventArgs(this, e.SocketError, null));
                }
            }
        }
    }
}
