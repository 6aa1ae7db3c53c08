// Stand-in for the internet as the plug-in's connectivity check sees it: an HTTP proxy on this machine that answers
// the check's address as the real one does and every other address as unreachable.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace QuickViewStubs
{
    public class ConnectivityCheck : IDisposable
    {
        public const string CheckAddress = "http://www.msftncsi.com/ncsi.txt";
        private readonly TcpListener _Listener;

        public ConnectivityCheck(IPEndPoint endPoint)
        {
            _Listener = new TcpListener(endPoint);
            _Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_Listener.LocalEndpoint).Port; }
        }

        public void Dispose()
        {
            _Listener.Stop();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _Listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(x => Answer(client));
            }
        }

        private static void Answer(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
                while (!String.IsNullOrEmpty(reader.ReadLine()))
                {
                }
                // Only a GET whose request line names the check address in full gets 200 with
                // 'Microsoft NCSI'. Every other request, any other site included, gets 502 with
                // 'unreachable', where the real internet would answer it.
                bool check = requestLine.Length > 1 && requestLine[0] == "GET" && requestLine[1] == CheckAddress;
                string body = check ? "Microsoft NCSI" : "unreachable";
                byte[] answer = Encoding.ASCII.GetBytes(String.Format("HTTP/1.1 {0}\r\nContent-Type: text/plain\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n{2}",
                    check ? "200 OK" : "502 Bad Gateway", body.Length, body));
                stream.Write(answer, 0, answer.Length);
            }
        }
    }
}
