// STAND-IN for the PAC's stamping and cancelling web services, which can't be had here. It speaks
// the SOAP and REST protocol that DalroFen's clients use, keeps its state in memory while it runs,
// and signs nothing with a SAT key: SelloSAT is only a SHA-256 of the stamp's values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PacStub
{
    public class ServidorPac
    {
        class Timbre
        {
            public string RfcEmisor, RfcReceptor, Total;
            public bool Cancelado;
        }

        private readonly HttpListener mListener = new HttpListener();
        private readonly HashSet<string> mTokens = new HashSet<string>();
        private readonly Dictionary<string, Timbre> mTimbres = new Dictionary<string, Timbre>(StringComparer.OrdinalIgnoreCase);

        public ServidorPac(string prefijo)
        {
            mListener.Prefixes.Add(prefijo);
        }

        public void Iniciar()
        {
            mListener.Start();
            new Thread(Escuchar) { IsBackground = true }.Start();
        }

        public void Detener()
        {
            mListener.Close();
        }

        private void Escuchar()
        {
            while (mListener.IsListening)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = mListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string cuerpo = new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string accion = (contexto.Request.Headers["SOAPAction"] ?? "").Trim('"');
                string respuesta, tipo = "text/xml; charset=utf-8";
                if (accion.Length > 0)
                    respuesta = AtenderSoap(accion.Substring(accion.LastIndexOf('/') + 1), cuerpo);
                else
                {
                    respuesta = AtenderRest(contexto.Request.Url.AbsolutePath, contexto.Request.Headers["Authorization"] ?? "", cuerpo);
                    tipo = "application/json";
                }
                byte[] datos = Encoding.UTF8.GetBytes(respuesta);
                contexto.Response.ContentType = tipo;
                contexto.Response.ContentLength64 = datos.Length;
                contexto.Response.OutputStream.Write(datos, 0, datos.Length);
                contexto.Response.Close();
            }
        }

        private string AtenderSoap(string operacion, string cuerpo)
        {
            XmlDocument sobre = new XmlDocument();
            sobre.LoadXml(cuerpo);
            string resultado;
            if (operacion == "Login")
            {
                if (Texto(sobre, "Username").Length > 0 && Texto(sobre, "Password").Length > 0)
                {
                    string token = Guid.NewGuid().ToString("N");
                    mTokens.Add(token);
                    resultado = "<Respuesta xmlns=\"\"><token>" + token + "</token></Respuesta>";
                }
                else
                    resultado = Rechazo("Usuario o contraseña vacíos");
            }
            else
            {
                XmlNode parametro = sobre.SelectSingleNode("//*[local-name()='Body']/*/*/*");
                XmlDocument documento = new XmlDocument();
                if (parametro != null)
                    documento.LoadXml(parametro.OuterXml);
                if (!mTokens.Contains(Texto(sobre, "AuthenticatedToken")))
                    resultado = Rechazo("Token no válido");
                else if (parametro == null)
                    resultado = Rechazo("No se recibió el documento");
                else if (operacion == "CancelDocument")
                {
                    string mensaje;
                    resultado = Cancelar(documento, out mensaje) ?? Rechazo(mensaje);
                }
                else
                    resultado = Timbrar(documento);
            }
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + "<" + operacion + "Response xmlns=\"http://tempuri.org/\"><" + operacion + "Result>" + resultado
                + "</" + operacion + "Result></" + operacion + "Response></soap:Body></soap:Envelope>";
        }

        private string AtenderRest(string ruta, string autorizacion, string cuerpo)
        {
            JObject modelo = JObject.Parse(cuerpo);
            string documento = null, mensaje = "Token no válido";
            if (mTokens.Contains(autorizacion.Replace("Bearer ", "")))
            {
                if (ruta.EndsWith("/cancellationsSearch/POST/Status"))
                    documento = Estado((string)modelo["PrintedExpression"] ?? "");
                else if (ruta.EndsWith("/cancellations/POST/documents"))
                {
                    XmlDocument cancelacion = new XmlDocument();
                    cancelacion.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String((string)modelo["Document"])));
                    documento = Cancelar(cancelacion, out mensaje);
                }
                else
                    mensaje = "Ruta desconocida: " + ruta;
            }
            return JsonConvert.SerializeObject(new
            {
                Success = documento != null,
                Document = documento == null ? "" : Convert.ToBase64String(Encoding.UTF8.GetBytes(documento)),
                Message = documento == null ? mensaje : ""
            });
        }

        /// <summary>
        /// Stamps a sealed Comprobante or Retenciones: a new UUID, recorded with its RFCs and total.
        /// </summary>
        private string Timbrar(XmlDocument documento)
        {
            XmlElement raiz = documento.DocumentElement;
            string sello = raiz.GetAttribute("Sello") + raiz.GetAttribute("sello");
            if (raiz.LocalName != "Comprobante" && raiz.LocalName != "Retenciones")
                return Rechazo("El documento no es un Comprobante ni una Retención");
            if (sello.Length == 0)
                return Rechazo("El documento no está sellado: el atributo Sello está vacío");

            string uuid = Guid.NewGuid().ToString().ToUpper();
            string fecha = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            string[] valores = { "1.1", uuid, fecha, "SPR190613I52", sello, "00001000000000000001" };
            byte[] resumen = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("||" + string.Join("|", valores) + "||"));
            mTimbres[uuid] = new Timbre
            {
                RfcEmisor = Atributo(raiz, "Emisor", "Rfc", "rfc", "RFCEmisor"),
                RfcReceptor = Atributo(raiz, "Receptor", "Rfc", "rfc"),
                Total = raiz.GetAttribute("Total") + raiz.GetAttribute("total")
            };
            return string.Format("<tfd:TimbreFiscalDigital xmlns:tfd=\"http://www.sat.gob.mx/TimbreFiscalDigital\" Version=\"{0}\" UUID=\"{1}\" "
                + "FechaTimbrado=\"{2}\" RfcProvCertif=\"{3}\" SelloCFD=\"{4}\" NoCertificadoSAT=\"{5}\" SelloSAT=\"{6}\"/>",
                valores[0], valores[1], valores[2], valores[3], valores[4], valores[5], Convert.ToBase64String(resumen));
        }

        /// <summary>
        /// Checks the signature of a Cancelacion and that its UUIDs were stamped here for its
        /// RfcEmisor, marks them cancelled and gives the acuse; null with the reason otherwise.
        /// </summary>
        private string Cancelar(XmlDocument cancelacion, out string mensaje)
        {
            mensaje = "";
            XmlElement raiz = cancelacion.DocumentElement;
            SignedXml firma = new SignedXml(cancelacion);
            XmlNodeList firmas = cancelacion.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (firmas.Count == 0)
                mensaje = "La solicitud de cancelación no está firmada";
            else
            {
                firma.LoadXml((XmlElement)firmas[0]);
                if (!firma.CheckSignature())
                    mensaje = "La firma de la solicitud de cancelación no es válida";
            }
            List<string> uuids = new List<string>();
            foreach (XmlElement folio in raiz.SelectNodes("//*[local-name()='UUID' or local-name()='Folio']"))
                uuids.Add(folio.LocalName == "UUID" ? folio.InnerText : folio.GetAttribute("UUID"));
            if (mensaje.Length == 0 && uuids.Count == 0)
                mensaje = "La solicitud no trae UUID";
            foreach (string uuid in uuids)
                if (mensaje.Length == 0 && (!mTimbres.ContainsKey(uuid) || mTimbres[uuid].RfcEmisor != raiz.GetAttribute("RfcEmisor")))
                    mensaje = "El UUID " + uuid + " no fue timbrado para el RFC " + raiz.GetAttribute("RfcEmisor");
            if (mensaje.Length > 0)
                return null;

            StringBuilder acuse = new StringBuilder();
            acuse.AppendFormat("<Acuse xmlns=\"http://cancelacfd.sat.gob.mx\" Fecha=\"{0}\" RfcEmisor=\"{1}\">",
                DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"), SecurityElement.Escape(raiz.GetAttribute("RfcEmisor")));
            foreach (string uuid in uuids)
            {
                acuse.AppendFormat("<Folios><UUID>{0}</UUID><EstatusUUID>{1}</EstatusUUID></Folios>", uuid, mTimbres[uuid].Cancelado ? "202" : "201");
                mTimbres[uuid].Cancelado = true;
            }
            return acuse.Append("</Acuse>").ToString();
        }

        private string Estado(string expresion)
        {
            System.Collections.Specialized.NameValueCollection valores = HttpUtility.ParseQueryString(expresion.TrimStart('?'));
            Timbre timbre;
            string estado = "No Encontrado";
            if (mTimbres.TryGetValue(valores["id"] ?? "", out timbre) && timbre.RfcEmisor == valores["re"]
                && timbre.RfcReceptor == valores["rr"] && timbre.Total == valores["tt"])
                estado = timbre.Cancelado ? "Cancelado" : "Vigente";
            return "<Consulta xmlns:a=\"http://tempuri.org/Consulta\"><a:Estado>" + estado + "</a:Estado></Consulta>";
        }

        private static string Rechazo(string mensaje)
        {
            return "<Respuesta xmlns=\"\"><Message>" + SecurityElement.Escape(mensaje) + "</Message></Respuesta>";
        }

        private static string Texto(XmlDocument documento, string nombre)
        {
            XmlNode nodo = documento.SelectSingleNode("//*[local-name()='Header']//*[local-name()='" + nombre + "']");
            return nodo == null ? "" : nodo.InnerText;
        }

        private static string Atributo(XmlElement raiz, string elemento, params string[] nombres)
        {
            XmlElement nodo = (XmlElement)raiz.SelectSingleNode("//*[local-name()='" + elemento + "']");
            string valor = "";
            foreach (string nombre in nombres)
                valor += nodo == null ? "" : nodo.GetAttribute(nombre);
            return valor;
        }
    }
}
