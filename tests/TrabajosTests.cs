/*
 * Runs the DalroFen jobs as a caller would, against a local ServidorPac that PacFixture starts
 * once at the host and port read from RutasPac.xml. Each TrabajosTests instance copies tests/data
 * into its own temporary folder. Its helpers build the pipe-separated settings string, copy
 * samples and read the TimbreFiscalDigital stamp or the acuse UUID back out of the XML. Stamping
 * tests check the saved file. Cancellation tests first stamp a copy to get a UUID the server
 * knows. Error tests compare DescripcionError with the messages that the same libraries produce.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using PacStub;
using Xunit;

namespace DalroFen.Tests
{
    /// <summary>
    /// Starts the PAC stand-in once, at the address of RutasPac.xml, for the tests that run jobs.
    /// </summary>
    public class PacFixture : IDisposable
    {
        /// <summary>
        /// The build output folder, which holds RutasPac.xml, the XSLT folder and the data samples
        /// that the tests read.
        /// </summary>
        public static readonly string Salida = AppDomain.CurrentDomain.BaseDirectory;
        private readonly ServidorPac mServidor;

        public PacFixture()
        {
            // Reads the TimbrarPruebas address stored for LEVICOM, the same address the jobs use
            // in test mode, so the server listens where they will call.
            string ruta = FirmaSAT.Sat.GetXmlAttribute(Path.Combine(Salida, "RutasPac.xml"), "TimbrarPruebas", "LEVICOM");
            mServidor = new ServidorPac(new Uri(ruta).GetLeftPart(UriPartial.Authority) + "/");
            mServidor.Iniciar();
        }

        public void Dispose()
        {
            mServidor.Detener();
        }
    }

    /// <summary>
    /// The jobs, run as a calling program runs them, on copies of tests/data in a temporary folder.
    /// </summary>
    public class TrabajosTests : IClassFixture<PacFixture>, IDisposable
    {
        const string PwdKey = "12345678a";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder named with
        /// a fresh Guid and cannot see another test's files.
        /// </summary>
        private readonly string mCarpeta = Path.Combine(Path.GetTempPath(), "dalrofen-" + Guid.NewGuid().ToString("N"));

        public TrabajosTests()
        {
            Directory.CreateDirectory(mCarpeta);
            foreach (string archivo in Directory.GetFiles(Path.Combine(PacFixture.Salida, "data")))
                File.Copy(archivo, Path.Combine(mCarpeta, Path.GetFileName(archivo)));
        }

        public void Dispose()
        {
            Directory.Delete(mCarpeta, true);
        }

        /// <summary>
        /// Copies a sample under a new name in the test folder and returns the full path of the
        /// copy, which the job may then overwrite.
        /// </summary>
        private string Copia(string nombre, string copia)
        {
            File.Copy(Path.Combine(mCarpeta, nombre), Path.Combine(mCarpeta, copia));
            return Path.Combine(mCarpeta, copia);
        }

        private string Configuracion(string extra)
        {
            // Base settings shared by every job: test mode, the demo certificate and key from the
            // copied data and a fixed Rfc and Fecha; extra is appended after the last '|'.
            return "User=demo|pwd=demo|ModoPruebas=1|RutaCer=" + Path.Combine(mCarpeta, "demo.cer") + "|RutaKey=" + Path.Combine(mCarpeta, "demo.key")
                + "|PwdKey=" + PwdKey + "|Rfc=EKU9003173C9|Fecha=2026-12-13T12:00:00|" + extra;
        }

        private static XmlNamespaceManager Espacios(XmlDocument documento)
        {
            XmlNamespaceManager espacios = new XmlNamespaceManager(documento.NameTable);
            espacios.AddNamespace("cfdi", "http://www.sat.gob.mx/cfd/3");
            espacios.AddNamespace("tfd", "http://www.sat.gob.mx/TimbreFiscalDigital");
            espacios.AddNamespace("can", "http://cancelacfd.sat.gob.mx");
            return espacios;
        }

        /// <summary>
        /// The stamp inside cfdi:Complemento of the XML text, or null.
        /// </summary>
        private static XmlElement Timbre(string xml)
        {
            XmlDocument documento = new XmlDocument();
            // A leading byte-order mark character in the text would make LoadXml fail, so it is
            // stripped first.
            documento.LoadXml(xml.TrimStart('\uFEFF'));
            // SelectSingleNode returns null when there is no stamp, and the cast keeps that null,
            // so callers can assert NotNull.
            return (XmlElement)documento.SelectSingleNode("/cfdi:Comprobante/cfdi:Complemento/tfd:TimbreFiscalDigital", Espacios(documento));
        }

        /// <summary>
        /// Stamps a copy of the sealed sample with Accion=TIMBRAR and gives its path.
        /// </summary>
        private string TimbrarCopia(string copia)
        {
            string ruta = Copia("factura_sellada.xml", copia);
            // The addenda path makes the job add addenda.xml to the saved file as well as the
            // stamp.
            DalroFen dalroFen = new DalroFen(Configuracion("Accion=TIMBRAR|RutaArchivo=" + ruta + "|RutaArchivoAddenda=" + Path.Combine(mCarpeta, "addenda.xml")));
            dalroFen.AsignarAccion();
            Assert.Equal("", dalroFen.DescripcionError);
            // Ack carries the stamped XML returned by the server, so a stamp found here proves the
            // call succeeded.
            Assert.NotNull(Timbre(dalroFen.Ack));
            return ruta;
        }

        private static string UuidDe(string ruta)
        {
            return Timbre(File.ReadAllText(ruta)).GetAttribute("UUID");
        }

        private static void AssertAcuse(DalroFen dalroFen, string uuid)
        {
            XmlDocument acuse = new XmlDocument();
            acuse.LoadXml(dalroFen.Ack);
            Assert.Equal(uuid, acuse.SelectSingleNode("/can:Acuse/can:Folios/can:UUID", Espacios(acuse)).InnerText);
            Assert.Equal("", dalroFen.CodigoError);
            Assert.Equal("", dalroFen.DescripcionError);
        }

        [Fact]
        public void SoloTimbrar_GuardaElTimbreEnElComplementoYLaAddenda()
        {
            string ruta = TimbrarCopia("factura.xml");

            XmlDocument guardado = new XmlDocument();
            guardado.Load(ruta);
            Assert.NotNull(guardado.SelectSingleNode("/cfdi:Comprobante/cfdi:Complemento/tfd:TimbreFiscalDigital", Espacios(guardado)));
            Assert.NotNull(guardado.SelectSingleNode("/cfdi:Comprobante/cfdi:Addenda/Pedido", Espacios(guardado)));

            // Stamps the same sealed sample again through the older entry point; differing UUIDs
            // show that each stamping gives a new UUID and that this job reaches the server too.
            string otra = Copia("factura_sellada.xml", "anterior.xml");
            DalroFen anterior = new DalroFen(Configuracion("RutaArchivo=" + otra));
            anterior.SoloTimbrarAnterior();
            Assert.Equal("", anterior.DescripcionError);
            Assert.NotEqual(UuidDe(ruta), UuidDe(otra));
        }

        [Fact]
        public void Timbrar_SellaConFirmaSatYTimbraConGetTimbre()
        {
            string ruta = Copia("factura_sin_sellar.xml", "factura.xml");
            DalroFen dalroFen = new DalroFen(Configuracion("RutaArchivo=" + ruta));
            dalroFen.Timbrar();

            Assert.Equal("", dalroFen.DescripcionError);
            XmlElement timbre = Timbre(File.ReadAllText(ruta));
            XmlElement comprobante = timbre.OwnerDocument.DocumentElement;
            // Certificado must be the base64 of the raw .cer bytes, which ties the seal to the
            // demo certificate.
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(Path.Combine(mCarpeta, "demo.cer"))), comprobante.GetAttribute("Certificado"));
            // The server copies the document's Sello into SelloCFD, so equal values show that it
            // stamped the sealed text.
            Assert.Equal(comprobante.GetAttribute("Sello"), timbre.GetAttribute("SelloCFD"));
            Assert.NotEqual("", comprobante.GetAttribute("Sello"));
        }

        [Fact]
        public void TimbrarSinFirmaSat_SelloVerificaSobreLaCadenaOriginal()
        {
            string ruta = Copia("factura_sin_sellar.xml", "factura.xml");
            // The original chain is computed from the unsealed copy before the job rewrites that
            // file, because the file changes once it is sealed and stamped.
            XslCompiledTransform xslt = new XslCompiledTransform();
            xslt.Load(Path.Combine(PacFixture.Salida, "XSLT", "cadenaoriginal_3_3.xslt"));
            StringWriter cadena = new StringWriter();
            xslt.Transform(ruta, null, cadena);

            DalroFen dalroFen = new DalroFen(Configuracion("RutaArchivo=" + ruta));
            dalroFen.TimbrarSinFirmaSat();

            Assert.Equal("", dalroFen.DescripcionError);
            XmlElement timbre = Timbre(File.ReadAllText(ruta));
            Assert.NotNull(timbre);
            byte[] sello = Convert.FromBase64String(timbre.OwnerDocument.DocumentElement.GetAttribute("Sello"));
            RSA publica = new X509Certificate2(Path.Combine(mCarpeta, "demo.cer")).GetRSAPublicKey();
            // Verifies the seal as RSA with SHA-256 and PKCS#1 v1.5 padding over the UTF-8 bytes
            // of the chain, using the certificate's public key.
            Assert.True(publica.VerifyData(Encoding.UTF8.GetBytes(cadena.ToString()), sello, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            // With ModoPruebas=0 the document goes to RetTimbrarProd, not to the test address.
            string rutas = Path.Combine(PacFixture.Salida, "RutasPac.xml"), original = File.ReadAllText(rutas);
            // Points the test-mode return address at port 1, where nothing listens, so the
            // production job can only succeed if it really uses RetTimbrarProd.
            File.WriteAllText(rutas, original.Replace("RetTimbrarPruebas=\"http://localhost:8733/", "RetTimbrarPruebas=\"http://localhost:1/"));
            try
            {
                ruta = Copia("factura_sin_sellar.xml", "produccion.xml");
                DalroFen produccion = new DalroFen(Configuracion("RutaArchivo=" + ruta).Replace("ModoPruebas=1", "ModoPruebas=0"));
                produccion.TimbrarSinFirmaSat();
                Assert.Equal("", produccion.DescripcionError);
                Assert.NotNull(Timbre(File.ReadAllText(ruta)));
            }
            finally
            {
                // Restores the shared RutasPac.xml even when an assert fails, because the fixture
                // and the other tests read the same file.
                File.WriteAllText(rutas, original);
            }
        }

        [Fact]
        public void Cancelar_AsignarAccionDaElAcuseDelUuid()
        {
            // Cancelling needs a UUID the server has stamped, so a copy is stamped first and also
            // passed as RutaXMLCFDI.
            string factura = TimbrarCopia("factura.xml");
            string uuid = UuidDe(factura);

            DalroFen dalroFen = new DalroFen(Configuracion("Accion=CANCELAR|MotivoCancelacion=02|Uuid=" + uuid
                + "|RutaArchivo=" + Path.Combine(mCarpeta, "cancelacion.xml") + "|RutaXMLCFDI=" + factura));
            dalroFen.AsignarAccion();

            AssertAcuse(dalroFen, uuid);
        }

        [Fact]
        public void CancelacionesAnteriores_DanElAcuseDelUuid()
        {
            // Each older cancellation entry point gets its own stamped invoice and output file, so
            // neither depends on the other.
            string uuid = UuidDe(TimbrarCopia("factura1.xml"));
            DalroFen anterior = new DalroFen(Configuracion("Uuid=" + uuid + "|RutaArchivo=" + Path.Combine(mCarpeta, "cancelacion1.xml")));
            anterior.cancelaCFDiSignedAnterior();
            AssertAcuse(anterior, uuid);

            uuid = UuidDe(TimbrarCopia("factura2.xml"));
            DalroFen ant = new DalroFen(Configuracion("Uuid=" + uuid + "|RutaArchivo=" + Path.Combine(mCarpeta, "cancelacion2.xml")));
            ant.cancelaCFDiSignedAnt();
            AssertAcuse(ant, uuid);
        }

        [Fact]
        public void ErroresDeTimbrado_LlegaElMotivoADescripcionError()
        {
            string ruta = Copia("factura_sellada.xml", "factura.xml");
            // With User empty, the job stops with a fixed message.
            DalroFen sinUsuario = new DalroFen(Configuracion("Accion=TIMBRAR|RutaArchivo=" + ruta).Replace("User=demo", "User="));
            sinUsuario.AsignarAccion();
            Assert.Equal("Usuario o contraseña vacíos", sinUsuario.DescripcionError);

            ruta = Copia("factura_sin_sellar.xml", "sin_sellar.xml");
            DalroFen sinSello = new DalroFen(Configuracion("RutaArchivo=" + ruta));
            // SoloTimbrar only stamps, so an unsealed file is refused and the message says the
            // document is not sealed.
            sinSello.SoloTimbrar();
            Assert.Contains("no está sellado", sinSello.DescripcionError);

            DalroFen llaveMala = new DalroFen(Configuracion("RutaArchivo=" + ruta).Replace(PwdKey, "incorrecta"));
            llaveMala.Timbrar();
            string esperado = "";
            // The expected text comes from MuestraErrorSellado for FirmaSAT.Sat.ErrorLlave, so the
            // test follows any change to that message instead of repeating it.
            new Modulo.Modulo().MuestraErrorSellado(FirmaSAT.Sat.ErrorLlave, ref esperado);
            Assert.Equal(esperado, llaveMala.DescripcionError);
        }

        [Fact]
        public void ErrorDeCancelacion_PwdKeyIncorrectaDaElMotivoDeSelloCFDI()
        {
            string factura = TimbrarCopia("factura.xml");
            DalroFen dalroFen = new DalroFen(Configuracion("Accion=CANCELAR|Uuid=" + UuidDe(factura) + "|RutaArchivo="
                + Path.Combine(mCarpeta, "cancelacion.xml") + "|RutaXMLCFDI=" + factura).Replace(PwdKey, "incorrecta"));
            dalroFen.AsignarAccion();

            string cer = Path.Combine(mCarpeta, "demo.cer"), key = Path.Combine(mCarpeta, "demo.key"), pwd = "incorrecta";
            string rfc = "EKU9003173C9", fecha = "2026-12-13T12:00:00", uuid = UuidDe(factura);
            SelloCFDI.CrearSelloCancelacion sello = new SelloCFDI.CrearSelloCancelacion();
            // With a wrong password, CreaSelloCancelacion returns an empty seal and puts the
            // reason in its own DescripcionError; the job must pass that reason on unchanged and
            // leave Ack empty.
            Assert.Equal("", sello.CreaSelloCancelacion(ref cer, ref key, ref pwd, ref rfc, ref fecha, ref uuid));
            Assert.Contains("contraseña", sello.DescripcionError);
            Assert.Equal(sello.DescripcionError, dalroFen.DescripcionError);
            Assert.Equal("", dalroFen.Ack);

            // A RutaXMLCFDI that does not exist must produce an error that names the missing file.
            DalroFen sinCfdi = new DalroFen(Configuracion("Accion=CANCELAR|Uuid=" + uuid + "|RutaArchivo="
                + Path.Combine(mCarpeta, "cancelacion.xml") + "|RutaXMLCFDI=" + Path.Combine(mCarpeta, "noexiste.xml")));
            sinCfdi.AsignarAccion();
            Assert.Contains("noexiste.xml", sinCfdi.DescripcionError);
        }
    }
}
