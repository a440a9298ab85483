// Stand-in for the Mega Drive System Tray App, which receives the commands of MegaDriveDrawSocketApp
// and drives the Mega Drive. This stand-in drives nothing: it prints each command it receives.
using System;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Net;

namespace SystemTrayApp
{
    class Program
    {
        static void Main(string[] args)
        {
            IPAddress ipAddress = Dns.GetHostEntry(Dns.GetHostName()).AddressList[0];
            TcpListener listener = new TcpListener(ipAddress, 11000);
            listener.Start();
            Console.WriteLine("Listening on " + ipAddress + ":11000");

            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                    StringBuilder sb = new StringBuilder(1024);
                    char[] buffer = new char[1024];
                    int read;
                    while (!sb.ToString().Contains("<EOF>") && (read = reader.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        sb.Append(buffer, 0, read);
                    }
                    Console.WriteLine(sb.ToString().Replace("<EOF>", "").TrimEnd());
                }
            }
        }
    }
}
