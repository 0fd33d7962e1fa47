// Example caller of WelbeTro: makes the call that its arguments name and prints the answer.
using System;
using SollaVio.WelbeTro;

namespace SollaVio.WelbeTro.Example
{
  class WelbeTroExample
  {
    static void Main(String[] args)
    {
      IWelbeTro welbeTro = new WelbeTro();
      // Each mode matches only with its exact argument count, so a known mode given too few or too
      // many arguments, such as "xml" with two, falls through to the usage text.
      if (args.Length == 3 && args[0] == "xml")
      {
        setRedirectDirectory(welbeTro, args[1]);
        Console.WriteLine(welbeTro.SollaVioXML(args[2]));
      }
      else if (args.Length == 4 && args[0] == "window")
      {
        setRedirectDirectory(welbeTro, args[1]);
        // Convert.ToInt64 throws on a handle that is not a decimal integer, and nothing here
        // catches it, so the program stops with that exception instead of printing usage.
        Console.WriteLine(welbeTro.SollaVioXML_RedirectToWindow(Convert.ToInt64(args[2]), args[3]));
      }
      else if (args.Length == 3 && args[0] == "http")
      {
        // The http and tcp modes take no redirect directory and leave the library's setting
        // untouched.
        Console.WriteLine(welbeTro.SollaVioXML_HTTP(args[1], args[2]));
      }
      else if (args.Length == 4 && args[0] == "tcp")
      {
        Console.WriteLine(welbeTro.SollaVioXML_TCP(args[1], Convert.ToInt64(args[2]), args[3]));
      }
      else
      {
        Console.WriteLine("WelbeTroExample.exe xml <redirectDirectory> <requestXml>");
        Console.WriteLine("WelbeTroExample.exe window <redirectDirectory> <windowHandle> <requestXml>");
        Console.WriteLine("WelbeTroExample.exe http <url> <requestXml>");
        Console.WriteLine("WelbeTroExample.exe tcp <host> <port> <requestXml>");
      }
    }

    // Empty leaves the library to find the redirect program itself.
    private static void setRedirectDirectory(IWelbeTro welbeTro, String redirectDirectory)
    {
      if (redirectDirectory.Length > 0)
      {
        welbeTro.SetSollaVioPrgmFilesDirectory(redirectDirectory);
      }
    }
  }
}
