using System;
using System.Runtime.InteropServices;

namespace Server.TALSARIX
{
    /// <summary>
    /// 实时流参数: the stream that MP4Net_ClientStartExEx opens. Laid out as the C struct of the
    /// same name in the SDK stand-in (stubs/hieclient.c).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CLIENT_VIDEOINFO
    {
        public byte m_bytRemoteChannel;
        public byte m_bytSendMode;
        public byte m_bytLinkType;
        public byte m_bytPlayMode;
        public byte m_bytDecodeMode;
        public bool m_bUserCheck;
        public string m_sIP;
        public string m_sUserName;
        public string m_sUserPassWord;
        public IntPtr m_hShowVideo;
    }

    /// <summary>
    /// 数据回调: one packet of nPacketSize bytes, marshalled whole.
    /// </summary>
    public delegate void ReadDataCallBack(Int32 dwStockHandle, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pPacketBuffer, uint nPacketSize, int FrameType);

    public delegate void ReadDataCallBackEx(Int32 dwStockHandle, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pPacketBuffer, uint nPacketSize, int FrameType, Int32 dwUserData);

    // The SDK types below appear only in declarations that nothing calls.
    public struct NET_DVR_DEVICEINFO { }

    public struct REGION_PARAM { }

    public enum VideoStandard_t { }

    public struct VoiceComInfo { }

    public delegate void fVoiceDataCallBack();

    public delegate void CBF_AlarmInfo();

    public delegate void CBF_HeartBeat();

    public delegate void CBF_Register();

    public enum HY_DVR_SERIALPORT_TYPE { }

    public delegate void CBF_SerialCom();

    public struct NET_DVR_TIME { }

    public struct DVR_LOG { }

    public struct HY_DVR_FIND_DATA { }

    public delegate void CBF_PlayBack();

    public struct HY_DVR_TIME { }

    public delegate void DrawFun();
}
