/*
 * Turns one settings string into the many ref variables of its caller and offers small file
 * helpers: writing UTF-8 text, checking well-formedness, building a sealing error message and
 * inserting an addenda before saving. inicializaVariables overwrites every ref argument it
 * receives, so it resets all settings at once. ConstruirArchivoTexto and validateXml report
 * failures through a ref error string instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Modulo
{
    /// <summary>
    /// Settings parser and file helpers that DalroFen calls.
    /// </summary>
    public class Modulo
    {
        /// <summary>
        /// Parses pairs Clave=Valor joined by "|". Each key is the DalroFen field without its
        /// leading "m", matched without regard to case. Every string not given is "".
        /// </summary>
        public void inicializaVariables(string cadena, ref bool CFDSDK, ref string IDsesion, ref string Accion,
            ref string User, ref string pwd, ref string RutaCer, ref string RutaKey, ref string PwdKey, ref string PwdPfx,
            ref string Rfc, ref string Fecha, ref string Uuid, ref string RutaArchivo, ref bool ModoPruebas, ref string ack,
            ref string CodigoError, ref string DescripcionError, ref string[] UuidArray, ref string Cuenta, ref string Token, ref string RutaArchivoOut,
            ref bool GuardaArchivo, ref bool UsarFirmaSat, ref bool GuardarLog, ref string RutaArchivoAddenda, ref string RutaXMLCFDI,
            ref string RfcReceptor, ref string Total, ref int TiempoEspera, ref string MotivoCancelacion, ref string UUIDsustitucion)
        {
            // Keys compare without case, so user=ana and USER=ana both fill User. A key given
            // twice keeps its last value.
            Dictionary<string, string> valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A null string is taken as empty, which leaves every setting at its default.
            foreach (string par in (cadena ?? "").Split('|'))
            {
                // Splits at the first '=' only, so a value may hold '=' (pwd=a=b gives a=b) but
                // never '|'. A part with no '=' (i is -1) or with an empty key (i is 0) is
                // skipped. Keys are trimmed; values keep their spaces.
                int i = par.IndexOf('=');
                if (i > 0)
                    valores[par.Substring(0, i).Trim()] = par.Substring(i + 1);
            }

            CFDSDK = Bandera(valores, "CFDSDK");
            IDsesion = Valor(valores, "IDsesion");
            Accion = Valor(valores, "Accion");
            User = Valor(valores, "User");
            pwd = Valor(valores, "pwd");
            RutaCer = Valor(valores, "RutaCer");
            RutaKey = Valor(valores, "RutaKey");
            PwdKey = Valor(valores, "PwdKey");
            PwdPfx = Valor(valores, "PwdPfx");
            Rfc = Valor(valores, "Rfc");
            Fecha = Valor(valores, "Fecha");
            Uuid = Valor(valores, "Uuid");
            RutaArchivo = Valor(valores, "RutaArchivo");
            ModoPruebas = Bandera(valores, "ModoPruebas");
            // The three result fields are always cleared, whatever the string holds.
            ack = "";
            CodigoError = "";
            DescripcionError = "";
            string uuids = Valor(valores, "UuidArray");
            // Commas split without trimming, so "a, b" gives "a" and " b", and "a,,b" keeps an
            // empty middle entry. A missing key gives an empty array, not null.
            UuidArray = uuids.Length > 0 ? uuids.Split(',') : new string[0];
            Cuenta = Valor(valores, "Cuenta");
            Token = Valor(valores, "Token");
            RutaArchivoOut = Valor(valores, "RutaArchivoOut");
            GuardaArchivo = Bandera(valores, "GuardaArchivo");
            UsarFirmaSat = Bandera(valores, "UsarFirmaSat");
            GuardarLog = Bandera(valores, "GuardarLog");
            RutaArchivoAddenda = Valor(valores, "RutaArchivoAddenda");
            RutaXMLCFDI = Valor(valores, "RutaXMLCFDI");
            RfcReceptor = Valor(valores, "RfcReceptor");
            Total = Valor(valores, "Total");
            // TryParse leaves 0 when the value is missing, not a number or out of int range;
            // TiempoEspera=abc gives 0.
            int.TryParse(Valor(valores, "TiempoEspera"), out TiempoEspera);
            MotivoCancelacion = Valor(valores, "MotivoCancelacion");
            UUIDsustitucion = Valor(valores, "UUIDsustitucion");
        }

        private static string Valor(Dictionary<string, string> valores, string clave)
        {
            string valor;
            return valores.TryGetValue(clave, out valor) ? valor : "";
        }

        private static bool Bandera(Dictionary<string, string> valores, string clave)
        {
            // Only 1 or true in any case, after trimming, gives true. Values such as yes or 0, and
            // a missing key, give false.
            string valor = Valor(valores, clave).Trim();
            return valor == "1" || valor.ToLower() == "true";
        }

        /// <summary>
        /// Writes texto to ruta as UTF-8, replacing the file. A failure leaves its message in error.
        /// </summary>
        public void ConstruirArchivoTexto(string ruta, string texto, ref string error)
        {
            try
            {
                // new UTF8Encoding(false) writes no byte order mark.
                File.WriteAllText(ruta, texto, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                // On success error keeps whatever it held before, so a caller must clear it first
                // to tell success from an old message.
                error = ex.Message;
            }
        }

        /// <summary>
        /// True when the file is well-formed XML; otherwise success is false and error holds the
        /// parser's message.
        /// </summary>
        public bool validateXml(string ruta, ref bool success, ref string error)
        {
            try
            {
                // Checks well-formedness only; no schema is applied. On success neither success
                // nor error is touched.
                new XmlDocument().Load(ruta);
                return true;
            }
            catch (Exception ex)
            {
                success = false;
                error = ex.Message;
                return false;
            }
        }

        public void MuestraErrorSellado(int codigo, ref string error)
        {
            error = "Error al sellar el CFDI con FirmaSAT, código de resultado " + codigo;
        }

        /// <summary>
        /// Puts the addenda file's cfdi:Addenda element just before the closing tag of the
        /// comprobante, then saves the result to rutaCFDI.
        /// </summary>
        public void GuardarCFDIConAddenda(string rutaCFDI, string rutaAddenda, string xml, ref string error)
        {
            int pos = xml.LastIndexOf("</cfdi:Comprobante>");
            // The addenda goes in only when its path is given, the file exists and the closing tag
            // is found; otherwise xml is saved unchanged. For example, a root closing as
            // </Comprobante> gets no addenda. The file's whole trimmed text is inserted as it is.
            if (!string.IsNullOrEmpty(rutaAddenda) && File.Exists(rutaAddenda) && pos > 0)
                xml = xml.Insert(pos, File.ReadAllText(rutaAddenda).Trim());
            ConstruirArchivoTexto(rutaCFDI, xml, ref error);
        }
    }
}
