/*
 * Drives the real Server2 window end to end: one window is shared by the test class on its own UI
 * thread and is reached through reflection on private fields and calls marshalled to that thread.
 * A loopback Recorder streams numbered seven-byte chunks, and Viewer connections send requests to
 * port 7700 and read the relayed bytes. Each test starts listening in its constructor and stops in
 * Dispose, and rows are found by their ip-port-channel key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Server;
using Xunit;

/// <summary>
/// Server2 shown on its own UI thread, as Program.Main runs it; it is never closed, since closing
/// ends the process.
/// </summary>
public sealed class ServerWindow
{
    public Server2 Form;

    public ServerWindow()
    {
        // This is set once the form is shown, so the constructor returns only when the window can
        // take Invoke calls.
        var shown = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            Form = new Server2();
            Form.Shown += (s, e) => shown.Set();
            Application.Run(Form);
        });
        // WinForms needs a single-threaded apartment, and as a background thread it does not keep
        // the test process alive.
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        Assert.True(shown.Wait(30000));
    }

    public T Get<T>(string field)
    {
        return (T)typeof(Server2).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
    }

    public void OnUi(Action action)
    {
        // Invoke waits for the action to finish on the UI thread, so any value the action captures
        // is set on return.
        Form.Invoke(new MethodInvoker(action));
    }

    public void Click(string button)
    {
        OnUi(() => Get<ToolStripButton>(button).PerformClick());
    }

    public string Text(string control)
    {
        string text = null;
        OnUi(() => text = Get<Control>(control).Text);
        return text;
    }

    /// <summary>
    /// The row of a channel: text, created time, viewer count, status.
    /// </summary>
    public string[] Row(string key)
    {
        string[] row = null;
        // SingleOrDefault gives null when no row ends with the key, and throws if two do.
        OnUi(() => row = Get<ListView>("listView1").Items.Cast<ListViewItem>()
            .Where(item => item.Text.EndsWith("】" + key))
            .Select(item => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text).ToArray())
            .SingleOrDefault());
        return row;
    }
}

/// <summary>
/// A loopback recorder: on each connection it sends P00000; P00001; ... every 0.1 s until the
/// connection closes.
/// </summary>
sealed class Recorder : IDisposable
{
    readonly TcpListener listener;
    public int Connections, Closed;

    public Recorder(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        // This lets a new Recorder bind the same port right after the previous test's Recorder
        // stopped.
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    public static string Stream(int chunks)
    {
        // Each chunk is seven characters, so Stream(3) is P00000;P00001;P00002; and is 21 bytes
        // long.
        return string.Concat(Enumerable.Range(0, chunks).Select(i => "P" + i.ToString("D5") + ";"));
    }

    void Accept()
    {
        try
        {
            while (true)
            {
                Socket s = listener.AcceptSocket();
                Interlocked.Increment(ref Connections);
                new Thread(() => Feed(s)) { IsBackground = true }.Start();
            }
        }
        catch (SocketException)
        {
        }
    }

    void Feed(Socket s)
    {
        try
        {
            // Poll waits up to 0.1 s, and readable with nothing available means the other side
            // closed; Stream(i + 1).Substring(7 * i) is just chunk i, so i = 2 gives P00002;.
            for (int i = 0; !(s.Poll(100000, SelectMode.SelectRead) && s.Available == 0); i++)
                s.Send(Encoding.ASCII.GetBytes(Stream(i + 1).Substring(7 * i)));
        }
        catch (SocketException)
        {
        }
        // Closed counts ended connections, which is how tests see that the server stopped a
        // stream.
        Interlocked.Increment(ref Closed);
        s.Close();
    }

    public void Dispose()
    {
        listener.Stop();
    }
}

sealed class Viewer : IDisposable
{
    /// <summary>
    /// This connects to the server's listening port, and the timeout makes Read throw instead of
    /// hanging when nothing arrives.
    /// </summary>
    readonly TcpClient client = new TcpClient("127.0.0.1", 7700) { ReceiveTimeout = 10000 };

    public Viewer Send(string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        client.GetStream().Write(data, 0, data.Length);
        return this;
    }

    public Viewer Request(int dvrPort, int channel, string type)
    {
        // The request is CommandType 1 with only DvrIP, DvrPort, DvrChannel and ChannelTypeName,
        // ended by EndChar so the receiving AsySocket raises it as one text.
        return Send("<Command><CommandType>1</CommandType><CommandInfo><DvrIP>127.0.0.1</DvrIP><DvrPort>" + dvrPort
            + "</DvrPort><DvrChannel>" + channel + "</DvrChannel><ChannelTypeName>" + type
            + "</ChannelTypeName></CommandInfo></Command>" + AsySocket.EndChar);
    }

    /// <summary>
    /// The next count bytes, or fewer once the server closes the connection.
    /// </summary>
    public string Read(int count)
    {
        var data = new byte[count];
        int read = 0, n = 1;
        while (read < count && (n = client.GetStream().Read(data, read, count - read)) > 0) read += n;
        return Encoding.UTF8.GetString(data, 0, read);
    }

    public void Dispose()
    {
        client.Close();
    }
}

public class ServerTests : IClassFixture<ServerWindow>, IDisposable
{
    /// <summary>
    /// The TALSARIX tests request different DVR ports, from 5001 to 5006, to get distinct row keys,
    /// while each runs its Recorder on this port.
    /// </summary>
    const int TalsarixMediaPort = 6050;
    readonly ServerWindow window;

    public ServerTests(ServerWindow window)
    {
        this.window = window;
        // xUnit builds a new instance for each test, so every test starts with a listening server.
        window.Click("tsb_Start");
        Assert.Equal("正在侦听7700端口", window.Text("lab_Status"));
    }

    public void Dispose()
    {
        window.Click("tsb_Stop");
        // This waits until the stop has finished and Start is enabled again, so the next test's
        // click is not lost.
        Until(() => window.Text("lab_Status") == "已停止侦听7700端口" && window.Get<ToolStripButton>("tsb_Start").Enabled);
    }

    static void Until(Func<bool> condition, int seconds = 10)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < end) Thread.Sleep(50);
        Assert.True(condition());
    }

    void UntilMessage(string text)
    {
        Until(() => window.Text("txtMsg").Contains(text));
    }

    [Fact]
    public void WindowOpensWithItsToolbarAndList()
    {
        Assert.Equal("音视频流媒体服务器", window.Form.Text);
        Assert.Equal(new[] { "启动", "停止", "", "配置", "", "退出" },
            window.Get<ToolStrip>("toolStrip1").Items.Cast<ToolStripItem>().Select(item => item.Text));
        Assert.Equal(new[] { "视频通道", "创建时间", "客户端数", "状态" },
            window.Get<ListView>("listView1").Columns.Cast<ColumnHeader>().Select(column => column.Text));
        Assert.Equal(2, window.Get<ImageList>("imageList1").Images.Count);
        // The constructor already started listening, so Start and config are disabled and Stop is
        // enabled.
        Assert.False(window.Get<ToolStripButton>("tsb_Start").Enabled);
        Assert.False(window.Get<ToolStripButton>("tsp_config").Enabled);
        Assert.True(window.Get<ToolStripButton>("tsb_Stop").Enabled);
    }

    [Fact]
    public void TalsarixRequestRelaysTheRecordersBytes()
    {
        using (var recorder = new Recorder(TalsarixMediaPort))
        using (var viewer = new Viewer().Request(5001, 1, "TALSARIX"))
        {
            Assert.Equal(Recorder.Stream(3), viewer.Read(21));
            UntilMessage("客户端申请【 127.0.0.1-5001-1】视频成功!");
            string[] row = window.Row("127.0.0.1-5001-1");
            Assert.StartsWith("【", row[0]);
            Assert.Equal("1", row[2]);
            Assert.Equal("工作中.", row[3]);
        }
    }

    [Fact]
    public void SecondViewerSharesTheRowAndTheStream()
    {
        using (var recorder = new Recorder(TalsarixMediaPort))
        using (var first = new Viewer().Request(5002, 1, "TALSARIX-DVS"))
        {
            Assert.Equal(Recorder.Stream(1), first.Read(7));
            using (var second = new Viewer().Request(5002, 1, "TALSARIX-DVS"))
            {
                string seen = second.Read(14);
                // The second viewer joins mid-stream, so the test only checks that its bytes
                // appear somewhere in the stream.
                Until(() => window.Row("127.0.0.1-5002-1")[2] == "2");
                Assert.Contains(seen, Recorder.Stream(200));
                // The first viewer goes on with chunks 1 to 3, and the single recorder connection
                // shows that one stream serves both viewers.
                Assert.Equal(Recorder.Stream(4).Substring(7), first.Read(21));
                Assert.Equal(1, recorder.Connections);
            }
        }
    }

    [Fact]
    public void LeavingViewerIsDroppedAndTheIdleStreamStops()
    {
        using (var recorder = new Recorder(TalsarixMediaPort))
        {
            using (var viewer = new Viewer().Request(5003, 1, "TALSARIX"))
                viewer.Read(7);
            // Once the viewer leaves, the row's count must fall to 0 and the stream must be
            // stopped, which the recorder sees as a closed connection.
            Until(() => window.Row("127.0.0.1-5003-1")[2] == "0");
            Until(() => recorder.Closed == 1, 12);
        }
    }

    [Fact]
    public void UnreachableRecorderFails()
    {
        // No Recorder listens on the media port here, so opening the stream fails.
        using (new Viewer().Request(5004, 1, "TALSARIX"))
            UntilMessage("客户端申请【127.0.0.1-5004-1】视频失败!");
    }

    [Fact]
    public void MalformedRequestIsSkipped()
    {
        // An unfinished first text comes before the request, and the failure message for 5005
        // shows that the request after it was still read.
        using (new Viewer().Send("<Command><CommandInfo>" + AsySocket.EndChar).Request(5005, 1, "TALSARIX"))
            UntilMessage("【127.0.0.1-5005-1】视频失败!");
    }

    [Fact]
    public void DahuaChannelRelaysDropsAndStops()
    {
        using (var recorder = new Recorder(37777))
        {
            using (var first = new Viewer().Request(37777, 2, "DH"))
            {
                Assert.Equal(Recorder.Stream(3), first.Read(21));
                UntilMessage("客户端申请【 127.0.0.1-37777-2】视频成功!");
                Assert.Equal("工作中.", window.Row("127.0.0.1-37777-2")[3]);
                // DAH shares the DH row, since the key holds only address, port and channel.
                using (var second = new Viewer().Request(37777, 2, "DAH"))
                {
                    Assert.Contains(second.Read(14), Recorder.Stream(200));
                    Until(() => window.Row("127.0.0.1-37777-2")[2] == "2");
                    // After the first viewer is disposed, the next send to it fails, so
                    // RealDataCallBackEx removes it and sets the count to 1.
                    first.Dispose();
                    Until(() => window.Row("127.0.0.1-37777-2")[2] == "1");
                    Assert.Equal(1, recorder.Connections);
                }
            }
            // DHNetSDK's watcher checks every 5 s and stops a stream that has no viewers, which is
            // why this wait is 12 s.
            Until(() => recorder.Closed == 1, 12);
        }
        // No recorder listens on 37778, so opening the DH channel fails.
        using (new Viewer().Request(37778, 2, "DH"))
            UntilMessage("【127.0.0.1-37778-2】视频失败!");
    }

    [Fact]
    public void StopDisconnectsEveryoneAndStartServesAgain()
    {
        using (var recorder = new Recorder(TalsarixMediaPort))
        {
            using (var viewer = new Viewer().Request(5006, 1, "TALSARIX"))
            {
                viewer.Read(7);
                // This stops listening mid-test in the same way as the teardown, and the test's
                // own Dispose stops the server again after the restart.
                Dispose();
                Assert.False(window.Get<ToolStripButton>("tsb_Stop").Enabled);
                Assert.True(window.Get<ToolStripButton>("tsp_config").Enabled);
                // The test asks for 1048576 bytes, and getting fewer means the server closed the
                // viewer's connection.
                Assert.True(viewer.Read(1 << 20).Length < 1 << 20);
                Until(() => recorder.Closed == 1);
            }
            window.Click("tsb_Start");
            using (var viewer = new Viewer().Request(5006, 1, "TALSARIX"))
                Assert.Equal(Recorder.Stream(1), viewer.Read(7));
            // The restart opened a second recorder connection, because the earlier stream had been
            // stopped.
            Assert.Equal(2, recorder.Connections);
        }
    }

    [Fact]
    public void ClientLeavingWithoutARequestIsRemoved()
    {
        // Server2's private clients list holds connections that have not sent a request yet.
        var waiting = window.Get<SortedList<string, AsySocket>>("clients");
        using (new Viewer())
            Until(() => waiting.Count == 1);
        Until(() => waiting.Count == 0);
    }

    [Fact]
    public void BroadcastGoesToWaitingClientsAndEmptyTextIsIgnored()
    {
        using (var client = new Viewer())
        {
            Until(() => window.Get<SortedList<string, AsySocket>>("clients").Count == 1);
            // btnSend_Click is private, so it is called by reflection on the UI thread with the
            // text first placed in txtSend.
            MethodInfo send = typeof(Server2).GetMethod("btnSend_Click", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (string text in new[] { "", "你好" })
                window.OnUi(() =>
                {
                    window.Get<TextBox>("txtSend").Text = text;
                    send.Invoke(window.Form, new object[] { null, EventArgs.Empty });
                });
            string expected = "服务器:你好" + AsySocket.EndChar;
            // The empty text sends nothing, so the first bytes are the second message, and the
            // count is taken in UTF-8 bytes, where each Chinese character takes three.
            Assert.Equal(expected, client.Read(Encoding.UTF8.GetByteCount(expected)));
            UntilMessage("广播:你好");
        }
    }
}
