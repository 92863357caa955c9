/*
 * Tests JQNode against a TcpListener on loopback. Commands sent before and after connecting are
 * expected to arrive in order as BinaryFormatter-serialized JQCommand objects. Connected and
 * Disconnected must be raised along the way. Connecting to a port with no listener is expected to
 * raise Error with ConnectionRefused.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Xunit;

namespace JQFramework.Tests
{
    public class NodeTests
    {
        /// <summary>
        /// Builds a command with exactly one parameter, which the asserts read as CommandParams[0].
        /// </summary>
        private static JQCommand Command(string name, string param, string value)
        {
            return new JQCommand
            {
                CommandName = name,
                CommandParams = new List<JQCommandParam> { new JQCommandParam { Name = param, Value = value } }
            };
        }

        [Fact]
        public void SendsCommandsInOrderThenDisconnects()
        {
            // Port 0 lets the system pick a free port, which LocalEndpoint then reports.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            JQNode node = new JQNode((IPEndPoint)listener.LocalEndpoint);
            ManualResetEvent connected = new ManualResetEvent(false);
            ManualResetEvent disconnected = new ManualResetEvent(false);
            node.Connected += (sender, e) => connected.Set();
            node.Disconnected += (sender, e) => disconnected.Set();

            // This command is sent before Connect and is expected to be the first object on the
            // stream.
            node.Send(Command("first", "a", "1"));
            node.Connect();
            using (TcpClient client = listener.AcceptTcpClient())
            {
                Assert.True(connected.WaitOne(TimeSpan.FromSeconds(10)));
                // This command is sent after the connection is up and is expected to follow the
                // first.
                node.Send(Command("second", "b", "2"));
                // With the timeout set, a command that never arrives makes Deserialize fail after
                // ten seconds instead of blocking the test.
                client.ReceiveTimeout = 10000;
                BinaryFormatter formatter = new BinaryFormatter();
                JQCommand first = (JQCommand)formatter.Deserialize(client.GetStream());
                // Each Deserialize call reads the next whole object from the same stream.
                JQCommand second = (JQCommand)formatter.Deserialize(client.GetStream());
                Assert.Equal("first", first.CommandName);
                // A parameter formats itself as "name = value".
                Assert.Equal("a = 1", first.CommandParams[0].ToString());
                Assert.Equal("second", second.CommandName);
                Assert.Equal("b = 2", second.CommandParams[0].ToString());

                node.Disconnect();
                Assert.True(disconnected.WaitOne(TimeSpan.FromSeconds(10)));
            }
            listener.Stop();
        }

        [Fact]
        public void ConnectWithoutListenerReportsRefused()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            IPEndPoint closed = (IPEndPoint)listener.LocalEndpoint;
            // The listener is stopped after its port is taken, so nothing listens on that loopback
            // endpoint.
            listener.Stop();
            JQNode node = new JQNode(closed);
            // Starting from Success lets the assert tell a real report apart from no report.
            SocketError error = SocketError.Success;
            ManualResetEvent reported = new ManualResetEvent(false);
            node.Error += (sender, e) =>
            {
                error = e.Error;
                reported.Set();
            };

            node.Connect();
            Assert.True(reported.WaitOne(TimeSpan.FromSeconds(10)));
            Assert.Equal(SocketError.ConnectionRefused, error);
        }
    }
}
