/*
 * Runs a real loopback listener and checks that one accepted AsySocket rebuilds texts from pieces
 * that split a UTF-8 character and an end marker, and separates texts that arrive in one piece.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Server;
using Xunit;

public class AsySocketTests
{
    [Fact]
    public void JoinsSplitTextsAndSeparatesJoinedOnes()
    {
        var texts = new BlockingCollection<string>();
        // Events raised straight from the receiving thread, in order.
        SynchronizationContext.SetSynchronizationContext(null);
        var listener = new AsySocket("127.0.0.1", 7711);
        listener.OnAccept += accepted =>
        {
            accepted.OnStringDataAccept += (id, text) => texts.Add(text);
            accepted.BeginAcceptData();
        };
        listener.Listen(1);
        try
        {
            using (var client = new TcpClient("127.0.0.1", 7711))
            {
                // Cut inside the three bytes of 请 and inside the second end marker.
                byte[] data = Encoding.UTF8.GetBytes("<Command>请求</Command>" + AsySocket.EndChar + "a" + AsySocket.EndChar + "b" + AsySocket.EndChar);
                // The 42 bytes are cut at 10, which falls inside bytes 9 to 11 of 请, and at 34,
                // after the first three bytes of the end marker that follows a; the stateful
                // decoder and the kept remainder must join both.
                int[] cuts = { 0, 10, 34, data.Length };
                for (int i = 0; i + 1 < cuts.Length; i++)
                {
                    client.GetStream().Write(data, cuts[i], cuts[i + 1] - cuts[i]);
                    // The pause between writes lets each piece tend to arrive as its own receive
                    // instead of being merged with the next.
                    Thread.Sleep(200);
                }
                string text;
                Assert.True(texts.TryTake(out text, 5000));
                Assert.Equal("<Command>请求</Command>", text);
                Assert.True(texts.TryTake(out text, 5000));
                Assert.Equal("a", text);
                Assert.True(texts.TryTake(out text, 5000));
                Assert.Equal("b", text);
            }
        }
        finally
        {
            listener.Close();
        }
    }
}
