// Stand-in for Zebra.Sdk.Comm.TcpConnection: a plain TCP socket to a label printer's raw port.
using System.Net.Sockets;

namespace Zebra.Sdk.Comm
{
    public class TcpConnection
    {
        public const int DEFAULT_ZPL_TCP_PORT = 9100;

        private readonly string _address;
        private readonly int _port;
        private TcpClient? _client;

        public TcpConnection(string address, int port)
        {
            _address = address;
            _port = port;
        }

        public bool Connected => _client?.Connected == true;

        public void Open()
        {
            _client = new TcpClient();
            _client.Connect(_address, _port);
        }

        public void Write(byte[] data)
        {
            // Writing before Open throws InvalidOperationException in this stub, where the Zebra
            // SDK throws its ConnectionException.
            var stream = _client?.GetStream() ?? throw new System.InvalidOperationException("Connection is not open.");
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }

        public void Close()
        {
            _client?.Close();
            _client = null;
        }
    }
}
