// Stand-in for the SollaVio XML server that WelbeTro's SollaVioXML_HTTP and SollaVioXML_TCP call.
// It listens on localhost only and answers each request with the stand-in reply in ../SollaVioReply.cs.
// Started as: SollaVioServer.exe <httpPort> <tlsPort> <certificate.pfx>; it serves until it is ended.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace SollaVio.Stubs
{
  class SollaVioServer
  {
    static void Main(String[] args)
    {
      HttpListener httpListener = new HttpListener();
      httpListener.Prefixes.Add("http://localhost:" + args[0] + "/");
      httpListener.Start();
      TcpListener tlsListener = new TcpListener(IPAddress.Loopback, Convert.ToInt32(args[1]));
      tlsListener.Start();
      X509Certificate2 certificate = new X509Certificate2(args[2], "");

      Thread tlsThread = new Thread(() => serveTls(tlsListener, certificate));
      tlsThread.IsBackground = true;
      tlsThread.Start();
      Console.WriteLine("SollaVioServer listening on localhost ports " + args[0] + " (HTTP) and " + args[1] + " (TLS)");
      while (true)
      {
        serveHttp(httpListener.GetContext());
      }
    }

    // The POST body is "formatted-request=" and the base64 of the framed request; the answer's body is the framed reply.
    private static void serveHttp(HttpListenerContext context)
    {
      String body = new StreamReader(context.Request.InputStream).ReadToEnd();
      byte[] replyBytes = frameReply(readRequest(new MemoryStream(Convert.FromBase64String(body.Substring("formatted-request=".Length)))));
      context.Response.OutputStream.Write(replyBytes, 0, replyBytes.Length);
      context.Response.Close();
    }

    private static void serveTls(TcpListener tlsListener, X509Certificate2 certificate)
    {
      while (true)
      {
        using (TcpClient client = tlsListener.AcceptTcpClient())
        using (SslStream sslStream = new SslStream(client.GetStream()))
        {
          try
          {
            sslStream.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
            byte[] replyBytes = frameReply(readRequest(sslStream));
            sslStream.Write(replyBytes, 0, replyBytes.Length);
          }
          catch (Exception)
          {
            // A client that refused the certificate or broke off: serve the next one
          }
        }
      }
    }

    // Framing: 64 zero bytes, 10 ASCII digits giving the byte length of the UTF-8 text, then the text.
    private static String readRequest(Stream requestStream)
    {
      BinaryReader reader = new BinaryReader(requestStream);
      byte[] header = reader.ReadBytes(74);
      return Encoding.UTF8.GetString(reader.ReadBytes(Convert.ToInt32(Encoding.ASCII.GetString(header, 64, 10))));
    }

    private static byte[] frameReply(String request)
    {
      byte[] replyBytes = Encoding.UTF8.GetBytes(SollaVioReply.Reply(request).OuterXml);
      byte[] framedBytes = new byte[74 + replyBytes.Length];
      Encoding.ASCII.GetBytes(replyBytes.Length.ToString("D10"), 0, 10, framedBytes, 64);
      replyBytes.CopyTo(framedBytes, 74);
      return framedBytes;
    }
  }
}
