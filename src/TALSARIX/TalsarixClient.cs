/*
 * Wraps the native hieclient.dll video client so that one DVR channel's live stream can be relayed
 * to a set of socket clients. Init starts the native library once per process. Login opens a
 * device session from the values stored by SetLoginInfo, and StartPlay opens the channel's stream
 * and begins capture. The native side then calls ClientReadDataCallBackEx with each packet, which
 * sends it to every AsySocket in the clients list and drops any whose send throws a
 * SocketException. A background thread polls that list every five seconds and calls StopPlay once
 * it is empty; StopPlay tears down the thread, the capture and the stream. The ListViewItem from
 * SetTagObject shows the state: image 1 while playing, the client count in sub-item 2 and the
 * status in sub-item 3.
 */
using System;
using System.Runtime.InteropServices;

using System.Collections.Generic;
using System.Collections;

using System.Drawing;
using System.Drawing.Imaging;

using System.Threading;

using System.Windows.Forms;


using System.Net.Sockets;

namespace Server.TALSARIX
{
    /// <summary>
    /// Holds per-instance login settings, the stream handle and the client list, while the native
    /// library's startup state is shared through a static flag.
    /// </summary>
    public class TalsarixClient : VideoInterface
    {
        #region TALSARIX 定义结构/函数

        public const int LOGIN_USRNAME_LEN = 32;
        public const int LOGIN_PASSWORD_LEN = 16;
        /// <summary>
        /// The capability values are distinct powers of two from 1 to 128, so several fit in one
        /// integer and each can be tested with a bitwise AND; for example 2 | 8 = 10 holds both the
        /// BLT and the horizontal shrink bits.
        /// </summary>
        public const int SUPPORT_DDRAW = 1;
        //显卡支持DirectDraw
        public const int SUPPORT_BLT = 2;
        //显卡支持BLT操作
        public const int SUPPORT_BLTFOURCC = 4;
        //显卡支持颜色转换
        public const int SUPPORT_BLTSHRINKX = 8;
        //显卡支持BLT图象收缩
        public const int SUPPORT_BLTSHRINKY = 16;
        public const int SUPPORT_BLTSTRETCHX = 32;
        //显卡支持BLT图象延伸
        public const int SUPPORT_BLTSTRETCHY = 64;
        public const int SUPPORT_CPU = 128;
        /// <summary>
        /// The message codes run from 0 to 6 in sequence, one value per event kind.
        /// </summary>
        public const int RECDATAERR = 0;
        //接收数据格式错误
        public const int PLAYERR = 1;
        //播放失败
        public const int REFUSED = 2;
        //服务器拒绝连接
        public const int GETSTRING = 3;
        //收到字符串
        public const int SERVERCLOSE = 4;
        //服务器关闭
        public const int NETFAILED = 5;
        //网络不正常
        public const int RECVFRAME = 6;
        //收到一帧
        public const int MP4Net_S_INVALID = -1;
        /// <summary>
        /// The connection states run from 1 to 6 after the invalid value -1; no state uses 0.
        /// </summary>
        public const int MP4Net_S_CONNECTING = 1;
        public const int MP4Net_S_RECEIVING = 2;
        public const int MP4Net_S_HALT = 3;
        public const int MP4Net_S_FINISH = 4;
        public const int MP4Net_S_UNREACHABLE = 5;
        public const int MP4Net_S_REFUSE = 6;
        public const int MAX_RS485_PORT_NUM = 256;
        public const int MAX_RS232_PORT_NUM = 64;
        /// <summary>
        /// LOG_FIND_TYPEANDTIME equals LOG_FIND_TYPE | LOG_FIND_TIME (1 | 2 = 3), and LOG_FIND_ALL
        /// is 0, with neither bit set.
        /// </summary>
        public const int LOG_FIND_ALL = 0;
        public const int LOG_FIND_TYPE = 1;
        public const int LOG_FIND_TIME = 2;
        public const int LOG_FIND_TYPEANDTIME = 3;
        public const int MAJOR_ALL = 0;
        public const int MAJOR_OPERATION = 1;
        public const int MAJOR_EXCEPTION = 2;
        public const int MAJOR_ALARM = 3;
        public const int MAX_LOG_DESC_LEN = 32;
        public const int MAX_NAMELEN = 40; //DVR本地登陆名
        /// <summary>
        /// The file search results occupy 1000 to 1005, a range apart from the 0 to 6 message codes
        /// and the -1 to 6 connection states.
        /// </summary>
        public const int NET_DVR_FILE_SUCCESS = 1000;//获取文件信息成功
        public const int NET_DVR_FILE_NOFIND = 1001;//没有文件
        public const int NET_DVR_ISFINDING = 1002;//正在查找文件
        public const int NET_DVR_NOMOREFILE = 1003;// 没有更多的文件
        public const int NET_DVR_FILE_EXCEPTION = 1004;// 查找文件时异常
        public const int NET_DVR_FIND_TIMEOUT = 1005; //超时
        public const int MAX_FILE_NAME_LEN = 256; //回放文件名全路径长度
        public const int SERIALNO_LEN = 48; //设备序列号长度
        public const int MAC_LEN = 20; //mac物理地址
        public const int VERSION_INFO_LEN = 20; //软件版本长度
        public const int IP_LEN = 20;
        #endregion

