/*
 * Opens the captcha window on a generated red image, waits for it to load, then types an answer
 * and clicks the button. The test checks that the answer lands in the executable folder as the
 * given name plus .txt and that the window is disposed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ConsolaDescargaSAT.Tests
{
    public class frmCaptchaTests
    {
        /// <summary>
        /// Reads a non-public instance field of the form by name. A name that matches no field
        /// fails with a null reference.
        /// </summary>
        private static T Control<T>(frmCaptcha forma, string nombre)
        {
            return (T)typeof(frmCaptcha).GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(forma);
        }

        [Fact]
        public void MuestraLaImagenYGuardaLaRespuesta()
        {
            // A GUID in the name keeps runs from sharing image or answer files.
            string nombre = "captcha" + Guid.NewGuid().ToString("N");
            string ruta = Path.Combine(Path.GetTempPath(), nombre + ".jpg");
            using (Bitmap imagen = new Bitmap(150, 57))
            {
                using (Graphics g = Graphics.FromImage(imagen))
                    g.Clear(Color.Red);
                imagen.Save(ruta, ImageFormat.Jpeg);
            }
            frmCaptcha forma = new frmCaptcha(ruta, nombre);
            forma.Show();

            // The form loads the image four seconds after it opens, then clears the label.
            Stopwatch reloj = Stopwatch.StartNew();
            while (Control<Label>(forma, "lblcaptcha").Text != "" && reloj.Elapsed.TotalSeconds < 20)
                Application.DoEvents();
            Assert.Equal("", Control<Label>(forma, "lblcaptcha").Text);
            Assert.NotNull(Control<PictureBox>(forma, "imgCaptcha").Image);
            // The window has let go of the image, so the library can write another over it.
            File.WriteAllText(ruta, "");
            File.Delete(ruta);

            Control<TextBox>(forma, "txtCaptcha").Text = "A1b2C";
            Control<Button>(forma, "btnCaptcha").PerformClick();

            string respuesta = AppDomain.CurrentDomain.BaseDirectory + nombre + ".txt";
            Assert.Equal("A1b2C", File.ReadAllText(respuesta));
            // The click writes the answer and then disposes the window.
            Assert.True(forma.IsDisposed);
            File.Delete(respuesta);
        }
    }
}
