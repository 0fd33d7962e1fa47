// Stand-in for SollaVio's redirect program (WelbeTroRedirect.exe, also shipped as Tekla.EPM.API.Redirect.exe),
// the host program that carries WelbeTro's requests into SollaVio. SollaVio itself is not rebuilt:
// each request is answered by the stand-in reply in ../SollaVioReply.cs.
// Started as: WelbeTroRedirect.exe "<serverPipeName>" "<clientPipeName>"
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Xml;

namespace SollaVio.Stubs
{
  class WelbeTroRedirect
  {
    static void Main(String[] args)
    {
      NamedPipeServerStream clientPipe = new NamedPipeServerStream(args[1], PipeDirection.InOut);
      Thread clientPipeThread = new Thread(() => serveClientPipe(clientPipe));
      clientPipeThread.IsBackground = true;
      clientPipeThread.Start();

      String messageOut = "ready";
      while (sendServerPipeMessage(args[0], messageOut) == messageOut)
      {
        Thread.Sleep(1000);
        messageOut = "still-alive";
      }
    }

    private static String sendServerPipeMessage(String serverPipeName, String message)
    {
      try
      {
        using (NamedPipeClientStream serverPipe = new NamedPipeClientStream(".", serverPipeName, PipeDirection.InOut))
        {
          serverPipe.Connect(5000);
          writeMessage(serverPipe, message);
          return readMessage(serverPipe);
        }
      }
      catch (Exception)
      {
        return "";
      }
    }

    private static void serveClientPipe(NamedPipeServerStream clientPipe)
    {
      while (true)
      {
        clientPipe.WaitForConnection();
        writeMessage(clientPipe, getReply(readMessage(clientPipe)));
        clientPipe.Disconnect();
      }
    }

    // Each message: a 4-byte big-endian length, then the UTF-8 text.
    private static String readMessage(Stream pipe)
    {
      BinaryReader reader = new BinaryReader(pipe);
      byte[] header = reader.ReadBytes(4);
      return Encoding.UTF8.GetString(reader.ReadBytes((header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3]));
    }

    private static void writeMessage(Stream pipe, String message)
    {
      byte[] messageBytes = Encoding.UTF8.GetBytes(message);
      int length = messageBytes.Length;
      pipe.Write(new byte[] { (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length }, 0, 4);
      pipe.Write(messageBytes, 0, length);
      pipe.Flush();
    }

    private static String getReply(String messageIn)
    {
      if (messageIn.StartsWith("execute:"))
      {
        return SollaVioReply.Reply(messageIn.Substring("execute:".Length)).OuterXml;
      }
      if (messageIn.StartsWith("redirect:"))
      {
        String[] parts = messageIn.Substring("redirect:".Length).Split(new char[] { '\t' }, 2);
        XmlDocument replyDoc = SollaVioReply.Reply(parts[1]);
        replyDoc.DocumentElement.SetAttribute("Window", parts[0]);
        return replyDoc.OuterXml;
      }
      return messageIn;
    }
  }
}
