/*
 * Runs WelbeTro's HTTP and TLS-over-TCP calls against a local server process and checks the
 * replies. The fixture starts SollaVioServer.exe from the test output directory with both ports
 * and a certificate file, blocks until the server prints a line, and kills it when xUnit disposes
 * the fixture after this class's tests. Each test gets its own WelbeTro, since xUnit makes a new
 * class instance per test. Two tests use other ports: one is served by a bare HttpListener, and
 * the other calls a port that nothing in this class opens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace SollaVio.WelbeTro.Tests
{
  // Starts the SollaVioServer stand-in (stubs/) on fixed localhost ports for the tests of this class.
  public class SollaVioServerFixture : IDisposable
  {
    public const int HttpPort = 18480;
    public const int TlsPort = 18481;
    private Process server;

    public SollaVioServerFixture()
    {
      String directory = AppDomain.CurrentDomain.BaseDirectory;
      ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(directory, "SollaVioServer.exe"), HttpPort + " " + TlsPort + " \"" + Path.Combine(directory, "localhost.pfx") + "\"");
      startInfo.UseShellExecute = false;
      startInfo.RedirectStandardOutput = true;
      server = Process.Start(startInfo);
      // The server prints its startup line only after both listeners have started, so waiting for
      // it keeps the tests from connecting before the ports are open.
      server.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
      server.Kill();
    }
  }

  public class ServerTests : IClassFixture<SollaVioServerFixture>
  {
    private const String twoCommandsRequest = "<SollaVioXML><GetJob /><GetPart /></SollaVioXML>";
    private const String twoCommandsResponse = "<SollaVioXMLResponse><GetJobResponse><Successful>1</Successful></GetJobResponse><GetPartResponse><Successful>1</Successful></GetPartResponse></SollaVioXMLResponse>";
    private IWelbeTro welbeTro = new WelbeTro();

    [Fact]
    public void SollaVioXML_HTTPAnswersEachCommand()
    {
      // Three calls to one server: the third waits for a free connection unless the first two gave theirs back
      for (int i = 0; i < 3; i++)
      {
        Assert.Equal(twoCommandsResponse, welbeTro.SollaVioXML_HTTP("http://localhost:" + SollaVioServerFixture.HttpPort + "/", twoCommandsRequest));
      }
    }

    [Fact]
    public void SollaVioXML_TCPAnswersEachCommand()
    {
      Assert.Equal(twoCommandsResponse, welbeTro.SollaVioXML_TCP("localhost", SollaVioServerFixture.TlsPort, twoCommandsRequest));
    }

    [Fact]
    public void SollaVioXML_HTTPRejectsAnUnframedAnswer()
    {
      HttpListener listener = new HttpListener();
      listener.Prefixes.Add("http://localhost:18482/");
      listener.Start();
      // The handler writes a body without the 64 zero bytes and 10-digit length that
      // SollaVioServer puts before its reply, so the client's parsing of the answer has to fail.
      Task.Run(() =>
      {
        HttpListenerContext context = listener.GetContext();
        using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
        {
          writer.Write("plain text");
        }
      });
      String response = welbeTro.SollaVioXML_HTTP("http://localhost:18482/", twoCommandsRequest);
      listener.Stop();
      Assert.StartsWith("<?xml version=\"1.0\"?><SollaVioXMLResponse><XMLError>Received invalid response from server", response);
    }

    [Fact]
    public void SollaVioXML_TCPReportsAnUnreachableServer()
    {
      Assert.StartsWith("<?xml version=\"1.0\"?><SollaVioXMLResponse><XMLError>", welbeTro.SollaVioXML_TCP("localhost", 18483, twoCommandsRequest));
    }
  }
}
