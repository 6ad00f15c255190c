/*
 * Holds registration form fields and writes them into an XML document in which every element value
 * is encrypted. Company and contact fields go under a ClientInfo element, while the serial number
 * and request code sit directly under the RegInfo root. RegDocument rebuilds the whole document
 * from the current field values on every read.
 */
using System.Xml;
using RenmeDor.Security.StdInterface;

namespace RenmeDor
{
	public class RegistrationInfo
	{
		public string CompanyName = string.Empty;
		public string CompanyCountry = string.Empty;
		public string CompanyAddress = string.Empty;
		public string CompanyWebSite = string.Empty;
		public string CompanyPhone = string.Empty;
		public string CompanyFax = string.Empty;
		public string Industry = string.Empty;
		public string NumberOfEmployees = string.Empty;

		public string ContactName = string.Empty;
		public string ContactTitle = string.Empty;
		public string ContactEMail = string.Empty;
		public string ContactPhone1 = string.Empty;
		public string ContactPhone2 = string.Empty;
		
		/// <summary>
		/// The future user counts start as "0" rather than empty, so an unset count is encrypted as
		/// "0".
		/// </summary>
		public string PUNumFuture = "0";
		public string EUNumFuture = "0";

		public string SerialNumber = string.Empty;
		public string RequestCode = string.Empty;
		

		public XmlDocument RegDocument
		{
			get
			{
				XmlDocument doc = new XmlDocument();
				
				XmlNode root = doc.CreateNode( System.Xml.XmlNodeType.Element, "RegInfo", "" );
				doc.AppendChild( root );
				
				XmlNode clientTag = doc.CreateNode( System.Xml.XmlNodeType.Element, "ClientInfo", "" );
				root.AppendChild( clientTag );
				AppendElement( doc, clientTag, "CompanyName", CompanyName );
				AppendElement( doc, clientTag, "CompanyAddress", CompanyAddress );
				AppendElement( doc, clientTag, "CompanyWebSite", CompanyWebSite );
				AppendElement( doc, clientTag, "CompanyPhone", CompanyPhone );
				AppendElement( doc, clientTag, "CompanyFax", CompanyFax );
				AppendElement( doc, clientTag, "CompanyCountry", CompanyCountry );
				// Some element names differ from the field names: NumberOfEmployees becomes
				// EmployeeNum, and ContactPhone1 and ContactPhone2 become ContactPhone and
				// ContactMobile.
				AppendElement( doc, clientTag, "EmployeeNum", NumberOfEmployees );
				AppendElement( doc, clientTag, "Industry", Industry );
				AppendElement( doc, clientTag, "ContactName", ContactName );
				AppendElement( doc, clientTag, "ContactTitle", ContactTitle );
				AppendElement( doc, clientTag, "ContactEMail", ContactEMail );
				AppendElement( doc, clientTag, "ContactPhone", ContactPhone1 );
				AppendElement( doc, clientTag, "ContactMobile", ContactPhone2 );
				AppendElement( doc, clientTag, "PUNumFuture", PUNumFuture );
				AppendElement( doc, clientTag, "EUNumFuture", EUNumFuture );
				AppendElement( doc, root, "SerialNumber", SerialNumber );
				AppendElement( doc, root, "RequestCode", RequestCode );

				return doc;
			}
		}

		private void AppendElement( XmlDocument doc, XmlNode parentNode, string elementName, string innerText )
		{
			XmlNode elementNode = doc.CreateNode( System.Xml.XmlNodeType.Element, elementName, string.Empty );
			// The element always gets the encrypted value as its text, so an empty field still
			// produces an element.
			elementNode.InnerText = CryptoService.Encrypt( innerText );
			parentNode.AppendChild( elementNode );
		}
	}
}
