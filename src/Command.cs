/*
 * Parses one XML request string into public fields that describe a client and the DVR channel it
 * wants. LoadXmlDoc needs a root element named Command, with optional CommandType, CommandTime and
 * CommandInfo children. Each child of CommandInfo whose trimmed name matches a field overwrites
 * that field; other names are ignored. Fields missing from the XML keep their initial values, so
 * DvrUserName, DvrPassWord and DevSmallType fall back to their defaults. Server2 builds a new
 * instance for each received message and reads DvrIP, DvrPort, DvrChannel and ChannelTypeName from
 * it.
 */
#region using

using System;
using System.Xml;

#endregion using

namespace Server
{
    /// <summary>
    /// 命令类，该类用于描写客户请求流的数据包
    /// </summary>
    public class Command
    {


        /// <summary>
        /// 命令类型
        /// </summary>
        public int CommandType;
        /// <summary>
        /// 客户端IP和端口
        /// </summary>
        public string ClientIP = "";
        public int ClientPort;
        /// <summary>
        /// 被连接的IP和端口
        /// </summary>
        public string DvrIP = "";
        /// <summary>
        /// DvrIP, DvrPort and DvrChannel together form the key that Server2 uses to share one video
        /// source. For example, port 8000 and channel 1 give "&lt;DvrIP&gt;-8000-1".
        /// </summary>
        public int DvrChannel;
        public int DvrPort;
        /// <summary>
        /// 用户名和密码
        /// </summary>
		public string DvrUserName = "Admin";
		/// <summary>
		/// These values are used unchanged when the request carries no DvrUserName or DvrPassWord
		/// node.
		/// </summary>
		public string DvrPassWord = "888888";
        public int ChannelType;
        public int SendMode ;

        /// <summary>
        /// 设备类型
        /// </summary>
        public int DevSmallType = 1;

        /// <summary>
        /// Server2 picks the video SDK by substring: "TALSARIX" first, then "DH" or "DAH". An empty
        /// string or any other value falls back to the Talsarix client.
        /// </summary>
        public string ChannelTypeName = "";

        /// <summary>
        /// 命令时间
        /// </summary>
        public string CommandTime = "";


        /// <summary>
        /// 加载XML文档
        /// </summary>
        /// <param name="xmlDoc"></param>
        public void LoadXmlDoc(string xmlDoc)
        {
            XmlDocument xmld = new XmlDocument();
            // With no resolver, the parser does not fetch external DTDs or entities that the
            // incoming text refers to.
            xmld.XmlResolver = null;
            // LoadXml throws XmlException on malformed text, and nothing here catches it, so the
            // caller gets the exception.
            xmld.LoadXml(xmlDoc);
            // Selecting from the document matches only a root element named exactly Command. Any
            // other root returns with every field untouched.
            XmlNode xn = xmld.SelectSingleNode("Command");
            if (xn == null) return;

            XmlNode node = xn.SelectSingleNode("CommandType");
            if (node != null)
            {
                // Int32.Parse throws on non-numeric or out-of-range text. Fields assigned before
                // the failing node keep their new values.
                CommandType = Int32.Parse(node.InnerText);
            }

            //命令时间
            XmlNode nodeTime = xn.SelectSingleNode("CommandTime");
            if (nodeTime != null)
            {
                CommandTime = nodeTime.InnerText;
            }

            XmlNode CommandInfo = xn.SelectSingleNode("CommandInfo");
            if (CommandInfo != null)
            {
                foreach (XmlNode node2 in CommandInfo.ChildNodes)
                {
                    string nodeName = node2.Name.Trim();//这是节点名
                    // InnerText joins the text of all descendants, and Trim drops the surrounding
                    // whitespace, so " 8000 " parses as 8000.
                    string nodevalue = node2.InnerText.Trim();//这是节点值
                    switch (nodeName)
                    {
                        case "ClientIP":
                            ClientIP = nodevalue;
                            break;
                        case "ClientPort":
                            ClientPort = Int32.Parse(nodevalue);
                            break;
                        case "DvrIP":
                            DvrIP = nodevalue;
                            break;
                        case "DvrChannel":
                            DvrChannel = Int32.Parse(nodevalue);
                            break;
                        case "DvrPort":
                            DvrPort = Int32.Parse(nodevalue);
                            break;
                        case "ChannelType":
                            ChannelType = Int32.Parse(nodevalue);
                            break;
                        case "SendMode":
                            SendMode = Int32.Parse(nodevalue);
                            break;
                        case "DvrUserName":
                            DvrUserName = nodevalue;
                            break;
                        case "DvrPassWord":
                            DvrPassWord = nodevalue;
                            break;
                        case "DevSmallType":
                            DevSmallType = Int32.Parse(nodevalue);
                            break;
                        case "ChannelTypeName":
                            ChannelTypeName = nodevalue;
                            break;
                        default:
                            break;
                    }
                }
            }
        }

    }
}
