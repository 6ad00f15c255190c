using System.Xml.Linq;
using Xunit;

namespace RenmeDor.Tests
{
    /// <summary>Calls to the OEM SOAP service Analyzer2005.asmx.</summary>
    public static class Soap
    {
        public const string Ns = "http://vendor.example/webservices/";

        /// <summary>Posts a SOAP 1.1 call and returns its result element.</summary>
        public static XElement Call(SiteClient client, string method, string parameters, string path = "/OEMServices/Analyzer2005.asmx", string ns = Ns)
        {
            string envelope = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><" + method
                + " xmlns=\"" + ns + "\">" + parameters + "</" + method + "></soap:Body></soap:Envelope>";
            SiteResponse response = client.PostSoap(path, ns + method, envelope);
            Assert.Equal(200, response.Status);
            return XDocument.Parse(response.Body).Root.Element(XName.Get("Body", "http://schemas.xmlsoap.org/soap/envelope/"))
                .Element(XName.Get(method + "Response", ns)).Element(XName.Get(method + "Result", ns));
        }

        public static string Logon(string user, string password, string domain = "") =>
            "<domainName>" + domain + "</domainName><userName>" + user + "</userName><password>" + password + "</password>";

        public static string Context(string id) => "<context><Success>true</Success><Id>" + id + "</Id></context>";

        public static string Field(XElement result, string name) => (string)result.Element(XName.Get(name, Ns));
    }
}