        #region 私有成员
        VideoReadDataCallBack _videoCallBack = null;
        /// <summary>
        /// Static, so one successful startup of the native client library is shared by every
        /// TalsarixClient in the process; Init and Cleanup on any instance affect all of them.
        /// </summary>
        static bool isInitOk = false;

        //订阅信息
        private ListViewItem _ViewItem1 = null;
        private bool bLoginOk = false;
        /// <summary>
        /// The remote channel number is sent both as m_bytRemoteChannel and as the stream's user
        /// data; being a byte, it holds only 0 to 255.
        /// </summary>
        byte _videoChannel = 0;
        ReadDataCallBack talsarixReadDataCallBack = null;
        /// <summary>
        /// Holds the delegate handed to the native stream so the garbage collector cannot reclaim
        /// it while native code may still call it. StopPlay releases it only after the stream is
        /// stopped.
        /// </summary>
        ReadDataCallBackEx talsarixReadDataCallBackEx = null;

        /// <summary>
        /// Filled in by MP4Net_ClientLogin through the ref argument on each Login.
        /// </summary>
        NET_DVR_DEVICEINFO _NetDvrInfo = new NET_DVR_DEVICEINFO();

        /// <summary>
        /// These defaults apply until SetLoginInfo replaces them; Login and StartPlay read whatever
        /// values are current at call time.
        /// </summary>
        string _dvrIp = "";
        int _dvrPort = 5050;
        int _dvrPort1 = 6050;
        string _dvrUid = "Admin";
        string _dvrPwd = "888888";
        string _dvrType = "TALSARIX-DVS";
        string _mac = "";
        /// <summary>
        /// The device handle returned by MP4Net_ClientLogin. It is zero before the first login, and
        /// a value whose low 32 bits are all ones marks a failed login.
        /// </summary>
        IntPtr _hdev = IntPtr.Zero;

        /// <summary>
        /// These are the clients that receive the relayed stream. The send callback removes a
        /// failing entry by its AsySocket ID, so each key must equal that ID. Index order follows
        /// the sorted keys, not insertion order.
        /// </summary>
        SortedList<string, AsySocket> _clients = new SortedList<string, AsySocket>();

        int _userData = 0;
        Thread _ClientCheckThread = null;
        Thread sendThread = null;
        /// <summary>
        /// The stream handle: -1 means no stream and a non-negative value means a stream is open.
        /// StartPlay, the check thread and StopPlay all test it.
        /// </summary>
        int _dwStockHandle = -1;
        Queue m_SendQueue = new Queue();
        #endregion


        #region 公有资源
        /// <summary>
        /// Setting this replaces the whole list. The relay callback and the check thread read the
        /// field on each loop pass, so they pick up a new list on their next iteration.
        /// </summary>
        public SortedList<string, AsySocket> clients
        {
            get { return _clients; }
            set { _clients = value; }
        }
        #endregion

