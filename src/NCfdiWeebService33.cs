/*
 * Client proxy for a SOAP service with two operations, Login and CancelDocument. It has the same
 * binding name, actions and header fields as those operations in CfdiWebService33, but its own
 * types. Url is not set here, so the caller must give it before any call. Each call carries the
 * current WebSoapHeaderValue fields in the SOAP header and returns the XmlElement of the answer.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace DalroFen.NCfdiWeebService33
{
    /// <summary>
    /// Web-reference proxy of the PAC's cancelling service (SOAP 1.1, document/literal, wrapped).
    /// </summary>
    [WebServiceBinding(Name = "CfdiWebServiceSoap", Namespace = "http://tempuri.org/")]
    public class CfdiWebService : SoapHttpClientProtocol
    {
        public WebSoapHeader WebSoapHeaderValue;

        [SoapHeader("WebSoapHeaderValue")]
        [SoapDocumentMethod("http://tempuri.org/Login", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlElement Login()
        {
            object[] results = this.Invoke("Login", new object[0]);
            return (XmlElement)results[0];
        }

        [SoapHeader("WebSoapHeaderValue")]
        [SoapDocumentMethod("http://tempuri.org/CancelDocument", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlElement CancelDocument(XmlElement xml)
        {
            // The element is sent inside a CancelDocument wrapper in the tempuri.org namespace.
            // results[0] is the return value, cast without a check.
            object[] results = this.Invoke("CancelDocument", new object[] { xml });
            return (XmlElement)results[0];
        }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    [XmlRoot(Namespace = "http://tempuri.org/", IsNullable = false)]
    public class WebSoapHeader : SoapHeader
    {
        public string Username;
        public string Password;
        public string AuthenticatedToken;
    }
}
