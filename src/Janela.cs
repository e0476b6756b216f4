/*
 * Builds the fixed-size launcher window: an icon image, a title, a version line, status, detail
 * and folder labels, a progress bar and two buttons. Callers wire behaviour by assigning
 * AoPrincipal and AoSecundario. They update the screen only through the public setters, which pass
 * through NaTela, so a worker thread can call them as well as the UI thread. The nested Barra
 * control draws a gradient whose filled width follows Valor, clamped to 0..1.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MireLia
{
    // A janela, no visual do jogo: preto-azulado e um ouro único.
    internal class Janela : Form
    {
        static readonly Color BREU = Color.FromArgb(14, 12, 17);
        static readonly Color PEDRA = Color.FromArgb(23, 19, 29);
        static readonly Color LINHA = Color.FromArgb(49, 42, 60);
        static readonly Color OSSO = Color.FromArgb(243, 236, 226);
        static readonly Color CINZA = Color.FromArgb(167, 157, 178);
        static readonly Color OURO = Color.FromArgb(217, 164, 65);
        static readonly Color BRASA = Color.FromArgb(224, 101, 42);

        private readonly Label status;
        private readonly Label detalhe;
        private readonly Label local;
        private readonly Barra barra;
        private readonly Button principal, secundario;

        /// <summary>
        /// With forte set, this gives the large gold button with dark text. Otherwise it gives the
        /// small stone-coloured one with grey text; each style has its own border and hover colour.
        /// </summary>
        private static Button Botao(string texto, bool forte)
        {
            return new Button
            {
                Text = texto,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Georgia", forte ? 13f : 9.5f, FontStyle.Bold),
                BackColor = forte ? OURO : PEDRA,
                ForeColor = forte ? BREU : CINZA,
                FlatAppearance = { BorderColor = forte ? OURO : LINHA, MouseOverBackColor = forte ? Color.FromArgb(235, 194, 122) : LINHA },
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
        }

        /// <summary>
        /// Both actions default to no-ops, so a click before the caller assigns one does nothing
        /// instead of throwing on null.
        /// </summary>
        public Action AoPrincipal = () => { };
        public Action AoSecundario = () => { };

        public Janela()
        {
            Text = "MireLia";
            ClientSize = new Size(600, 330);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = BREU;
            ForeColor = OSSO;
            AutoScaleMode = AutoScaleMode.Dpi;
            // If anything here fails, such as the icon resource being missing, the catch leaves
            // the window with its default icon and no picture box. The labels and buttons are
            // still built.
            try
            {
                using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("imperium.ico"))
                {
                    Icon = new Icon(s);
                    // Mono closes the stream while building the first Icon, so the 256x256 image
                    // is taken from that Icon instead of from the stream.
                    var imagem = new Icon(Icon, 256, 256).ToBitmap();
                    var pb = new PictureBox { Image = imagem, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(24, 24, 150, 150), BackColor = BREU };
                    Controls.Add(pb);
                }
            }
            catch { }

            // The text column starts at x 190–194, just right of the 150-pixel image placed at x
            // 24.
            Label marca = new Label { Text = "MIRELIA", Font = new Font("Georgia", 26f, FontStyle.Bold), ForeColor = OURO, AutoSize = true, Location = new Point(190, 40), BackColor = BREU };
            Label versao = new Label { Text = "Launcher " + Cfg.VERSAO, Font = new Font("Georgia", 10f, FontStyle.Italic), ForeColor = CINZA, AutoSize = true, Location = new Point(194, 88), BackColor = BREU };
            status = new Label { Text = "", Font = new Font("Segoe UI", 10f), ForeColor = OSSO, Bounds = new Rectangle(194, 114, 384, 54), BackColor = BREU };
            detalhe = new Label { Text = "", Font = new Font("Segoe UI", 8.5f), ForeColor = CINZA, Bounds = new Rectangle(194, 196, 384, 18), BackColor = BREU };
            // The bar sits in the gap between status, whose bottom is at 168, and detalhe, which
            // starts at 196.
            barra = new Barra { Bounds = new Rectangle(194, 170, 384, 18) };
            local = new Label { Text = "", Font = new Font("Segoe UI", 8f), ForeColor = CINZA, Bounds = new Rectangle(24, 296, 360, 18), BackColor = BREU, AutoEllipsis = true };

            principal = Botao("JOGAR", true);
            principal.Bounds = new Rectangle(408, 238, 170, 46);
            // The lambda reads the field when the click happens, so an AoPrincipal assigned after
            // construction is still the one that runs.
            principal.Click += (s, e) => AoPrincipal();
            secundario = Botao("Site", false);
            secundario.Bounds = new Rectangle(262, 238, 134, 46);
            secundario.Click += (s, e) => AoSecundario();

            Controls.AddRange(new Control[] { marca, versao, status, barra, detalhe, local, principal, secundario });
        }

        /// <summary>
        /// Does nothing once the form is disposed. From another thread it queues the action with
        /// BeginInvoke, without waiting, and ignores any exception, such as one thrown while the
        /// form is closing. On the UI thread it runs the action right away.
        /// </summary>
        private void NaTela(Action a)
        {
            if (IsDisposed) return;
            if (InvokeRequired) { try { BeginInvoke(a); } catch { } } else a();
        }
        public void Status(string s) { NaTela(delegate { status.Text = s; }); }
        public void Detalhe(string s) { NaTela(delegate { detalhe.Text = s; }); }
        public void Local(string s) { NaTela(delegate { local.Text = s; }); }
        /// <summary>
        /// Valor is a plain field, and setting it does not trigger a repaint, so Invalidate is
        /// needed for the new width to be drawn.
        /// </summary>
        public void Progresso(double v) { NaTela(delegate { barra.Valor = v; barra.Invalidate(); }); }
        public void MostrarBarra(bool v) { NaTela(delegate { barra.Visible = v; }); }
        public void Principal(string texto, bool ativo)
        {
            // A disabled primary button gets the line colour, so it doesn't keep looking clickable
            // in gold.
            NaTela(delegate { principal.Text = texto; principal.Enabled = ativo; principal.BackColor = ativo ? OURO : LINHA; });
        }
        public void Secundario(string texto, bool visivel) { NaTela(delegate { secundario.Text = texto; secundario.Visible = visivel; }); }

        // Barra com degradê de brasa a ouro
        class Barra : Control
        {
            public double Valor;
            /// <summary>
            /// Double buffering keeps the bar from flickering while progress updates repaint it
            /// many times.
            /// </summary>
            public Barra() { DoubleBuffered = true; }
            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.Clear(PEDRA);
                // Valor is clamped before scaling. With Width 384, Valor 0.5 gives w = 192, Valor
                // 1.7 gives 384, and a negative Valor gives 0, which skips the fill entirely.
                int w = (int)(Width * Math.Max(0, Math.Min(1, Valor)));
                if (w > 0)
                {
                    // The gradient spans only the filled part, so the fill always runs from brasa
                    // to gold at its current end. Max(1, w) keeps the brush rectangle from having
                    // zero width.
                    using (var g = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, w), Height), BRASA, OURO, 0f))
                        e.Graphics.FillRectangle(g, 0, 0, w, Height);
                }
                // The border is drawn to Width-1 and Height-1 because a one-pixel pen at the full
                // size would draw its right and bottom edges outside the control.
                using (var bd = new Pen(LINHA)) e.Graphics.DrawRectangle(bd, 0, 0, Width - 1, Height - 1);
            }
        }
    }
}