        #region  TALSARIX 导出函数
        /// <summary>
        /// These are entry points of hieclient.dll. String parameters use the default DllImport
        /// CharSet, which is Ansi.
        /// </summary>
        [DllImport("hieclient.dll")]
        public static extern uint MP4Net_ClientGetSDKVersion();

        /// <summary>
        /// Called only from Init, with a zero message and no window handle; its bool result becomes
        /// the shared isInitOk flag.
        /// </summary>
        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientStartup(uint nMessage,IntPtr hWnd);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientCleanup();

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientStart(ref CLIENT_VIDEOINFO pClientInfo,  ReadDataCallBack x);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientStart_Card(ref CLIENT_VIDEOINFO pClientInfo, Int32 nChannelNum_HWCard, ReadDataCallBack x);

        [DllImport("hieclient.dll")]
        public static extern Boolean MP4Net_ClientStop(Int32 StockHandle);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientGetState(Int32 StockHandle);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientStartCapture(Int32 StockHandle);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientStartCaptureFile(Int32 StockHandle, string FileName);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientStopCapture(Int32 StockHandle);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientGetServerChannelNum(string m_sIPAddress);

        [DllImport("hieclient.dll")]
        public static extern Boolean MP4Net_ClientCommandToServer(string m_lAddrIP, string m_sCommand, Int16 m_wLen);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientShut(string m_lAddrIP, char cChannel);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientAudioVolume(Int16 wVolume);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientAudioStart(Int32 StockHandle);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientAudioStop();

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientCommandToServer_IntPtr(Int32 StockHandle, string m_sCommand, Int16 m_wLen);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientSetBufferNum(Int32 StockHandle, Int16 wBufNum);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientSetNetPort(Int16 dCmdPort, Int16 dMediaPort);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientSetPlayDelay(Int32 StockHandle, Int16 DelayLen);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientSetWait(uint dEachWaitTime, uint dTryNum);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientSetShowMode(uint dwShowType, Color ColorKey);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientSetQuality(Int32 StockHandle, Int16 wPicQuality);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientIsSupport();

        [DllImport("hieclient.dll")]
        public static extern void MP4Net_ClientReadLastMessage(string m_sIP, string m_sCommand, out Int16 m_wLen);

        [DllImport("hieclient.dll")]
        public static extern void MP4Net_ClienSetThrowBFrame(Int32 nStockHandle, Int32 nFrameNum);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClienSetBright(Int32 nStockHandle,Int32 nBright);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClienSetContrast(Int32 nStockHandle, Int32 nContrast);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientResume(Int32 nStockHandle, IntPtr hWnd);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientSuspend(Int32 nStockHandle);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientDisableVideoPlay(Int32 StockHandle, bool bDisable);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientGetFileHeader(Int32 StockHandle, out byte[] HeaderBuf, out Int16 FileHeaderLen);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientCapImage(Int32 StockHandle, string sImageFileName);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientRegisterDrawFun(Int32 StockHandle, DrawFun x, Int32 nUser);

        // ------------ 矩阵相关 ------------ 
        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientMatrixInit();

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientMatrixDeInit();

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientStart_Matrix(ref CLIENT_VIDEOINFO pClientInfo, int nDecChannel, ReadDataCallBack x);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientMatrixSetDisplayRegion(Int32 nDisplayChannel, Int32 nRegionCount, out REGION_PARAM pParam);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientMatrixGetTotalDecChannels();

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientMatrixGetDisplayChannelCount();

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientMatrixSetDecVideoOut(Int32 lStockHandle, int nPort, bool bOpen, Int32 nDisplayChannel, Int32 nDisplayRegion);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientMatrixClearDisplayRegion(Int32 nDisplayChannel, Int32 nRegionCount);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientMatrixFillDisplayRegion(Int32 nDisplayChannel, Int32 nRegionCount, string FileName);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientMatrixSetDisplayStandard(Int32 nDisplayChannel, VideoStandard_t VideoStandard);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientMatrixSetDisplayRegionPosition(Int32 nDisplayChannel, Int32 nRegionCount, Int32 nLeft, Int32 nTop);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientMatrixSetBright(Int32 lStockHandle, Int32 degree);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientMatrixSetContrast(Int32 lStockHandle, Int32 degree);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientMatrixPlaySound(Int32 lStockHandle, Int32 AudioOutputChannel);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientMatrixSetVolume(Int32 lStockHandle, Int16 nVolume);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientMatrixGetVolume(Int32 lStockHandle);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientMatrixStopSound(Int32 lStockHandle);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientMatrixSetPicQuality(Int32 lStockHandle, bool bHighQuality);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientMatrixGetPicQuality(Int32 lStockHandle, out bool bHighQuality);

