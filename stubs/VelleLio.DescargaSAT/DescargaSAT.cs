// Stand-in for the maker's library VelleLio.DescargaSAT and for the SAT portal it signs in to.
// The portal is a folder of CFDI XML files named by the environment variable DESCARGASAT_PORTAL;
// the sign-in asks for a captcha through the image and answer files that Program's window uses,
// and takes any non-empty answer.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace VelleLio.DescargaSAT
{
    public class DescargaSAT
    {
        private static readonly XNamespace cfdi = "http://www.sat.gob.mx/cfd/4";
        private static readonly XNamespace tfd = "http://www.sat.gob.mx/TimbreFiscalDigital";

        public string SolicitarDescargaMasivaSAT(string fechaInicio, string fechaFin, string rfc_Usuario, string conSAT,
            int tipoConsulta, int reservado1, int reservado2, int reservado3, string rquServidor, string carpetaConsulta,
            string usuarioServicio, string pwdServicio, string fileConsultaSAT, int tipo, bool soportaMas500,
            string carpeta, string uuid, int tipoRecepcion, string clientSecret, string clientId)
        {
            #region Validar
            string portal = Environment.GetEnvironmentVariable("DESCARGASAT_PORTAL");
            if (string.IsNullOrEmpty(portal) || !Directory.Exists(portal))
                return "No se encontro la carpeta del portal del SAT (DESCARGASAT_PORTAL).";

            DateTime inicio, fin;
            if (!DateTime.TryParseExact(fechaInicio, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out inicio))
                return "La fecha inicio no tiene el formato dd/MM/yyyy: " + fechaInicio;
            if (!DateTime.TryParseExact(fechaFin, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out fin))
                return "La fecha fin no tiene el formato dd/MM/yyyy: " + fechaFin;

            // 1 = Emitidos (el RFC es el emisor), 2 = Recibidos (el RFC es el receptor).
            XName lado;
            if (tipoConsulta == 1)
                lado = cfdi + "Emisor";
            else if (tipoConsulta == 2)
                lado = cfdi + "Receptor";
            else
                return "El tipo de consulta debe ser 1 = Emitidos o 2 = Recibidos: " + tipoConsulta;
            #endregion

            Directory.CreateDirectory(carpetaConsulta);

            #region Captcha
            // The image and the answer share the name fileConsultaSAT in the executable folder.
            string rutaBase = AppDomain.CurrentDomain.BaseDirectory + fileConsultaSAT;
            string rutaRespuesta = rutaBase + ".txt";
            File.Delete(rutaRespuesta);
            string codigo = new Random().Next(10000, 100000).ToString();
            using (Bitmap imagen = new Bitmap(150, 57))
            using (Graphics g = Graphics.FromImage(imagen))
            using (Font fuente = new Font(FontFamily.GenericMonospace, 24, FontStyle.Bold))
            {
                g.Clear(Color.White);
                g.DrawString(codigo, fuente, Brushes.Black, 10, 10);
                imagen.Save(rutaBase + ".jpg", ImageFormat.Jpeg);
            }

            // Polls for the answer for at most five minutes.
            string respuesta = "";
            DateTime limite = DateTime.Now.AddMinutes(5);
            while (string.IsNullOrEmpty(respuesta))
            {
                if (DateTime.Now > limite)
                    return "No se recibio la respuesta del captcha.";
                Thread.Sleep(500);
                try
                {
                    if (File.Exists(rutaRespuesta))
                        respuesta = File.ReadAllText(rutaRespuesta).Trim();
                }
                catch (IOException)
                {
                }
            }
            File.Delete(rutaRespuesta);
            try
            {
                File.Delete(rutaBase + ".jpg");
            }
            catch (IOException)
            {
                // The window may be reading the image at that moment.
            }
            #endregion

            #region Descarga
            // Each portal CFDI is read once: its day, the RFC of the side asked for and its UUID.
            var comprobantes = Directory.GetFiles(portal, "*.xml").Select(archivo =>
            {
                XElement comprobante = XDocument.Load(archivo).Root;
                return new
                {
                    archivo,
                    dia = DateTime.Parse((string)comprobante.Attribute("Fecha"), CultureInfo.InvariantCulture).Date,
                    rfc = (string)comprobante.Element(lado).Attribute("Rfc"),
                    uuid = (string)comprobante.Descendants(tfd + "TimbreFiscalDigital").First().Attribute("UUID")
                };
            }).ToList();
            for (DateTime dia = inicio; dia <= fin; dia = dia.AddDays(1))
            {
                File.WriteAllText(Path.Combine(carpetaConsulta, "fechaDescargando.txt"), dia.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
                foreach (var c in comprobantes.Where(x => x.dia == dia
                    && string.Equals(x.rfc, rfc_Usuario, StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrEmpty(uuid) || string.Equals(uuid, x.uuid, StringComparison.OrdinalIgnoreCase))))
                {
                    File.Copy(c.archivo, Path.Combine(carpetaConsulta, c.uuid + ".xml"), true);
                }
                // The portal's pace: one answer a second.
                Thread.Sleep(1000);
            }
            #endregion

            return "";
        }
    }
}
