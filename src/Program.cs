/*
 * Runs one bulk download of XML files from the SAT through DescargaSAT.SolicitarDescargaMasivaSAT,
 * driven entirely by positional command-line arguments. Main first ends other running copies of
 * itself, checks that the required arguments are present, and then clears the download folder
 * given in args[6]. Two one-second timers run alongside the blocking download call. One redraws a
 * progress screen counting the .xml files in that folder, and the other waits for a captcha image
 * named after args[9] and opens frmCaptcha, which writes the typed answer to a matching .txt file.
 * Error text returned by the call is saved as errores.txt in the download folder, and clearing
 * descargando stops the progress timer.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;

namespace ConsolaDescargaSAT
{
    class Program
    {
        static void Main(string[] args)
        {
            // The list includes this process, so with two or more instances running the others are
            // ended and this one goes on.
            Process[] prs = Process.GetProcessesByName("ConsolaDescargaSAT");
            if (prs.Length > 1)
            {
                foreach (Process pr in prs)
                {
                    if (pr.Id != Process.GetCurrentProcess().Id)
                        pr.Kill();
                }
            }

            // tipo stays 0 unless args[10] holds a value; cuenta is converted into tipo only after
            // validation has passed.
            int tipo = 0;
            int tipoRecepcion = 0;
            string cuenta = "";
            string carpeta = "";
            string uuid = "";

            string clientSecret = "";
            string clientId = "";

            Console.Write("Validando parametros...\n");
            try
            {

                #region Validar
                // Each of args[0] through args[9] and args[11] is read only to prove it exists:
                // indexing past the end throws, and the catch turns that into a message naming the
                // missing value followed by all arguments joined with '|'. These locals are not
                // used afterwards, because the values are read again from args for the download
                // call.
                try
                {
                    String fechaInicio = args[0];
                }
                catch
                {
                    throw new Exception("No esta mandando la fecha inicio :" + string.Join("|", args));
                }
                try
                {
                    String fechaFin = args[1];
                }
                catch
                {
                    throw new Exception("No esta mandando la fecha fin :" + string.Join("|", args));
                }
                try
                {
                    String rfc_Usuario = args[2];
                }
                catch
                {
                    throw new Exception("No esta mandando el RFC EMISOR :" + string.Join("|", args));
                }
                try
                {
                    String conSAT = args[3];
                }
                catch
                {
                    throw new Exception("No esta mandando la Contraseña SAT :" + string.Join("|", args));
                }
                try
                {
                    String tipoConsulta = args[4];
                }
                catch
                {
                    throw new Exception("No esta mandando el tipo de la consulta 1 = Emitidos, 2 = Recibidos :" + string.Join("|", args));
                }
                try
                {
                    String rquServidor = args[5];
                }
                catch
                {
                    throw new Exception("No esta mandando el RFC emisor :" + string.Join("|", args));
                }
                try
                {
                    String carpetaConsulta = args[6];
                }
                catch
                {
                    throw new Exception("No esta mandando la Ruta donde se grabaran los archivos :" + string.Join("|", args));
                }
                try
                {
                    String usuarioServicio = args[7];
                }
                catch
                {
                    throw new Exception("No esta mandando el usuario de la DLL :" + string.Join("|", args));
                }
                try
                {
                    String pwdServicio = args[8];
                }
                catch
                {
                    throw new Exception("No esta mandando el pass de la DLL :" + string.Join("|", args));
                }
                try
                {
                    String fileConsultaSAT = args[9];

                }
                catch
                {
                    throw new Exception("No esta mandando el nombre del archivo :" + string.Join("|", args));
                }

                try
                {
                    // args[10] is optional; when it is absent, cuenta stays empty and tipo stays
                    // 0.
                    cuenta = args[10];
                }
                catch
                {
                    tipo = 0;
                }

                try
                {
                    String soportaMas500 = args[11];
                }
                catch
                {
                    throw new Exception("No está mandando si emite mas de 500 CFDI al mes (envíar true o false) :" + string.Join("|", args));
                }

                // args[12] to args[16] are optional: a missing folder becomes "0", a missing UUID
                // becomes an empty string, a missing or non-numeric args[14] gives tipoRecepcion
                // 0, and missing client values stay empty.
                try
                {
                    carpeta = args[12];
                }
                catch
                {
                    carpeta = "0";
                }
                try
                {
                    uuid = args[13];
                }
                catch
                {
                    uuid = "";
                }
                try
                {
                    tipoRecepcion = int.Parse(args[14]);
                }
                catch
                {
                    tipoRecepcion = 0;
                }
                try
                {
                    clientSecret = args[15];
                }
                catch
                {

                }
                try
                {
                    clientId = args[16];
                }
                catch
                {

                }

                // args[17] must be present and equal the fixed text; a missing or different value
                // ends the run with the same message, since the inner throw is caught here and
                // rethrown with identical text.
                try
                {
                    String fueraCap = args[17];
                    if (fueraCap != "anotherbrickinthewall")
                        throw new Exception("Se detecto el uso indebido al copiar archivos de la descarga SAT... enviando informe... localizando ubicación... OK");
                }
                catch
                {
                    throw new Exception("Se detecto el uso indebido al copiar archivos de la descarga SAT... enviando informe... localizando ubicación... OK");
                }
                #endregion
            }
            catch (Exception ex)
            {
                // A failed check prints its message and waits for a key before returning, so no
                // download starts and the folder is left as it was.
                Console.Write(ex.Message);
                Console.ReadKey();
                return;
            }

            // Example: args[10] = "2" gives tipo 2, while an empty or missing value keeps tipo at
            // 0.
            if (!string.IsNullOrEmpty(cuenta))
                tipo = int.Parse(cuenta);

            Console.Write("Iniciando descarga, espere un momento por favor.");

            VelleLio.DescargaSAT.DescargaSAT DescargaSAT = new VelleLio.DescargaSAT.DescargaSAT();

            bool descargando = false;
            String rutaDesc = args[6];

            // The folder is removed with its contents so the .xml count starts at zero; if the
            // first delete throws, the catch tries once more, and an exception there is not
            // handled.
            try
            {
                if (Directory.Exists(rutaDesc))
                    Directory.Delete(rutaDesc, true);
            }
            catch
            {
                if (Directory.Exists(rutaDesc))
                    Directory.Delete(rutaDesc, true);
            }


            // tmr is declared before it is assigned so that the callback can refer to it and stop
            // itself.
            System.Threading.Timer tmr = null;
            descargando = true;

            // Fires at once and then every 1000 ms on a thread-pool thread. While descargando is
            // true and the folder exists, it counts files ending in .xml in any letter case, reads
            // the date from fechaDescargando.txt if that file is present, and redraws the console;
            // errors are swallowed so the next tick simply tries again.
            tmr = new System.Threading.Timer((_) =>
            {
                if (descargando)
                {
                    if (Directory.Exists(rutaDesc))
                    {
                        try
                        {
                            int NoFacturas = Directory.GetFiles(rutaDesc).Where(P => P.ToLower().EndsWith(".xml")).Count();
                            // The "#,##" format turns 0 into an empty string, hence the "0"
                            // substitution below; 1234 becomes "1,234" under a culture that groups
                            // with commas.
                            string NoXML = NoFacturas.ToString("#,##");
                            string fecha = "";
                            if (System.IO.File.Exists(rutaDesc + "\\fechaDescargando.txt"))
                            {
                                fecha = System.IO.File.ReadAllText(rutaDesc + "\\fechaDescargando.txt");
                            }
                            Console.Clear();
                            Console.Write("Leyendo carpeta de descargas...\n");
                            // Without a UUID the screen shows the date being downloaded, otherwise
                            // the UUID being searched.
                            if (string.IsNullOrEmpty(uuid))
                                Console.Write("Descargando fecha " + fecha + "...\n");
                            else
                                Console.Write("Buscando UUID: " + uuid + "...\n");
                            Console.Write(string.Format("Xml´s descargados desde el SAT: {0}", NoXML == "" ? "0" : NoXML));
                        }
                        catch
                        {
                        }
                    }
                }
                else
                {
                    // Change(-1, -1) disables further ticks once descargando is false.
                    tmr.Change(-1, -1);
                }
            }, null, 0, 1000);



            #region Validar imagen captcha
            // The image is expected beside the executable as args[9] plus ".jpg", and frmCaptcha
            // writes the answer beside it as args[9] plus ".txt".
            String path = AppDomain.CurrentDomain.BaseDirectory + args[9] + ".jpg";
            System.Threading.Timer tmrImagen = null;

            bool entro = false;
            // Polls every second, and entro lets the form open only once. The 5-second sleep comes
            // before the form is shown, and Application.Run blocks this timer thread until the
            // form closes, after which the timer is disabled.
            tmrImagen = new System.Threading.Timer((_) =>
            {
                if (File.Exists(path) && !entro)
                {
                    entro = true;
                    Thread.Sleep(5000);
                    System.Windows.Forms.Application.EnableVisualStyles();
                    System.Windows.Forms.Application.Run(new frmCaptcha(path, args[9]));
                    tmrImagen.Change(-1, -1);
                }
            }, null, 0, 1000);
            #endregion

            #region DLL

            // Blocking call that performs the download. It receives the arguments in order, with
            // args[4] parsed as int and args[11] as bool, plus three fixed zeros and the optional
            // values worked out above.
            String errores = DescargaSAT.SolicitarDescargaMasivaSAT(
                args[0],
                args[1],
                args[2],
                args[3],
                int.Parse(args[4]),
                0, 0, 0,
                args[5],
                args[6],
                args[7],
                args[8],
                args[9],
                tipo,
                bool.Parse(args[11]),
                carpeta,
                uuid,
                tipoRecepcion,
                clientSecret,
                clientId
                );
            #endregion

            // Returned text counts as errors only when it is non-empty. The folder may be missing
            // because it was deleted at the start, so it is created first, and errores.txt is
            // written as UTF-16 (Encoding.Unicode).
            if (!string.IsNullOrEmpty(errores))
            {
                if (Directory.Exists(rutaDesc))
                {
                    File.WriteAllText(rutaDesc + "\\errores.txt", errores, System.Text.Encoding.Unicode);
                }
                else
                {
                    Directory.CreateDirectory(rutaDesc);
                    File.WriteAllText(rutaDesc + "\\errores.txt", errores, System.Text.Encoding.Unicode);
                }
            }

            // Makes the progress timer disable itself on its next tick.
            descargando = false;
        }
    }
}