        // ------------ 语音对讲 ------------ 
        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientStartVoiceCom(ref VoiceComInfo pVoiceComInfo, fVoiceDataCallBack x, uint dwUser);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientSetVoiceComClientVolume(Int32 lComHandle, Int16 wVolume);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientStopVoiceCom(Int32 lComHandle);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientCapImageEx(Int32 StockHandle, string sImageFileName, bool bWaitUntilDone);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientGetNetFlux(Int32 StockHandle, out Int32 AverageFlux, out Int32 CurrentFlux);

        // ------------ EX接口 ------------ 
        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientStartEx(ref CLIENT_VIDEOINFO pClientInfo, ReadDataCallBack x, short wCommandPort, short wDataPort);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientStartVoiceComEx(ref VoiceComInfo pVoiceComInfo, fVoiceDataCallBack x, uint dwUser, Int16 wCommandPort, Int16 wDataPort);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientStart_MatrixEx(ref CLIENT_VIDEOINFO pClientInfo, int nDecChannel, ReadDataCallBack x, Int16 wCommandPort, Int16 wDataPort);

        // ------------ 新增回调函数相关接口 ------------ 
        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientAlarmSubscribe(IntPtr hdev, int iusrdata, CBF_AlarmInfo cbf);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientAlarmUnSubscribe(IntPtr hdev);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientHeartBeatSubscribe(IntPtr hdev, uint intervals, int iusrdata, CBF_HeartBeat cbf);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientHeartBeatUnSubscribe(IntPtr hdev);

        /// <summary>
        /// Returns the device handle that later device calls take. Login treats a handle whose low
        /// 32 bits are all ones as a failure.
        /// </summary>
        [DllImport("hieclient.dll")]
        public static extern IntPtr MP4Net_ClientLogin(string sDVRIP, int wDVRPort, string sUserName, string sPassword, string mac, ref NET_DVR_DEVICEINFO lpDeviceInfo);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientLogout(IntPtr hdev);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientCommandToDVR(IntPtr hdev, string m_sCommand, Int16 m_wLen);

        [DllImport("hieclient.dll")]
        public static extern void MP4Net_ClientSetRegisterCB(CBF_Register cbf);

        [DllImport("hieclient.dll")]
        public static extern IntPtr MP4Net_ClientUpgrade(IntPtr hdev, string sFileName, Int16 wDeviceDataPort);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientCloseUpgradeIntPtr(IntPtr hUpgradeHandle);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientGetUpgradeState(IntPtr hUpgradeHandle, out uint nprogress);

        [DllImport("hieclient.dll")]
        public static extern IntPtr MP4Net_ClientSerialStart(IntPtr hDev, HY_DVR_SERIALPORT_TYPE iSerialType, uint uPort, int iUsrData, CBF_SerialCom x);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientSerialSend(IntPtr hSerial, byte[] pBuf, uint uLength);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientSerialStop(IntPtr hSerial);

        [DllImport("hieclient.dll")]
        public static extern IntPtr MP4Net_ClientLogFindStart(IntPtr hDev, byte bytSelectMode, byte bytChannel, byte bytMajorType, byte bytMinorType, ref NET_DVR_TIME lpStartTime, ref NET_DVR_TIME lpStopTime);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientLogFindNext(IntPtr lLogHandle, ref DVR_LOG lpLogData);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientLogFindStop(IntPtr lLogHandle);

