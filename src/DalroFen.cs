/*
 * Drives stamping and cancellation of CFDI documents against a remote web service, using settings
 * packed into one input string. The constructor fills every working field through
 * Modulo.inicializaVariables and reads the service endpoints with LeerUrl, so an instance is built
 * per request and then AsignarAccion, or one stamping or cancellation method, is called on it. The
 * stamping methods sign or load the XML file derived from mRutaArchivo, log in for a token, send
 * the document, splice the returned stamp into the file text and leave the result in Ack. The
 * current cancellation path writes a cancellation seal to mRutaArchivo, logs in over SOAP, and
 * then sends JSON requests for status and cancellation. Errors inside each method's try block are
 * caught and reported through DescripcionError rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using FirmaSAT;
using SelloCFDI;
using DalroFen.CfdiWebService33;
using System.Net;
using DalroFen.SDKCfdiTimbrado;
using Modulo;
using Util;

namespace DalroFen
{
    public class DalroFen
    {
        /// <summary>
        /// Credentials, certificate and key paths, key passwords, session and action values. All
        /// are filled by reference in the constructor from the input string and then read by the
        /// action methods.
        /// </summary>
        string mUser, mpwd, mIDsesion, mAccion, mRutaCer, mRutaKey, mPwdKey, mPwdPfx;
        /// <summary>
        /// mUuid, mRfc and mFecha feed the cancellation seal and the status query. mRutaArchivo is
        /// the working file that stamping reads and cancellation overwrites. mack holds the result
        /// returned through Ack. mToken keeps the login token for the JSON cancellation requests.
        /// </summary>
        string mUuid, mRfc, mFecha, mRutaArchivo, mack, mCodigoError, mDescripcionError, mtext, mToken, mCuenta;
        /// <summary>
        /// mRutaArchivoAddenda is passed to the addenda save in SoloTimbrar and
        /// SoloTimbrarAnterior. mRutaXMLCFDI points to the stamped CFDI whose receiver Rfc and
        /// Total the cancellation flow reads.
        /// </summary>
        string mRutaArchivoOut, mLog, mRutaArchivoAddenda, mRutaXMLCFDI, mRfcReceptor, mTotal;
        /// <summary>
        /// Switches set from the input string: mModoPruebas picks test or production endpoints,
        /// mCFDSDK rewrites the input path in Timbrar, and mGuardarLog turns on the text dumps in
        /// the startup folder.
        /// </summary>
        public bool mModoPruebas, mGuardaArchivo, mUsarFirmaSat, mCFDSDK, mGuardarLog;
        public byte[] mPFX;
        string[] mUuidArray;
        /// <summary>
        /// Reads and writes the same array as the public mPFX field, so setting either one changes
        /// what the other returns.
        /// </summary>
        public byte[] mPfx
        {
            get { return mPFX; }
            set { mPFX = value; }
        }
        /// <summary>
        /// Set by the stamping and cancellation methods only on their success paths, so a call that
        /// fails early leaves whatever value was there before.
        /// </summary>
        public string Ack
        {
            get { return mack; }
            set { mack = value; }
        }
        /// <summary>
        /// Null reads as an empty string, so callers can compare the code without a null check.
        /// </summary>
        public string CodigoError
        {
            get { return mCodigoError != null ? mCodigoError : ""; }
            set { mCodigoError = value; }
        }
        /// <summary>
        /// Null reads as an empty string. This is the only channel through which the action methods
        /// report a failure to the caller.
        /// </summary>
        public string DescripcionError
        {
            get { return mDescripcionError != null ? mDescripcionError : ""; }
            set { mDescripcionError = value; }
        }
        public string Text
        {
            get { return mtext; }
            set { mtext = value; }
        }
        /// <summary>
        /// Set to an empty string by the constructor.
        /// </summary>
        public string Log
        {
            get { return mLog; }
            set { mLog = value; }
        }
        /// <summary>
        /// Seal text built by the cancellation methods. An empty value means the builder failed,
        /// and its own error text is reported instead.
        /// </summary>
        string mSelloCancelacion;
        /// <summary>
        /// Stamping and cancellation endpoints for test and production, loaded by LeerUrl. Each
        /// method picks one of them according to mModoPruebas.
        /// </summary>
        string mRutaTimbrarPruebas, mRutaTimbrarProd, mRutaCancelaPruebas, mRutaCancelaProd;
        /// <summary>
        /// Endpoints used only by TimbrarSinFirmaSat for its DocumentService proxy.
        /// </summary>
        string mRutaRetTimbrarPruebas, mRutaRetTimbrarProd;
        /// <summary>
        /// Filled by the constructor together with the other settings.
        /// </summary>
        int TiempoEspera;
        /// <summary>
        /// Cancellation reason and replacement UUID, passed by reference to the seal builder in
        /// cancelaCFDiSigned.
        /// </summary>
        string mMotivoCancelacion, mUUIDsustitucion;
        ////Nuevos Servicios
        public enum SignType { Cancel, ApprovalsOrReject, RelatedCfdiSearch, Status, Request };
        /// <summary>
        /// Every field is filled by reference from CadenaCFDI in one call. The argument order must
        /// match the parameter order of inicializaVariables exactly, since a swapped pair would put
        /// one setting into the other's field without any error.
        /// </summary>
        public DalroFen(string CadenaCFDI)
        {
            // Starts as true. Timbrar passes it by reference to the XML validation, which receives
            // it along with the error text.
            m_Success = true;
            Modulo = new Modulo.Modulo();
            Modulo.inicializaVariables(CadenaCFDI, ref mCFDSDK, ref mIDsesion, ref mAccion,
                ref mUser, ref mpwd, ref mRutaCer, ref mRutaKey, ref mPwdKey, ref mPwdPfx,
                ref mRfc, ref mFecha, ref mUuid, ref mRutaArchivo, ref mModoPruebas, ref mack,
                ref mCodigoError, ref mDescripcionError, ref mUuidArray, ref mCuenta, ref mToken, ref mRutaArchivoOut,
                ref mGuardaArchivo, ref mUsarFirmaSat, ref mGuardarLog, ref mRutaArchivoAddenda, ref mRutaXMLCFDI,
                ref mRfcReceptor, ref mTotal, ref TiempoEspera, ref mMotivoCancelacion, ref mUUIDsustitucion);
            // LeerUrl runs last so that all endpoint URLs are loaded before any action method can
            // use them.
            mLog = "";
            LeerUrl();
        }

        //Indica que se realizó exitosamente el proceso
        public bool m_Success;

        #region Metodos Publicos
        /// <summary>
        /// Helper used for parsing the input, writing text files and turning sealing codes into
        /// messages. It is created in the constructor before its first use.
        /// </summary>
        private Modulo.Modulo Modulo;
        /// <summary>
        /// Dispatches on mAccion without regard to case. TIMBRAR and SOLOTIMBRAR both go to
        /// SoloTimbrar, CANCELAR goes to cancelaCFDiSigned, and any other value does nothing.
        /// mAccion must not be null, since ToUpper is called on it.
        /// </summary>
        public void AsignarAccion()
        {
            if (mAccion.ToUpper() == "TIMBRAR")
                SoloTimbrar();
            else if (mAccion.ToUpper() == "CANCELAR")
                cancelaCFDiSigned();
            else if (mAccion.ToUpper() == "SOLOTIMBRAR")
                SoloTimbrar();
        }
        /// <summary>
        /// Signs the input with the key and certificate through Sat.SignXml and validates the
        /// signed XML. It then logs in to the CFDIService endpoint, sends the document for
        /// stamping, and writes the file back with the stamp spliced in. The final text also goes
        /// to Ack.
        /// </summary>
        public void Timbrar()
        {
            string mResultado;
            string strFile;
            XmlElement xmlTimbrado, xmlTimbradoWS;
            CFDIService WS;
            CFDIWebServiceHeader h;
            string strTimbre;
            string CadenaOriginal;
            string RutaCadenaOriginal;
            string strFileTemp;
            int resultado;
            // This action check is case-sensitive, unlike AsignarAccion. Only the file name is
            // kept, and it is looked for in the parent of the startup folder: an input of f.xml
            // becomes StartupPath\..\f.xml.
            if (mCFDSDK && mAccion == "TIMBRAR")
            {
                string fileName = Path.GetFileName(mRutaArchivo);
                string Ruta = Application.StartupPath + "\\..\\";
                mRutaArchivo = Ruta + fileName;
            }

            strFile = mRutaArchivo;
            // Same folder and base name as the input, with the extension forced to .xml. For an
            // input that already ends in .xml this is the input file itself, so the signed output
            // replaces it.
            strFileTemp = Path.GetDirectoryName(strFile) + "\\" + Path.GetFileNameWithoutExtension(strFile) + ".xml";

            h = new CFDIWebServiceHeader();
            h.Username = mUser;
            h.Password = mpwd;

            try
            {
                // Writes the signed document to strFileTemp. A return of 0 is the only value
                // treated as success below; any other code is turned into a message by
                // MuestraErrorSellado.
                resultado = Sat.SignXml(strFileTemp, strFile, mRutaKey, mPwdKey, mRutaCer, SignOptions.None);
                // The pipe-delimited original string is built from the signed output, so it
                // reflects what was actually signed. It is used here only for the optional log.
                CadenaOriginal = Sat.MakePipeStringFromXml(strFileTemp);

                if (mGuardarLog)
                {
                    RutaCadenaOriginal = Application.StartupPath + "\\Log_CadenaOriginal.txt";
                    Modulo.ConstruirArchivoTexto(RutaCadenaOriginal, CadenaOriginal, ref mDescripcionError);
                }

                if (resultado == 0)
                {
                    // Stamping continues only if the signed file passes validation. The validator
                    // receives m_Success and the error text by reference, and a failure simply
                    // returns.
                    if (Modulo.validateXml(strFileTemp, ref m_Success, ref mDescripcionError))
                    {
                        XmlDocument xmlTimbradoTemp = new XmlDocument();
                        xmlTimbradoTemp.Load(strFileTemp);
                        string XMLSellado = xmlTimbradoTemp.InnerXml;

                        if (mGuardarLog)
                        {
                            RutaCadenaOriginal = Application.StartupPath + "\\Log_XMLAntesTimbrar.txt";
                            Modulo.ConstruirArchivoTexto(RutaCadenaOriginal, XMLSellado, ref mDescripcionError);
                        }

                        XmlElement myXML = xmlTimbradoTemp.DocumentElement;

                        if (mModoPruebas)
                            WS = new CFDIService(mRutaTimbrarPruebas);
                        else
                            WS = new CFDIService(mRutaTimbrarProd);

                        // At this point the header carries only the user and password for Login.
                        // The token is added after the reply arrives.
                        WS.CFDIWebServiceHeaderValue = h;
                        xmlTimbrado = WS.Login();
                        mResultado = xmlTimbrado.InnerXml;
                        // The presence check is case-insensitive, but the positions are searched
                        // in lower case. For InnerXml <token>abc</token>, i = 0 + 7 = 7 and j =
                        // 10, so Substring(7, 3) yields abc.
                        if (mResultado.ToUpper().Contains("<TOKEN>"))
                        {
                            int i = mResultado.IndexOf("<token>") + 7;
                            int j = mResultado.IndexOf("</token>");
                            mResultado = mResultado.Substring(i, j - i);
                            // The header is assigned again after adding the token so that the
                            // stamping call carries it.
                            h.AuthenticatedToken = mResultado;
                            WS.CFDIWebServiceHeaderValue = h;
                        }
                        else
                        {
                            // Any login reply without a token is treated as a failure, and its
                            // text becomes the error.
                            mDescripcionError = xmlTimbrado.InnerText;
                            return;
                        }
                        // Se prepara el documento que se va a timbrar.
                        xmlTimbradoWS = WS.GetTimbre(myXML);
                        // A reply that contains a message element is treated as a rejection, and
                        // its text becomes the error.
                        strTimbre = xmlTimbradoWS.InnerXml;
                        if (strTimbre.ToUpper().Contains("<MESSAGE>"))
                        {
                            mDescripcionError = xmlTimbradoWS.InnerText;
                            return;
                        }

                        // The stamp is inserted as text into the file contents rather than through
                        // the DOM. This keeps the exact formatting of the signed file everywhere
                        // else.
                        string strFileContent = File.ReadAllText(strFileTemp);
                        string strComplement = "</nomina:Nomina>";
                        int pos = strFileContent.IndexOf(strComplement);
                        // For payroll documents the stamp goes right after the first
                        // </nomina:Nomina>. 16 is that tag's length, so for a tag at position 500
                        // the stamp starts at 516. The pos > 0 test also skips a tag found at
                        // position 0.
                        if (pos > 0)
                            strFileContent = strFileContent.Insert(pos + 16, xmlTimbradoWS.OuterXml);
                        else
                        {
                            // Otherwise the stamp is wrapped in a new cfdi:Complemento placed just
                            // before the closing root tag. When neither tag is found, the text is
                            // saved without a stamp.
                            strComplement = "</cfdi:Comprobante>";
                            pos = strFileContent.IndexOf(strComplement);
                            string strComplemento = "<cfdi:Complemento>" + xmlTimbradoWS.OuterXml + "</cfdi:Complemento>";

                            if (pos > 0)
                                strFileContent = strFileContent.Insert(pos, strComplemento);
                        }

                        // Same .xml path as strFileTemp, so the stamped text replaces the signed
                        // file.
                        strFile = Path.GetDirectoryName(strFile) + "\\" + Path.GetFileNameWithoutExtension(strFile) + ".xml";
                        Modulo.ConstruirArchivoTexto(strFile, strFileContent, ref mDescripcionError);

                        // Both branches store the stamped text, so Ack receives it whatever the
                        // value of mCFDSDK.
                        if (mCFDSDK)
                            mack = strFileContent;
                        else
                            mack = strFileContent;
                    }
                    else
                        return;
                }
                else      
                    Modulo.MuestraErrorSellado(resultado, ref mDescripcionError);
            }
            catch (Exception ex)
            {
                // Only the exception message is kept; its type and stack trace are dropped.
                mDescripcionError = ex.Message;
            }
        }
        /// <summary>
        /// Seals the document with SelloCFDI instead of FirmaSAT. It computes the original string
        /// with an XSLT, signs it, and writes the seal and certificate into the XML attributes. It
        /// then stamps the result through DocumentService at the withholding endpoints and splices
        /// the stamp into the saved file.
        /// </summary>
        public void TimbrarSinFirmaSat()
        {
            string mResultado;
            string strFile;
            XmlElement xmlTimbrado, xmlTimbradoWS;
            string strTimbre;

            strFile = mRutaArchivo;
            string strFileTemp = Path.GetDirectoryName(strFile) + "\\" + Path.GetFileNameWithoutExtension(strFile) + ".xml";

            try
            {
                SelloCFDI.SelloCFDI oSellado = new SelloCFDI.SelloCFDI();
                string strComplement = "";
                string xPathCadenaOriginal;
                string xPathCertificado;
                string mResCadOriginal;
                string mResCertificado = "";
                string RutaCadenaOriginal;


                // The raw text is scanned for markers, before any parsing, to pick the transform
                // and the attribute names.
                string mXmlCfdi = File.ReadAllText(strFile);

                string rutaCadenaOriginalXslt = "";

                int idxretenciones = mXmlCfdi.IndexOf("retenciones:Retenciones");
                int schemaCFDV33 = mXmlCfdi.IndexOf("cfdv33.xsd");

                // A withholding marker found past position 0 selects the retenciones transform and
                // the Sello and Cert attributes. Otherwise, a cfdv33.xsd reference selects the 3.3
                // transform with capitalised names, and anything else falls back to the 3.2
                // transform with lowercase names.
                if (idxretenciones > 0)
                {
                    rutaCadenaOriginalXslt = Application.StartupPath + "\\XSLT\\retenciones.xslt";
                    xPathCadenaOriginal = "//@Sello";
                    xPathCertificado = @" //@Cert";
                }
                else
                {
                    if (schemaCFDV33 > 0)
                    {
                        rutaCadenaOriginalXslt = Application.StartupPath + "\\XSLT\\cadenaoriginal_3_3.xslt";
                        xPathCadenaOriginal = "//@Sello";
                        xPathCertificado = "//@Certificado";
                    }
                    else
                    {
                        rutaCadenaOriginalXslt = Application.StartupPath + "\\XSLT\\cadenaoriginal_3_2.xslt";
                        xPathCadenaOriginal = "//@sello";
                        xPathCertificado = "//@certificado";
                    }
                }

                // Applies the chosen transform from the XSLT folder under the startup path to the
                // input file.
                string CadenaOriginal = oSellado.ObtenerCadenaOriginal(strFile, rutaCadenaOriginalXslt);

                // Documents with a cfdv33.xsd reference are signed with SellaCadena256. Version
                // 3.2 documents, and withholding documents without that reference, go through
                // SellaCadena.
                if (schemaCFDV33 > 0)
                {
                    mResCadOriginal = oSellado.SellaCadena256(mRutaKey, mPwdKey, CadenaOriginal);
                }
                else
                {
                    mResCadOriginal = oSellado.SellaCadena(mRutaKey, mPwdKey, CadenaOriginal);
                }

                // The certificate comes back through the ref parameter as base64 text.
                oSellado.CertificadoBase64(mRutaCer, ref mResCertificado);

                
                XmlDocument xmlTimbradoTemp = new XmlDocument();
                xmlTimbradoTemp.Load(strFile);

                // The cfdi prefix is registered for the navigator. The attribute paths used below
                // select by name anywhere in the document.
                System.Xml.XPath.XPathNavigator nav = xmlTimbradoTemp.CreateNavigator();
                var nsmgr = new System.Xml.XmlNamespaceManager(nav.NameTable);
                nsmgr.AddNamespace("cfdi", "http://www.sat.gob.mx/cfd/3");

                // Every attribute that matches the path is overwritten, so the seal lands wherever
                // such an attribute exists, not only on the root element.
                foreach (System.Xml.XPath.XPathNavigator node in nav.Select(xPathCadenaOriginal, nsmgr))
                {
                    node.SetValue(mResCadOriginal);
                }

                foreach (System.Xml.XPath.XPathNavigator node in nav.Select(xPathCertificado, nsmgr))
                {
                    node.SetValue(mResCertificado);
                }

                // The sealed XML is taken from the navigator after the edits, so it includes the
                // new seal and certificate.
                string XMLSellado = nav.OuterXml;

                if (mGuardarLog)
                {
                    RutaCadenaOriginal = Application.StartupPath + "\\Log_CadenaOriginal.txt";
                    Modulo.ConstruirArchivoTexto(RutaCadenaOriginal, CadenaOriginal, ref mDescripcionError);
                    RutaCadenaOriginal = Application.StartupPath + "\\Log_Sello.txt";
                    Modulo.ConstruirArchivoTexto(RutaCadenaOriginal, mResCadOriginal, ref mDescripcionError);
                    RutaCadenaOriginal = Application.StartupPath + "\\Log_Certificado.txt";
                    Modulo.ConstruirArchivoTexto(RutaCadenaOriginal, mResCertificado, ref mDescripcionError);
                    RutaCadenaOriginal = Application.StartupPath + "\\Log_XMLAntesTimbrar.txt";
                    Modulo.ConstruirArchivoTexto(RutaCadenaOriginal, XMLSellado, ref mDescripcionError);
                }


                // Se guarda el XML Sellado

                Modulo.ConstruirArchivoTexto(strFileTemp, XMLSellado, ref mDescripcionError);

                // The sealed file is written first and then read back, so the element sent for
                // stamping is parsed from disk exactly as it was saved.
                XmlDocument xmlDocSellado = new XmlDocument();
                xmlDocSellado.Load(strFileTemp);

                XmlElement myXML = xmlDocSellado.DocumentElement;                
                // Test or production withholding endpoint, chosen by mModoPruebas.
                DocumentService WS = new DocumentService(mModoPruebas ? mRutaRetTimbrarPruebas : mRutaRetTimbrarProd);
                WebSoapHeader h = new WebSoapHeader();
                h.Username = mUser;
                h.Password = mpwd;
                WS.WebSoapHeaderValue = h;
                // Same login and token extraction as in Timbrar, done through this proxy's own
                // header type.
                xmlTimbrado = WS.Login();
                mResultado = xmlTimbrado.InnerXml;
                if (mResultado.ToUpper().Contains("<TOKEN>"))
                {
                    int i = mResultado.IndexOf("<token>") + 7;
                    int j = mResultado.IndexOf("</token>");
                    mResultado = mResultado.Substring(i, j - i);
                    h.AuthenticatedToken = mResultado;
                    WS.WebSoapHeaderValue = h;
                }
                else
                {
                    mDescripcionError = xmlTimbrado.InnerText;
                    return;
                }
                // Se prepara el documento que se va a timbrar.
                xmlTimbradoWS = WS.StampDocument(myXML);
                strTimbre = xmlTimbradoWS.InnerXml;
                if (strTimbre.ToUpper().Contains("<MESSAGE>"))
                {
                    mDescripcionError = xmlTimbradoWS.InnerText;
                    return;
                }

                // The sealed file is read again as text, so the stamp can be inserted without
                // reformatting the rest.
                string XMLTimbrado = File.ReadAllText(strFileTemp);

                // The insertion target is chosen in this order: after the payroll closing tag;
                // before the closing cfdi:Comprobante inside a new cfdi:Complemento; or before the
                // closing retenciones root inside a new retenciones:Complemento. The first tag
                // that matches wins.
                if (XMLTimbrado.Contains("</nomina:Nomina>"))
                {
                    strComplement = "</nomina:Nomina>";
                    int pos = XMLTimbrado.IndexOf(strComplement);
                    XMLTimbrado = XMLTimbrado.Insert(pos + 16, xmlTimbradoWS.OuterXml);
                }
                else if (XMLTimbrado.Contains("</cfdi:Comprobante>"))
                {
                    strComplement = "</cfdi:Comprobante>";
                    int pos = XMLTimbrado.IndexOf(strComplement);
                    string strComplemento = "<cfdi:Complemento>" + xmlTimbradoWS.OuterXml + "</cfdi:Complemento>";

                    if (pos > 0)
                        XMLTimbrado = XMLTimbrado.Insert(pos, strComplemento);
                }
                else if (XMLTimbrado.Contains("</retenciones:Retenciones>"))
                {
                    strComplement = "</retenciones:Retenciones>";
                    int pos = XMLTimbrado.IndexOf(strComplement);
                    string strComplemento = "<retenciones:Complemento>" + xmlTimbradoWS.OuterXml + "</retenciones:Complemento>";

                    if (pos > 0)
                        XMLTimbrado = XMLTimbrado.Insert(pos, strComplemento);
                }

                // The result overwrites the .xml file next to the input, which is the same file
                // that held the sealed XML.
                string RutaCFDIConAddenda = Path.GetDirectoryName(strFile) + "\\" + Path.GetFileNameWithoutExtension(strFile) + ".xml";
                Modulo.ConstruirArchivoTexto(RutaCFDIConAddenda, XMLTimbrado, ref mDescripcionError);

                if (mCFDSDK)
                    mack = XMLTimbrado;
                else
                    mack = XMLTimbrado;
            }
            catch (Exception ex)
            {
                mDescripcionError = ex.Message;
            }
        }
        /// <summary>
        /// Stamps a file that is already sealed; it does not sign anything. It loads the .xml next
        /// to mRutaArchivo, logs in to the CfdiWebService endpoint and sends the document. It then
        /// saves either the full document returned by the service or the local file with the stamp
        /// spliced in, together with the addenda, through GuardarCFDIConAddenda.
        /// </summary>
        public void SoloTimbrar()
        {
            string mResultado, RutaCFDIConAddenda, RutaCadenaOriginal;
            string strFile;
            XmlElement xmlTimbrado, xmlTimbradoWS;
            string strTimbre, XMLOriginal;
            global::DalroFen.CfdiWebService33.CfdiWebService CWS =
               new global::DalroFen.CfdiWebService33.CfdiWebService();
            System.Xml.XmlElement myXML;
            strFile = mRutaArchivo;
            string strFileTemp = Path.GetDirectoryName(strFile) + "\\" + Path.GetFileNameWithoutExtension(strFile) + ".xml";

            global::DalroFen.CfdiWebService33.WebSoapHeader h = new global::DalroFen.CfdiWebService33.WebSoapHeader();
            h.Username = mUser;
            h.Password = mpwd;

            try
            {
                Sat.MakePipeStringFromXml(strFileTemp);

                System.Xml.XmlDocument xmlTimbradoTemp = new System.Xml.XmlDocument();
                xmlTimbradoTemp.Load(strFileTemp);
                string XMLSellado = xmlTimbradoTemp.InnerXml;

                if (mGuardarLog)
                {
                    RutaCadenaOriginal = Application.StartupPath + "\\Log_XMLAntesTimbrar.txt";
                    Modulo.ConstruirArchivoTexto(RutaCadenaOriginal, XMLSellado, ref mDescripcionError);
                }

                 myXML = xmlTimbradoTemp.DocumentElement;

                // Setting CWS.Url replaces the proxy's built-in address with the configured
                // endpoint.
                if (mModoPruebas)
                    CWS.Url = mRutaTimbrarPruebas;
                else
                    CWS.Url = mRutaTimbrarProd;
                
                // Enables TLS 1.0, 1.1 and 1.2 through the static ServicePointManager. This
                // affects every later connection in the process, not only this proxy.
                System.Net.ServicePointManager.Expect100Continue = true;
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                CWS.WebSoapHeaderValue = h;
                xmlTimbrado = CWS.Login();
                mResultado = xmlTimbrado.InnerXml;
                if (mResultado.ToUpper().Contains("<TOKEN>"))
                {
                    int i = mResultado.IndexOf("<token>") + 7;
                    int j = mResultado.IndexOf("</token>");
                    mResultado = mResultado.Substring(i, j - i);
                    h.AuthenticatedToken = mResultado;
                    CWS.WebSoapHeaderValue = h;
                }
                else
                {
                    mDescripcionError = xmlTimbrado.InnerText;
                    return;
                }

                // Set again before the stamping call, so that request runs with the same protocol
                // settings as the login.
                System.Net.ServicePointManager.Expect100Continue = true;
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                // Se prepara el documento que se va a timbrar.
                xmlTimbradoWS = CWS.StampDocument(myXML);
                strTimbre = xmlTimbradoWS.InnerXml;
                if (strTimbre.ToUpper().Contains("<MESSAGE>"))
                {
                    mDescripcionError = xmlTimbradoWS.InnerText;
                    return;
                }
                // The declaration is put in front so that, if the reply is a complete document,
                // the saved text starts with it.
                strTimbre = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + xmlTimbradoWS.OuterXml;

                if (mGuardarLog)
                {
                    RutaCadenaOriginal = Application.StartupPath + "\\Log_CFDITimbrado.txt";
                    Modulo.ConstruirArchivoTexto(RutaCadenaOriginal, strTimbre, ref mDescripcionError);
                }

                XMLOriginal = File.ReadAllText(strFileTemp);

                // When the reply itself contains a cfdi:Comprobante, it is taken as the whole
                // stamped document and replaces the local text. Otherwise only the stamp is
                // inserted into the local file.
                if(strTimbre.Contains("cfdi:Comprobante"))
                {
                    XMLOriginal = strTimbre;
                }
                else
                {
                    string strComplement = "</nomina:Nomina>";

                    // Targets are tried in this order: after the first </nomina:Nomina> (length
                    // 16); after the first </pago10:Pagos> (length 15); inside an existing
                    // cfdi:Complemento just before its closing tag; in a new cfdi:Complemento
                    // before the closing root; or in a new retenciones:Complemento. If none
                    // matches, the text stays unstamped.
                    if (XMLOriginal.Contains("</nomina:Nomina>"))
                    {
                        strComplement = "</nomina:Nomina>";
                        int pos = XMLOriginal.IndexOf(strComplement);
                        XMLOriginal = XMLOriginal.Insert(pos + 16, xmlTimbradoWS.OuterXml);
                    }
                    else if (XMLOriginal.Contains("</pago10:Pagos>"))
                    {
                        strComplement = "</pago10:Pagos>";
                        int pos = XMLOriginal.IndexOf(strComplement);
                        // For a </pago10:Pagos> tag at position 800, the stamp starts at 815,
                        // directly after the tag.
                        XMLOriginal = XMLOriginal.Insert(pos + 15, xmlTimbradoWS.OuterXml);
                    }
                    else if (XMLOriginal.Contains("</cfdi:Complemento>"))
                    {
                        strComplement = "</cfdi:Complemento>";
                        int pos = XMLOriginal.IndexOf(strComplement);
                        // No wrapper is added here because the document already has a
                        // cfdi:Complemento to hold the stamp.
                        string complemento = xmlTimbradoWS.OuterXml;
                        if (pos > 0)
                            XMLOriginal = XMLOriginal.Insert(pos, complemento);
                    }
                    else if (XMLOriginal.Contains("</cfdi:Comprobante>"))
                    {
                        strComplement = "</cfdi:Comprobante>";
                        int pos = XMLOriginal.IndexOf(strComplement);
                        string strComplemento = "<cfdi:Complemento>" + xmlTimbradoWS.OuterXml + "</cfdi:Complemento>";

                        if (pos > 0)
                            XMLOriginal = XMLOriginal.Insert(pos, strComplemento);
                    }
                    else if (XMLOriginal.Contains("</retenciones:Retenciones>"))
                    {
                        strComplement = "</retenciones:Retenciones>";
                        int pos = XMLOriginal.IndexOf(strComplement);
                        string strComplemento = "<retenciones:Complemento>" + xmlTimbradoWS.OuterXml + "</retenciones:Complemento>";

                        if (pos > 0)
                            XMLOriginal = XMLOriginal.Insert(pos, strComplemento);
                    }
                }

                RutaCFDIConAddenda = Path.GetDirectoryName(strFile) + "\\" + Path.GetFileNameWithoutExtension(strFile) + ".xml";

                // Anything before the first XML declaration is dropped. A declaration already at
                // position 0, or no declaration at all, leaves the text unchanged.
                int pos2 = XMLOriginal.IndexOf("<?xml version");
                if (pos2 > 0)
                {
                    XMLOriginal = XMLOriginal.Substring(pos2);
                }
                // Every ³ character is replaced with ü before the text is saved and returned.
                XMLOriginal = XMLOriginal.Replace('³', 'ü');
                // Writes the final text to the .xml path next to the input, passing the addenda
                // path taken from the input string.
                Modulo.GuardarCFDIConAddenda(RutaCFDIConAddenda, mRutaArchivoAddenda, XMLOriginal, ref mDescripcionError);

                if (mCFDSDK)
                    mack = XMLOriginal;
                else
                    mack = XMLOriginal;
            }
            catch (Exception ex)
            {
                mDescripcionError = ex.Message;
            }
        }
        /// <summary>
        /// Performs the same login, stamping and splicing as SoloTimbrar, with four differences. It
        /// does not set the protocol options, does not take a full document from the reply, does
        /// not trim text before the declaration, and does not replace characters before saving.
        /// </summary>
        public void SoloTimbrarAnterior()
        {
            string mResultado, RutaCFDIConAddenda, RutaCadenaOriginal;
            string strFile;
            XmlElement xmlTimbrado, xmlTimbradoWS;
            string strTimbre, XMLOriginal;
            global::DalroFen.CfdiWebService33.CfdiWebService CWS = new global::DalroFen.CfdiWebService33.CfdiWebService();

            strFile = mRutaArchivo;
            string strFileTemp = Path.GetDirectoryName(strFile) + "\\" + Path.GetFileNameWithoutExtension(strFile) + ".xml";

            global::DalroFen.CfdiWebService33.WebSoapHeader h = new global::DalroFen.CfdiWebService33.WebSoapHeader();
            h.Username = mUser;
            h.Password = mpwd;

            try
            {
                Sat.MakePipeStringFromXml(strFileTemp);

                System.Xml.XmlDocument xmlTimbradoTemp = new System.Xml.XmlDocument();
                xmlTimbradoTemp.Load(strFileTemp);
                string XMLSellado = xmlTimbradoTemp.InnerXml;

                if (mGuardarLog)
                {
                    RutaCadenaOriginal = Application.StartupPath + "\\Log_XMLAntesTimbrar.txt";
                    Modulo.ConstruirArchivoTexto(RutaCadenaOriginal, XMLSellado, ref mDescripcionError);
                }

                XmlElement myXML = xmlTimbradoTemp.DocumentElement;

                if (mModoPruebas)
                    CWS.Url = mRutaTimbrarPruebas;
                else
                    CWS.Url = mRutaTimbrarProd;


                CWS.WebSoapHeaderValue = h;
                xmlTimbrado = CWS.Login();
                mResultado = xmlTimbrado.InnerXml;
                if (mResultado.ToUpper().Contains("<TOKEN>"))
                {
                    int i = mResultado.IndexOf("<token>") + 7;
                    int j = mResultado.IndexOf("</token>");
                    mResultado = mResultado.Substring(i, j - i);
                    h.AuthenticatedToken = mResultado;
                    CWS.WebSoapHeaderValue = h;
                }
                else
                {
                    mDescripcionError = xmlTimbrado.InnerText;
                    return;
                }
                // Se prepara el documento que se va a timbrar.
                xmlTimbradoWS = CWS.StampDocument(myXML);
                strTimbre = xmlTimbradoWS.InnerXml;
                if (strTimbre.ToUpper().Contains("<MESSAGE>"))
                {
                    mDescripcionError = xmlTimbradoWS.InnerText;
                    return;
                }

                // The stamp is inserted into the local file text following the same order of
                // targets as in SoloTimbrar.
                XMLOriginal = File.ReadAllText(strFileTemp);
                string strComplement = "</nomina:Nomina>";

                if (XMLOriginal.Contains("</nomina:Nomina>"))
                {
                    strComplement = "</nomina:Nomina>";
                    int pos = XMLOriginal.IndexOf(strComplement);
                    XMLOriginal = XMLOriginal.Insert(pos + 16, xmlTimbradoWS.OuterXml);
                }
                else if (XMLOriginal.Contains("</pago10:Pagos>"))
                {
                    strComplement = "</pago10:Pagos>";
                    int pos = XMLOriginal.IndexOf(strComplement);
                    XMLOriginal = XMLOriginal.Insert(pos + 15, xmlTimbradoWS.OuterXml);
                }
                else if (XMLOriginal.Contains("</cfdi:Complemento>"))
                {
                    strComplement = "</cfdi:Complemento>";
                    int pos = XMLOriginal.IndexOf(strComplement);
                    string strComplemento = xmlTimbradoWS.OuterXml;

                    if (pos > 0)
                        XMLOriginal = XMLOriginal.Insert(pos, strComplemento);
                }
                else if (XMLOriginal.Contains("</cfdi:Comprobante>"))
                {
                    strComplement = "</cfdi:Comprobante>";
                    int pos = XMLOriginal.IndexOf(strComplement);
                    string strComplemento = "<cfdi:Complemento>" + xmlTimbradoWS.OuterXml + "</cfdi:Complemento>";

                    if (pos > 0)
                        XMLOriginal = XMLOriginal.Insert(pos, strComplemento);
                }
                else if (XMLOriginal.Contains("</retenciones:Retenciones>"))
                {
                    strComplement = "</retenciones:Retenciones>";
                    int pos = XMLOriginal.IndexOf(strComplement);
                    string strComplemento = "<retenciones:Complemento>" + xmlTimbradoWS.OuterXml + "</retenciones:Complemento>";

                    if (pos > 0)
                        XMLOriginal = XMLOriginal.Insert(pos, strComplemento);
                }

                RutaCFDIConAddenda = Path.GetDirectoryName(strFile) + "\\" + Path.GetFileNameWithoutExtension(strFile) + ".xml";
                Modulo.GuardarCFDIConAddenda(RutaCFDIConAddenda, mRutaArchivoAddenda, XMLOriginal, ref mDescripcionError);

                if (mCFDSDK)
                    mack = XMLOriginal;
                else
                    mack = XMLOriginal;
            }
            catch (Exception ex)
            {
                mDescripcionError = ex.Message;
            }
        }
        /// <summary>
        /// Cancels a stamped CFDI. It builds a cancellation seal, stores it in mRutaArchivo, and
        /// logs in over SOAP for a token. It then uses JSON requests to query the status, send the
        /// cancellation, and query the status again. On an accepted cancellation, the decoded
        /// acknowledgement replaces the seal in mRutaArchivo and is returned through Ack.
        /// </summary>
        public void cancelaCFDiSigned()
        {
            XmlElement xmlCancelaWS;
            XmlDocument xmlCancelaTimbrado;
            string resultado = string.Empty, status = string.Empty;
            string tipoComprobante, requestNom;
            int idxretenciones;
            int initialIdx = 0;
            int finalIdx = 0;
            global::DalroFen.CfdiWebService33.CfdiWebService CWS = new global::DalroFen.CfdiWebService33.CfdiWebService();

            global::DalroFen.CfdiWebService33.WebSoapHeader h = new global::DalroFen.CfdiWebService33.WebSoapHeader();
            h.Username = mUser;
            h.Password = mpwd;

            try
            {
                // The stamped CFDI at mRutaXMLCFDI is read here only to tell a withholding
                // document from a regular one.
                string mXmlCfdi = File.ReadAllText(mRutaXMLCFDI);

                tipoComprobante = "CFDI";

                idxretenciones = mXmlCfdi.IndexOf("retenciones:Retenciones");
                // A withholding marker found past position 1 switches the seal type to Retencion.
                // Otherwise the seal is built as CFDI.
                if (idxretenciones > 1)
                {
                    tipoComprobante = "Retencion";
                }

                SelloCFDI.Cancelacion oCancelDoc = new SelloCFDI.Cancelacion();
                // All values are passed by reference, so the seal builder receives the shared
                // fields themselves, not copies.
                mSelloCancelacion = oCancelDoc.CreaSelloCancelacion(ref mRutaCer, ref mRutaKey, ref mPwdKey, ref mRfc, ref mFecha, ref mUuid, ref tipoComprobante, ref mMotivoCancelacion, ref mUUIDsustitucion);

                // An empty seal means the builder failed, and its own error text is reported
                // instead.
                if (mSelloCancelacion.Length > 0)
                {
                    // Any earlier file at mRutaArchivo is removed before the seal is written.
                    // MessageJsonCancellation later reads this file, so the write must come before
                    // the cancellation request is built.
                    if (File.Exists(mRutaArchivo))
                    {
                        File.Delete(mRutaArchivo);
                    }
                    Modulo.ConstruirArchivoTexto(mRutaArchivo, mSelloCancelacion, ref mDescripcionError);

                    if (mModoPruebas)
                    {
                        CWS.Url = mRutaCancelaPruebas;
                    }
                    else
                    {
                        CWS.Url = mRutaCancelaProd;
                    }

                    // GetLeftPart(Authority) keeps only scheme, host and port and drops the path
                    // of the SOAP endpoint. The REST paths from LoadUriCollection are then appended
                    // to that root.
                    BaseUri = new System.Uri(CWS.Url).GetLeftPart(UriPartial.Authority);
                    LoadUriCollection();

                    // Enables TLS 1.0 to 1.2 for the process before the login call.
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    CWS.WebSoapHeaderValue = h;
                    // Login goes through the SOAP proxy at the cancellation endpoint. The token it
                    // returns is also kept in mToken for the JSON calls.
                    xmlCancelaWS = CWS.Login();

                    resultado = xmlCancelaWS.InnerXml;
                    if (resultado.ToUpper().Contains("<TOKEN>"))
                    {
                        initialIdx = resultado.IndexOf("<token>") + 7;
                        finalIdx = resultado.IndexOf("</token>");
                        resultado = resultado.Substring(initialIdx, finalIdx - initialIdx);
                        mToken = resultado;
                        h.AuthenticatedToken = resultado;
                        CWS.WebSoapHeaderValue = h;
                    }
                    else
                    {
                        mDescripcionError = xmlCancelaWS.InnerText;
                        return;
                    }

                    //Get status cancellation
                    var searchStatusModel = MessageJsonSearchStatus();
                    // GetUri works only after BaseUri has been set and LoadUriCollection has run,
                    // both done just above.
                    var uri = GetUri(SignType.Status);
                    // ReadResponse turns a missing response into an empty string. A null result
                    // from the deserializer is reported as a parameter error.
                    var sendRes = ReadResponse(new CancellationsSearchStatus(uri).SendRequest(searchStatusModel, mToken));
                    var responseDeserialize = Util.Util.DeserializerJson(sendRes);
                    if (responseDeserialize == null)
                    {
                        mDescripcionError = "Error en los parametros ingresados";
                        return;
                    }

                    if (responseDeserialize.Success)
                    {
                        xmlCancelaTimbrado = new XmlDocument();
                        xmlCancelaTimbrado.InnerXml = Util.Util.DecodeBase64(responseDeserialize.Document);
                        requestNom = xmlCancelaTimbrado.InnerXml.ToUpper();
                        // The returned Document is base64 text; it is decoded and parsed as XML.
                        // The state is then read between the first <A:ESTADO> and </A:ESTADO> of
                        // the upper-cased text.
                        if (requestNom.Contains("<A:ESTADO>"))
                        {
                            // 10 is the length of the opening tag, so for a tag at position 40 the
                            // value starts at 50 and ends where the closing tag begins.
                            initialIdx = requestNom.IndexOf("<A:ESTADO>") + 10;
                            finalIdx = requestNom.IndexOf("</A:ESTADO>");
                            requestNom = requestNom.Substring(initialIdx, finalIdx - initialIdx);
                        }
                        else
                        {
                            requestNom = string.Empty;
                        }
                    }
                    else
                    {
                        // An unsuccessful status reply stops the flow before the cancellation is
                        // sent.
                        mDescripcionError = responseDeserialize.Message;
                        return;
                    }

                    //Exec cancellation
                    var cancelInput = MessageJsonCancellation();
                    // The cancellation request carries the seal file in base64, together with the
                    // issuer RFC and the token.
                    uri = GetUri(SignType.Cancel);
                    var responseCancel = Util.Util.DeserializerJson(ReadResponse(new Cancellation(uri).SendRequest(cancelInput, mToken)));

                    if (responseCancel == null)
                    {
                        mDescripcionError = "Error en los parametros ingresados";
                        return;
                    }

                    if (responseCancel.Success)
                    {
                        xmlCancelaTimbrado = new XmlDocument();
                        xmlCancelaTimbrado.InnerXml = Util.Util.DecodeBase64(responseCancel.Document);
                        status = xmlCancelaTimbrado.InnerXml;
                        // A decoded acknowledgement that contains a message element is treated as
                        // a rejection.
                        if (status.ToUpper().Contains("<MESSAGE>"))
                        {
                            mDescripcionError = xmlCancelaTimbrado.InnerText;
                            return;
                        }

                        // An XML declaration is added only when the serialized acknowledgement
                        // does not already contain one.
                        if (!xmlCancelaTimbrado.OuterXml.Contains("<?xml version="))
                        {
                            mack = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + xmlCancelaTimbrado.OuterXml;
                        }
                        else
                        {
                            mack = xmlCancelaTimbrado.OuterXml;
                        }

                        // Both error fields are cleared first, and then the acknowledgement
                        // overwrites the seal in mRutaArchivo.
                        mCodigoError = "";
                        mDescripcionError = "";
                        Modulo.ConstruirArchivoTexto(mRutaArchivo, mack, ref mDescripcionError);
                    }
                    else
                    {
                        // A failed cancellation records the service message but still goes on to
                        // the second status query. If that query fails, its message replaces this
                        // one.
                        mDescripcionError = responseCancel.Message;
                    }

                    //Get status cancellation
                    searchStatusModel = MessageJsonSearchStatus();
                    // The status is queried again after the cancellation attempt, using a freshly
                    // built model. On success, the state is read the same way as in the first
                    // query.
                    uri = GetUri(SignType.Status);
                    responseDeserialize = Util.Util.DeserializerJson(ReadResponse(new CancellationsSearchStatus(uri).SendRequest(searchStatusModel, mToken)));
                    if (responseDeserialize == null)
                    {
                        mDescripcionError = "Error en los parametros ingresados";
                        return;
                    }

                    if (responseDeserialize.Success)
                    {
                        xmlCancelaTimbrado = new XmlDocument();
                        xmlCancelaTimbrado.InnerXml = Util.Util.DecodeBase64(responseDeserialize.Document);
                        requestNom = xmlCancelaTimbrado.InnerXml.ToUpper();
                        if (requestNom.Contains("<A:ESTADO>"))
                        {
                            initialIdx = requestNom.IndexOf("<A:ESTADO>") + 10;
                            finalIdx = requestNom.IndexOf("</A:ESTADO>");
                            requestNom = requestNom.Substring(initialIdx, finalIdx - initialIdx);                            
                        }
                        else
                        {
                            requestNom = string.Empty;
                        }
                    }
                    else
                    {
                        mDescripcionError = responseDeserialize.Message;
                        return;
                    }
                }
                else
                {
                    // When no seal was produced, the seal builder's own failure text is reported.
                    mDescripcionError = oCancelDoc.DescripcionError;
                }
            }
            catch (Exception ex)
            {
                mDescripcionError = ex.Message;
            }
        }
        /// <summary>
        /// SOAP-only cancellation. It writes the seal to mRutaArchivo and logs in through the
        /// NCfdiWeebService33 proxy at the cancellation endpoint. It then loads the seal back as
        /// XML, deletes the file, sends the seal with CancelDocument, and writes the
        /// acknowledgement to the same path.
        /// </summary>
        public void cancelaCFDiSignedAnterior()
        {
            string xmlTimbradoWS = "";

            try
            {
                string mResultado;
                XmlElement xmlTimbrado, xmlTimbradoWS_X;
                SelloCFDI.CrearSelloCancelacion oCancelDoc = new SelloCFDI.CrearSelloCancelacion();
                mSelloCancelacion = oCancelDoc.CreaSelloCancelacion(ref mRutaCer, ref mRutaKey, ref mPwdKey, ref mRfc, ref mFecha, ref mUuid);

                if (mSelloCancelacion.Length > 0)
                {
                    Modulo.ConstruirArchivoTexto(mRutaArchivo, mSelloCancelacion, ref mDescripcionError);

                    global::DalroFen.NCfdiWeebService33.CfdiWebService CWS = new global::DalroFen.NCfdiWeebService33.CfdiWebService();
                    global::DalroFen.NCfdiWeebService33.WebSoapHeader h = new global::DalroFen.NCfdiWeebService33.WebSoapHeader();
                    h.Username = mUser;
                    h.Password = mpwd;

                    if (mModoPruebas)
                        CWS.Url = mRutaCancelaPruebas;
                    else
                        CWS.Url = mRutaCancelaProd;

                    CWS.WebSoapHeaderValue = h;
                    xmlTimbrado = CWS.Login();
                    mResultado = xmlTimbrado.InnerXml;

                    if (mResultado.ToUpper().Contains("<TOKEN>"))
                    {
                        int i = mResultado.IndexOf("<token>") + 7;
                        int j = mResultado.IndexOf("</token>");
                        mResultado = mResultado.Substring(i, j - i);
                        h.AuthenticatedToken = mResultado;
                        CWS.WebSoapHeaderValue = h;
                    }
                    else
                    {
                        mDescripcionError = xmlTimbrado.InnerText;
                        return;
                    }

                    System.Xml.XmlDocument xmlTimbradoTemp = new System.Xml.XmlDocument();
                    // The seal file is loaded before it is deleted; swapping these two steps would
                    // leave nothing to load.
                    xmlTimbradoTemp.Load(mRutaArchivo);

                    if (File.Exists(mRutaArchivo))
                    {
                        File.Delete(mRutaArchivo);
                    }

                    XmlElement myXML = xmlTimbradoTemp.DocumentElement;

                    xmlTimbradoWS_X = CWS.CancelDocument(myXML);

                    xmlTimbradoWS = xmlTimbradoWS_X.InnerXml;

                    // A reply containing a message element is treated as a rejection, and its text
                    // becomes the error.
                    if (xmlTimbradoWS.ToUpper().Contains("<MESSAGE>"))
                    {
                        mDescripcionError = xmlTimbradoWS_X.InnerText;
                        return;
                    }

                    // Here the declaration is always put in front of the acknowledgement before it
                    // is returned and saved.
                    mack = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + xmlTimbradoWS_X.OuterXml;
                    mCodigoError = "";
                    mDescripcionError = "";
                    Modulo.ConstruirArchivoTexto(mRutaArchivo, mack, ref mDescripcionError);
                }
                else
                    mDescripcionError = oCancelDoc.DescripcionError;

            }
            catch (Exception ex)
            {
                mDescripcionError = ex.Message;
            }
        }
        /// <summary>
        /// Same steps as cancelaCFDiSignedAnterior, but through the CfdiWebService33 proxy.
        /// </summary>
        public void cancelaCFDiSignedAnt()
        {
            string xmlTimbradoWS = "";

            try
            {
                string mResultado;
                XmlElement xmlTimbrado, xmlTimbradoWS_X;
                SelloCFDI.CrearSelloCancelacion oCancelDoc = new SelloCFDI.CrearSelloCancelacion();
                mSelloCancelacion = oCancelDoc.CreaSelloCancelacion(ref mRutaCer, ref mRutaKey, ref mPwdKey, ref mRfc, ref mFecha, ref mUuid);

                if (mSelloCancelacion.Length > 0)
                {
                    Modulo.ConstruirArchivoTexto(mRutaArchivo, mSelloCancelacion, ref mDescripcionError);

                    global::DalroFen.CfdiWebService33.CfdiWebService CWS = new global::DalroFen.CfdiWebService33.CfdiWebService();
                    global::DalroFen.CfdiWebService33.WebSoapHeader h = new global::DalroFen.CfdiWebService33.WebSoapHeader();
                    h.Username = mUser;
                    h.Password = mpwd;

                    // Uses the stamping URLs rather than the cancellation ones, so CancelDocument
                    // is sent to the service configured for stamping.
                    if (mModoPruebas)
                        CWS.Url = mRutaTimbrarPruebas;
                    else
                        CWS.Url = mRutaTimbrarProd;

                    CWS.WebSoapHeaderValue = h;
                    xmlTimbrado = CWS.Login();
                    mResultado = xmlTimbrado.InnerXml;

                    if (mResultado.ToUpper().Contains("<TOKEN>"))
                    {
                        int i = mResultado.IndexOf("<token>") + 7;
                        int j = mResultado.IndexOf("</token>");
                        mResultado = mResultado.Substring(i, j - i);
                        h.AuthenticatedToken = mResultado;
                        CWS.WebSoapHeaderValue = h;
                    }
                    else
                    {
                        mDescripcionError = xmlTimbrado.InnerText;
                        return;
                    }

                    System.Xml.XmlDocument xmlTimbradoTemp = new System.Xml.XmlDocument();
                    xmlTimbradoTemp.Load(mRutaArchivo);

                    if (File.Exists(mRutaArchivo))
                    {
                        File.Delete(mRutaArchivo);
                    }

                    XmlElement myXML = xmlTimbradoTemp.DocumentElement;

                    xmlTimbradoWS_X = CWS.CancelDocument(myXML);

                    xmlTimbradoWS = xmlTimbradoWS_X.InnerXml;

                    if (xmlTimbradoWS.ToUpper().Contains("<MESSAGE>"))
                    {
                        mDescripcionError = xmlTimbradoWS_X.InnerText;
                        return;
                    }

                    mack = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + xmlTimbradoWS_X.OuterXml;
                    mCodigoError = "";
                    mDescripcionError = "";
                    Modulo.ConstruirArchivoTexto(mRutaArchivo, mack, ref mDescripcionError);
                }
                else
                    mDescripcionError = oCancelDoc.DescripcionError;

            }
            catch (Exception ex)
            {
                mDescripcionError = ex.Message;
            }
        }
        #endregion

        /// <summary>
        /// Static, so it is shared by all instances. Each cancellation replaces it through
        /// LoadUriCollection; until it first runs, the dictionary is null and GetUri throws.
        /// </summary>
        private static Dictionary<string, string> _signCollection;
        /// <summary>
        /// Scheme, host and port of the cancellation endpoint, set in cancelaCFDiSigned before any
        /// REST call.
        /// </summary>
        private string BaseUri { get; set; }

        /// <summary>
        /// Maps each SignType name to its REST path. The dictionary is rebuilt from scratch on
        /// every call, so repeated cancellations never fail on duplicate keys.
        /// </summary>
        private static void LoadUriCollection()
        {
            _signCollection = new Dictionary<string, string>();
            _signCollection.Add(SignType.Cancel.ToString(), "/cancellations/POST/documents");
            _signCollection.Add(SignType.ApprovalsOrReject.ToString(), "/cancellations/POST/ApprovalsOrRejections");
            _signCollection.Add(SignType.RelatedCfdiSearch.ToString(), "/cancellations/POST/RelatedCfdiSearch");
            _signCollection.Add(SignType.Status.ToString(), "/cancellationsSearch/POST/Status");
            _signCollection.Add(SignType.Request.ToString(), "/cancellationsSearch/POST/Request");
        }

        /// <summary>
        /// Joins the root and the path for the given sign type. For Status, the result is BaseUri
        /// followed by /cancellationsSearch/POST/Status. A sign type with no entry would throw
        /// KeyNotFoundException.
        /// </summary>
        public string GetUri(SignType sign)
        {
            return BaseUri + _signCollection[sign.ToString()];
        }

        /// <summary>
        /// Reads mRutaArchivo when called, so it must run after the seal has been written there.
        /// </summary>
        private CancelInput MessageJsonCancellation()
        {
            return new CancelInput
            {
                Document = GetDocument(mRutaArchivo),
                Rfc = mRfc,
                Token = mToken
            };
        }

        /// <summary>
        /// Pairs the query string from GetPrintedExpression with the issuer RFC and the token, so
        /// mToken must already hold the login token.
        /// </summary>
        private SearchStatus MessageJsonSearchStatus()
        {
            return new SearchStatus
            {
                PrintedExpression = GetPrintedExpression(),
                Rfc = mRfc,
                Token = mToken
            };
        }

        /// <summary>
        /// Reads the whole response body as text. Disposing the reader also closes the response
        /// stream.
        /// </summary>
        protected static string ReadResponse(HttpWebResponse httpResponse)
        {
            if (httpResponse != null)
            {
                using (StreamReader streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    return streamReader.ReadToEnd();
                }
            }
            else return string.Empty;
        }

        /// <summary>
        /// Converts a file to base64.
        /// </summary>
        /// <param name="pathDocument">Path to xml binary file </param>
        /// <returns>Base64 document of xml read in Location.</returns>
        private static string GetDocument(string pathDocument)
        {
            // A malformed file throws while loading. The text that gets encoded is the document as
            // re-serialized by InnerXml, not the raw bytes of the file.
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(pathDocument);
            return Util.Util.ConvertTo64Base(xmlDocument.InnerXml);
        }

        /// <summary>
        /// Builds the status-lookup query from the issuer RFC in mRfc, the receiver Rfc and Total
        /// of the CFDI at mRutaXMLCFDI, and mUuid. For values E, R, 100.00 and U, the result is
        /// ?re=E&amp;rr=R&amp;tt=100.00&amp;id=U. Values are inserted as they are, without URL
        /// encoding.
        /// </summary>
        private string GetPrintedExpression()
        {
            string xmlRfc = string.Empty;
            string xmlTotal = string.Empty;

            xmlRfc = Sat.GetXmlAttribute(mRutaXMLCFDI, "Rfc", "cfdi:Receptor");
            xmlTotal = Sat.GetXmlAttribute(mRutaXMLCFDI, "Total", "cfdi:Comprobante");
            return string.Format("?re={0}&rr={1}&tt={2}&id={3}", mRfc, xmlRfc, xmlTotal, mUuid);
        }

        /// <summary>
        /// Reads six endpoint attributes from RutasPac.xml in the startup folder. The constructor
        /// calls it, so each instance uses the file as it is at creation time; calling it again
        /// reloads the URLs.
        /// </summary>
        public void LeerUrl()
        {
            string rutaRutasPac;
            rutaRutasPac = Application.StartupPath + "\\RutasPac.xml";
            // Each attribute is read from the element named by the third argument.
            mRutaTimbrarPruebas = Sat.GetXmlAttribute(rutaRutasPac, "TimbrarPruebas", "LEVICOM");
            mRutaTimbrarProd = Sat.GetXmlAttribute(rutaRutasPac, "TimbrarProd", "LEVICOM");
            mRutaCancelaPruebas = Sat.GetXmlAttribute(rutaRutasPac, "CancelaPruebas", "LEVICOM");
            mRutaCancelaProd = Sat.GetXmlAttribute(rutaRutasPac, "CancelaProd", "LEVICOM");
            mRutaRetTimbrarPruebas = Sat.GetXmlAttribute(rutaRutasPac, "RetTimbrarPruebas", "LEVICOM");
            mRutaRetTimbrarProd = Sat.GetXmlAttribute(rutaRutasPac, "RetTimbrarProd", "LEVICOM");
        }
    }
}
