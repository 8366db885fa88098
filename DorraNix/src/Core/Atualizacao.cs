/*
 * Updates the system folder under C:\ValdaRo\CFCB, or performs a first install, while the setup
 * form shows progress. In install mode it first ensures the remote access tool is present and
 * downloads any missing Windows components, so that one elevation prompt can cover both. It then
 * starts a background CEF download, kills processes running from the system folder, asks SetupApi
 * for the file list, and downloads and extracts up to four archives at a time into the TMP folder.
 * Next it copies the extracted files into place, installs the remaining components, extracts CEF
 * and launches CFCB. _pedidoRespondido, _permissaoNoComeco and _componentesNoComeco link the early
 * prompt to InstalarDependencias, which waits on that prompt before asking for anything more.
 * Download and copy errors become FalhaAtualizacao and are shown on the form, while component, CEF
 * and shortcut errors are only logged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Threading;
using System.Threading.Tasks;
using ValdaRo.Setup.UI;
using Microsoft.Win32;

namespace ValdaRo.Setup.Core
{
    /// <summary>
    /// One instance is tied to one form for its lifetime, and its fields survive a retry. Flags
    /// such as _comecoFeito and the completed _pedidoRespondido therefore keep early work from
    /// running a second time.
    /// </summary>
    internal sealed class Atualizacao
    {
        // Pasta da cópia baixada, antes de ir para a pasta do sistema
        private const string PastaTmp = @"C:\ValdaRo\TMP\";

        private const string UrlCef = "https://downloads.example/store/public/cef109.exe";
        /// <summary>
        /// Presence of this DLL is the test for CEF already being installed. IniciarCef skips the
        /// download when it exists, and ExtrairCef deletes the installer only after it appears.
        /// </summary>
        private const string LibCef = @"C:\ValdaRo\CFCB\cef109\x86\libcef.dll";
        /// <summary>
        /// Target of the remote access shortcut and the destination of ColocarAcesso, which never
        /// overwrites it. It is also the command MontarPedido puts first when the remote tool rides
        /// along in the combined elevated request.
        /// </summary>
        private const string AcessoExe = @"C:\Acesso\Acesso.exe";
        /// <summary>
        /// Shared by BaixarArquivo (3 attempts, 2 s apart on network or IO errors) and
        /// CopiarArquivo (3 attempts, 1 s apart while a file is locked).
        /// </summary>
        private const int Tentativas = 3;
        /// <summary>
        /// Number of worker slots in BaixarAsync, and also the size of its per-slot name and
        /// start-time arrays.
        /// </summary>
        private const int DownloadsJuntos = 4;
        /// <summary>
        /// A download still running after this many seconds is named on the progress line. A
        /// finished one that took this long is logged as slow.
        /// </summary>
        private const int SegundosLento = 5;
        /// <summary>
        /// Shown when only the remote tool asks for elevation. PermissaoCmd is used when the
        /// combined cmd.exe is elevated, and PermissaoSimples when a single installer is started
        /// directly.
        /// </summary>
        private const string PermissaoAcesso = "Se o Windows pedir permissão para o Acesso Remoto, clique em Sim.";
        private const string PermissaoCmd = "Se o Windows pedir permissão (Processador de Comandos do Windows), clique em Sim.";
        private const string PermissaoSimples = "Se o Windows pedir permissão, clique em Sim.";

        /// <summary>
        /// Called from the UI thread and also from Task.Run workers (Copiar, InstalarDependencias
        /// and the download slots).
        /// </summary>
        private readonly frmPrincipal _tela;
        private readonly bool _instalar;
        /// <summary>
        /// Reentrancy guard: Shown and TentarNovamente both call RodarAsync, and a second trigger
        /// while a run is active is ignored.
        /// </summary>
        private bool _rodando;
        /// <summary>
        /// Background task returned by AbrirAcessoAsync. PrepararAcessoAsync will not start another
        /// while it runs, EsperarAcesso blocks on it before a later prompt, and TerminarAsync logs
        /// it if it is still unfinished.
        /// </summary>
        private Task _lendoAcesso;

        /// <summary>
        /// Set once, before the early component download. On a retry, PrepararAcessoAsync passes an
        /// empty list and nothing is downloaded early again.
        /// </summary>
        private bool _comecoFeito;
        /// <summary>
        /// Set at the very start of PedirPermissao, even when the prompt is then declined. It keeps
        /// AbrirAcessoAsync from asking twice and makes InstalarDependencias drop components that
        /// were already in the early request.
        /// </summary>
        private bool _permissaoNoComeco;

        // Pedido do comeco e o download do CEF em segundo plano
        private Process _componentes;
        /// <summary>
        /// Null means no download was started because LibCef already existed. A true result means
        /// cef109.exe is on disk; false means the download failed and IniciarCef may try again.
        /// </summary>
        private Task<bool> _cef;

        // Progresso do download: a thread do CEF escreve, o relógio lê
        private long _cefLidos;
        /// <summary>
        /// Stays 0 until the first progress report, and EsperarCef shows a clock instead of a
        /// percentage while it is 0.
        /// </summary>
        private long _cefTotal;

        // Componentes que baixaram no começo e entraram no pedido do comeco
        private readonly List<string[]> _componentesNoComeco = new List<string[]>();
        /// <summary>
        /// Completed only once: with true by PedirPermissao, or with false by the finally in
        /// AbrirAcessoAsync, and TrySetResult lets the first call win. EsperarComponentes blocks
        /// until it completes.
        /// </summary>
        private readonly TaskCompletionSource<bool> _pedidoRespondido = new TaskCompletionSource<bool>();

        // Da permissão pedida até o ID aparecer, para o log
        private readonly Stopwatch _desdePedido = new Stopwatch();
        /// <summary>
        /// -1 means the Yes has not been stamped for the current request. It is written through
        /// Interlocked because PedirPermissao can run on a worker thread while TempoDoId reads it.
        /// </summary>
        private long _simEmMs = -1;

        /// <summary>
        /// Nothing runs until the form raises Shown. A failed run can be restarted through
        /// TentarNovamente with the same instance.
        /// </summary>
        public Atualizacao(frmPrincipal tela, bool instalar)
        {
            _tela = tela;
            _instalar = instalar;
            if (_instalar)
            {
                _tela.DefinirTitulo(
                    "Instalando o ValdaRo",
                    "Estamos preparando tudo para a sua autoescola. Enquanto isso, veja as novidades.");
            }

            _tela.Shown += async (s, e) => await RodarAsync();
            _tela.TentarNovamente += async (s, e) => await RodarAsync();
        }

        /// <summary>
        /// Reset to 0 at the start of each run. It is set to the exception's code on a
        /// FalhaAtualizacao, or to 1 on any other exception.
        /// </summary>
        public int CodigoSaida { get; private set; }

        private async Task RodarAsync()
        {
            if (_rodando)
            {
                return;
            }

            _rodando = true;
            CodigoSaida = 0;
            Log.Passo(_instalar ? "Modo: INSTALACAO (chamado pelo Setup)" : "Modo: atualizacao");

            try
            {
                // Instalando: Acesso Remoto e os componentes em um pedido de
                // permissao só. Atualizando: nada disso é instalado.
                if (_instalar)
                {
                    // Returns once the early prompt has been started. AbrirAcessoAsync keeps
                    // running in the background, stored in _lendoAcesso.
                    await PrepararAcessoAsync();
                }

                // In update mode this is the first call. In install mode PrepararAcessoAsync
                // already called it, so this call only starts a new download if the earlier one
                // failed.
                IniciarCef();

                // Runs before the file list is fetched, so files in the system folder are no
                // longer held open when Copiar replaces them.
                await Task.Run(() => FecharSistema());

                _tela.DefinirEtapa("Procurando atualizações...");
                _tela.DefinirProgresso(null);

                // Duplicate web paths are merged case-insensitively, keeping the first entry of
                // each group: "bin/A.dll" and "BIN/a.dll" are downloaded once.
                var doBanco = (await SetupApi.VerificarAsync(SetupApi.DataBase()))
                    .GroupBy(a => a.GetPathWeb(), StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();

                // Quem já baixou no começo fica de fora
                doBanco.RemoveAll(a => _componentesNoComeco.Any(
                    c => string.Equals(c[2], a.GetPathWeb(), StringComparison.OrdinalIgnoreCase)));

                Log.Passo($"{doBanco.Count} arquivo(s) para atualizar");

                // Even with nothing to update, the components and CEF are still handled before
                // CFCB opens.
                if (doBanco.Count == 0)
                {
                    await Task.Run(() => InstalarDependencias());
                    await TerminarAsync("Seu ValdaRo já está atualizado.");
                    return;
                }

                _tela.DefinirEtapa("Baixando as atualizações...");
                // Throws on the first file that fails for good. Nothing has been copied into the
                // system folder at that point.
                await BaixarAsync(doBanco);
                Log.Passo("Arquivos baixados e conferidos");

                // Copiar trava o clique no X: o fechamento cortaria a cópia pela metade
                _tela.PodeFechar = false;
                _tela.DefinirEtapa("Atualizando o sistema...");
                await Task.Run(() => Copiar());

                _tela.PodeFechar = true;
                Log.Passo("Arquivos copiados para a pasta do ValdaRo");

                // Apagar a cópia na TMP corre junto com a instalação dos componentes
                var limpeza = Task.Run(() => ApagarTmp());
                await Task.Run(() => InstalarDependencias());
                await limpeza;

                await TerminarAsync("Pronto! Abrindo o ValdaRo...");
            }
            catch (FalhaAtualizacao ex)
            {
                // The error code and message come from the FalhaAtualizacao, and the inner
                // exception goes to the log.
                Log.Erro($"{ex.Codigo} {ex.Message}", ex.InnerException);
                CodigoSaida = ex.CodigoSaida;
                _tela.MostrarErro(ex.Message, ex.Codigo);
            }
            catch (Exception ex)
            {
                // Any exception other than FalhaAtualizacao is reported as IA-1999 with exit code
                // 1.
                Log.Erro("IA-1999 inesperado", ex);
                CodigoSaida = 1;
                _tela.MostrarErro(
                    "Aconteceu um erro inesperado. Tente novamente; se continuar, chame o suporte.",
                    "IA-1999");
            }
            finally
            {
                // Depois de uma falha na cópia nada mais copia: a tela de erro pode fechar
                _tela.PodeFechar = true;
                // Clearing the guard lets TentarNovamente start a fresh run after an error.
                _rodando = false;
            }
        }

        // Acesso Remoto (Iperius) + os componentes do Windows, assim que a tela abre
        private async Task PrepararAcessoAsync()
        {
            // Se a tentativa anterior ainda está lendo (Retry), não repetir
            if (_lendoAcesso != null && !_lendoAcesso.IsCompleted)
            {
                // A retry while the previous session is still being prepared neither re-downloads
                // nor re-prompts.
                return;
            }

            _tela.DefinirEtapa("Preparando o suporte, caso precise...");
            _tela.DefinirProgresso(null);

            // One stopwatch covers both waits below, so the on-screen clock counts from the start
            // of this step rather than resetting.
            var relogio = Stopwatch.StartNew();

            var acesso = new IperiusInfo();
            acesso.Passo += (s, texto) => Log.Passo(texto);
            // ComRelogio refreshes the clock once per second until GarantirInstaladoAsync
            // completes, then returns its result.
            var temAcesso = await ComRelogio(acesso.GarantirInstaladoAsync(), relogio);
            if (temAcesso)
            {
                CriarAtalho("Acesso Remoto", AcessoExe);
            }

            var componentes = new List<string[]>();
            if (!_comecoFeito)
            {
                // Set before downloading, so even a run that throws here will not download early
                // again on retry.
                _comecoFeito = true;
                // Each item is one of the static ReportViewer or VisualC arrays, and only items
                // whose installer appeared after extraction are returned.
                componentes = await ComRelogio(Task.Run(() => BaixarComponentes()), relogio);
            }

            // Starting CEF here lets its download overlap the permission prompt and the session
            // setup.
            IniciarCef();

            // There is nothing to ask for. _pedidoRespondido stays pending, and with no components
            // downloaded early, InstalarDependencias does not wait on it.
            if (!temAcesso && componentes.Count == 0)
            {
                return;
            }

            // Segue sem esperar: o suporte e o fim do pedido andam no fundo
            _lendoAcesso = AbrirAcessoAsync(temAcesso ? acesso : null, componentes);
        }

        /// <summary>
        /// Keeps the form on top with a permission hint while the remote session is prepared. When
        /// components are pending, PedirPermissao is handed over as the callback so the remote tool
        /// and the installers can share one elevated cmd.exe. Errors are logged and never reach
        /// RodarAsync, and the finally always releases anyone waiting on _pedidoRespondido.
        /// </summary>
        private async Task AbrirAcessoAsync(IperiusInfo acesso, List<string[]> componentes)
        {
            _tela.FicarNaFrente(true);
            _tela.MostrarPermissao(componentes.Count > 0 ? PermissaoCmd : PermissaoAcesso);
            // Cada pedido de permissão zera o relógio
            Interlocked.Exchange(ref _simEmMs, -1);
            _desdePedido.Restart();
            try
            {
                if (acesso != null)
                {
                    // Com componentes, o pedido do Acesso já sobe os dois juntos
                    Action pedirComponentes = null;
                    if (componentes.Count > 0)
                    {
                        // abrirAcesso: true makes MontarPedido add the Acesso.exe start command
                        // ahead of the installers.
                        pedirComponentes = () => PedirPermissao(componentes, abrirAcesso: true);
                    }

                    // If the callback runs, PedirPermissao sets _permissaoNoComeco and the
                    // separate request below is skipped. The returned id may be null.
                    var id = await acesso.PrepararSessaoAsync(pedirComponentes);
                    _tela.MostrarAcesso(id);
                    if (id != null)
                    {
                        Log.Passo($"ID apareceu {TempoDoId()}");
                    }
                }

                // Reached when there is no remote tool, or when the callback was never called: the
                // components then get their own request.
                if (componentes.Count > 0 && !_permissaoNoComeco)
                {
                    // Process.Start blocks while the elevation prompt is open, so the request runs
                    // on a worker thread.
                    await Task.Run(() => PedirPermissao(componentes, abrirAcesso: false));
                }

                if (acesso != null)
                {
                    // Only when the remote tool was involved, the hint and the topmost state stay
                    // 2 s longer before the finally clears them.
                    await Task.Delay(2000);
                }
            }
            catch (Exception ex)
            {
                // A instalação do ValdaRo não depende do Acesso: só registra
                Log.Erro("Acesso (a instalacao segue)", ex);
            }
            finally
            {
                _tela.MostrarPermissao(null);
                _tela.FicarNaFrente(false);
                // Sem o pedido (falha antes dele), quem espera segue sem ele
                _pedidoRespondido.TrySetResult(false);
            }
        }

        // Baixa no começo os componentes que faltam; quem não baixa fica para o fim
        private List<string[]> BaixarComponentes()
        {
            // Each component array holds the installer file name, its silent arguments and the zip
            // name on the server, at indexes 0, 1 and 2.
            var baixados = new List<string[]>();
            foreach (var componente in ComponentesPendentes())
            {
                // The zip is saved in the CFCB folder itself, and Extrair unpacks into the zip's
                // own folder, so the installer lands in CFCB.
                var zip = @"C:\ValdaRo\CFCB\" + componente[2];
                var pasta = @"C:\ValdaRo\CFCB\" + componente[0];
                try
                {
                    // The ticks query string makes every URL unique. Progress reports are
                    // discarded because no percentage is shown for this step.
                    BaixarComProgresso($"https://downloads.example/setup/{componente[2]}?time={DateTime.Now.Ticks}", zip, (l, t) => { });
                    Extrair(zip);
                    // Success is judged by the installer file (the path in pasta) existing after
                    // extraction, not by the download completing.
                    if (File.Exists(pasta))
                    {
                        baixados.Add(componente);
                    }
                    else
                    {
                        Log.Alerta(componente[2] + " nao trouxe o " + componente[0] + "; fica para o fim");
                    }
                }
                catch (Exception ex) when (ex is WebException || ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
                {
                    // Only these exception types are absorbed. Anything else escapes through
                    // ComRelogio into RodarAsync as IA-1999.
                    Log.Alerta(componente[2] + " nao baixou no comeco; fica para o fim (" + ex.Message + ")");
                }
                finally
                {
                    // Extrair already deletes the zip on success, so this cleanup matters only
                    // when the download or extraction failed.
                    try { if (File.Exists(zip)) File.Delete(zip); } catch (IOException) { }
                }
            }

            // RodarAsync compares index 2 with the web paths to drop these from the update list,
            // and InstalarDependencias uses the same references to find repeats.
            _componentesNoComeco.AddRange(baixados);
            if (baixados.Count > 0)
            {
                Log.Passo("Baixados no comeco: " + string.Join(" + ", baixados.Select(c => c[0])));
            }
            return baixados;
        }

        // O pedido único do começo: Acesso + ReportViewer + Visual C++ num cmd.exe elevado
        private void PedirPermissao(List<string[]> componentes, bool abrirAcesso)
        {
            // Set first, so a prompt that is declined still counts as asked, and
            // InstalarDependencias will not prompt again for these components.
            _permissaoNoComeco = true;
            // For example "Acesso + ReportViewer4.exe + vc_redist.x86.exe", used in the log lines
            // below.
            var quais = (abrirAcesso ? "Acesso + " : "") + string.Join(" + ", componentes.Select(c => c[0]));
            try
            {
                var pedido = MontarPedido(componentes, abrirAcesso);

                // The cmd.exe wording is used when the request is combined (remote tool or more
                // than one installer); a single direct installer gets the plain wording.
                _tela.MostrarPermissao(abrirAcesso || componentes.Count > 1 ? PermissaoCmd : PermissaoSimples);
                _tela.PuxarParaFrente();

                // A declined or failed start throws Win32Exception, caught below. A started
                // process is kept in _componentes for EsperarComponentes to wait on and dispose.
                _componentes = Process.Start(pedido);
                // Carimbo de quando o cliente deu o Sim
                if (_desdePedido.IsRunning)
                {
                    // Milliseconds from the request to the Yes, read later by TempoDoId. It is
                    // only stamped when AbrirAcessoAsync started the stopwatch.
                    Interlocked.Exchange(ref _simEmMs, _desdePedido.ElapsedMilliseconds);
                }
                Log.Passo("Permissao dada no comeco: " + quais);
            }
            catch (Win32Exception ex)
            {
                Log.Erro("pedido de permissao do comeco (" + quais + ")", ex);
            }
            finally
            {
                _tela.MostrarPermissao(null);
                // Set whether or not the start succeeded, so EsperarComponentes is released in
                // every case.
                _pedidoRespondido.TrySetResult(true);
            }
        }

        // Espera o pedido do começo ser respondido e terminar, mostrando o relógio
        private void EsperarComponentes(Action aoResponder)
        {
            // Started lazily by Mostrar: if the request was already answered and finished, the
            // stage text never changes and no clock appears.
            var relogio = new Stopwatch();
            void Mostrar()
            {
                if (!relogio.IsRunning)
                {
                    relogio.Start();
                    _tela.DefinirEtapa("Instalando componentes do Windows...");
                }
                _tela.DefinirProgresso(null, Relogio(relogio));
            }
            // Polls once per second, blocking this worker thread (InstalarDependencias runs under
            // Task.Run) and keeping the clock moving meanwhile.
            while (!_pedidoRespondido.Task.Wait(1000))
            {
                Mostrar();
            }

            // Called as soon as the prompt is answered, which lets CEF extraction start while the
            // installers are still running.
            aoResponder();

            if (_componentes != null)
            {
                // The field is cleared before waiting, so the process is waited on and disposed
                // only here, and a later call will not touch it.
                using (var p = _componentes)
                {
                    _componentes = null;
                    while (!p.WaitForExit(1000))
                    {
                        Mostrar();
                    }

                    Log.Passo("Pedido do comeco terminou com codigo " + p.ExitCode);
                }
            }

            // Logs the registry state right after the early request, which is how a silent failure
            // of that request shows up in the log.
            ContarComponentes();
        }

        /// <summary>
        /// Example: request at 0 ms, Yes stamped at 4300 ms, now 12900 ms gives "12 s depois do
        /// pedido de permissao (Sim aos 4 s)". Both divisions truncate.
        /// </summary>
        private string TempoDoId()
        {
            var dado = Interlocked.Read(ref _simEmMs);
            return $"{_desdePedido.ElapsedMilliseconds / 1000} s depois do pedido de permissao"
                 + (dado >= 0 ? $" (Sim aos {dado / 1000} s)" : "");
        }

        // A leitura do Acesso pode ainda estar rodando quando os arquivos acabam
        private void EsperarAcesso()
        {
            // Called by InstalarDependencias just before a second prompt, so that prompt does not
            // start while the early remote-access work is still running.
            if (_lendoAcesso == null || _lendoAcesso.IsCompleted)
            {
                return;
            }

            _tela.DefinirEtapa("Preparando o suporte, caso precise...");
            _tela.DefinirProgresso(null);
            _lendoAcesso.Wait();
        }

        // Atalho da área de trabalho; só em máquina que não tem, nunca sobrescreve
        private static void CriarAtalho(string nome, string alvo, string icone = null)
        {
            try
            {
                // Without the target file no shortcut is made.
                if (!File.Exists(alvo))
                {
                    Log.Alerta("Atalho " + nome + " nao criado: " + alvo + " nao existe");
                    return;
                }

                var arquivo = nome + ".lnk";
                var noUsuario = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), arquivo);
                var comum = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), arquivo);
                // Either the user's desktop or the all-users desktop counts as already having the
                // shortcut. A new one is only ever written to the user's desktop.
                if (File.Exists(noUsuario) || File.Exists(comum))
                {
                    Log.Passo("Atalho ja existia: " + nome);
                    return;
                }

                // The WScript.Shell COM object is used through dynamic late binding. Any failure
                // in it lands in the catch-all below.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic link = shell.CreateShortcut(noUsuario);
                link.TargetPath = alvo;
                link.WorkingDirectory = Path.GetDirectoryName(alvo);
                // Falls back to the target's own icon when no icon file is given or the file is
                // missing. ",0" selects the first icon in the file.
                var figura = icone != null && File.Exists(icone) ? icone : alvo;
                link.IconLocation = figura + ",0";
                link.Save();
                Log.Passo("Atalho criado: " + nome + " (icone " + Path.GetFileName(figura) + ")");
            }
            catch (Exception ex)
            {
                // O atalho é conveniência
                Log.Erro("atalho " + nome, ex);
            }
        }

        // Download paralelo: quatro vagas, cada uma pegando o próximo arquivo da lista
        private async Task BaixarAsync(List<SetupFile> arquivos)
        {
            // Starts from an empty TMP, so Copiar later sees only this run's files. A folder that
            // cannot be cleared stops the update with IA-2001.
            LimparTmp();

            // Starts at -1 so the first Interlocked.Increment yields index 0. Each slot claims the
            // next unclaimed index, so every file is downloaded once. With 10 files, slots take 0
            // to 3, then whichever finishes first takes 4, and claims of 10 or more end the loop.
            var proximo = -1;
            var prontos = 0;

            // O que vale é o arquivo mais velho entre os que ainda baixam
            long bytes = 0;
            // Per slot, the name of the file in progress (null when idle) and its start time in
            // stopwatch milliseconds. Both are read by Mostrar on another thread.
            var baixando = new string[DownloadsJuntos];
            var desde = new int[DownloadsJuntos];
            var relogio = Stopwatch.StartNew();

            // Runs on the awaiting context and reads the counters the slots write, through
            // Volatile and Interlocked.
            void Mostrar()
            {
                var noFim = Volatile.Read(ref prontos);
                // Integer division by UmMb: 5,767,168 bytes shows as 5 MB.
                var linha = $"{noFim} de {arquivos.Count} arquivos  -  {Interlocked.Read(ref bytes) / UmMb} MB baixados";

                string arquivo = null;
                var desdeMenor = int.MaxValue;
                // Picks the busy slot with the earliest start time, which is the oldest download
                // still running.
                for (var vaga = 0; vaga < DownloadsJuntos; vaga++)
                {
                    var nome = Volatile.Read(ref baixando[vaga]);
                    var desdeVaga = Volatile.Read(ref desde[vaga]);
                    if (nome != null && desdeVaga < desdeMenor)
                    {
                        arquivo = nome;
                        desdeMenor = desdeVaga;
                    }
                }
                // Example: clock at 23,400 ms with oldest start 17,000 ms gives 6 s, at least
                // SegundosLento, so "Aguardando name (6 s)" is added. With every slot idle,
                // arquivo stays null and nothing is added.
                var faz = ((int)relogio.ElapsedMilliseconds - desdeMenor) / 1000;
                if (arquivo != null && faz >= SegundosLento)
                {
                    linha += Environment.NewLine + $"Aguardando {arquivo} ({faz} s)";
                }

                // Percentage by file count, not bytes. arquivos.Count is never 0 here because
                // RodarAsync returns earlier on an empty list.
                _tela.DefinirProgresso(100.0 * noFim / arquivos.Count, linha);
            }

            // After one failure the other slots stop claiming new files. Slots already on a file
            // still finish it.
            var parar = new CancellationTokenSource();
            try
            {
                var todos = Task.WhenAll(Enumerable.Range(0, DownloadsJuntos).Select(vaga => Task.Run(() =>
                {
                    int i;
                    // Cancellation is checked before claiming an index, so no new file starts
                    // after a failure.
                    while (!parar.IsCancellationRequested && (i = Interlocked.Increment(ref proximo)) < arquivos.Count)
                    {
                        var arquivo = arquivos[i];
                        Log.Passo($"Baixando {arquivo.GetPathWeb()} ({i + 1} de {arquivos.Count})");

                        var inicio = (int)relogio.ElapsedMilliseconds;
                        Volatile.Write(ref desde[vaga], inicio);
                        Volatile.Write(ref baixando[vaga], arquivo.Nome);
                        // Last total reported for this file, so each callback adds only the
                        // increase to bytes. Reports of 100 KB then 250 KB add 100 KB and then 150
                        // KB.
                        long anterior = 0;
                        try
                        {
                            BaixarArquivo(arquivo, (lidos, total) =>
                            {
                                Interlocked.Add(ref bytes, lidos - anterior);
                                anterior = lidos;
                            });
                        }
                        catch (Exception)
                        {
                            // As outras vagas param de pegar arquivos novos
                            parar.Cancel();
                            // The exception faults this slot's task and therefore Task.WhenAll.
                            throw;
                        }
                        // Reached only on success: the slot shows as idle and the file counts as
                        // done.
                        Volatile.Write(ref baixando[vaga], null);
                        Interlocked.Increment(ref prontos);

                        var duracao = ((int)relogio.ElapsedMilliseconds - inicio) / 1000;
                        if (duracao >= SegundosLento)
                        {
                            Log.Alerta($"{arquivo.GetPathWeb()} demorou {duracao} s");
                        }
                    }
                })));

                Mostrar();
                // Refreshes every 300 ms until every slot has ended, successfully or not.
                while (await Task.WhenAny(todos, Task.Delay(300)) != todos)
                {
                    Mostrar();
                }
                // Awaiting a WhenAll task rethrows its first inner exception, so RodarAsync
                // receives the FalhaAtualizacao itself rather than an AggregateException.
                await todos;
            }
            finally
            {
                // Reached only after every slot has ended, so no slot is still using the token
                // source when it is disposed.
                parar.Dispose();
            }
        }

        // A cópia na TMP não faz falta depois de copiar; se não der, a próxima
        // atualização apaga do mesmo jeito (LimparTmp)
        private static void ApagarTmp()
        {
            try
            {
                if (Directory.Exists(PastaTmp))
                {
                    // Recursive delete of the whole TMP tree once its files have been copied.
                    Directory.Delete(PastaTmp, true);
                }
                Log.Passo("Copia na TMP apagada");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Alerta("TMP nao apagada agora; fica para a proxima atualizacao (" + ex.Message + ")");
            }
        }

        // Uma execução anterior interrompida pode ter deixado arquivo aberto na TMP
        private static void LimparTmp()
        {
            try
            {
                if (Directory.Exists(PastaTmp))
                {
                    // Same delete as ApagarTmp, but here a failure stops the update instead of
                    // being logged.
                    Directory.Delete(PastaTmp, true);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Exit code 5 is passed through to CodigoSaida by RodarAsync.
                throw new FalhaAtualizacao("IA-2001", "Não foi possível preparar a atualização. Reinicie o computador e tente novamente.", 5, ex);
            }
        }

        /// <summary>
        /// The zip path mirrors the file's local path under TMP, and extraction goes into that same
        /// folder. A local path "bin\x.dll" downloads to C:\ValdaRo\TMP\bin\x.dll.zip and unpacks
        /// into C:\ValdaRo\TMP\bin\, the layout Copiar later maps onto the system folder.
        /// </summary>
        private static void BaixarArquivo(SetupFile arquivo, Action<long, long> andamento)
        {
            var url = $"https://downloads.example/setup/{arquivo.GetPathWeb()}?time={DateTime.Now.Ticks}";
            var zip = PastaTmp + arquivo.GetPathLocal() + ".zip";
            Directory.CreateDirectory(Path.GetDirectoryName(zip));

            // Up to Tentativas attempts. A defective zip is retried at once, a network or IO error
            // after 2 s, and the last failure becomes IA-3101 or IA-2101 with exit code 3. Other
            // exception types leave unwrapped.
            for (var tentativa = 1; ; tentativa++)
            {
                try
                {
                    BaixarComProgresso(url, zip, andamento);
                    Extrair(zip);
                    return;
                }
                catch (InvalidDataException ex)
                {
                    Log.Alerta($"zip com defeito: {arquivo.GetPathWeb()} (tentativa {tentativa})");
                    if (tentativa == Tentativas)
                    {
                        throw new FalhaAtualizacao("IA-3101", "Um arquivo da atualização chegou com defeito. O ValdaRo continua funcionando como estava. Tente novamente.", 3, ex);
                    }
                }
                catch (Exception ex) when (ex is WebException || ex is IOException)
                {
                    Log.Alerta($"{arquivo.GetPathWeb()}: tentativa {tentativa} falhou ({ex.Message})");
                    if (tentativa == Tentativas)
                    {
                        throw new FalhaAtualizacao("IA-2101", "Não foi possível baixar a atualização. O ValdaRo continua funcionando como estava. Tente novamente.", 3, ex);
                    }
                    Thread.Sleep(2000);
                }
            }
        }

        private static void Extrair(string zip)
        {
            // The extraction target is the zip's own folder.
            var pasta = Path.GetDirectoryName(zip);
            // Comparar caminhos Zip-Slip exige o separador final ("C:\a" também
            // começa "C:\ab")
            var raiz = Path.GetFullPath(pasta + Path.DirectorySeparatorChar);

            using (var pacote = ZipFile.OpenRead(zip))
            {
                foreach (var entrada in pacote.Entries)
                {
                    // GetFullPath resolves ".." segments. An entry "..\x.dll" in a zip under
                    // C:\ValdaRo\TMP\bin resolves to C:\ValdaRo\TMP\x.dll, fails the prefix test
                    // and throws InvalidDataException, which BaixarArquivo treats like a defective
                    // zip.
                    var destino = Path.GetFullPath(Path.Combine(pasta, entrada.FullName));
                    if (!destino.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException($"caminho fora da pasta no zip: {entrada.FullName}");
                    }
                    // An entry with an empty Name is a directory entry, so only the folder is
                    // created.
                    if (entrada.Name.Length == 0)
                    {
                        Directory.CreateDirectory(destino);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destino));
                        // Existing files are overwritten, so a repeated attempt replaces partial
                        // output.
                        entrada.ExtractToFile(destino, true);
                    }
                }
            }

            // The zip is deleted only after every entry is extracted. A failed extraction leaves
            // it, and the next attempt's File.Create overwrites it.
            File.Delete(zip);
        }

        // Fecha os programas que rodam da pasta do sistema, menos os instaladores dos componentes
        private static void FecharSistema()
        {
            // The updater's own process is excluded by id, even when it runs from the system
            // folder.
            var estePid = Process.GetCurrentProcess().Id;
            foreach (var processo in Process.GetProcesses())
            {
                using (processo)
                {
                    if (processo.Id == estePid)
                    {
                        continue;
                    }

                    string arquivo;
                    try
                    {
                        // MainModule throws for processes whose modules cannot be read, and those
                        // are skipped.
                        arquivo = processo.MainModule.FileName;
                    }
                    catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
                    {
                        continue;
                    }

                    // Only executables under the CFCB folder are considered.
                    if (!arquivo.StartsWith(@"C:\ValdaRo\CFCB\", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var nome = Path.GetFileName(arquivo);
                    // The component installers may still be running from the early elevated
                    // request at this point, so they are left alone.
                    if (string.Equals(nome, ReportViewer[0], StringComparison.OrdinalIgnoreCase)
                        || string.Equals(nome, VisualC[0], StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    try
                    {
                        Log.Passo("Fechando " + Path.GetFileName(arquivo));
                        processo.Kill();
                        // Waits up to 10 s for the process to end. A failure is only logged, and a
                        // file still locked later triggers the retries in CopiarArquivo.
                        processo.WaitForExit(10000);
                    }
                    catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
                    {
                        Log.Alerta("Nao fechou " + Path.GetFileName(arquivo) + " (" + ex.Message + ")");
                    }
                }
            }
        }

        /// <summary>
        /// Copies every extracted file from TMP into the system folder in the order below. Failures
        /// are raised by CopiarArquivo as FalhaAtualizacao.
        /// </summary>
        private void Copiar()
        {
            // O aavaldaro.dll fica para o fim da cópia
            var arquivos = Directory.GetFiles(PastaTmp, "*", SearchOption.AllDirectories)
                .OrderBy(f => string.Equals(Path.GetFileName(f), "aavaldaro.dll", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                .ToList();

            for (var i = 0; i < arquivos.Count; i++)
            {
                // Progress is shown before each copy: with 4 files it reads 0, 25, 50 and 75 %.
                _tela.DefinirProgresso(100.0 * i / arquivos.Count, $"{i + 1} de {arquivos.Count} arquivos");

                var origem = arquivos[i];
                var nome = Path.GetFileName(origem);

                // O atualizador em execução não se copia
                if (string.Equals(nome, "DorraNix.exe", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // O Acesso.exe baixado só entra na falta dele
                if (string.Equals(nome, "Acesso.exe", StringComparison.OrdinalIgnoreCase))
                {
                    ColocarAcesso(origem);
                    continue;
                }

                // Caminho relativo à pasta do sistema
                var destino = @"C:\ValdaRo\CFCB\" + origem.Substring(PastaTmp.Length);

                CopiarArquivo(origem, destino);
            }
        }

        private static void CopiarArquivo(string origem, string destino)
        {
            // Creates missing subfolders so new files in the update can be copied.
            Directory.CreateDirectory(Path.GetDirectoryName(destino));

            // Um arquivo aberto pelo usuário não pode ser substituído: tenta de novo
            for (var tentativa = 1; ; tentativa++)
            {
                try
                {
                    // Attempts 1 and 2 that hit an IOException wait 1 s and retry. The third
                    // becomes IA-4101 with exit code 7, and a permission error is IA-4102 with
                    // exit code 5 straight away.
                    File.Copy(origem, destino, true);
                    return;
                }
                catch (IOException ex) when (tentativa < Tentativas)
                {
                    Log.Alerta($"{Path.GetFileName(destino)} em uso, tentativa {tentativa} ({ex.Message})");
                    Thread.Sleep(1000);
                }
                catch (IOException ex)
                {
                    throw new FalhaAtualizacao("IA-4101", "Um arquivo do ValdaRo continua em uso. Reinicie o computador e tente novamente.", 7, ex);
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw new FalhaAtualizacao("IA-4102", "Não foi possível gravar na pasta do ValdaRo. Chame o suporte.", 5, ex);
                }
            }
        }

        // Acesso.exe baixado nunca troca o que já está lá
        private static void ColocarAcesso(string origem)
        {
            // An existing Acesso.exe is left alone.
            if (File.Exists(AcessoExe))
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(AcessoExe));
                // Copied without overwrite, so a file that appears after the check above raises
                // IOException, which is only logged.
                File.Copy(origem, AcessoExe);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // O suporte fica sem o Acesso; a instalação segue
                Log.Alerta("Acesso.exe nao copiado (" + ex.Message + ")");
            }
        }

        /// <summary>
        /// Installs the components still missing after the early request, then extracts CEF and
        /// waits for it on screen. Every exception is logged here, so RodarAsync always goes on to
        /// TerminarAsync.
        /// </summary>
        private void InstalarDependencias()
        {
            try
            {
                if (_cef == null)
                {
                    Log.Passo("CEF ja esta na maquina");
                }

                // aoComecar creates the extraction task only on its first call. It is called after
                // the early prompt is answered, right after the installer starts, and once
                // unconditionally below. Extraction therefore starts as early as possible and
                // exactly once, all on this thread.
                Task extracao = null;
                Action aoComecar = () =>
                {
                    if (extracao == null)
                    {
                        extracao = Task.Run(() => ExtrairCef());
                    }
                };

                // Com a permissão do comeco dada, ou ainda por pedir no fundo,
                // espera ela passar antes de pedir o que falta
                if (_permissaoNoComeco || _componentesNoComeco.Count > 0)
                {
                    EsperarComponentes(aoComecar);
                }

                // Passing false when the early request ran suppresses the "already installed"
                // lines, since ContarComponentes has just logged that state.
                var pendentes = ComponentesPendentes(!_permissaoNoComeco);

                if (_permissaoNoComeco)
                {
                    // Intersect and Remove compare the arrays by reference. This works because
                    // ComponentesPendentes and BaixarComponentes both hold the same static
                    // ReportViewer and VisualC arrays, so a component in the early request that is
                    // still missing is dropped instead of prompted again.
                    var repetidos = pendentes.Intersect(_componentesNoComeco).ToList();
                    foreach (var repetido in repetidos)
                    {
                        Log.Alerta(repetido[0] + " nao instalou pelo pedido do comeco; fica para a proxima atualizacao");
                        pendentes.Remove(repetido);
                    }
                }

                if (pendentes.Count > 0)
                {
                    // Only when another prompt may follow does it wait for the remote-access work.
                    EsperarAcesso();
                }
                Instalar(pendentes, aoComecar);

                // Makes sure extraction starts even when no installer was launched.
                aoComecar();

                // extracao is never null here because aoComecar ran on the line above.
                EsperarCef(extracao);
            }
            catch (Exception ex)
            {
                Log.Erro("dependencias (fica para a proxima)", ex);
            }
        }

        /// <summary>
        /// Runs one request for the components whose installers are present in the CFCB folder,
        /// showing a clock until it ends. A declined or failed start is logged.
        /// </summary>
        private void Instalar(List<string[]> pendentes, Action aoComecar)
        {
            // Só instala o que está na pasta
            var aInstalar = new List<string[]>();
            foreach (var componente in pendentes)
            {
                // The installer must already be in the CFCB folder, placed there by the early
                // download or by the update.
                if (File.Exists(@"C:\ValdaRo\CFCB\" + componente[0]))
                {
                    aInstalar.Add(componente);
                }
                else
                {
                    Log.Alerta(componente[0] + " nao esta na pasta; fica para a proxima");
                }
            }

            if (aInstalar.Count == 0)
            {
                return;
            }

            var pedido = MontarPedido(aInstalar, abrirAcesso: false);

            _tela.DefinirEtapa("Instalando componentes do Windows...");
            _tela.DefinirProgresso(null);

            _tela.MostrarPermissao(aInstalar.Count > 1 ? PermissaoCmd : PermissaoSimples);
            _tela.FicarNaFrente(true);
            _tela.PuxarParaFrente();

            try
            {
                using (var processo = Process.Start(pedido))
                {
                    // Starts CEF extraction only once the installer process exists, so both run at
                    // the same time.
                    aoComecar();

                    // Relógio na tela para o cliente saber que não travou
                    var relogio = Stopwatch.StartNew();
                    // Polls once per second, refreshing the clock until the request ends.
                    while (!processo.WaitForExit(1000))
                    {
                        _tela.DefinirProgresso(null, Relogio(relogio));
                    }

                    Log.Passo(string.Join(" + ", aInstalar.Select(p => p[0])) + " terminou com codigo " + processo.ExitCode);
                }
            }
            catch (Win32Exception ex)
            {
                Log.Erro(string.Join(" + ", aInstalar.Select(p => p[0])), ex);
            }
            finally
            {
                _tela.MostrarPermissao(null);
                _tela.FicarNaFrente(false);
            }

            // Logs the registry state after installing, for comparison with what was attempted.
            ContarComponentes();
        }

        private static void ContarComponentes()
        {
            Log.Passo(
                "ReportViewer instalado: " + (ReportViewerInstalado() ? "sim" : "NAO") +
                " | Visual C++ instalado: " + (VisualCInstalado() ? "sim" : "NAO"));
        }

        // Um componente sozinho vai direto; mais de um, ou com o Acesso, vão num
        // cmd.exe elevado, para um Sim só cobrir tudo
        private ProcessStartInfo MontarPedido(List<string[]> componentes, bool abrirAcesso)
        {
            // A single component without the remote tool is started directly, with its silent
            // arguments and no runas verb.
            ProcessStartInfo pedido;
            if (componentes.Count == 1 && !abrirAcesso)
            {
                pedido = new ProcessStartInfo(@"C:\ValdaRo\CFCB\" + componentes[0][0], componentes[0][1]);
            }
            else
            {
                // Two components give "/c start "" /wait C:\ValdaRo\CFCB\ReportViewer4.exe /q
                // /norestart & start "" /wait C:\ValdaRo\CFCB\vc_redist.x86.exe /install /quiet
                // /norestart". The "" is start's window title, and /wait makes cmd.exe exit only
                // when the last installer ends, which is what the callers wait on.
                var comandos = componentes
                    .Select(p => $"start \"\" /wait C:\\ValdaRo\\CFCB\\{p[0]} {p[1]}")
                    .ToList();

                if (abrirAcesso)
                {
                    // Without /wait, the remote tool is launched minimized from its own folder and
                    // cmd.exe moves straight on to the installers.
                    comandos.Insert(0, $"start \"\" /d {Path.GetDirectoryName(AcessoExe)} /min {AcessoExe}");
                }

                pedido = new ProcessStartInfo(
                    "cmd.exe",
                    "/c " + string.Join(" & ", comandos))
                    { Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            }

            // The runas verb only takes effect with UseShellExecute. The error dialog is parented
            // to the form's window.
            pedido.UseShellExecute = true;
            pedido.WorkingDirectory = @"C:\ValdaRo\CFCB\";
            pedido.ErrorDialog = true;
            pedido.ErrorDialogParentHandle = _tela.Janela;
            return pedido;
        }

        /// <summary>
        /// Returns the static ReportViewer and VisualC arrays themselves; the reference comparisons
        /// in InstalarDependencias rely on that. When contar is true, installed components are
        /// logged.
        /// </summary>
        private static List<string[]> ComponentesPendentes(bool contar = true)
        {
            var pendentes = new List<string[]>();

            if (!ReportViewerInstalado())
            {
                pendentes.Add(ReportViewer);
            }
            else if (contar)
            {
                Log.Passo("ReportViewer ja instalado");
            }

            if (!VisualCInstalado())
            {
                pendentes.Add(VisualC);
            }
            else if (contar)
            {
                Log.Passo("Visual C++ ja instalado");
            }

            return pendentes;
        }

        /// <summary>
        /// Reads the 32-bit view of HKLM. Any one of the three keys counts as installed.
        /// </summary>
        private static bool ReportViewerInstalado()
        {
            using (var raiz = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                return Existe(raiz, @"Software\Microsoft\ReportViewer\v2.0.50727")
                    || Existe(raiz, @"Software\Wow6432Node\Microsoft\.NETFramework\v2.0.50727\AssemblyFoldersEx\ReportViewer v10")
                    || Existe(raiz, @"SOFTWARE\Wow6432Node\Microsoft\ReportViewer\v10.0");
            }
        }

        private static bool Existe(RegistryKey raiz, string chave)
        {
            // OpenSubKey returns null when the key is absent.
            using (var registro = raiz.OpenSubKey(chave))
            {
                return registro != null;
            }
        }

        private static bool VisualCInstalado()
        {
            using (var raiz = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var registro = raiz.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86"))
            {
                // Requires the Installed value to be 1. A missing value defaults to 0 and counts
                // as not installed.
                return registro != null && Convert.ToInt32(registro.GetValue("Installed", 0)) == 1;
            }
        }

        // Baixa o cef109.exe em segundo plano; se falhar, o CFCB baixa ao abrir.
        // O download grava num arquivo temporário e só então renomeia
        private void IniciarCef()
        {
            if (File.Exists(LibCef))
            {
                return;
            }
            // Skips while a download runs or after one succeeded. Result is only read once the
            // task has completed, and BaixarCef catches all exceptions, so the task never faults.
            if (_cef != null && (!_cef.IsCompleted || _cef.Result))
            {
                return;
            }

            // Clears the previous attempt's counters so EsperarCef does not show a stale
            // percentage.
            Interlocked.Exchange(ref _cefLidos, 0);
            Interlocked.Exchange(ref _cefTotal, 0);
            _cef = Task.Run(() => BaixarCef());
        }

        private bool BaixarCef()
        {
            var destino = @"C:\ValdaRo\CFCB\cef109.exe";
            // Downloads to a side name first, so cef109.exe only exists once the whole file has
            // arrived.
            var temp = destino + ".baixando";
            var relogio = Stopwatch.StartNew();
            try
            {
                BaixarComProgresso(
                    UrlCef + "?time=" + DateTime.Now.Ticks,
                    temp,
                    (lidos, total) =>
                    {
                        Interlocked.Exchange(ref _cefLidos, lidos);
                        Interlocked.Exchange(ref _cefTotal, total);
                    });
                // File.Move does not overwrite, so an existing cef109.exe is deleted first.
                if (File.Exists(destino))
                {
                    File.Delete(destino);
                }
                File.Move(temp, destino);
                Log.Passo("CEF baixado em segundo plano em " + (int)relogio.Elapsed.TotalSeconds + " s");
                return true;
            }
            catch (Exception ex)
            {
                Log.Erro("CEF: download (fica para o CFCB baixar ao abrir)", ex);
                try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { }
                return false;
            }
        }

        private void ExtrairCef()
        {
            // Result blocks until the download ends, so extraction started by aoComecar simply
            // waits for it. A null task or a failed download means nothing to extract.
            if (_cef == null || !_cef.Result)
            {
                return;
            }

            var relogio = Stopwatch.StartNew();
            try
            {
                // Runs the downloaded cef109.exe minimized in the CFCB folder and waits up to
                // 600,000 ms (10 minutes) for it to exit.
                var processo = Process.Start(new ProcessStartInfo(@"C:\ValdaRo\CFCB\cef109.exe")
                {
                    UseShellExecute = true,
                    WorkingDirectory = @"C:\ValdaRo\CFCB\",
                    WindowStyle = ProcessWindowStyle.Minimized
                });
                using (processo)
                {
                    if (!processo.WaitForExit(600000))
                    {
                        Log.Alerta("cef109.exe ainda extraindo depois de 10 min; seguindo");
                    }
                }

                // Success is judged by LibCef appearing, not by the exit of cef109.exe.
                var pronto = File.Exists(LibCef);
                Log.Passo(pronto
                    ? "CEF extraido em " + (int)relogio.Elapsed.TotalSeconds + " s"
                    : @"CEF extraido, mas o cef109\x86\libcef.dll nao apareceu (o CFCB baixa de novo ao abrir)");
                if (pronto)
                {
                    // Só com a DLL no lugar apaga o instalador
                    ApagarCefExe();
                }
            }
            catch (Exception ex) when (ex is Win32Exception || ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Erro("CEF: extrair (fica para o CFCB baixar ao abrir)", ex);
            }
        }

        private static void ApagarCefExe()
        {
            try
            {
                File.Delete(@"C:\ValdaRo\CFCB\cef109.exe");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Alerta("cef109.exe nao apagado (" + ex.Message + ")");
            }
        }

        /// <summary>
        /// 1024 × 1024 bytes, used for the MB figures in the progress lines.
        /// </summary>
        private const long UmMb = 1048576;
        /// <summary>
        /// Index 0 is the installer file name, 1 its silent arguments, and 2 the zip name on the
        /// server.
        /// </summary>
        private static readonly string[] ReportViewer = { "ReportViewer4.exe", "/q /norestart", "reportviewer4.zip" };
        private static readonly string[] VisualC = { "vc_redist.x86.exe", "/install /quiet /norestart", "vc_redist.x86.zip" };

        // Espera o CEF na tela: progresso do download enquanto baixa, relógio na extração
        private void EsperarCef(Task extracao)
        {
            // Shows the download stage while _cef is running and the install stage after. The
            // clock restarts whenever the stage text changes.
            string ultimo = null;
            var relogio = new Stopwatch();
            // Polls every 500 ms until extraction ends. Because ExtrairCef first blocks on the
            // download, this also covers the download time.
            while (!extracao.Wait(500))
            {
                var descendo = _cef != null && !_cef.IsCompleted;
                var etapa = descendo
                    ? "Baixando ferramentas de automação..."
                    : "Instalando ferramentas de automação...";
                if (etapa != ultimo)
                {
                    ultimo = etapa;
                    _tela.DefinirEtapa(ultimo);
                    relogio.Restart();
                }

                var total = Interlocked.Read(ref _cefTotal);
                // A percentage is shown only while the download runs and its size is known.
                // 31,457,280 of 104,857,600 bytes gives 30 % and "30 de 100 MB".
                if (descendo && total > 0)
                {
                    var lidos = Interlocked.Read(ref _cefLidos);
                    _tela.DefinirProgresso(100.0 * lidos / total, $"{lidos / UmMb} de {total / UmMb} MB");
                }
                else
                {
                    _tela.DefinirProgresso(null, Relogio(relogio));
                }
            }
        }

        private static string Relogio(Stopwatch relogio)
        {
            var t = relogio.Elapsed;
            // Minutes and zero-padded seconds: 125 s shows as "2:05".
            return $"{(int)t.TotalMinutes}:{t.Seconds:00}  -  pode levar alguns minutos";
        }

        // Roda a tarefa atualizando o relógio da tela até terminar
        private async Task<T> ComRelogio<T>(Task<T> tarefa, Stopwatch relogio)
        {
            // Refreshes the clock once per second. Awaiting the finished task returns its result
            // or rethrows its exception.
            while (await Task.WhenAny(tarefa, Task.Delay(1000)) != tarefa)
            {
                _tela.DefinirProgresso(null, Relogio(relogio));
            }
            return await tarefa;
        }

        private static void BaixarComProgresso(string url, string destino, Action<long, long> andamento)
        {
            var requisicao = (HttpWebRequest)WebRequest.Create(url);
            // Both timeouts are 100,000 ms, for the response and for each read.
            requisicao.Timeout = 100000;
            requisicao.ReadWriteTimeout = 100000;
            // Sempre download inteiro, sem cache de proxy
            requisicao.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

            // An HTTP error status makes GetResponse throw WebException, which BaixarArquivo
            // retries.
            using (var resposta = requisicao.GetResponse())
            using (var da = resposta.GetResponseStream())
            using (var para = File.Create(destino))
            {
                // ContentLength is -1 when the server sends no length; then no progress is
                // reported and no completeness check is made.
                var tamanho = resposta.ContentLength;
                var buffer = new byte[81920];
                long lidos = 0;
                var anterior = -1;
                int bytes;
                while ((bytes = da.Read(buffer, 0, buffer.Length)) > 0)
                {
                    para.Write(buffer, 0, bytes);
                    lidos += bytes;
                    if (tamanho > 0)
                    {
                        // The callback fires only when the whole percentage changes, so a 10 MB
                        // file reports at most about 101 times instead of once per 80 KB buffer.
                        var percentual = (int)(100 * lidos / tamanho);
                        if (percentual != anterior)
                        {
                            anterior = percentual;
                            andamento(lidos, tamanho);
                        }
                    }
                }

                // A body shorter than the announced length becomes an IOException, which
                // BaixarArquivo treats as a failed attempt.
                if (tamanho > 0 && lidos < tamanho)
                {
                    throw new IOException($"download incompleto ({lidos} de {tamanho} bytes)");
                }
            }
        }

        /// <summary>
        /// In install mode, adds the icon and the desktop shortcut before opening CFCB. The form
        /// closes itself 1.5 s after a successful start, and stays open with instructions when CFCB
        /// cannot be opened.
        /// </summary>
        private async Task TerminarAsync(string mensagem)
        {
            if (_instalar)
            {
                GravarIconeAtalho();
                // The icon written by GravarIconeAtalho is used when present; otherwise
                // CriarAtalho falls back to the executable's own icon.
                CriarAtalho("ValdaRo", @"C:\ValdaRo\CFCB\CFCB.exe", @"C:\ValdaRo\CFCB\logo.ico");
                if (_lendoAcesso != null && !_lendoAcesso.IsCompleted)
                {
                    Log.Alerta("ID ainda nao apareceu " + TempoDoId());
                }
            }

            // Without an opened CFCB the form is not closed and the success message is not logged.
            if (!AbrirCfcb())
            {
                _tela.Concluir("Atualização concluída.");
                _tela.DefinirProgresso(100, "Abra o ValdaRo pelo ícone da área de trabalho.");
                return;
            }

            _tela.Concluir(mensagem);
            Log.Passo("Fim: " + mensagem);

            await Task.Delay(1500);
            _tela.Close();
        }

        // Grava o ícone embutido para o atalho do sistema
        private static void GravarIconeAtalho()
        {
            var destino = @"C:\ValdaRo\CFCB\logo.ico";
            // An existing logo.ico is kept.
            if (File.Exists(destino))
            {
                Log.Passo("logo.ico ja estava na pasta");
                return;
            }

            try
            {
                // The icon is an embedded resource of this assembly. A null stream means it was
                // not embedded.
                using (var embutido = typeof(Atualizacao).Assembly
                    .GetManifestResourceStream("ValdaRo.Setup.Visual.atalho.ico"))
                {
                    if (embutido == null)
                    {
                        Log.Alerta("atalho.ico nao esta dentro do exe");
                        return;
                    }
                    using (var para = File.Create(destino))
                    {
                        embutido.CopyTo(para);
                    }
                }

                Log.Passo("logo.ico gravado para o atalho");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Erro("gravar logo.ico", ex);
            }
        }

        private static bool AbrirCfcb()
        {
            var cfcb = @"C:\ValdaRo\CFCB\CFCB.exe";
            if (!File.Exists(cfcb))
            {
                Log.Alerta("CFCB.exe nao existe; nada para abrir");
                return false;
            }

            // O CFCB pode já ter sido aberto durante a atualização
            var rodando = Process.GetProcessesByName("CFCB");
            var jaAberto = rodando.Length > 0;
            foreach (var processo in rodando)
            {
                processo.Dispose();
            }

            // A CFCB already running counts as opened, so TerminarAsync closes the form as usual.
            if (jaAberto)
            {
                Log.Passo("CFCB ja estava aberto");
                return true;
            }

            try
            {
                Process.Start(new ProcessStartInfo(cfcb)
                {
                    UseShellExecute = true,
                    WorkingDirectory = @"C:\ValdaRo\CFCB\"
                });
                Log.Passo("CFCB aberto");
                return true;
            }
            catch (Win32Exception ex)
            {
                Log.Erro("abrir o CFCB", ex);
                return false;
            }
        }
    }
}
