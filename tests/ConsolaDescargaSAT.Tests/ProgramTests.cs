/*
 * Runs the console program end to end under mono and checks what it prints and the files it leaves
 * in the download folder. Each test builds its arguments with Argumentos, which gives every run a
 * fresh download folder (index 6) and captcha name (index 9). It then runs them through Ejecutar,
 * which sets the portal folder and answers the captcha once its image appears. The tests cover
 * argument validation, downloads by date range or by UUID, and the error file written when the
 * library returns a message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace ConsolaDescargaSAT.Tests
{
    // Runs of the program go one at a time: a second running instance makes Main end the first.
    [Collection("Programa")]
    public class ProgramTests
    {
        private static readonly string carpetaExe = AppDomain.CurrentDomain.BaseDirectory;

        #region Ayudantes
        // The 18 arguments as the calling program passes them, with a folder and name of this run.
        private static string[] Argumentos(string tipoConsulta, string uuid)
        {
            string id = Guid.NewGuid().ToString("N");
            return new[] { "01/12/2026", "02/12/2026", "AAA010101AAA", "clave", tipoConsulta, "AAA010101AAA",
                Path.Combine(Path.GetTempPath(), "descarga" + id), "usuario", "pwd", "consulta" + id,
                "0", "false", "0", uuid, "0", "", "", "anotherbrickinthewall" };
        }

        // Starts ConsolaDescargaSAT.exe with mono, with its standard input closed, and returns what it
        // printed. When the captcha image appears, the test answers it as the person would: after the
        // window has shown it (about ten seconds later).
        private static string Ejecutar(string[] args)
        {
            ProcessStartInfo inicio = new ProcessStartInfo("mono", "\"" + Path.Combine(carpetaExe, "ConsolaDescargaSAT.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            inicio.EnvironmentVariables["MONO_IOMAP"] = "all";
            inicio.EnvironmentVariables["DESCARGASAT_PORTAL"] = Path.Combine(carpetaExe, "portal");
            // The library saves the captcha image in the executable folder as args[9] plus .jpg.
            // With fewer than ten arguments no captcha is expected, and null turns the answering
            // step off.
            string imagen = args.Length > 9 ? Path.Combine(carpetaExe, args[9] + ".jpg") : null;
            using (Process proceso = Process.Start(inicio))
            {
                // With standard input closed, any read the program makes ends at once instead of
                // waiting for a person.
                proceso.StandardInput.Close();
                // Output is read in the background so the child cannot stall on a full pipe while
                // this loop polls for exit and for the image.
                var salida = proceso.StandardOutput.ReadToEndAsync();
                Stopwatch reloj = Stopwatch.StartNew();
                while (!proceso.WaitForExit(200))
                {
                    // Ninety seconds leaves room for the fifteen-second answer wait plus the
                    // library's one-second pause for each of the two days in the range.
                    if (reloj.Elapsed.TotalSeconds > 90)
                    {
                        proceso.Kill();
                        throw new TimeoutException("El programa no termino: " + salida.Result);
                    }
                    if (imagen != null && File.Exists(imagen))
                    {
                        Thread.Sleep(15000);
                        // The library polls this .txt beside the image every half second and takes
                        // any non-empty text. Clearing imagen then makes sure the captcha is
                        // answered only once.
                        File.WriteAllText(Path.ChangeExtension(imagen, ".txt"), "12345");
                        imagen = null;
                    }
                }
                return salida.Result;
            }
        }
        #endregion

        [Theory]
        [InlineData(false, "No esta mandando el RFC EMISOR :01/12/2026|02/12/2026")]
        [InlineData(true, "Se detecto el uso indebido")]
        public void ValidaLosArgumentos(bool completos, string mensaje)
        {
            string[] args = new[] { "01/12/2026", "02/12/2026" };
            if (completos)
            {
                args = Argumentos("1", "");
                args[17] = "otra";
            }

            string salida = Ejecutar(args);

            // Expects line-feed separators, with the message right after the first line.
            Assert.StartsWith("Validando parametros...\n" + mensaje, salida);
            Assert.DoesNotContain("Iniciando descarga", salida);
        }

        /// <summary>
        /// With no UUID, each day of the range is downloaded and the pattern matches either day's
        /// progress line. With a UUID, only that CFDI is expected.
        /// </summary>
        [Theory]
        [InlineData("", "Descargando fecha 0[12]/12/2026\\.\\.\\.", "1A2B3C4D-0001-4000-8000-000000000001", "1A2B3C4D-0002-4000-8000-000000000002")]
        [InlineData("1A2B3C4D-0002-4000-8000-000000000002", "Buscando UUID: 1A2B3C4D-0002-4000-8000-000000000002\\.\\.\\.", "1A2B3C4D-0002-4000-8000-000000000002")]
        public void DescargaLosEmitidosDelRango(string uuid, string progreso, params string[] esperados)
        {
            string[] args = Argumentos("1", uuid);

            string salida = Ejecutar(args);

            // The count is checked loosely as 1 or 2, since the rows differ.
            Assert.Matches(progreso + "\nXml\\S*s descargados desde el SAT: [12]", salida);
            // The library copies each match under its UUID, so names are compared sorted, and each
            // row's expected list must be in ascending order.
            Assert.Equal(esperados.Select(u => u + ".xml"), Directory.GetFiles(args[6], "*.xml").Select(Path.GetFileName).OrderBy(n => n));
            // An empty message from the library leaves no error file.
            Assert.False(File.Exists(Path.Combine(args[6], "errores.txt")));
        }

        [Fact]
        public void GuardaElErrorDeLaLibreriaEnUnicode()
        {
            // A type of 3 is neither Emitidos nor Recibidos, so the library returns before showing
            // a captcha, and Ejecutar never has to answer one.
            string[] args = Argumentos("3", "");

            Ejecutar(args);

            byte[] contenido = File.ReadAllBytes(Path.Combine(args[6], "errores.txt"));
            // The first two bytes must be FF FE, the byte order mark Encoding.Unicode writes, so
            // the decoding below skips them.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, contenido.Take(2));
            Assert.Contains("tipo de consulta", Encoding.Unicode.GetString(contenido, 2, contenido.Length - 2));
        }
    }
}
