/*
 * Shows a captcha image loaded from a file and saves the text the user types for it. The
 * constructor stores the image path and a base file name. On Load, a separate thread waits until
 * the image file exists and is non-empty, loads it, and hands it to the UI thread. Enter or the
 * Aceptar button writes the text to the base name plus ".txt" beside the executable and closes the
 * window, while empty text only shows a prompt.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ConsolaDescargaSAT
{
    public class frmCaptcha : Form
    {
        private System.ComponentModel.IContainer components = null;
        private PictureBox imgCaptcha;
        private TextBox txtCaptcha;
        private Button btnCaptcha;
        private Label lblcaptcha;
        private Button btnOtoCaptcha;
        /// <summary>
        /// archivo is the base name for the answer file, and _ruta is the full path of the image.
        /// </summary>
        private string archivo = "";
        private string _ruta = "";

        public frmCaptcha(string ruta, string nombreArchivo)
        {
            InitializeComponent();
            this.Load += new EventHandler(this.frmCaptcha_Load);
            archivo = nombreArchivo;
            _ruta = ruta;
        }

        /// <summary>
        /// Loading runs on its own thread so the window stays responsive while it waits for the
        /// image.
        /// </summary>
        private void frmCaptcha_Load(object sender, EventArgs e)
        {
            Thread th = new Thread(() => { ColocarImagen(); });
            th.Start();
        }

        private void ColocarImagen()
        {
            // Every attempt, each retry included, first waits 4 seconds; once the window is closed
            // there are no more attempts.
            Thread.Sleep(4000);
            if (this.IsDisposed)
                return;
            // A missing or empty file, or any error while loading such as a partly written image,
            // leads to another attempt through recursion, so the 4-second waits repeat until the
            // image loads or the window is disposed.
            try
            {
                if (File.Exists(_ruta))
                {
                    FileInfo finfo = new FileInfo(_ruta);
                    if (finfo.Length > 0)
                    {
                        // The image is read into memory so the file is not left open.
                        Stream imageStreamSource = new MemoryStream(File.ReadAllBytes(_ruta));
                        Image imagen = Image.FromStream(imageStreamSource);
                        // The controls are changed on the window's own thread.
                        this.Invoke(new MethodInvoker(() =>
                        {
                            imgCaptcha.Image = imagen;
                            lblcaptcha.Text = "";
                            txtCaptcha.Focus();
                        }));
                    }
                    else
                        ColocarImagen();
                }
                else
                    ColocarImagen();
            }
            catch (Exception)
            {
                ColocarImagen();
            }
        }

        private void btnCaptcha_Click(object sender, EventArgs e)
        {
            EscribirTexto();
        }

        private void EscribirTexto()
        {
            // The answer file is written only for non-empty text; closing the form afterwards ends
            // the Application.Run call that opened it.
            if (!string.IsNullOrEmpty(txtCaptcha.Text))
            {
                System.IO.File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + archivo + ".txt", txtCaptcha.Text);
                this.Close();
            }
            else
            {
                MessageBox.Show("Debe de indicar el captcha");
                txtCaptcha.Focus();
            }
        }

        private void txtCaptcha_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode.Equals(Keys.Enter))
            {
                EscribirTexto();
            }
        }

        private void btnOtoCaptcha_Click(object sender, EventArgs e)
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.imgCaptcha = new System.Windows.Forms.PictureBox();
            this.txtCaptcha = new System.Windows.Forms.TextBox();
            this.btnCaptcha = new System.Windows.Forms.Button();
            this.btnOtoCaptcha = new System.Windows.Forms.Button();
            this.lblcaptcha = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.imgCaptcha)).BeginInit();
            this.SuspendLayout();
            // 
            // imgCaptcha
            // 
            this.imgCaptcha.Location = new System.Drawing.Point(32, 10);
            this.imgCaptcha.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.imgCaptcha.Name = "imgCaptcha";
            this.imgCaptcha.Size = new System.Drawing.Size(150, 57);
            this.imgCaptcha.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.imgCaptcha.TabIndex = 0;
            this.imgCaptcha.TabStop = false;
            // 
            // txtCaptcha
            // 
            this.txtCaptcha.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtCaptcha.Location = new System.Drawing.Point(32, 89);
            this.txtCaptcha.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.txtCaptcha.Name = "txtCaptcha";
            this.txtCaptcha.Size = new System.Drawing.Size(151, 29);
            this.txtCaptcha.TabIndex = 1;
            this.txtCaptcha.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtCaptcha.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtCaptcha_KeyDown);
            // 
            // btnCaptcha
            // 
            this.btnCaptcha.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnCaptcha.Location = new System.Drawing.Point(32, 124);
            this.btnCaptcha.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.btnCaptcha.Name = "btnCaptcha";
            this.btnCaptcha.Size = new System.Drawing.Size(150, 31);
            this.btnCaptcha.TabIndex = 2;
            this.btnCaptcha.Text = "Aceptar";
            this.btnCaptcha.UseVisualStyleBackColor = true;
            this.btnCaptcha.Click += new System.EventHandler(this.btnCaptcha_Click);
            // 
            // btnOtoCaptcha
            // 
            this.btnOtoCaptcha.Location = new System.Drawing.Point(32, 159);
            this.btnOtoCaptcha.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.btnOtoCaptcha.Name = "btnOtoCaptcha";
            this.btnOtoCaptcha.Size = new System.Drawing.Size(150, 17);
            this.btnOtoCaptcha.TabIndex = 3;
            this.btnOtoCaptcha.Text = "Obtener otro captcha";
            this.btnOtoCaptcha.UseVisualStyleBackColor = true;
            this.btnOtoCaptcha.Visible = false;
            this.btnOtoCaptcha.Click += new System.EventHandler(this.btnOtoCaptcha_Click);
            // 
            // lblcaptcha
            // 
            this.lblcaptcha.AutoSize = true;
            this.lblcaptcha.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblcaptcha.Location = new System.Drawing.Point(44, 70);
            this.lblcaptcha.Name = "lblcaptcha";
            this.lblcaptcha.Size = new System.Drawing.Size(130, 13);
            this.lblcaptcha.TabIndex = 4;
            this.lblcaptcha.Text = "Espere un momento...";
            // 
            // frmCaptcha
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(213, 180);
            this.Controls.Add(this.lblcaptcha);
            this.Controls.Add(this.btnOtoCaptcha);
            this.Controls.Add(this.btnCaptcha);
            this.Controls.Add(this.txtCaptcha);
            this.Controls.Add(this.imgCaptcha);
            this.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.MinimizeBox = false;
            this.Name = "frmCaptcha";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Captcha";
            ((System.ComponentModel.ISupportInitialize)(this.imgCaptcha)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
