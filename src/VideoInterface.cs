using System.Collections.Generic;

namespace Server
{
    /// <summary>
    /// 视频通道: one recorder channel that Server2 opens once and relays to all its viewers.
    /// </summary>
    public interface VideoInterface
    {
        /// <summary>
        /// The viewers of this channel, keyed by AsySocket.ID.
        /// </summary>
        SortedList<string, AsySocket> clients { get; }

        void SetLoginInfo(string dvrIp, int dvrPort, string dvrUid, string dvrPwd, string dvrType, int dvrChannel);

        /// <summary>
        /// Keeps the list row that shows the viewer count and status.
        /// </summary>
        void SetTagObject(object tag);

        /// <summary>
        /// Opens the stream, or reuses the open one; false when it can't be opened.
        /// </summary>
        bool StartPlay();

        bool StopPlay();

        /// <summary>
        /// Disconnects every viewer.
        /// </summary>
        void RemoveAllClient();
    }

    public delegate void VideoReadDataCallBack(byte[] buffer, int size);
}
