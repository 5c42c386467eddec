// STAND-IN for the commercial FirmaSAT library, which no package registry here serves. It holds
// only the members that DalroFen calls, written from those calls: it seals a CFDI with SAT's key
// files, makes its pipe string and reads attributes. Result codes are this stand-in's own.
using System;
using System.IO;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace FirmaSAT
{
    public enum SignOptions
    {
        None = 0
    }

    public static class Sat
    {
        public const int ErrorXml = 1;
        public const int ErrorLlave = 2;
        public const int ErrorCertificado = 3;

        /// <summary>
        /// Sets NoCertificado, Certificado and Sello (RSA-SHA256 over the pipe string) on the root
        /// of inputFile and writes it to outputFile. Returns 0, or one of the error codes above.
        /// </summary>
        public static int SignXml(string outputFile, string inputFile, string keyFile, string password, string certFile, SignOptions options)
        {
            XmlDocument documento = new XmlDocument();
            AsymmetricKeyParameter llave;
            byte[] certificado;
            try
            {
                documento.Load(inputFile);
            }
            catch (Exception)
            {
                return ErrorXml;
            }
            try
            {
                llave = PrivateKeyFactory.DecryptKey(password.ToCharArray(), File.ReadAllBytes(keyFile));
            }
            catch (Exception)
            {
                return ErrorLlave;
            }
            try
            {
                certificado = File.ReadAllBytes(certFile);
                string serie = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificado).SerialNumber;
                StringBuilder noCertificado = new StringBuilder();
                for (int i = 0; i + 1 < serie.Length; i += 2)
                    noCertificado.Append((char)Convert.ToByte(serie.Substring(i, 2), 16));
                documento.DocumentElement.SetAttribute("NoCertificado", noCertificado.ToString());
            }
            catch (Exception)
            {
                return ErrorCertificado;
            }

            ISigner firma = SignerUtilities.GetSigner("SHA256withRSA");
            firma.Init(true, llave);
            byte[] datos = Encoding.UTF8.GetBytes(CadenaDe(documento));
            firma.BlockUpdate(datos, 0, datos.Length);
            documento.DocumentElement.SetAttribute("Sello", Convert.ToBase64String(firma.GenerateSignature()));
            documento.DocumentElement.SetAttribute("Certificado", Convert.ToBase64String(certificado));
            documento.Save(outputFile);
            return 0;
        }

        public static string MakePipeStringFromXml(string xmlFile)
        {
            XmlDocument documento = new XmlDocument();
            documento.Load(xmlFile);
            return CadenaDe(documento);
        }

        /// <summary>
        /// The attribute of the first element named elementName, prefix included; "" when the file,
        /// the element or the attribute is missing.
        /// </summary>
        public static string GetXmlAttribute(string xmlFile, string attributeName, string elementName)
        {
            try
            {
                XmlDocument documento = new XmlDocument();
                documento.Load(xmlFile);
                XmlElement elemento = (XmlElement)documento.GetElementsByTagName(elementName)[0];
                return elemento == null ? "" : elemento.GetAttribute(attributeName);
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static string CadenaDe(XmlDocument documento)
        {
            StringBuilder cadena = new StringBuilder("|");
            foreach (XmlElement elemento in documento.SelectNodes("//*"))
                foreach (XmlAttribute atributo in elemento.Attributes)
                    if (atributo.NamespaceURI != "http://www.w3.org/2000/xmlns/" && atributo.Name != "xsi:schemaLocation"
                        && atributo.Name != "Sello" && atributo.Name != "Certificado")
                        cadena.Append("|").Append(string.Join(" ", atributo.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)));
            return cadena.Append("||").ToString();
        }
    }
}
