/*
 * Calls three helpers directly, with no server: the settings parser in Modulo, the XML check and
 * the JSON reader in Util, each checked through its ref outputs or return value.
 */
using System.IO;
using Xunit;

namespace DalroFen.Tests
{
    /// <summary>
    /// The rules of the settings parser and of the helpers that the jobs rest on.
    /// </summary>
    public class ModuloUtilTests
    {
        [Fact]
        public void InicializaVariables_AplicaLasReglasDeLaCadena()
        {
            // The starting values are chosen so the asserts show what the parser overwrites:
            // cfdsdk starts true and every string starts null.
            bool cfdsdk = true, modoPruebas = false, guardaArchivo = true, usarFirmaSat = true, guardarLog = false;
            string idSesion = null, accion = null, user = null, pwd = null, rutaCer = null, rutaKey = null, pwdKey = null, pwdPfx = null;
            string rfc = null, fecha = null, uuid = null, rutaArchivo = null, ack = null, codigoError = null, descripcionError = null;
            string cuenta = null, token = null, rutaArchivoOut = null, rutaArchivoAddenda = null, rutaXMLCFDI = null;
            string rfcReceptor = null, total = null, motivo = null, uuidSustitucion = null;
            string[] uuidArray = null;
            int tiempoEspera = 0;

            // Pairs split on '|' and each pair only at its first '=', so pwd=a=b gives "a=b";
            // ACCION and modopruebas show that keys match in any case, and both 1 and true turn a
            // flag on.
            new Modulo.Modulo().inicializaVariables("ACCION=TIMBRAR|modopruebas=1|GuardarLog=true|pwd=a=b|UuidArray=u1,u2|TiempoEspera=30",
                ref cfdsdk, ref idSesion, ref accion, ref user, ref pwd, ref rutaCer, ref rutaKey, ref pwdKey, ref pwdPfx,
                ref rfc, ref fecha, ref uuid, ref rutaArchivo, ref modoPruebas, ref ack, ref codigoError, ref descripcionError,
                ref uuidArray, ref cuenta, ref token, ref rutaArchivoOut, ref guardaArchivo, ref usarFirmaSat, ref guardarLog,
                ref rutaArchivoAddenda, ref rutaXMLCFDI, ref rfcReceptor, ref total, ref tiempoEspera, ref motivo, ref uuidSustitucion);

            Assert.Equal("TIMBRAR", accion);
            Assert.True(modoPruebas);
            Assert.True(guardarLog);
            // No key names cfdsdk, yet it ends false, so outputs missing from the text are reset
            // rather than kept.
            Assert.False(cfdsdk);
            Assert.Equal("a=b", pwd);
            Assert.Equal(new[] { "u1", "u2" }, uuidArray);
            Assert.Equal(30, tiempoEspera);
            // Strings missing from the text come back empty, not null, and so do the error
            // outputs.
            Assert.Equal("", user);
            Assert.Equal("", uuidSustitucion);
            Assert.Equal("", descripcionError);
        }

        [Fact]
        public void ValidateXml_ArchivoRotoDaElMensajeDelParser()
        {
            // validateXml takes a path, so a real file is written; the unclosed element fails the
            // parse, which is reported by the return value, by exito and by a non-empty error.
            string ruta = Path.GetTempFileName();
            File.WriteAllText(ruta, "<cfdi:Comprobante><sin cerrar>");
            bool exito = true;
            string error = "";

            Assert.False(new Modulo.Modulo().validateXml(ruta, ref exito, ref error));
            Assert.False(exito);
            Assert.NotEqual("", error);
            File.Delete(ruta);
        }

        [Fact]
        public void DeserializerJson_TextoVacioONoJsonDaNull()
        {
            // An empty body and an HTML error page both give null instead of throwing.
            Assert.Null(Util.Util.DeserializerJson(""));
            Assert.Null(Util.Util.DeserializerJson("<html>Error 500</html>"));
        }
    }
}
