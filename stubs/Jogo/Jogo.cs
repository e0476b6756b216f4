// Stand-in (stubs/) do cliente do jogo, calralin-cliente.exe, que o launcher abre depois de
// atualizar: só uma janela que diz o que é. O jogo de verdade não é refeito aqui.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Jogo
{
    internal static class Programa
    {
        [STAThread]
        private static void Main()
        {
            Form f = new Form { Text = "calralin-cliente (stand-in)", ClientSize = new Size(420, 120) };
            f.Controls.Add(new Label { Text = "Este programa está no lugar do cliente do jogo (stubs/Jogo).", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            Application.Run(f);
        }
    }
}
