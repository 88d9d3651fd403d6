using System.Text;
using System.Net.Sockets;

namespace Server
{
    // 상태 개체입니다. 클라이언트의 소켓을 전달
    public class StateObject
    {
        // 클라이언트의 소켓
        public Socket workSocket = null;
        // 수신 버퍼 크기
        public const int BufferSize = 1024;
        // receive buffer.
        public byte[] buffer = new byte[BufferSize];
        // 데이터 문자열
        public StringBuilder sb = new StringBuilder();
    }
}
