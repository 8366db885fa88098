/*
 * The updater's one window: title, the current step, a progress bar with a detail line, the
 * permission notice, the support ID and, on a failure, its code and the "Tentar novamente" button.
 * Atualizacao calls these members from worker threads too, so each one reaches the window's own
 * thread before it touches a control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ValdaRo.Setup.UI.Componentes;

namespace ValdaRo.Setup.UI
{
    internal sealed class frmPrincipal : Form
    {
        private readonly Label _titulo = new Label();
        private readonly Label _subtitulo = new Label();
        private readonly Label _etapa = new Label();
        private readonly ProgressBar _barra = new ProgressBar();
        private readonly Label _detalhe = new Label();
        private readonly Label _codigo = new Label();
        private readonly Botao _tentar = new Botao(EstiloBotao.Principal);
        private readonly Label _permissao = new Label();
        private readonly Label _acesso = new Label();

        public frmPrincipal()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(560, 380);
            BackColor = Color.White;
            Font = new Font(Font.FontFamily, 9.75f);

            var topo = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = Botao.CorPrincipal };
            Posicionar(_titulo, 24, 16, 420, 32, 16f, FontStyle.Bold);
            Posicionar(_subtitulo, 24, 52, 500, 40, 9.75f, FontStyle.Regular);
            _titulo.ForeColor = _subtitulo.ForeColor = Color.White;
            var minimizar = new BotaoJanela(TipoBotaoJanela.Minimizar) { Location = new Point(472, 0) };
            var fechar = new BotaoJanela(TipoBotaoJanela.Fechar) { Location = new Point(516, 0) };
            topo.Controls.AddRange(new Control[] { _titulo, _subtitulo, minimizar, fechar });

            Posicionar(_etapa, 24, 116, 512, 48, 12f, FontStyle.Bold);
            _barra.SetBounds(24, 172, 512, 18);
            Posicionar(_detalhe, 24, 198, 512, 40, 9.75f, FontStyle.Regular);
            Posicionar(_codigo, 24, 172, 512, 22, 9.75f, FontStyle.Bold);
            _tentar.Text = "Tentar novamente";
            _tentar.SetBounds(24, 204, 190, 38);
            _tentar.Click += (s, e) =>
            {
                MostrarFalha(false);
                TentarNovamente?.Invoke(this, EventArgs.Empty);
            };
            Posicionar(_permissao, 24, 252, 512, 44, 9.75f, FontStyle.Bold);
            _permissao.BackColor = Color.LightYellow;
            _permissao.TextAlign = ContentAlignment.MiddleCenter;
            Posicionar(_acesso, 24, 308, 512, 48, 11f, FontStyle.Regular);

            Controls.AddRange(new Control[] { topo, _etapa, _barra, _detalhe, _codigo, _tentar, _permissao, _acesso });
            _permissao.Visible = _acesso.Visible = false;
            MostrarFalha(false);
            DefinirTitulo("Atualizando o ValdaRo", "Estamos trazendo as novidades do sistema para a sua autoescola.");
        }

        public event EventHandler TentarNovamente;

        // Enquanto falso, o usuário não fecha a janela (a cópia dos arquivos está no meio)
        public bool PodeFechar { get; set; } = true;

        // Handle da janela, pai dos pedidos de permissão; lido também fora da thread da tela
        public IntPtr Janela { get; private set; }

        public void DefinirTitulo(string titulo, string subtitulo)
        {
            NaTela(() =>
            {
                Text = _titulo.Text = titulo;
                _subtitulo.Text = subtitulo;
            });
        }

        public void DefinirEtapa(string texto)
        {
            NaTela(() => _etapa.Text = texto);
        }

        // Sem percentual, a barra fica andando; o detalhe pode ter duas linhas
        public void DefinirProgresso(double? percentual, string detalhe = null)
        {
            NaTela(() =>
            {
                _barra.Style = percentual == null ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
                _barra.Value = (int)Math.Max(0, Math.Min(100, percentual ?? 0));
                _detalhe.Text = detalhe ?? "";
            });
        }

        public void MostrarErro(string mensagem, string codigo)
        {
            NaTela(() =>
            {
                _etapa.Text = mensagem;
                _codigo.Text = "Código para o suporte: " + codigo;
                MostrarFalha(true);
            });
        }

        public void Concluir(string mensagem)
        {
            DefinirEtapa(mensagem);
            DefinirProgresso(100);
        }

        // null esconde o aviso
        public void MostrarPermissao(string texto)
        {
            NaTela(() =>
            {
                _permissao.Text = texto ?? "";
                _permissao.Visible = texto != null;
            });
        }

        // ID do Acesso Remoto para o cliente ler ao suporte; null quando não apareceu
        public void MostrarAcesso(string id)
        {
            NaTela(() =>
            {
                _acesso.Text = "Se precisar de ajuda, passe ao suporte o ID do Acesso Remoto:" + Environment.NewLine + id;
                _acesso.Visible = id != null;
            });
        }

        public void FicarNaFrente(bool naFrente)
        {
            NaTela(() => TopMost = naFrente);
        }

        public void PuxarParaFrente()
        {
            NaTela(() =>
            {
                if (WindowState == FormWindowState.Minimized)
                {
                    WindowState = FormWindowState.Normal;
                }
                Activate();
            });
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Janela = Handle;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!PodeFechar)
            {
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        // Na falha, o código e o botão ficam no lugar da barra e do detalhe
        private void MostrarFalha(bool falhou)
        {
            _codigo.Visible = _tentar.Visible = falhou;
            _barra.Visible = _detalhe.Visible = !falhou;
        }

        private void NaTela(Action acao)
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(acao);
            }
            else
            {
                acao();
            }
        }

        private static void Posicionar(Label rotulo, int x, int y, int largura, int altura, float tamanho, FontStyle estilo)
        {
            rotulo.SetBounds(x, y, largura, altura);
            rotulo.Font = new Font(rotulo.Font.FontFamily, tamanho, estilo);
        }
    }
}
