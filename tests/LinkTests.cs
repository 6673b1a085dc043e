/*
 * Tests the controller link against Peer, a loopback server that greets with the IPE-300C> prompt
 * and answers each received line with scripted text, or hangs up where the script returns null.
 * The Exchange tests read replies from one socket through IpeReplies. The module and session tests
 * poll state with Stand.Until, because that state changes after the calls return.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace FenteMex.Tests
{
    /// <summary>IpeReplies, Hub and IpeSession against test-only peers; the web document comes from the stand-in.</summary>
    [Collection("Stand")]
    public class LinkTests
    {
        /// <summary>
        /// Sends TKA GET X to a peer that answers with raw; no expected result includes the
        /// greeting prompt or the closing one.
        /// </summary>
        private static string Exchange(string raw)
        {
            using (var peer = new Peer(line => raw))
            using (var client = new TcpClient("127.0.0.1", peer.Port))
            {
                return new IpeReplies(client.GetStream()).Exchange("TKA GET X");
            }
        }

        [Fact]
        public void ExchangeDropsAReplyThatBelongsToAnotherCommand()
        {
            // The TKA GET Y block is dropped, and only the block that starts with the echo of the
            // sent command comes back.
            Assert.Equal("TKA GET X\r\nmine\r\n", Exchange("TKA GET Y\r\nother\r\nIPE-300C>TKA GET X\r\nmine\r\nIPE-300C>"));
        }

        [Fact]
        public void ExchangeCountsThePromptOnlyAtALineStart()
        {
            // A prompt in the middle of a line does not end the reply.
            Assert.Equal("TKA GET X\r\nsee IPE-300C> here\r\n", Exchange("TKA GET X\r\nsee IPE-300C> here\r\nIPE-300C>"));
        }

        [Fact]
        public void ExchangeFailsWhenTheSocketCloses()
        {
            Assert.Throws<EndOfStreamException>(() => Exchange(null));
        }

        [Fact]
        public void ExchangeRefusesAReplyOverOneMebibyte()
        {
            // 1,100,000 characters with no prompt pass 1 MiB (1,048,576 bytes), so reading stops
            // with this message.
            Assert.Equal("Controller reply exceeds 1 MiB", Assert.Throws<IOException>(() => Exchange(new string('x', 1100000))).Message);
        }

        [Fact]
        public void HubKeepsTheLinkOnARepeatedStartAndReplacesAChangedOne()
        {
            using (var peer = new Peer(line => Peer.Controller(line, "[SUCCESS]")))
            {
                IpeModule module = Stand.Bound(4, 0, 0);
                module.Start("127.0.0.1", 1, peer.Port);
                Assert.True(Stand.Until(() => module.Valid == 1), module.Result);
                // A host that differs only by surrounding spaces counts as the same host, so the
                // link stays valid and no second connection is made.
                module.Start(" 127.0.0.1 ", 1, peer.Port);
                Assert.Equal(1, module.Valid);
                Assert.Equal(1, peer.Connections);
                // A different host string opens a new connection to the same peer.
                module.Start("localhost", 1, peer.Port);
                Assert.True(Stand.Until(() => module.Valid == 1), module.Result);
                Assert.Equal(2, peer.Connections);
                module.Stop();
            }
        }

        private static IpeSession Started(Peer peer)
        {
            var session = new IpeSession(90, "127.0.0.1", true, peer.Port);
            session.Start();
            return session;
        }

        [Fact]
        public void SessionRefusesACommandWhileOffline()
        {
            var session = new IpeSession(90, "127.0.0.1", true, 1);
            Assert.False(session.Submit("Controller", 0, "reboot", "", false));
            Assert.Equal("Controller offline", session.Result);
        }

        [Fact]
        public void SessionPutsAnErrorLineInResult()
        {
            using (var peer = new Peer(line => Peer.Controller(line, "[ERROR] Busy\r\nTry again later")))
            {
                IpeSession session = Started(peer);
                Assert.True(Stand.Until(() => session.Valid), session.Result);
                Assert.True(session.Submit("Controller", 0, "reboot", "", false));
                // Only the [ERROR] line reaches Result, not the line after it.
                Assert.True(Stand.Until(() => session.Result == "[ERROR] Busy"), session.Result);
                session.Stop();
            }
        }

        [Fact]
        public void SessionKeepsTheLinkWhenAReplyIsRejected()
        {
            using (var peer = new Peer(line => line + "\r\nNo status here\r\nIPE-300C>"))
            {
                IpeSession session = Started(peer);
                Assert.True(Stand.Until(() => session.Result == "Unexpected IPE status format."), session.Result);
                // A rejected reply leaves the link up: both online flags stay set, Valid is false
                // and the peer has seen one connection.
                Assert.True(session.DriverOnline && session.IpeOnline);
                Assert.False(session.Valid);
                Assert.Equal("", session.LastUpdate);
                Assert.Equal(1, peer.Connections);
                session.Stop();
            }
        }

        [Fact]
        public void SessionConnectsAgainAfterTheLinkDrops()
        {
            int answered = 0;
            // Only the very first command gets null, which drops the first link; Interlocked is
            // used because each connection is served on its own thread.
            using (var peer = new Peer(line => Interlocked.Increment(ref answered) == 1 ? null : Peer.Controller(line, "")))
            {
                IpeSession session = Started(peer);
                Assert.True(Stand.Until(() => session.Valid, 15000), session.Result);
                Assert.Equal(2, peer.Connections);
                session.Stop();
            }
        }
    }
}
