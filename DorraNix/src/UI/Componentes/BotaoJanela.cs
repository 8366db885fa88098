/*
 * The window's own Minimizar and Fechar buttons, for a window without the system's border.
 * Fechar goes through Form.Close, so whatever refuses a close also refuses this one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValdaRo.Setup.UI.Componentes
{
    internal sealed class BotaoJanela : Button
    {
        private readonly TipoBotaoJanela _tipo;

        public BotaoJanela(TipoBotaoJanela tipo)
        {
            _tipo = tipo;
            Text = tipo == TipoBotaoJanela.Fechar ? "✕" : "—";
            Size = new Size(44, 32);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            FlatAppearance.MouseOverBackColor = tipo == TipoBotaoJanela.Fechar ? Color.Firebrick : Color.FromArgb(40, 120, 200);
            ForeColor = Color.White;
            BackColor = Color.Transparent;
            TabStop = false;
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            var janela = FindForm();
            if (janela == null)
            {
                return;
            }

            if (_tipo == TipoBotaoJanela.Fechar)
            {
                janela.Close();
            }
            else
            {
                janela.WindowState = FormWindowState.Minimized;
            }
        }
    }
}
