/*
 * Checks that Command.LoadXmlDoc fills each property from a request's XML, and which values it
 * keeps when elements are missing.
 */
using Server;
using Xunit;

public class CommandTests
{
    [Fact]
    public void LoadXmlDocReadsAFullRequest()
    {
        var cmd = new Command();
        cmd.LoadXmlDoc("<Command><CommandType>2</CommandType><CommandTime>2026-12-13 10:00</CommandTime><CommandInfo>"
            + "<ClientIP>10.1.1.9</ClientIP><ClientPort>9000</ClientPort><DvrIP> 127.0.0.1 </DvrIP><DvrPort>5050</DvrPort>"
            + "<DvrChannel>3</DvrChannel><ChannelType>1</ChannelType><SendMode>1</SendMode><DvrUserName>u</DvrUserName>"
            + "<DvrPassWord>p</DvrPassWord><DevSmallType>4</DevSmallType><ChannelTypeName>DH-DVR</ChannelTypeName></CommandInfo></Command>");

        Assert.Equal(2, cmd.CommandType);
        Assert.Equal("2026-12-13 10:00", cmd.CommandTime);
        Assert.Equal("10.1.1.9", cmd.ClientIP);
        Assert.Equal(9000, cmd.ClientPort);
        // The request gives DvrIP with spaces around it, and the test expects them trimmed.
        Assert.Equal("127.0.0.1", cmd.DvrIP);
        Assert.Equal(5050, cmd.DvrPort);
        Assert.Equal(3, cmd.DvrChannel);
        Assert.Equal(1, cmd.ChannelType);
        Assert.Equal(1, cmd.SendMode);
        Assert.Equal("u", cmd.DvrUserName);
        Assert.Equal("p", cmd.DvrPassWord);
        Assert.Equal(4, cmd.DevSmallType);
        Assert.Equal("DH-DVR", cmd.ChannelTypeName);
    }

    [Fact]
    public void LoadXmlDocKeepsTheDefaultUserWhenTheRequestHasNone()
    {
        var cmd = new Command();
        // Only DvrIP and DvrChannel are given, with no DvrUserName or DvrPassWord elements.
        cmd.LoadXmlDoc("<Command><CommandInfo><DvrIP>127.0.0.1</DvrIP><DvrChannel>1</DvrChannel></CommandInfo></Command>");

        Assert.Equal("127.0.0.1", cmd.DvrIP);
        // With no user name or password in the request, the test expects these default values to
        // remain after LoadXmlDoc.
        Assert.Equal("Admin", cmd.DvrUserName);
        Assert.Equal("888888", cmd.DvrPassWord);
    }
}
