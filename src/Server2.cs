/*
 * Hosts the streaming server window. The Start button opens a listening AsySocket on port 7700,
 * and each accepted connection is kept in clients and read asynchronously. When a received string
 * contains "Command", it is parsed into a Command, keyed by DvrIP-DvrPort-DvrChannel, and matched
 * to an existing VideoInterface in videos or to a new one whose list row is added on the UI
 * thread. The requesting socket then moves from clients into that video's own client list, and
 * StartPlay is called. Stop tears down the videos, the remaining client sockets and the listener,
 * and the form refuses to close while listening.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Server
{
    public class Server2 : Form
    {
        private System.ComponentModel.IContainer components;
        private TextBox txtSend;
        private TextBox txtMsg;
        private Button btnSend;
        private ToolStrip toolStrip1;
        private ToolStripButton tsb_Start;
        private ToolStripButton tsb_Stop;
        private ListView listView1;
        private ColumnHeader columnHeader_Channel;
        private ColumnHeader columnHeader_CreaeTime;
        private ColumnHeader columnHeader_Clients;
        private ColumnHeader columnHeader_Status;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton tsp_config;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton tsp_Quit;
        private Label lab_StartTime;
        private Label lab_Count;
        private Label lab_Status;
        private Label label1;
        private ImageList imageList1;

        /// <summary>
        /// Requests for the same DVR channel share one VideoInterface through this key. Entries are
        /// never removed, so they survive Stop and Start.
        /// </summary>
        private SortedList<string, VideoInterface> videos = new SortedList<string, VideoInterface>(); //视频列表

        /// <summary>
        /// Holds accepted sockets that are not yet attached to a video. A socket leaves this list
        /// when its first Command is handled, when it closes, or on Stop.
        /// </summary>
        private SortedList<string, AsySocket> clients = new SortedList<string, AsySocket>(); //客户端列表

        /// <summary>
        /// Null before the first Start and after StopAll.
        /// </summary>
        private AsySocket listener; //侦听客户

        public Server2()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region InitializeComponent

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Server2));
            txtSend = new TextBox();
            txtMsg = new TextBox();
            btnSend = new Button();
            toolStrip1 = new ToolStrip();
            tsb_Start = new ToolStripButton();
            tsb_Stop = new ToolStripButton();
            toolStripSeparator1 = new ToolStripSeparator();
            tsp_config = new ToolStripButton();
            toolStripSeparator2 = new ToolStripSeparator();
            tsp_Quit = new ToolStripButton();
            listView1 = new ListView();
            columnHeader_Channel = new ColumnHeader();
            columnHeader_CreaeTime = new ColumnHeader();
            columnHeader_Clients = new ColumnHeader();
            columnHeader_Status = new ColumnHeader();
            imageList1 = new ImageList(components);
            lab_StartTime = new Label();
            lab_Count = new Label();
            lab_Status = new Label();
            label1 = new Label();
            toolStrip1.SuspendLayout();
            SuspendLayout();
            // txtSend
            txtSend.Location = new Point(12, 366);
            txtSend.Name = "txtSend";
            txtSend.Size = new Size(422, 21);
            txtSend.TabIndex = 15;
            txtSend.Visible = false;
            // txtMsg
            txtMsg.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            txtMsg.Location = new Point(12, 241);
            txtMsg.Multiline = true;
            txtMsg.Name = "txtMsg";
            txtMsg.Size = new Size(577, 145);
            txtMsg.TabIndex = 14;
            // btnSend
            btnSend.Location = new Point(440, 365);
            btnSend.Name = "btnSend";
            btnSend.Size = new Size(50, 21);
            btnSend.TabIndex = 13;
            btnSend.Text = "广播";
            btnSend.UseVisualStyleBackColor = true;
            btnSend.Visible = false;
            btnSend.Click += btnSend_Click;
            // toolStrip1
            toolStrip1.AutoSize = false;
            toolStrip1.Items.AddRange(new ToolStripItem[] {
                tsb_Start,
                tsb_Stop,
                toolStripSeparator1,
                tsp_config,
                toolStripSeparator2,
                tsp_Quit});
            toolStrip1.Location = new Point(0, 0);
            toolStrip1.Name = "toolStrip1";
            toolStrip1.Size = new Size(601, 42);
            toolStrip1.TabIndex = 17;
            toolStrip1.Text = "toolStrip1";
            // tsb_Start
            tsb_Start.Image = Server.Properties.Resources.I105;
            tsb_Start.ImageScaling = ToolStripItemImageScaling.None;
            tsb_Start.ImageTransparentColor = Color.Magenta;
            tsb_Start.Name = "tsb_Start";
            tsb_Start.Size = new Size(53, 39);
            tsb_Start.Text = "启动";
            tsb_Start.Click += tsb_Start_Click;
            // tsb_Stop
            tsb_Stop.Enabled = false;
            tsb_Stop.Image = Server.Properties.Resources.StopHS;
            tsb_Stop.ImageTransparentColor = Color.Magenta;
            tsb_Stop.Name = "tsb_Stop";
            tsb_Stop.Size = new Size(53, 39);
            tsb_Stop.Text = "停止";
            tsb_Stop.Click += tsb_Stop_Click;
            // toolStripSeparator1
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new Size(6, 42);
            // tsp_config
            tsp_config.Image = Server.Properties.Resources.H139;
            tsp_config.ImageScaling = ToolStripItemImageScaling.None;
            tsp_config.ImageTransparentColor = Color.Magenta;
            tsp_config.Name = "tsp_config";
            tsp_config.Size = new Size(61, 39);
            tsp_config.Text = "配置";
            // toolStripSeparator2
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new Size(6, 42);
            // tsp_Quit
            tsp_Quit.Image = Server.Properties.Resources.delete;
            tsp_Quit.ImageScaling = ToolStripItemImageScaling.None;
            tsp_Quit.ImageTransparentColor = Color.Magenta;
            tsp_Quit.Name = "tsp_Quit";
            tsp_Quit.Size = new Size(53, 39);
            tsp_Quit.Text = "退出";
            tsp_Quit.Click += tsp_Quit_Click;
            // listView1
            listView1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            listView1.Columns.AddRange(new ColumnHeader[] {
                columnHeader_Channel,
                columnHeader_CreaeTime,
                columnHeader_Clients,
                columnHeader_Status});
            listView1.FullRowSelect = true;
            listView1.GridLines = true;
            listView1.Location = new Point(12, 50);
            listView1.Name = "listView1";
            listView1.Size = new Size(577, 163);
            listView1.SmallImageList = imageList1;
            listView1.TabIndex = 18;
            listView1.UseCompatibleStateImageBehavior = false;
            listView1.View = View.Details;
            // columnHeader_Channel
            columnHeader_Channel.Text = "视频通道";
            columnHeader_Channel.Width = 217;
            // columnHeader_CreaeTime
            columnHeader_CreaeTime.Text = "创建时间";
            columnHeader_CreaeTime.Width = 125;
            // columnHeader_Clients
            columnHeader_Clients.Text = "客户端数";
            columnHeader_Clients.Width = 81;
            // columnHeader_Status
            columnHeader_Status.Text = "状态";
            columnHeader_Status.Width = 133;
            // imageList1
            imageList1.ImageStream = (ImageListStreamer)resources.GetObject("imageList1.ImageStream");
            imageList1.TransparentColor = Color.Transparent;
            imageList1.Images.SetKeyName(0, "delete.gif");
            imageList1.Images.SetKeyName(1, "I105.gif");
            // lab_StartTime
            lab_StartTime.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lab_StartTime.BorderStyle = BorderStyle.Fixed3D;
            lab_StartTime.Location = new Point(12, 394);
            lab_StartTime.Name = "lab_StartTime";
            lab_StartTime.Size = new Size(178, 23);
            lab_StartTime.TabIndex = 19;
            lab_StartTime.TextAlign = ContentAlignment.MiddleCenter;
            // lab_Count
            lab_Count.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            lab_Count.BorderStyle = BorderStyle.Fixed3D;
            lab_Count.Location = new Point(399, 395);
            lab_Count.Name = "lab_Count";
            lab_Count.Size = new Size(190, 23);
            lab_Count.TabIndex = 19;
            lab_Count.TextAlign = ContentAlignment.MiddleCenter;
            // lab_Status
            lab_Status.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lab_Status.BorderStyle = BorderStyle.Fixed3D;
            lab_Status.Location = new Point(196, 394);
            lab_Status.Name = "lab_Status";
            lab_Status.Size = new Size(197, 23);
            lab_Status.TabIndex = 19;
            lab_Status.TextAlign = ContentAlignment.MiddleCenter;
            // label1
            label1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            label1.AutoSize = true;
            label1.Location = new Point(13, 223);
            label1.Name = "label1";
            label1.Size = new Size(53, 12);
            label1.TabIndex = 20;
            label1.Text = "实时信息";
            // Server2
            AutoScaleDimensions = new SizeF(6F, 12F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = SystemColors.GradientInactiveCaption;
            ClientSize = new Size(601, 427);
            Controls.Add(label1);
            Controls.Add(lab_Status);
            Controls.Add(lab_Count);
            Controls.Add(lab_StartTime);
            Controls.Add(listView1);
            Controls.Add(toolStrip1);
            Controls.Add(txtSend);
            Controls.Add(txtMsg);
            Controls.Add(btnSend);
            Name = "Server2";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "音视频流媒体服务器";
            Load += Server2_Load;
            FormClosed += Server2_FormClosed;
            FormClosing += Server2_FormClosing;
            toolStrip1.ResumeLayout(false);
            toolStrip1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        #region controls

        private void button1_Click(object sender, EventArgs e)
        {
        }

        #endregion

        #region 三级控制事件

        /// <summary>
        /// 接受连接事件，文档说返回的参数为被连服务器的AsySocket客户端.根据服务器长连接的特点,可以根据这个客户端的创建去添加对应的
        /// </summary>
        /// <param name="AcceptedSocket"></param>
        private void listener_OnAccept(AsySocket AcceptedSocket)
        {
            Console.WriteLine("收到了:" + AcceptedSocket.ID);
            // The handlers are attached before BeginAcceptData, so no data or close event arrives
            // unhandled. SortedList.Add throws on a duplicate ID.
            AcceptedSocket.OnStringDataAccept += AcceptedSocket_OnStringDataAccept; //数据的异步接收
            AcceptedSocket.OnClosed += AcceptedSocket_OnClosed;
            clients.Add(AcceptedSocket.ID, AcceptedSocket);
            AcceptedSocket.BeginAcceptData(); //开始异步从这个套节字接收字符串数据，并添加到服务器的列表中.
        }

        /// <summary>
        /// 用于异步接收时被连接的对象所使用的连接关闭函数
        /// </summary>
        /// <param name="SocketID"></param>
        /// <param name="ErrorMessage"></param>
        private void AcceptedSocket_OnClosed(String SocketID, string ErrorMessage)
        {
            Console.WriteLine(SocketID + " 关闭了一个客户端");
            // Remove does nothing when the socket has already moved into a video's list.
            clients.Remove(SocketID);
        }

        private void AddMsg(String msg)
        {
            txtMsg.Text += Environment.NewLine + msg + Environment.NewLine;
        }

        private void AcceptedSocket_OnStringDataAccept(String AccepterID, string AcceptData)
        {
            try
            {
                // AddMsg is wrapped in a delegate so that BeginInvoke can run it on the UI thread.
                MsgRef mr = AddMsg;
                // This is a substring test, so any text containing "Command" goes to XML parsing,
                // and its exceptions are caught below. Other messages are ignored.
                if (AcceptData.Contains("Command"))
                {
                    Command cmd = new Command();
                    cmd.LoadXmlDoc(AcceptData);
                    Console.WriteLine(cmd.DvrIP + " " + cmd.DvrPort + " " + cmd.DvrChannel);
                    String key = String.Format("{0}-{1}-{2}", cmd.DvrIP, cmd.DvrPort, cmd.DvrChannel);


                    VideoInterface video = null;
                    // The lock makes the check and the add one step for callers that take it, so
                    // two requests for the same key create only one video.
                    lock (videos)
                    {
                        if (videos.ContainsKey(key))
                        {
                            video = videos[key];
                            Console.WriteLine("视频队列存在本通道");
                        }
                        else
                        {
                            if (cmd.ChannelTypeName.Contains("TALSARIX"))
                            {
                                video = new Server.TALSARIX.TalsarixClient();
                            }
                            else if (cmd.ChannelTypeName.Contains("DH") || cmd.ChannelTypeName.Contains("DAH"))
                            {
                                video = new Server.DH.DHNetSDK();
                            }
                            else
                            {
                                video = new Server.TALSARIX.TalsarixClient();
                            }
                            // Login details are set once, when the video is created. Later
                            // requests for the same key reuse them even if their credentials
                            // differ.
                            video.SetLoginInfo(cmd.DvrIP, cmd.DvrPort, cmd.DvrUserName, cmd.DvrPassWord, cmd.ChannelTypeName, cmd.DvrChannel);
                            Console.WriteLine("视频队列不存在本通道，新建一个通道");
                            var item = new ListViewItem(key);
                            item.SubItems.Add(DateTime.Now.ToString()); //时间
                            item.SubItems.Add("0");
                            item.SubItems.Add("未知状态");
                            // Each new row starts with client count "0", an unknown status, and
                            // image 0, which is keyed "delete.gif".
                            item.ImageIndex = 0;
                            // Stores the row on the video object, tying this row to this video.
                            video.SetTagObject(item); //保存项目
                            videos.Add(key, video);
                            ItemRef ir = AddListItem;
                            // BeginInvoke only queues AddListItem, so the row can appear after the
                            // video is already in videos.
                            BeginInvoke(ir, item); //添加项目
                        }
                    }
                    Console.WriteLine(AccepterID);
                    // On a second request from the same connection, the socket is no longer in
                    // clients, so the move is skipped but StartPlay still runs.
                    if (clients.ContainsKey(AccepterID))
                    {
                        var client = clients[AccepterID];
                        clients.Remove(AccepterID);
                        video.clients.Add(AccepterID, client);
                    }
                    // StartPlay is called for every request, including one for an existing video.
                    if (video.StartPlay())
                    {
                        BeginInvoke(mr, new Object[] { "☉" + DateTime.Now + "->客户端申请【 " + key + "】视频成功!" });
                    }
                    else
                    {
                        BeginInvoke(mr, new Object[] { "☉" + DateTime.Now + "->客户端申请【" + key + "】视频失败!" });
                    }
                }

            }
            catch (System.Exception exp)
            {
                // Malformed XML, bad numbers or duplicate keys are only logged here. The client
                // gets no reply.
                Console.WriteLine("AcceptedSocket_OnStringDataAccept 发出一个错误:" + exp.Message);
            }
        }

        #endregion

        #region function

        private void AddListItem(ListViewItem item)
        {
            // Rows are numbered by list position when they are added; for example, the third row
            // becomes "【3】" plus the key.
            item.Text = "【" + (listView1.Items.Count + 1) + "】" + item.Text;
            listView1.Items.Add(item);
        }

        private void btnSend_Click(object sender, EventArgs e)
        {
            if (txtSend.Text == "")
            {
                return;
            }
            // A broadcast reaches only sockets still in clients, which means those not yet
            // attached to a video.
            for (int i = 0; i < clients.Count; i++)
            {
                clients.Values[i].ASend("服务器:" + txtSend.Text +
                                         AsySocket.EndChar);
            }
            AddMsg("广播:" + txtSend.Text);
            txtSend.Text = "";
            txtSend.Focus();
        }

        #endregion

        #region MyLoad

        private void Server2_Load(object sender, EventArgs e)
        {
            // Turns off the WinForms check that throws when a control is touched from a thread
            // other than the UI thread.
            Control.CheckForIllegalCrossThreadCalls = false;
            // Creates a TalsarixClient and discards it, so only its constructor's effects remain.
            new Server.TALSARIX.TalsarixClient();
            Console.WriteLine("ok");
            
        }

        #endregion

        #region StartClick

        private void tsb_Start_Click(object sender, EventArgs e)
        {
            // Start is disabled once the listener exists, so a second listener on port 7700 cannot
            // be created until StopAll runs.
            listener = new AsySocket("", 7700);
            listener.OnAccept += listener_OnAccept;
            listener.Listen(10);
            tsb_Stop.Enabled = true;
            tsb_Start.Enabled = false;
            tsp_config.Enabled = false;
            lab_StartTime.Text = "" + DateTime.Now;
            lab_Status.Text = "正在侦听" + 7700 + "端口";
        }

        #endregion

        #region StopClick

        private void tsb_Stop_Click(object sender, EventArgs e)
        {
            MethodInvoker mi = new MethodInvoker(StopAll);
            // Queues StopAll to run on the UI thread after this click handler returns.
            BeginInvoke(mi);
        }

        private void StopAll()
        {
            // Both buttons are disabled during teardown so that neither can be clicked in the
            // middle of it.
            tsb_Start.Enabled = false;
            tsb_Stop.Enabled = false;
            // Each video stops and drops its clients. The videos list and its rows stay, so after
            // a restart the same keys reuse these objects.
            for (int i = 0; i < videos.Count; i++)
            {
                videos.Values[i].StopPlay();
                videos.Values[i].RemoveAllClient();
            }
            for (int i = 0; i < clients.Count; i++)
            {
                clients.Values[i].CloseSocket();
            }
            clients.Clear();
            // The handler is detached before Close, and the reference is cleared, so the next
            // Start builds a fresh listener.
            listener.OnAccept -= listener_OnAccept;
            listener.Close();
            listener = null;
            lab_Status.Text = "已停止侦听" + 7700 + "端口";
            tsb_Stop.Enabled = false;
            tsb_Start.Enabled = true;
            tsp_config.Enabled = true;
        }

        #endregion

        #region QuitClick

        private void tsp_Quit_Click(object sender, EventArgs e)
        {
            Close();
        }

        #endregion

        #region FormClosing

        private void Server2_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A disabled Start button means the server is still listening, so closing is refused
            // until Stop is used.
            if (!tsb_Start.Enabled)
            {
                MessageBox.Show("请选停止流媒体服务器");
                e.Cancel = true;
                return;
            }
            // Any answer other than Yes cancels the close.
            if (MessageBox.Show("您确认退出流媒体服务器吗？", "提示", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) !=
                DialogResult.Yes)
            {
                e.Cancel = true;
            }
        }

        #endregion

        #region FormClosed

        private void Server2_FormClosed(object sender, FormClosedEventArgs e)
        {
            Application.ExitThread();
            Application.Exit();
            // Killing the current process ends it even if other threads are still running after
            // the message loop exits.
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }

        #endregion

        /// <summary>
        /// Matches AddListItem so it can be passed to BeginInvoke.
        /// </summary>
        private delegate void ItemRef(ListViewItem item);

        /// <summary>
        /// Matches AddMsg so it can be passed to BeginInvoke.
        /// </summary>
        private delegate void MsgRef(String msg);
    }
}