        [DllImport("hieclient.dll")]
        public static extern IntPtr MP4Net_ClientFileFindStart(IntPtr hDev, Int32 lChannel, uint dwFileType, ref NET_DVR_TIME lpStartTime, ref NET_DVR_TIME lpStopTime);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientFileFindNext(IntPtr lFindHandle, ref HY_DVR_FIND_DATA lpFindData);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientFileFindClose(IntPtr lFindHandle);

        [DllImport("hieclient.dll")]
        public static extern IntPtr MP4Net_ClientGetFileByName(IntPtr hdev, string sDVRFileName, string sSavedFileName);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientPlayBackCapture(IntPtr hPlayHandle, string sImageFileName, bool bBlock);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientStopGetFile(IntPtr lFileDownloadHandle);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientGetDownloadPos(IntPtr lFileDownloadHandle);

        [DllImport("hieclient.dll")]
        public static extern IntPtr MP4Net_ClientPlayBackByName(IntPtr hdev, string sPlayBackFileName, IntPtr hWnd);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientSetPlayBackCB(IntPtr hPlayHandle, CBF_PlayBack cbf_play, uint dwUser);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientStopPlayBack(IntPtr hPlayHandle);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientPlayBackControl(IntPtr hPlayHandle, uint dwControlCode, uint dwInValue, out uint lpOutValue);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientGetRecordState(IntPtr hdev, ref HY_STATEGROUP precordstate);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientRecordStart(IntPtr hdev, uint uchannel);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientRecordStop(IntPtr hdev, uint uchannel);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientGetIOInState(IntPtr hdev, ref HY_STATEGROUP pioinstate);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientGetIOOutState(IntPtr hdev, ref HY_STATEGROUP piooutstate);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientSetIOOutState(IntPtr hdev, uint ioport, bool boutput);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientPTZControl(IntPtr hdev, uint uchannel, uint ucommand, Int32 iparam1, Int32 iparam2, Int32 iparam3, Int32 iparam4);

        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientGetDeviceMediaPort(IntPtr hdev);
        /// <summary>
        /// Both overloads bind the same native export. One fills a caller-supplied byte buffer and
        /// the other marshals an HY_DVR_TIME by reference.
        /// </summary>
        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientGetDeviceConfig(IntPtr hdev, uint dwCommand, Int32 lChannel, byte[] lpOutBuffer, uint dwOutBufferSize, out uint lpBytesReturned);
        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientGetDeviceConfig(IntPtr hdev, uint dwCommand, Int32 lChannel, ref HY_DVR_TIME lpOutBuffer, uint dwOutBufferSize, out uint lpBytesReturned);
        /// <summary>
        /// As with the Get overloads, both declarations bind one native export and differ only in
        /// how the input argument is marshaled.
        /// </summary>
        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientSetDeviceConfig(IntPtr hdev, uint dwCommand, Int32 lChannel, out byte[] lpInBuffer, uint dwInBufferSize);
        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientSetDeviceConfig(IntPtr hdev, uint dwCommand, Int32 lChannel, ref HY_DVR_TIME lpOutBuffer, uint dwInBufferSize);

        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientStartDeviceListen(string sLocalListenIP, short wLocalListenPort);
        [DllImport("hieclient.dll")]
        public static extern bool MP4Net_ClientStopDeviceListen();

        /// <summary>
        /// StartPlay opens its stream through this entry point, passing the channel number as
        /// dwUserData.
        /// </summary>
        [DllImport("hieclient.dll")]
        public static extern Int32 MP4Net_ClientStartExEx(ref CLIENT_VIDEOINFO pClientInfo, ReadDataCallBackEx pReadDataCB, Int32 dwUserData);
        #endregion
        #region VideoInterface成员
        /// <summary>
        /// Starts the native library only while the shared flag is false. A failed startup leaves
        /// the flag false, so the next Init tries again. Login and StartPlay both call this first.
        /// </summary>
        public void Init()
        {
            if (isInitOk == false)
            {
                isInitOk = MP4Net_ClientStartup(0, IntPtr.Zero);
            }

        }

        /// <summary>
        /// Calls the native cleanup only after a successful startup, then clears the flag so that a
        /// later Init starts the library again.
        /// </summary>
        public void Cleanup()
        {
            if (isInitOk == true)
            {
                MP4Net_ClientCleanup();
                isInitOk = false;
            }

        }

