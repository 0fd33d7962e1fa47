/*
 * Exposes an XML request API to COM callers through three transports: a helper executable reached
 * over named pipes, an HTTPS form POST, and a TLS socket. For the pipe path, the first request
 * creates a server pipe, starts the helper with two fresh pipe names and waits for the helper to
 * send "ready" on that pipe; requests then go to the helper's own pipe. Two background threads
 * share the static state under one lock: one answers the helper on the server pipe, the other
 * pings the helper about once a second and drops the session if the reply is wrong, so the next
 * request relaunches it. StreamIO frames pipe messages with a 4-byte length prefix.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.IO.Pipes;
using System.Xml;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;

namespace SollaVio.WelbeTro
{
  /// <summary>
  /// COM interface that callers use; every member is implemented explicitly by WelbeTro below.
  /// </summary>
  [GuidAttribute("C961E53C-76E1-415F-BB2E-64469D29CDD3")]
  public interface IWelbeTro
  {
    string SollaVioXML(string xmlRequest);
    string SollaVioXML_RedirectToWindow(long windowHandle, string xmlRequest);
    string SollaVioXML_HTTP(string url, string xmlRequest);
    string SollaVioXML_TCP(string ipAddress, long port, string xmlRequest);
    void SetSollaVioPrgmFilesDirectory(string sollaVioPrgmFilesDirectory);
    void SetFileOutputDirectory(string fileOutputDirectory);
  }

  /// <summary>
  /// Each COM instance has its own output directory, but the pipe session, both threads and the
  /// install directory are static, so all instances in the process share one helper.
  /// </summary>
  [ComVisible(true)]
  [ClassInterfaceAttribute(ClassInterfaceType.None)]
  [GuidAttribute("8BFADD9C-0EF5-4E58-BE08-1E35988DEC8C")]
  public class WelbeTro : IWelbeTro
  {
    public WelbeTro()
    {
      
    }

    /// <summary>
    /// Guards every static field below; the two background threads and request threads all read and
    /// reset this state.
    /// </summary>
    static private Object threadLock = new Object();

    static private String sollaVioPrgmFilesDir = "";
    private String fileOutputDirectory = "";

    /// <summary>
    /// Pipe the helper serves and this class connects to; an empty name means there is no live
    /// session, which stops the still-alive pings.
    /// </summary>
    static private String clientPipeName = "";
    static private Thread clientStillAliveThread = null;
    /// <summary>
    /// True between starting the helper and the end of the ready wait, so the still-alive thread
    /// does not ping a helper that is still starting.
    /// </summary>
    static private Boolean waitingForServerReady = false;

    /// <summary>
    /// Set by the server pipe thread when the helper sends "ready"; cleared at each launch.
    /// </summary>
    static private Boolean serverReceivedReady = false;
    static private String serverPipeName = "";
    /// <summary>
    /// Pipe this process listens on for messages from the helper; null means no session, and
    /// launching only proceeds while it is null.
    /// </summary>
    static private NamedPipeServerStream serverPipe = null;
    static private Thread serverPipeThread = null;

    /// <summary>
    /// Reports failure only through errorMessage and never throws; when a session already exists it
    /// returns immediately, so every request can call it.
    /// </summary>
    private static void launchNamedPipeRedirectApplication(ref String errorMessage)
    {
      try
      {
        lock (threadLock)
        {
          if (serverPipe != null)
          {
            return;
          }

          // Fresh names for each launch keep a new helper from meeting pipes left over from an
          // earlier session.
          clientPipeName = Guid.NewGuid().ToString();
          serverReceivedReady = false;
          serverPipeName = Guid.NewGuid().ToString();
          // maxNumberOfServerInstances is 1, so only one helper connection is served at a time.
          serverPipe = new NamedPipeServerStream(serverPipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
          // The server thread is created once and keeps running; it idles while serverPipe is null
          // and picks up each new pipe on its own.
          if (serverPipeThread == null)
          {
            serverPipeThread = new Thread(new ThreadStart(processServerPipeThread));
            serverPipeThread.IsBackground = true;
            serverPipeThread.Start();
          }

          // The directory is chosen in this order: a value set through
          // SetSollaVioPrgmFilesDirectory, then the registry install directory (checked under both
          // registry views), then a fixed list of install folders, then none, leaving a bare file
          // name.
          String dirName = "";
          if (sollaVioPrgmFilesDir.Length > 0)
          {
            dirName = sollaVioPrgmFilesDir;
          }
          else
          {
            String installDirectory = "";
            Microsoft.Win32.RegistryKey sollaVioKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\SollaVio\\Program Files");
            if (sollaVioKey == null)
            {
              sollaVioKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\SollaVio\\Program Files");
            }

            if (sollaVioKey != null)
            {
              Object v = sollaVioKey.GetValue("Install Directory");
              if (v != null)
              {
                installDirectory = v.ToString();
              }
            }

            if (installDirectory != null && installDirectory.Length > 0)
            {
              // The registry value is used only when one of the two helper executables is actually
              // in it.
              if (File.Exists(installDirectory + "\\WelbeTroRedirect.exe") ||
                  File.Exists(installDirectory + "\\Tekla.EPM.API.Redirect.exe"))
              {
                dirName = installDirectory;
              }
            }

            if (dirName.Length == 0)
            {
              if (File.Exists("C:\\Program Files (x86)\\Tekla\\Tekla EPM\\Tekla.EPM.API.Redirect.exe") ||
                  File.Exists("C:\\Program Files (x86)\\Tekla\\Tekla EPM\\WelbeTroRedirect.exe"))
              {
                dirName = "C:\\Program Files (x86)\\Tekla\\Tekla EPM";
              }
              else if (File.Exists("C:\\Program Files\\Tekla\\Tekla EPM\\Tekla.EPM.API.Redirect.exe") ||
                       File.Exists("C:\\Program Files\\Tekla\\Tekla EPM\\WelbeTroRedirect.exe"))
              {
                dirName = "C:\\Program Files\\Tekla\\Tekla EPM";
              }
              else if (File.Exists("C:\\Program Files (x86)\\SollaVio\\SollaVio\\Tekla.EPM.API.Redirect.exe") ||
                       File.Exists("C:\\Program Files (x86)\\SollaVio\\SollaVio\\WelbeTroRedirect.exe"))
              {
                dirName = "C:\\Program Files (x86)\\SollaVio\\SollaVio";
              }
              else if (File.Exists("C:\\Program Files\\SollaVio\\SollaVio\\Tekla.EPM.API.Redirect.exe") ||
                       File.Exists("C:\\Program Files\\SollaVio\\SollaVio\\WelbeTroRedirect.exe"))
              {
                dirName = "C:\\Program Files\\SollaVio\\SollaVio";
              }
              else if (File.Exists("C:\\Program Files (x86)\\SollaVio LLC\\SollaVio\\Tekla.EPM.API.Redirect.exe") ||
                       File.Exists("C:\\Program Files (x86)\\SollaVio LLC\\SollaVio\\WelbeTroRedirect.exe"))
              {
                dirName = "C:\\Program Files (x86)\\SollaVio LLC\\SollaVio";
              }
              else if (File.Exists("C:\\Program Files\\SollaVio LLC\\SollaVio\\Tekla.EPM.API.Redirect.exe") ||
                       File.Exists("C:\\Program Files\\SollaVio LLC\\SollaVio\\WelbeTroRedirect.exe"))
              {
                dirName = "C:\\Program Files\\SollaVio LLC\\SollaVio";
              }
            }
          }

          if (dirName.Length > 0)
          {
            dirName = dirName + "\\";
          }

          ProcessStartInfo startInfo = new ProcessStartInfo();
          // Prefers the first executable name; it also picks that name when neither file exists,
          // so Process.Start throws and the catch below reports the error. Example: a folder
          // holding only WelbeTroRedirect.exe takes the else branch.
          if (File.Exists(dirName + "Tekla.EPM.API.Redirect.exe") || (File.Exists(dirName + "WelbeTroRedirect.exe") == false))
          {
            startInfo.FileName = dirName + "Tekla.EPM.API.Redirect.exe";
          }
          else
          {
            startInfo.FileName = dirName + "WelbeTroRedirect.exe";
          }
          // The helper gets the server pipe name first and its own pipe name second, each in
          // quotes.
          startInfo.Arguments = "\"" + serverPipeName + "\" \"" + clientPipeName + "\"";
          startInfo.WindowStyle = ProcessWindowStyle.Hidden;
          Process.Start(startInfo);
          waitingForServerReady = true;
        }
        Boolean serverMissingReady = true;
        // Polls without holding the lock so the server thread can take it to record "ready"; it
        // makes at most 6000 polls with a 10 ms sleep each. If "ready" never comes, the method
        // still returns without an error.
        for (int waitedMilliseconds = 0; (serverMissingReady == true) && (waitedMilliseconds < 60000); waitedMilliseconds += 10)
        {
          lock (threadLock)
          {
            serverMissingReady = (serverReceivedReady == false);
          }

          if (serverMissingReady)
          {
            Thread.Sleep(10);
          }
        }

        lock (threadLock)
        {
          waitingForServerReady = false;

          if (clientStillAliveThread == null)
          {
            clientStillAliveThread = new Thread(new ThreadStart(processClientStillAliveThread));
            clientStillAliveThread.IsBackground = true;
            clientStillAliveThread.Start();
          }
        }
      }
      catch (Exception e)
      {
        lock (threadLock)
        {
          clientPipeName = serverPipeName = "";
          if (serverPipe != null)
          {
            serverPipe.Close();
            serverPipe = null;
          }
        }

        errorMessage = e.Message;
      }
    }

    /// <summary>
    /// Wraps a message as SollaVioXMLResponse/XMLError, so callers receive failures in the same XML
    /// form as replies; the text node escapes any markup in the message.
    /// </summary>
    private static String getXMLErrorResponse(String errorMessage)
    {
      XmlDocument xmlDoc = new XmlDocument();
      xmlDoc.AppendChild(xmlDoc.CreateNode(XmlNodeType.XmlDeclaration, "", ""));
      XmlElement rootElement = xmlDoc.CreateElement("SollaVioXMLResponse");
      xmlDoc.AppendChild(rootElement);
      XmlElement errorElement = xmlDoc.CreateElement("XMLError");
      rootElement.AppendChild(errorElement);
      errorElement.AppendChild(xmlDoc.CreateTextNode(errorMessage));
      return xmlDoc.InnerXml;
    }

    /// <summary>
    /// Sends one framed message to the helper's pipe and returns its framed reply, or "" when no
    /// connection could be made.
    /// </summary>
    private static String sendClientPipeMessage(String message)
    {
      NamedPipeClientStream clientPipe = new NamedPipeClientStream(".", clientPipeName, PipeDirection.InOut, PipeOptions.None);
      int lastError = 0;
      // Each attempt waits up to 10 ms; it retries only while the last Win32 error is 121 or 231
      // and gives up on any other error.
      do
      {
        try
        {
          clientPipe.Connect(10);
        }
        catch (Exception)
        {
          // Ignore
        }

        if (clientPipe.IsConnected == false)
        {
          lastError = Marshal.GetLastWin32Error();
          if ((lastError == 121) || (lastError == 231))
          {
            Thread.Sleep(10);
          }
        }
      } while ((clientPipe.IsConnected == false) && ((lastError == 121) || (lastError == 231)));
      if (clientPipe.IsConnected == false)
      {
        return "";
      }

      StreamIO clientStreamIO = new StreamIO(clientPipe);
      clientStreamIO.WriteString(message);
      return clientStreamIO.ReadString();
    }

    /// <summary>
    /// Runs for the life of the process; any exception is swallowed so one failed ping does not end
    /// the loop.
    /// </summary>
    private static void processClientStillAliveThread()
    {
      String result;
      while (true)
      {
        try
        {
          Thread.Sleep(1000);
          lock (threadLock)
          {
            if ((clientPipeName.Length > 0) && (waitingForServerReady == false))
            {
              // The ping runs while the lock is held, so no launch or teardown can interleave; a
              // failed connect returns "", which also counts as a lost helper.
              result = sendClientPipeMessage("still-alive");
              if (result != "still-alive")
              {
                clientPipeName = serverPipeName = "";
                serverPipe.Close();
                serverPipe = null;
              }
            }
          }
        }
        catch (Exception)
        {
          // Ignore the error and continue
        }
      }
    }

    /// <summary>
    /// Serves one connection at a time: it waits for the helper, answers one message and
    /// disconnects so the pipe can accept the next connection.
    /// </summary>
    private static void processServerPipeThread()
    {
      StreamIO serverStreamIO;
      String messageIn;
      String messageOut;
      while (true)
      {
        try
        {
          if (serverPipe == null)
          {
            Thread.Sleep(100);
          }
          else
          {
            // The wait happens outside the lock so request threads and the ready poll are not
            // blocked while no helper is connected.
            serverPipe.WaitForConnection();
            lock (threadLock)
            {
              try
              {
                serverStreamIO = new StreamIO(serverPipe);
                messageIn = serverStreamIO.ReadString();
                messageOut = "";
                // "still-alive" and "ready" are echoed back; any other message gets an empty
                // reply.
                if (messageIn == "still-alive")
                {
                  messageOut = messageIn;
                }
                else if (messageIn == "ready")
                {
                  serverReceivedReady = true;
                  messageOut = messageIn;
                }

                serverStreamIO.WriteString(messageOut);
              }
              catch (Exception)
              {
                // Ignore for now
              }
            }
          }

          // Runs after every pass, including idle ones; when serverPipe is null it does nothing.
          lock (threadLock)
          {
            if (serverPipe != null)
            {
              serverPipe.Flush();
              serverPipe.Disconnect();
            }
          }
        }
        catch (Exception)
        {
          // Ignore and continue
        }
      }
    }

    [ComVisible(true)]
    String IWelbeTro.SollaVioXML(String xmlRequest)
    {
      String errorMessage = "";
      launchNamedPipeRedirectApplication(ref errorMessage);

      // Launch failures come back as XML error responses and no message is sent.
      if (errorMessage.Length > 0)
      {
        return getXMLErrorResponse(errorMessage);
      }

      try
      {
        // The "execute:" prefix tells the helper to run the XML itself; an empty reply means the
        // pipe could not be reached.
        return sendClientPipeMessage("execute:" + xmlRequest);
      }
      catch (Exception e)
      {
        return getXMLErrorResponse(e.Message);
      }
    }

    [ComVisible(true)]
    String IWelbeTro.SollaVioXML_RedirectToWindow(long windowHandle, String xmlRequest)
    {
      String errorMessage = "";
      launchNamedPipeRedirectApplication(ref errorMessage);

      if (errorMessage.Length > 0)
      {
        return getXMLErrorResponse(errorMessage);
      }

      try
      {
        // Message form is "redirect:" + decimal handle + tab + XML, for example
        // "redirect:65552\t<request/>".
        return sendClientPipeMessage("redirect:" + Convert.ToString(windowHandle) + "\t" + xmlRequest);
      }
      catch (Exception e)
      {
        return getXMLErrorResponse(e.Message);
      }
    }

    [ComVisible(true)]
    String IWelbeTro.SollaVioXML_HTTP(String url, String xmlRequest)
    {
      String responseText = "";

      try
      {
        // Builds the wire frame: 64 zero bytes, then the UTF-8 payload length as 10 ASCII digits,
        // then the payload. Example: a 1234-byte payload yields digits "0000001234" at offsets 64
        // to 73, then the data from offset 74.
        byte[] rawRequestBytes = System.Text.Encoding.UTF8.GetBytes(xmlRequest);
        byte[] requestBytes = new byte[rawRequestBytes.Length + 74];
        for (int i = 0; i < 64; i++)
        {
          requestBytes[i] = 0;
        }

        int allRequestLength = rawRequestBytes.Length;
        // Fills the digits from right to left: for 1234, i=9 gets '4' (48+4), i=8 gets '3', and so
        // on, and the leading positions get '0' once the value reaches zero. Ten digits hold any
        // int length.
        for (int i = 9; i >= 0; i--)
        {
          int remainder = allRequestLength % 10;
          allRequestLength = (allRequestLength - remainder) / 10;
          requestBytes[64 + i] = (byte)(48 + remainder);
        }

        for (int i = 0; i < rawRequestBytes.Length; i++)
        {
          requestBytes[74 + i] = rawRequestBytes[i];
        }

        // The whole frame, header included, is Base64-encoded and sent as the single form field
        // formatted-request.
        String b64String = "formatted-request=" + Convert.ToBase64String(requestBytes);
        byte[] b64StringBytes = System.Text.Encoding.UTF8.GetBytes(b64String);

        ServicePointManager.Expect100Continue = true;
        // Sets process-wide settings, so every later HttpWebRequest in the process uses TLS 1.2
        // only.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest webRequestObj = (HttpWebRequest)WebRequest.Create(url);
        webRequestObj.Method = "POST";
        webRequestObj.UserAgent = "WelbeTro";
        webRequestObj.ContentType = "application/x-www-form-urlencoded";
        webRequestObj.ContentLength = b64StringBytes.Length;
        Stream requestStream = webRequestObj.GetRequestStream();
        requestStream.Write(b64StringBytes, 0, b64StringBytes.Length);
        requestStream.Close();
        WebResponse responseObj = webRequestObj.GetResponse();
        Stream responseStream = responseObj.GetResponseStream();
        // The response uses the same 74-byte header; only the 10 length digits are parsed.
        byte[] responseLengthInBytes = new byte[64 + 10];
        responseStream.Read(responseLengthInBytes, 0, 64 + 10);
        try
        {
          // Non-digit text in the length field makes Convert.ToInt32 throw, which is reported as
          // an invalid server response.
          int responseLengthInt = Convert.ToInt32(System.Text.Encoding.UTF8.GetString(responseLengthInBytes, 64, 10));

          // Note: Reading the responseBytes by responseObj.ContentLength aborts
          // Hence, we must read bytes continuously and increment by the read length
          byte[] responseBytes = new byte[responseLengthInt];
          int responseBytesReadSoFar = 0;
          int responseBytesCurrentlyRead;
          do
          {
            // Loops because Read may return fewer bytes than asked; it stops at the length or when
            // the stream ends, leaving any unread tail as zero bytes.
            responseBytesCurrentlyRead = responseStream.Read(responseBytes, responseBytesReadSoFar, responseLengthInt - responseBytesReadSoFar);
            responseBytesReadSoFar += responseBytesCurrentlyRead;
          } while ((responseBytesCurrentlyRead > 0) && (responseBytesReadSoFar < responseLengthInt));
          responseText = System.Text.Encoding.UTF8.GetString(responseBytes);
        }
        catch (Exception e)
        {
          responseText = getXMLErrorResponse("Received invalid response from server: " + e.Message);
        }
        responseObj.Close();
      }
      catch (Exception e)
      {
        responseText = getXMLErrorResponse(e.Message);
      }

      return responseText;
    }

    /// <summary>
    /// Accepts the server certificate only when the platform reports no policy errors, so name
    /// mismatches and untrusted chains fail authentication.
    /// </summary>
    static bool validateServerCertificate(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
      return sslPolicyErrors == SslPolicyErrors.None;
    }

    [ComVisible(true)]
    String IWelbeTro.SollaVioXML_TCP(String ipAddress, long port, String xmlRequest)
    {
      String responseText = "";

      try
      {
        TcpClient client = new TcpClient(ipAddress, Convert.ToInt32(port));
        SslStream sslStream = new SslStream(client.GetStream(), false, new RemoteCertificateValidationCallback(validateServerCertificate));
        // The ipAddress string is also the expected certificate host name; no client certificate
        // is sent, only TLS 1.2 is allowed and revocation is not checked.
        sslStream.AuthenticateAsClient(ipAddress, null, SslProtocols.Tls12, false);

        byte[] rawRequestBytes = System.Text.Encoding.UTF8.GetBytes(xmlRequest);
        // The frame matches the HTTP transport but is sent raw, without Base64 or a form field.
        byte[] requestBytes = new byte[rawRequestBytes.Length + 74];
        for (int i = 0; i < 64; i++)
        {
          requestBytes[i] = 0;
        }

        int allRequestLength = rawRequestBytes.Length;
        for (int i = 9; i >= 0; i--)
        {
          int remainder = allRequestLength % 10;
          allRequestLength = (allRequestLength - remainder) / 10;
          requestBytes[64 + i] = (byte)(48 + remainder);
        }

        for (int i = 0; i < rawRequestBytes.Length; i++)
        {
          requestBytes[74 + i] = rawRequestBytes[i];
        }

        sslStream.Write(requestBytes, 0, requestBytes.Length);
        sslStream.Flush();

        byte[] responseLengthInBytes = new byte[64 + 10];
        sslStream.Read(responseLengthInBytes, 0, 64 + 10);
        // A malformed length field throws here and comes back through the outer catch as an XML
        // error.
        int responseLengthInt = Convert.ToInt32(System.Text.Encoding.UTF8.GetString(responseLengthInBytes, 64, 10));

        byte[] responseBytes = new byte[responseLengthInt];
        int responseBytesReadSoFar = 0;
        int responseBytesCurrentlyRead;
        do
        {
          responseBytesCurrentlyRead = sslStream.Read(responseBytes, responseBytesReadSoFar, responseLengthInt - responseBytesReadSoFar);
          responseBytesReadSoFar += responseBytesCurrentlyRead;
        } while ((responseBytesCurrentlyRead > 0) && (responseBytesReadSoFar < responseLengthInt));
        responseText = System.Text.Encoding.UTF8.GetString(responseBytes);

        client.Close();
      }
      catch (Exception e)
      {
        responseText = getXMLErrorResponse(e.Message);
      }

      return responseText;
    }

    [ComVisible(true)]
    void IWelbeTro.SetSollaVioPrgmFilesDirectory(String sollaVioPrgmFilesDirectory)
    {
      lock (threadLock)
      {
        sollaVioPrgmFilesDir = sollaVioPrgmFilesDirectory;
      }
    }

    [ComVisible(true)]
    void IWelbeTro.SetFileOutputDirectory(String fileOutputDirectory)
    {
      this.fileOutputDirectory = fileOutputDirectory;
    }
  }

  /// <summary>
  /// Message framing shared by both pipe ends: a 4-byte big-endian byte count followed by that many
  /// UTF-8 bytes.
  /// </summary>
  class StreamIO
  {
    private const int headerIntBytes = 4;
    private Stream ioStream;
    private System.Text.UTF8Encoding streamEncoding;

    public StreamIO(Stream ioStream)
    {
      this.ioStream = ioStream;
      streamEncoding = new System.Text.UTF8Encoding();
    }

    /// <summary>
    /// Returns "" for a length below zero or above 104857600, or when reading the body throws.
    /// </summary>
    public String ReadString()
    {
      int headerMessageLength = 0;
      // Builds the length most-significant byte first: bytes 0,0,1,44 give 0*256... then 1*256+44
      // = 300.
      for (int i = 0; i < headerIntBytes; i++)
      {
        headerMessageLength = (headerMessageLength * 256) + ioStream.ReadByte();
      }

      if ((headerMessageLength < 0) || (headerMessageLength > 104857600))
      {
        return "";
      }

      try
      {
        byte[] inBuffer = new byte[headerMessageLength];
        byte[] messageBuffer = new byte[headerMessageLength];
        Int32 messageBytesReadSoFar = 0;
        Int32 messageBytesCurrentlyRead;
        do
        {
          // Each chunk lands at the start of messageBuffer and is then copied to its place in
          // inBuffer, so short reads are stitched together in order.
          messageBytesCurrentlyRead = ioStream.Read(messageBuffer, 0, headerMessageLength - messageBytesReadSoFar);
          for (int i = 0; i < messageBytesCurrentlyRead; i++)
          {
            inBuffer[messageBytesReadSoFar++] = messageBuffer[i];
          }
        } while ((messageBytesCurrentlyRead > 0) && (messageBytesReadSoFar < headerMessageLength));

        return streamEncoding.GetString(inBuffer);
      }
      catch (Exception)
      {
        return "";
      }
    }

    public void WriteString(String outString)
    {
      byte[] outBuffer = streamEncoding.GetBytes(outString);
      Int32 len = outBuffer.Length;
      byte[] headerLength = new byte[headerIntBytes];

      // Writes the length big-endian: 300 becomes 0,0,1,44, which ReadString turns back into 300.
      for (int i = headerIntBytes - 1; i >= 0; i--)
      {
        headerLength[i] = (byte)(len % 256);
        len = len / 256;
      }

      ioStream.Write(headerLength, 0, headerLength.Length);
      ioStream.Write(outBuffer, 0, outBuffer.Length);
      // The flush pushes the header and body out before the caller waits for a reply.
      ioStream.Flush();
    }
  }
}
