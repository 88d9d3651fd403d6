using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Server.DH
{
    /// <summary>
    /// Wraps one Dahua recorder channel through the Dahua NetSDK (dhnetsdk.dll): it logs in, opens
    /// the channel's real-time stream and relays every packet to the viewer sockets in clients,
    /// while a list row shows the viewer count and status.
    /// </summary>
    public class DHNetSDK : VideoInterface
    {
        #region 大华 定义结构/函数

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DEVICEINFO
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
            public byte[] sSerialNumber;
            public byte byAlarmInPortNum;
            public byte byAlarmOutPortNum;
            public byte byDiskNum;
            public byte byDVRType;
            public byte byChanNum;
        }

        public delegate void fRealDataCallBackEx(IntPtr lRealHandle, uint dwDataType, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] pBuffer, uint dwBufSize, int param, IntPtr dwUser);

        /// <summary>
        /// dwFlag of CLIENT_SetRealDataCallBackEx: the stream's original data.
        /// </summary>
        public const uint REALDATA_FLAG_RAW = 1;

        [DllImport("dhnetsdk.dll")]
        public static extern bool CLIENT_Init(IntPtr cbDisConnect, IntPtr dwUser);

        [DllImport("dhnetsdk.dll")]
        public static extern IntPtr CLIENT_Login(string pchDVRIP, ushort wDVRPort, string pchUserName, string pchPassword, out NET_DEVICEINFO lpDeviceInfo, out int error);

        [DllImport("dhnetsdk.dll")]
        public static extern IntPtr CLIENT_RealPlayEx(IntPtr lLoginID, int nChannelID, IntPtr hWnd, int rType);

        [DllImport("dhnetsdk.dll")]
        public static extern bool CLIENT_SetRealDataCallBackEx(IntPtr lRealHandle, fRealDataCallBackEx cbRealData, IntPtr dwUser, uint dwFlag);

        [DllImport("dhnetsdk.dll")]
        public static extern bool CLIENT_StopRealPlayEx(IntPtr lRealHandle);

        [DllImport("dhnetsdk.dll")]
        public static extern bool CLIENT_Logout(IntPtr lLoginID);

        #endregion

        #region 私有成员

        /// <summary>
        /// The SDK is started once for the whole process.
        /// </summary>
        static bool isInitOk = false;

        private ListViewItem _ViewItem1 = null;
        string _dvrIp = "";
        int _dvrPort;
        string _dvrUid = "";
        string _dvrPwd = "";
        string _dvrType = "";
        int _videoChannel;
        IntPtr _loginID = IntPtr.Zero;
        /// <summary>
        /// IntPtr.Zero means no open stream.
        /// </summary>
        IntPtr _realHandle = IntPtr.Zero;
        fRealDataCallBackEx _realDataCallBack = null;
        Thread _ClientCheckThread = null;
        SortedList<string, AsySocket> _clients = new SortedList<string, AsySocket>();

        #endregion

        public SortedList<string, AsySocket> clients
        {
            get { return _clients; }
        }

        #region VideoInterface成员

        public void SetTagObject(object tag)
        {
            _ViewItem1 = tag as ListViewItem;
        }

        public void SetLoginInfo(string dvrIp, int dvrPort, string dvrUid, string dvrPwd, string dvrType, int dvrChannel)
        {
            _dvrIp = dvrIp;
            _dvrPort = dvrPort;
            _dvrUid = dvrUid;
            _dvrPwd = dvrPwd;
            _dvrType = dvrType;
            _videoChannel = dvrChannel;
        }

        public bool StartPlay()
        {
            if (isInitOk == false)
            {
                isInitOk = CLIENT_Init(IntPtr.Zero, IntPtr.Zero);
                if (isInitOk == false) return false;
            }
            // A stream that is already open is reused: only the row is refreshed.
            if (_realHandle == IntPtr.Zero)
            {
                NET_DEVICEINFO deviceInfo;
                int error;
                _loginID = CLIENT_Login(_dvrIp, (ushort)_dvrPort, _dvrUid, _dvrPwd, out deviceInfo, out error);
                if (_loginID == IntPtr.Zero)
                {
                    Console.WriteLine(_dvrType + " 登录失败,错误码:" + error);
                    return false;
                }
                _realHandle = CLIENT_RealPlayEx(_loginID, _videoChannel, IntPtr.Zero, 0);
                if (_realHandle == IntPtr.Zero)
                {
                    CLIENT_Logout(_loginID);
                    _loginID = IntPtr.Zero;
                    return false;
                }
                // Kept in a field so that the collector leaves it while native code calls it.
                _realDataCallBack = new fRealDataCallBackEx(RealDataCallBackEx);
                CLIENT_SetRealDataCallBackEx(_realHandle, _realDataCallBack, IntPtr.Zero, REALDATA_FLAG_RAW);
                _ClientCheckThread = new Thread(new ThreadStart(ClientCheckThread));
                _ClientCheckThread.Start();
                _ViewItem1.SubItems[3].Text = "工作中.";
            }
            _ViewItem1.ImageIndex = 1;
            _ViewItem1.SubItems[2].Text = _clients.Count + "";
            return true;
        }

        /// <summary>
        /// Called by the SDK for each packet, on its own thread.
        /// </summary>
        private void RealDataCallBackEx(IntPtr lRealHandle, uint dwDataType, byte[] pBuffer, uint dwBufSize, int param, IntPtr dwUser)
        {
            for (int i = _clients.Count - 1; i >= 0; i--)
            {
                try
                {
                    _clients.Values[i].Send(pBuffer, (int)dwBufSize);
                }
                catch (SocketException ex)
                {
                    _clients.Values[i].CloseSocket();
                    _clients.RemoveAt(i);
                    Console.WriteLine(ex.Message);
                    _ViewItem1.SubItems[2].Text = _clients.Count + "";
                }
                catch (Exception ex)
                {
                    Console.WriteLine("发生了一个错误:" + ex.Message);
                }
            }
        }

        private void ClientCheckThread()
        {
            while (_realHandle != IntPtr.Zero)
            {
                if (_clients.Count == 0)
                {
                    StopPlay();
                    Console.WriteLine("本通道客户端数为0 ,关闭实时流!");
                }
                Thread.Sleep(5000);
            }
        }

        public bool StopPlay()
        {
            // The watcher stops the stream itself, and must not abort its own thread.
            if (_ClientCheckThread != null && _ClientCheckThread != Thread.CurrentThread)
            {
                _ClientCheckThread.Abort();
            }
            _ClientCheckThread = null;
            // Taken in one step, so that the watcher and Server2 never both stop the same stream.
            IntPtr realHandle = Interlocked.Exchange(ref _realHandle, IntPtr.Zero);
            if (realHandle != IntPtr.Zero)
            {
                CLIENT_StopRealPlayEx(realHandle);
                CLIENT_Logout(_loginID);
                _realDataCallBack = null;
                _loginID = IntPtr.Zero;
            }
            return true;
        }

        public void RemoveAllClient()
        {
            for (int i = 0; i < _clients.Count; i++)
            {
                _clients.Values[i].CloseSocket();
            }
            _clients.Clear();
            _ViewItem1.SubItems[2].Text = _clients.Count + "";
        }

        #endregion
    }
}
