/*
 * Integration tests that run two PeerClient instances against the live relay named by
 * Program.Server, plus checks of frame decoding, the protocol probe and the refusal of unencrypted
 * remote connections. The nested Link class feeds a client's Message and Frame events into
 * blocking queues before connecting. Packets raised at any time are therefore buffered, and a test
 * can wait for one by type with a timeout. The session test walks the handshake in order:
 * registered, connect, request, waiting, accept, started, input, frame, stop, ended.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace QuariRia
{
    public class SessionTests
    {
        /// <summary>A PeerClient on the relay that run-tests.sh points QUARIRIA_SERVER at.</summary>
        private sealed class Link : IDisposable
        {
            internal readonly PeerClient Client = new PeerClient();
            internal readonly BlockingCollection<Dictionary<string, object>> Messages = new BlockingCollection<Dictionary<string, object>>();
            internal readonly BlockingCollection<byte[]> Frames = new BlockingCollection<byte[]>();

            internal static async Task<Link> Open(string name)
            {
                Link link = new Link();
                // Handlers are attached before Connect, so packets sent right after connecting are
                // queued rather than lost.
                link.Client.Message += link.Messages.Add;
                link.Client.Frame += link.Frames.Add;
                await link.Client.Connect(new Uri(Program.Server), Data.RandomHex(32), name);
                return link;
            }

            /// <summary>
            /// Takes queued packets and discards any of another type, returning the first match.
            /// The ten-second wait restarts after each discarded packet, so a steady stream of
            /// other packets can stretch the total wait well past ten seconds.
            /// </summary>
            internal Dictionary<string, object> Next(string type)
            {
                Dictionary<string, object> packet;
                while (Messages.TryTake(out packet, 10000))
                {
                    if (Data.Text(packet, "type") == type) return packet;
                }
                throw new TimeoutException("No " + type);
            }


            public void Dispose()
            {
                Client.Dispose();
            }
        }

        [Fact]
        public async Task ASessionRunsFromRequestToStopThroughTheRelay()
        {
            using (Link host = await Link.Open("host-pc"))
            using (Link viewer = await Link.Open("viewer-pc"))
            {
                // Both clients must have registered before connect can name the host's id. The
                // whole host packet is kept so its secret can be compared once the session ends.
                Dictionary<string, object> hostId = host.Next("registered");
                string viewerId = Data.Text(viewer.Next("registered"), "id");
                Dictionary<string, object> connect = Data.Packet("connect");
                connect["id"] = Data.Text(hostId, "id");
                // The connect carries an empty secret, and the host still receives a request for
                // it, with unattended false.
                connect["secret"] = "";
                await viewer.Client.Send(connect);
                Dictionary<string, object> request = host.Next("request");
                Assert.Equal(viewerId, Data.Text(request, "peer"));
                Assert.Equal("viewer-pc", Data.Text(request, "name"));
                Assert.False(Data.Flag(request, "unattended"));
                viewer.Next("waiting");
                Dictionary<string, object> accept = Data.Packet("accept");
                // Echoing the request value from the request packet ties this accept to that
                // viewer's request.
                accept["request"] = Data.Text(request, "request");
                accept["control"] = true;
                await host.Client.Send(accept);
                // Both sides receive started with the same 32-character session id, their own
                // role, and the control flag that accept granted.
                Dictionary<string, object> hostStart = host.Next("started"), viewerStart = viewer.Next("started");
                string session = Data.Text(hostStart, "session");
                Assert.Equal(32, session.Length);
                Assert.Equal(session, Data.Text(viewerStart, "session"));
                Assert.Equal("host", Data.Text(hostStart, "role"));
                Assert.Equal("viewer", Data.Text(viewerStart, "role"));
                Assert.True(Data.Flag(hostStart, "control") && Data.Flag(viewerStart, "control"));

                Dictionary<string, object> input = Data.Packet("input");
                input["session"] = session;
                input["kind"] = "move";
                input["x"] = 0.25;
                input["y"] = 0.75;
                await viewer.Client.Send(input);
                // Input sent by the viewer reaches the host with its session intact.
                Dictionary<string, object> received = host.Next("input");
                Assert.Equal(session, Data.Text(received, "session"));
                Assert.Equal(0.25, Convert.ToDouble(received["x"]));

                // The frame travels as binary through the Frame event, not as a message. Decoding
                // it with the same session must give an image the size of the primary screen.
                await host.Client.SendFrame(Desktop.Capture(session));
                byte[] frame;
                Assert.True(viewer.Frames.TryTake(out frame, 10000));
                using (Image image = Desktop.Decode(frame, session)) Assert.Equal(Screen.PrimaryScreen.Bounds.Size, image.Size);

                // Stop ends the session for both sides. Each side then receives ended with a
                // 12-character secret, and the host's secret differs from the one it registered
                // with.
                await viewer.Client.Send(Data.Packet("stop"));
                string hostSecret = Data.Text(host.Next("ended"), "secret");
                Assert.Equal(12, hostSecret.Length);
                Assert.NotEqual(Data.Text(hostId, "secret"), hostSecret);
                Assert.Equal(12, Data.Text(viewer.Next("ended"), "secret").Length);
            }
        }

        [Fact]
        public void DecodeAnswersOnlyItsOwnSessionAndThrowsOnDataThatIsNoImage()
        {
            // A frame captured for one session decodes to null under another session, rather than
            // throwing.
            string session = Data.RandomHex(16);
            byte[] frame = Desktop.Capture(session);
            Assert.Null(Desktop.Decode(frame, Data.RandomHex(16)));
            // The session's bytes followed by random payload look like a frame of that session, so
            // decoding passes the session match and must then fail on the image data.
            byte[] broken = Data.Hex(session + Data.RandomHex(64));
            Assert.ThrowsAny<Exception>(() => Desktop.Decode(broken, session));
        }

        [Fact]
        public async Task ProtocolTestPassesAgainstTheRelayAndFailsWhereNothingListens()
        {
            // ProtocolTest returns an exit-style code, where 0 means the relay answered correctly.
            Assert.Equal(0, await Checks.ProtocolTest(Program.Server));
            // Binding to port 0 lets the OS choose a free port. Stopping the listener at once
            // leaves a port where nothing is expected to listen, so the probe should return 1.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Assert.Equal(1, await Checks.ProtocolTest("ws://127.0.0.1:" + port + "/independent/ws"));
        }

        [Fact]
        public async Task ConnectRefusesPlainWebSocketsToAHostThatIsNotLoopback()
        {
            using (PeerClient client = new PeerClient())
            {
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.Connect(new Uri("ws://desk.example/independent/ws"), Data.RandomHex(32), "pc"));
            }
        }
    }
}
