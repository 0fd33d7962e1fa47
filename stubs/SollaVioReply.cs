// Stand-in for SollaVio's own answer to an XML request, shared by the stand-ins in stubs/
// (WelbeTroRedirect and SollaVioServer): it runs no command, it only answers each one.
using System;
using System.Xml;

namespace SollaVio.Stubs
{
  static class SollaVioReply
  {
    public static XmlDocument Reply(String xmlRequest)
    {
      XmlDocument replyDoc = new XmlDocument();
      XmlElement rootElement = replyDoc.CreateElement("SollaVioXMLResponse");
      replyDoc.AppendChild(rootElement);
      try
      {
        XmlDocument requestDoc = new XmlDocument();
        requestDoc.LoadXml(xmlRequest);
        foreach (XmlNode command in requestDoc.DocumentElement.ChildNodes)
        {
          if (command is XmlElement)
          {
            XmlElement responseElement = replyDoc.CreateElement(command.Name + "Response");
            rootElement.AppendChild(responseElement);
            responseElement.AppendChild(replyDoc.CreateElement("Successful")).InnerText = "1";
          }
        }
      }
      catch (XmlException e)
      {
        rootElement.AppendChild(replyDoc.CreateElement("XMLError")).InnerText = e.Message;
      }
      return replyDoc;
    }
  }
}
