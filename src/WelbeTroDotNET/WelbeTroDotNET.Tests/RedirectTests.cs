using System;
using System.IO;
using Xunit;

namespace SollaVio.WelbeTro.Tests
{
  public class RedirectTests
  {
    // The library keeps its redirect connection for the life of the process, so these steps run in one test, in order.
    [Fact]
    public void SollaVioXMLRunsThroughTheRedirectProgram()
    {
      IWelbeTro welbeTro = new WelbeTro();
      // A new temp directory that was never created holds no redirect program, so this first call
      // must come back as an XMLError.
      welbeTro.SetSollaVioPrgmFilesDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
      Assert.Contains("<XMLError>", welbeTro.SollaVioXML("<SollaVioXML><GetJob /></SollaVioXML>"));

      // The same instance, now pointed at the test output directory, must succeed, which is why
      // these steps cannot be split into separate tests.
      welbeTro.SetSollaVioPrgmFilesDirectory(AppDomain.CurrentDomain.BaseDirectory);
      Assert.Equal("<SollaVioXMLResponse><GetJobResponse><Successful>1</Successful></GetJobResponse><GetPartResponse><Successful>1</Successful></GetPartResponse></SollaVioXMLResponse>",
        welbeTro.SollaVioXML("<SollaVioXML><GetJob /><GetPart /></SollaVioXML>"));

      // The Window attribute must echo the handle that was passed, 4242.
      Assert.Equal("<SollaVioXMLResponse Window=\"4242\"><GetJobResponse><Successful>1</Successful></GetJobResponse></SollaVioXMLResponse>",
        welbeTro.SollaVioXML_RedirectToWindow(4242, "<SollaVioXML><GetJob /></SollaVioXML>"));
    }
  }
}
