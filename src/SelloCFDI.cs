/*
 * Produces the signed pieces of a CFDI workflow. SelloCFDI turns a CFDI file into its cadena
 * original by XSLT and signs that string with the private key of a password-protected .key file,
 * giving a Base64 seal. CrearSelloCancelacion and its subclass Cancelacion build a cancellation
 * request XML. Firmar then signs that request as an enveloped XML signature, using the same key,
 * read through SelloCFDI.LeerLlave, and the certificate file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace SelloCFDI
{
    /// <summary>
    /// Seals a CFDI locally: cadena original by XSLT, RSA signature with SAT's key files.
    /// </summary>
    public class SelloCFDI
    {
        public string ObtenerCadenaOriginal(string rutaXml, string rutaXslt)
        {
            XslCompiledTransform xslt = new XslCompiledTransform();
            // XsltSettings.Default keeps document() and embedded script off. The XmlUrlResolver
            // lets xsl:include and xsl:import resolve relative to rutaXslt.
            xslt.Load(rutaXslt, XsltSettings.Default, new XmlUrlResolver());
            using (StringWriter cadena = new StringWriter())
            {
                xslt.Transform(rutaXml, null, cadena);
                return cadena.ToString();
            }
        }

        public string SellaCadena256(string rutaKey, string pwdKey, string cadena)
        {
            return Sellar("SHA256withRSA", rutaKey, pwdKey, cadena);
        }

        public string SellaCadena(string rutaKey, string pwdKey, string cadena)
        {
            return Sellar("SHA1withRSA", rutaKey, pwdKey, cadena);
        }

        public void CertificadoBase64(string rutaCer, ref string certificado)
        {
            // The file's bytes are encoded as they are, so the file should already be DER; nothing
            // is parsed or checked.
            certificado = Convert.ToBase64String(File.ReadAllBytes(rutaCer));
        }

        /// <summary>
        /// Signs the UTF-8 bytes of cadena with RSA PKCS#1 v1.5 under the named digest and returns
        /// the signature in Base64. Errors from LeerLlave reach the caller.
        /// </summary>
        private static string Sellar(string algoritmo, string rutaKey, string pwdKey, string cadena)
        {
            ISigner firma = SignerUtilities.GetSigner(algoritmo);
            firma.Init(true, LeerLlave(rutaKey, pwdKey));
            byte[] datos = Encoding.UTF8.GetBytes(cadena);
            firma.BlockUpdate(datos, 0, datos.Length);
            return Convert.ToBase64String(firma.GenerateSignature());
        }

        /// <summary>
        /// Opens SAT's .key file: DER PKCS#8, encrypted with the key's password.
        /// </summary>
        internal static AsymmetricKeyParameter LeerLlave(string rutaKey, string pwdKey)
        {
            // Read outside the try, so a missing file throws its own IOException rather than the
            // password message below.
            byte[] llave = File.ReadAllBytes(rutaKey);
            try
            {
                return PrivateKeyFactory.DecryptKey(pwdKey.ToCharArray(), llave);
            }
            catch (Exception ex)
            {
                // Any decryption failure, whether a wrong password or a file that is not encrypted
                // PKCS#8, surfaces as this CryptographicException naming the file.
                throw new CryptographicException("La contraseña no abre la llave privada " + rutaKey + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Builds and signs the cancellation request with UUID elements.
    /// </summary>
    public class CrearSelloCancelacion
    {
        /// <summary>
        /// Set by Firmar on failure and never cleared, so after a later success it can still hold
        /// an older message.
        /// </summary>
        public string DescripcionError = "";

        public string CreaSelloCancelacion(ref string rutaCer, ref string rutaKey, ref string pwdKey, ref string rfc, ref string fecha, ref string uuid)
        {
            XmlDocument documento = CrearDocumento("http://cancelacfd.sat.gob.mx", rfc, fecha);
            // FirstChild is Folios, the root's only child until Firmar appends the signature.
            documento.DocumentElement.FirstChild.AppendChild(documento.CreateElement("UUID", "http://cancelacfd.sat.gob.mx")).InnerText = uuid;
            return Firmar(documento, rutaCer, rutaKey, pwdKey);
        }

        protected static XmlDocument CrearDocumento(string espacio, string rfc, string fecha)
        {
            XmlDocument documento = new XmlDocument();
            // Builds <Cancelacion RfcEmisor Fecha><Folios/></Cancelacion> in espacio; rfc and
            // fecha are copied unchecked.
            XmlElement raiz = documento.CreateElement("Cancelacion", espacio);
            raiz.SetAttribute("RfcEmisor", rfc);
            raiz.SetAttribute("Fecha", fecha);
            raiz.AppendChild(documento.CreateElement("Folios", espacio));
            documento.AppendChild(raiz);
            return documento;
        }

        /// <summary>
        /// Adds an enveloped XML signature with the certificate in KeyInfo. Any failure gives ""
        /// with the reason in DescripcionError.
        /// </summary>
        protected string Firmar(XmlDocument documento, string rutaCer, string rutaKey, string pwdKey)
        {
            try
            {
                X509Certificate2 certificado = new X509Certificate2(File.ReadAllBytes(rutaCer));
                RSA llave = RSA.Create();
                // The key from LeerLlave is cast to an RSA CRT key, so any other key type throws
                // here and ends in the catch.
                llave.ImportParameters(DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)SelloCFDI.LeerLlave(rutaKey, pwdKey)));

                SignedXml firma = new SignedXml(documento);
                firma.SigningKey = llave;
                // An empty URI references the whole document. The enveloped transform leaves the
                // Signature element out of the digest, so the signature can be appended
                // afterwards.
                Reference referencia = new Reference("");
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                firma.AddReference(referencia);
                firma.KeyInfo = new KeyInfo();
                firma.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
                firma.ComputeSignature();
                // GetXml builds the Signature in its own document, so it is imported before being
                // appended as the root's last child.
                documento.DocumentElement.AppendChild(documento.ImportNode(firma.GetXml(), true));
                return documento.OuterXml;
            }
            catch (Exception ex)
            {
                DescripcionError = ex.Message;
                return "";
            }
        }
    }

    /// <summary>
    /// Builds and signs the cancellation request with Folio elements, reason and substitute.
    /// </summary>
    public class Cancelacion : CrearSelloCancelacion
    {
        /// <summary>
        /// An overload of the inherited method, not an override; its ref arguments are only read.
        /// </summary>
        public string CreaSelloCancelacion(ref string rutaCer, ref string rutaKey, ref string pwdKey, ref string rfc, ref string fecha, ref string uuid,
            ref string tipoComprobante, ref string motivo, ref string uuidSustitucion)
        {
            // Only the exact value Retencion picks the retention namespace; any other value, such
            // as retencion, uses cancelacfd.sat.gob.mx.
            string espacio = tipoComprobante == "Retencion" ? "http://www.sat.gob.mx/esquemas/retencionpago/1" : "http://cancelacfd.sat.gob.mx";
            XmlDocument documento = CrearDocumento(espacio, rfc, fecha);
            XmlElement folio = (XmlElement)documento.DocumentElement.FirstChild.AppendChild(documento.CreateElement("Folio", espacio));
            folio.SetAttribute("UUID", uuid);
            // Motivo is always written, as an empty attribute when motivo is empty.
            // FolioSustitucion is written only when uuidSustitucion is neither null nor empty.
            folio.SetAttribute("Motivo", motivo);
            if (!string.IsNullOrEmpty(uuidSustitucion))
                folio.SetAttribute("FolioSustitucion", uuidSustitucion);
            return Firmar(documento, rutaCer, rutaKey, pwdKey);
        }
    }
}
