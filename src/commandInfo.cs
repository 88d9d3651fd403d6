/*
 * Plain holder of a client IP, client port and DVR IP, with empty-string defaults.
 */
using System;

namespace Server
{
    public class CommandInfo
    {
        /// <summary>
        /// 客户端请求过来的IP
        /// </summary>
        public String ClientIP = "";
        public int ClientPort;
        public String DvrIP = "";//HIE设备IP

    }
}