        /// <summary>
        /// A tag that is not a ListViewItem is stored as null. StartPlay, RemoveAllClient and the
        /// send callback then throw when they update the item.
        /// </summary>
        public void SetTagObject(object tag)
        {
            _ViewItem1 = tag as ListViewItem;
        }

        public object GetTagObject()
        {
            return _ViewItem1;
        }

        /// <summary>
        /// Only stores the values; nothing connects until Login or StartPlay is called.
        /// </summary>
        public void SetLoginInfo(string dvrIp, int dvrPort, string dvrUid, string dvrPwd, string dvrType,int dvrChannel)
        {
            _dvrIp = dvrIp;
            _dvrPort = dvrPort;
            _dvrUid = dvrUid;
            _dvrPwd = dvrPwd;
            _dvrType = dvrType;
            // The cast keeps only the low byte, so channel 257 becomes 1 and channel 256 becomes
            // 0.
            _videoChannel = (byte)dvrChannel;
        }

        /// <summary>
        /// Returns false without calling the native login when the library startup failed.
        /// Otherwise the result depends only on the handle check below.
        /// </summary>
        public bool Login()
        {
            Init();
            if (isInitOk == false)
            {
                return false;
            }
            _hdev = MP4Net_ClientLogin(_dvrIp, _dvrPort, _dvrUid, _dvrPwd, _mac, ref _NetDvrInfo);
            bLoginOk = true;
            // The low 32 bits of the login result are compared with all ones, so -1 reads as a
            // failed login in a 32- or 64-bit process; any other handle counts as success.
            if ((uint)_hdev.ToInt64() == 0xffffffff)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Clears bLoginOk first on every path. A failed handle (low 32 bits all ones) returns
        /// false without a native call. Any other handle, including zero from before any login, is
        /// passed to MP4Net_ClientLogout.
        /// </summary>
        public bool LoginOut()
        {
            bLoginOk = false;
            if ((uint)_hdev.ToInt64() == 0xffffffff)
            {
                return false;
            }
            return MP4Net_ClientLogout(_hdev);
        }

        /// <summary>
        /// Runs while a stream is open. The count is checked before the first sleep, so a stream
        /// started with no clients is stopped on the first pass. Otherwise the stream stops within
        /// about five seconds of the last client leaving. StopPlay resets the handle to -1, which
        /// ends the loop, and it skips Abort because it is running on this thread.
        /// </summary>
        private void ClientCheckThread()
        {
            while (_dwStockHandle != -1)
            {
                if (_clients.Count == 0)
                {
                    this.StopPlay();
                    System.Console.WriteLine("本通道客户端数为0 ,关闭实时流!");
                }
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Closes every socket before clearing the list, then shows 0 in sub-item 2. The stream
        /// itself stays open until the check thread sees the empty list, at most about five seconds
        /// later.
        /// </summary>
        public void RemoveAllClient()
        {
            for (int i = 0; i < _clients.Count; i++)
            {
                _clients.Values[i].CloseSocket();
            }
            _clients.Clear();
            _ViewItem1.SubItems[2].Text = _clients.Count + "";

        }

        /// <summary>
        /// A non-negative handle means a stream already exists. In that case the call only
        /// refreshes the list item and returns true, without opening a second stream.
        /// </summary>
        public bool StartPlay()
        {
            Init();

            if (_dwStockHandle >= 0)
            {
                this._ViewItem1.ImageIndex = 1;
                _ViewItem1.SubItems[2].Text = _clients.Count + "";
                return true;
            }

            // The request names the configured channel, turns user checking on and carries the
            // stored user name and password. m_hShowVideo is zero, so no window handle is passed.
            CLIENT_VIDEOINFO lpClientInfo = new CLIENT_VIDEOINFO();
            lpClientInfo.m_bUserCheck = true;
            lpClientInfo.m_bytDecodeMode = 0;
            lpClientInfo.m_bytLinkType = 0;
            lpClientInfo.m_bytPlayMode = 0;
            lpClientInfo.m_bytRemoteChannel = this._videoChannel;
            lpClientInfo.m_bytSendMode = 1;
            lpClientInfo.m_hShowVideo = IntPtr.Zero;
            lpClientInfo.m_sIP = _dvrIp;
            lpClientInfo.m_sUserName = _dvrUid;
            lpClientInfo.m_sUserPassWord = _dvrPwd;

            // The delegate is kept in a field before the native call, so it stays reachable for as
            // long as the stream can invoke it.
            talsarixReadDataCallBackEx = new ReadDataCallBackEx(this.ClientReadDataCallBackEx);
            _dwStockHandle = MP4Net_ClientStartExEx(ref lpClientInfo, talsarixReadDataCallBackEx, this._videoChannel);
            // A negative handle returns false. Because only non-negative handles count as an open
            // stream, the next StartPlay tries again.
            if (_dwStockHandle >= 0)
            {
                // The check thread starts only after capture succeeds, so its loop never runs for
                // a stream that failed at this step.
                if (MP4Net_ClientStartCapture(_dwStockHandle))
                {
                    this._ClientCheckThread = new Thread(new ThreadStart(this.ClientCheckThread));
                    this._ClientCheckThread.Start();
                    this._ViewItem1.ImageIndex = 1;
                    _ViewItem1.SubItems[2].Text = this._clients.Count + "";
                    _ViewItem1.SubItems[3].Text = "工作中.";
                }
                else
                {
                    // Without capture the stream is closed again, and the request fails.
                    this.StopPlay();
                    return false;
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// The native stream calls this for each packet, and it passes the buffer and nPacketSize
        /// to every client's Send in list order. A SocketException closes and removes that client,
        /// and i steps back because the next client shifts into the same index. For example, with
        /// clients A, B and C, if B fails then C moves to index 1 and is sent to on the next pass.
        /// Other exceptions are logged and the client stays in the list.
        /// </summary>
        private void ClientReadDataCallBackEx(Int32 dwStockHandle, byte[] pPacketBuffer, uint nPacketSize, int FrameType, Int32 dwUserData)
        {
            for (int i = 0; i < _clients.Count; i++)
            {
                try
                {
                    _clients.Values[i].Send(pPacketBuffer, (int)nPacketSize);
                }
                catch (SocketException ex)
                {
                    _clients.Values[i].CloseSocket();
                    _clients.Remove(_clients.Values[i].ID);
                    i--;
                    System.Console.WriteLine(ex.Message);
                    // Sub-item 2 is refreshed after each removal, so the list view shows the
                    // remaining count.
                    _ViewItem1.SubItems[2].Text = _clients.Count + "";
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("发生了一个错误:" + ex.Message);
                }
            }
        }

        private void ClientReadDataCallBack(Int32 dwStockHandle, byte[] pPacketBuffer, uint nPacketSize, int FrameType)
        {
        }

        /// <summary>
        /// May be called when no stream or thread is open; it then does nothing. It returns true on
        /// every path. The check thread is aborted only when another thread is doing the stopping.
        /// </summary>
        public bool StopPlay()
        {
            if (this._ClientCheckThread != null)
            {
                if (this._ClientCheckThread.IsAlive)
                {
                    if (this._ClientCheckThread != Thread.CurrentThread)
                    {
                        this._ClientCheckThread.Abort();
                    }
                    this._ClientCheckThread = null;
                }
            }

            if (_dwStockHandle != -1)
            {
                // Capture is stopped before the stream. The delegate field is cleared only after
                // MP4Net_ClientStop, so the delegate stays reachable while the native side may
                // still call it. Resetting the handle to -1 ends the check thread's loop and lets
                // StartPlay open a new stream.
                MP4Net_ClientStopCapture(_dwStockHandle);
                MP4Net_ClientStop(_dwStockHandle);
                talsarixReadDataCallBackEx = null;
                _dwStockHandle = -1;
            }


            return true;
        }

        public void SetVideoReadDataCallBack(VideoReadDataCallBack x)
        {
            this._videoCallBack = x;
        }

        public void PtzContrl(Int32 ucommand, Int32 iparam1, Int32 iparam2, Int32 iparam3, Int32 iparam4)
        {

        }
        #endregion
    }
}
