/*
 * Gathers the clients of the PAC: a SOAP proxy with Login and GetTimbre, a subclass of
 * CfdiWebService33's proxy that only fixes its address, JSON models for cancelling and status
 * queries, and RestRequest. RestRequest posts any such model with a bearer token. The SOAP proxies
 * send credentials or a token from a header object that must be filled before each call.
 * RestRequest's two subclasses differ from it only by the address given to them.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace DalroFen.SDKCfdiTimbrado
{
    /// <summary>
    /// Web-reference proxy of the PAC's CFDI service (SOAP 1.1, document/literal, wrapped).
    /// </summary>
    [WebServiceBinding(Name = "CFDIServiceSoap", Namespace = "http://tempuri.org/")]
    public class CFDIService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Its fields travel in the SOAP header of both operations as they stand at call time.
        /// </summary>
        public CFDIWebServiceHeader CFDIWebServiceHeaderValue;

        public CFDIService(string url)
        {
            this.Url = url;
        }

        [SoapHeader("CFDIWebServiceHeaderValue")]
        [SoapDocumentMethod("http://tempuri.org/Login", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlElement Login()
        {
            object[] results = this.Invoke("Login", new object[0]);
            return (XmlElement)results[0];
        }

        [SoapHeader("CFDIWebServiceHeaderValue")]
        [SoapDocumentMethod("http://tempuri.org/GetTimbre", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlElement GetTimbre(XmlElement xml)
        {
            object[] results = this.Invoke("GetTimbre", new object[] { xml });
            return (XmlElement)results[0];
        }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    [XmlRoot(Namespace = "http://tempuri.org/", IsNullable = false)]
    public class CFDIWebServiceHeader : SoapHeader
    {
        public string Username;
        public string Password;
        public string AuthenticatedToken;
    }

    /// <summary>
    /// The stamping service at a given address, with the header of CfdiWebService33.
    /// </summary>
    public class DocumentService : global::DalroFen.CfdiWebService33.CfdiWebService
    {
        /// <summary>
        /// The header used here is the inherited CfdiWebService33 WebSoapHeaderValue, not a
        /// CFDIWebServiceHeader.
        /// </summary>
        public DocumentService(string url)
        {
            this.Url = url;
        }
    }

    public class CancelInput
    {
        /// <summary>
        /// Json.NET uses these property names as the JSON keys, as in
        /// {"Document":…,"Rfc":…,"Token":…}.
        /// </summary>
        public string Document { get; set; }
        public string Rfc { get; set; }
        public string Token { get; set; }
    }

    public class SearchStatus
    {
        public string PrintedExpression { get; set; }
        public string Rfc { get; set; }
        public string Token { get; set; }
    }

    /// <summary>
    /// POSTs a model as JSON to a REST address of the PAC with the session's bearer token.
    /// </summary>
    public class RestRequest
    {
        private readonly string mUri;

        public RestRequest(string uri)
        {
            mUri = uri;
        }

        public HttpWebResponse SendRequest(object model, string token)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(mUri);
                request.Method = "POST";
                request.ContentType = "application/json";
                // The token is sent as it is; a null token gives the header value "Bearer " with
                // nothing after it.
                request.Headers.Add("Authorization", "Bearer " + token);
                // Json.NET serializes the runtime type of model, so the public properties of any
                // object passed in become the body.
                byte[] datos = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(model));
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(datos, 0, datos.Length);
                }
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                // An HTTP error status throws a WebException that still carries the server's
                // answer, which is returned so its body can be read. When no answer arrived, as
                // with a refused connection, Response is null and so is the result. Other
                // exceptions, such as a malformed uri, are not caught. The caller owns the
                // response and should dispose it.
                return ex.Response as HttpWebResponse;
            }
        }
    }

    public class Cancellation : RestRequest
    {
        public Cancellation(string uri) : base(uri) { }
    }

    public class CancellationsSearchStatus : RestRequest
    {
        public CancellationsSearchStatus(string uri) : base(uri) { }
    }
}
