/*
 * Makes sure the remote-access executable is present and passes a version-header check,
 * downloading a replacement through a temporary file when it does not, then finds the program's
 * connection ID. GarantirInstaladoAsync should run before PrepararSessaoAsync, which refuses to
 * continue unless the installed file passes that same check. The ID is read first from the
 * program's window through UI Automation. When no window is found, the program is started and
 * polled, and its log files are the last source. Every step is reported only through the Passo
 * event, so nothing is shown unless a handler is attached.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Automation;

namespace ValdaRo.Setup.Core
{
    // Tudo do programa de acesso remoto: baixar, abrir e ler o ID (na janela ou no
    // id_host do log). Os avisos do caminho sao contados pelo evento Passo
    // para a janela mostra-los, como nas outras partes.
    internal sealed class IperiusInfo
    {
        private const string Executavel = @"C:\Acesso\Acesso.exe";

        private const string UrlDownload = "https://storage.googleapis.com/atualizador_store/Exe/Acesso.exe";

        private const string TituloJanela = "Acesso ValdaRo";

        // Cinto de seguranca contra gravar lixo na pasta: o arquivo real passa de 30 MB,
        // entao uma pagina de erro ou uma resposta truncada caem aqui e o antigo fica intacto.
        private const long TamanhoMinimoEsperado = 31457280;

        public event EventHandler<string> Passo;

        /// <summary>
        /// Recomputed on every read, so the check made after a download sees the new file.
        /// </summary>
        private static bool Instalado
        {
            get { return EhIperius(Executavel); }
        }

        // Confere no cabecalho do .exe se o arquivo e o programa de acesso:
        // nome interno, Copyright ou ProductName com o titulo da janela.
        private static bool EhIperius(string caminho)
        {
            try
            {
                if (!File.Exists(caminho)) return false;
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(caminho);
                return Contem(info.OriginalFilename, "IperiusRemote")
                    || Contem(info.LegalCopyright, "Iperius")
                    || Contem(info.ProductName, TituloJanela);
            }
            catch (Exception) // arquivo bloqueado, acesso negado
            {
                return false; // nao confia: por padrao troca pela versao boa
            }
        }

        /// <summary>
        /// Case-insensitive substring test; null or empty header text counts as no match, so an
        /// executable without version info never passes.
        /// </summary>
        private static bool Contem(string texto, string procurado)
        {
            return !string.IsNullOrEmpty(texto)
                && texto.IndexOf(procurado, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // query string so no caminho; o executavel do destino continua "C:\Acesso\Acesso.exe"
        private static string UrlSemCache()
        {
            // Ticks change on every call, so each download asks for a distinct address and a cache
            // along the way cannot hand back an old copy.
            return UrlDownload + "?t=" + DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Returns true when the file already passes the header check or was just replaced. It
        /// returns false on any failure, after removing the temporary file; in the download and
        /// check stages the previous executable is left untouched.
        /// </summary>
        public async Task<bool> GarantirInstaladoAsync()
        {
            if (Instalado)
            {
                Contar("[ACESSO] programa ja esta na maquina");
                return true;
            }

            // Baixa em temporario e so troca ao conferir que o arquivo e o programa:
            // se o download falhar aqui, o Acesso antigo continua no lugar.
            Contar(File.Exists(Executavel)
                ? "[ACESSO] o programa da pasta ainda e o antigo; baixando o novo"
                : "[ACESSO] programa nao esta na maquina; baixando");
            string temporario = Executavel + ".baixando";
            try
            {
                // Creates the C:\Acesso folder when it is missing; without it DownloadFile could
                // not write the temporary file.
                Directory.CreateDirectory(Path.GetDirectoryName(Executavel));

                // The blocking download runs on a pool thread so the caller's thread stays free;
                // its exceptions surface at the await and reach the outer catch.
                await Task.Run(() =>
                {
                    using (WebClient cliente = new WebClient()) cliente.DownloadFile(UrlSemCache(), temporario);
                });

                FileInfo recebido = new FileInfo(temporario);
                // A missing file is reported as 0 bytes; anything under the minimum is discarded
                // before the header check is even attempted.
                if (!recebido.Exists || recebido.Length < TamanhoMinimoEsperado)
                {
                    Contar("[ACESSO-ERR] o que baixou nao parece o programa (bytes="
                        + (recebido.Exists ? recebido.Length : 0)
                        + "; esperado >= " + TamanhoMinimoEsperado + ")");
                    ApagarTemporario(temporario);
                    return false;
                }
                if (!EhIperius(temporario))
                {
                    // segunda rede: baixou algo do tamanho certo, mas nao e o programa esperado
                    Contar("[ACESSO-ERR] o arquivo baixado nao e o programa esperado; mantendo o atual");
                    ApagarTemporario(temporario);
                    return false;
                }

                try
                {
                    // The old file is deleted first because File.Move does not overwrite an
                    // existing target; a file in use raises an IOException that lands in the catch
                    // below.
                    if (File.Exists(Executavel)) File.Delete(Executavel);
                    File.Move(temporario, Executavel);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Contar("[ACESSO] nao deu para trocar o programa agora (" + ex.Message + ")");
                    ApagarTemporario(temporario);
                    return false;
                }

                // Integer division: a 31457280-byte file is reported as 30720 KB.
                Contar("[ACESSO] programa baixado (" + recebido.Length / 1024 + " KB)");
                return true;
            }
            catch (Exception ex)
            {
                Contar("[ACESSO-ERR] falhou baixar: " + ex.GetType().Name + " " + ex.Message);
                ApagarTemporario(temporario);
                return false;
            }
        }

        // Garante o programa no ar e devolve o ID ja formatado para mostrar ao cliente.
        public async Task<string> PrepararSessaoAsync(Action abrir = null)
        {
            // Returns null when the installed file fails the header check or no ID appears
            // anywhere. The abrir argument lets the caller replace how the program is started and
            // defaults to Abrir.
            if (!Instalado)
            {
                Contar(File.Exists(Executavel)
                    ? "[ACESSO-ERR] o programa da pasta ainda e o antigo; a troca nao aconteceu"
                    : "[ACESSO-ERR] programa de acesso nao esta na maquina");
                return null;
            }

            // Ler a janela roda fora da thread da UI.
            string id = await Task.Run(() => LerDaJanela());
            // A window already showing an ID means the program is running, so no start is
            // attempted.
            if (id != null)
            {
                Contar("[ACESSO] programa ja estava no ar");
                return Formatar(id);
            }

            Contar("[ACESSO] programa fechado; abrindo para ler o ID");
            // Starting runs on a pool thread; Abrir reports its own failures through Passo instead
            // of throwing, so the polling below still runs.
            await Task.Run(abrir ?? new Action(Abrir));

            // polling de 500 ms por ate 60 s: o tempo ate pintar a janela com o ID varia
            for (int tentativa = 0; tentativa < 120; tentativa++)
            {
                await Task.Delay(500);
                id = await Task.Run(() => LerDaJanela());
                if (id != null)
                {
                    // The elapsed time comes from the attempt count alone. For example, success on
                    // the third attempt reports 1500 ms, and the time spent reading the window is
                    // not counted.
                    Contar("[ACESSO] programa no ar em " + ((tentativa + 1) * 500) + " ms");
                    return Formatar(id);
                }
            }

            // Rede de seguranca: a janela nao respondeu a automacao, tenta o id_host do log.
            id = await Task.Run(() => LerDoLog());
            if (id != null)
            {
                Contar("[ACESSO] janela nao respondeu em 60s; ID lido do log");
                return Formatar(id);
            }

            Contar("[ACESSO-ERR] o programa nao subiu em 60s e o log nao tem o ID");
            return null;
        }

        /// <summary>
        /// Raises Passo synchronously on the calling thread; with no subscriber the message is
        /// simply dropped.
        /// </summary>
        private void Contar(string texto)
        {
            if (Passo != null) Passo(this, texto);
        }

        private void Abrir()
        {
            try
            {
                // Shell execute with a minimized window starts the program in the background;
                // Dispose only releases the process handle, and the program keeps running.
                ProcessStartInfo info = new ProcessStartInfo(Executavel);
                info.UseShellExecute = true;
                info.WindowStyle = ProcessWindowStyle.Minimized;
                Process.Start(info)?.Dispose();
            }
            catch (Exception ex)
            {
                Contar("[ACESSO-ERR] nao abriu (" + ex.Message + ")");
            }
        }

        // Procura a janela pelo titulo e le o texto "NNN NNN NNN" de algum dos controles.
        private static string LerDaJanela()
        {
            try
            {
                // Only top-level windows whose Name equals the title exactly are searched. Their
                // descendants are then scanned in tree order, and the first text that matches
                // wins.
                AutomationElement janela = AutomationElement.RootElement.FindFirst(TreeScope.Children,
                    new PropertyCondition(AutomationElement.NameProperty, TituloJanela));
                if (janela == null) return null;

                foreach (AutomationElement elemento in janela.FindAll(TreeScope.Descendants, Condition.TrueCondition))
                {
                    string nome;
                    // An element can vanish between FindAll and reading Current, so a failing
                    // element is skipped instead of aborting the whole scan.
                    try { nome = elemento.Current.Name; }
                    catch (Exception) { continue; }

                    if (string.IsNullOrEmpty(nome)) continue;
                    Match m = IdNaTela.Match(nome);
                    // Groups are joined without spaces, so "455 196 962" becomes "455196962";
                    // Formatar puts the spacing back.
                    if (m.Success) return m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value;
                }
                return null;
            }
            catch (Exception) { return null; }
        }

        // ID como aparece na janela: "455 196 962"
        private static readonly Regex IdNaTela = new Regex(@"^\s*(\d{3})\s(\d{3})\s(\d{3})\s*$", RegexOptions.Compiled);

        /// <summary>
        /// Sits under the machine-wide application data folder, not the user's, so the logs are
        /// found whichever user runs this.
        /// </summary>
        private static readonly string PastaLogs = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "IperiusRemote",
            "Logs");

        /// <summary>
        /// Two line formats are accepted; only one group succeeds in each match, and LerDoLog takes
        /// whichever did.
        /// </summary>
        private static readonly Regex IdNoLog = new Regex(@"\[SetFormInormationforShow\]\s*ID REMOTE\s*:\s*(\d+)|id_host\s+(\d+)", RegexOptions.Compiled);

        // Os logs sao varridos do mais antigo ao mais novo e vale o ultimo ID encontrado.
        // Le com FileShare.ReadWrite: o programa deixa o arquivo aberto e o
        // File.ReadAllText simples falha nele.
        private static string LerDoLog()
        {
            try
            {
                if (!Directory.Exists(PastaLogs)) return null;

                string[] arquivos = Directory.GetFiles(PastaLogs, "Iperius_remote_*.log");
                // Sorted ascending by last write time, so the newest file is processed last and
                // its IDs overwrite those from older files.
                Array.Sort(arquivos, (a, b) => File.GetLastWriteTimeUtc(a).CompareTo(File.GetLastWriteTimeUtc(b)));

                string id = null;
                // A file that cannot be opened is skipped; if the newest file holds no ID, the
                // last one found in an older file remains.
                foreach (string arquivo in arquivos)
                {
                    string texto;
                    try
                    {
                        using (FileStream fs = new FileStream(arquivo, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete))
                        using (StreamReader sr = new StreamReader(fs)) texto = sr.ReadToEnd();
                    }
                    catch (Exception) { continue; }

                    foreach (Match m in IdNoLog.Matches(texto))
                    {
                        string valor = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                        if (!string.IsNullOrEmpty(valor)) id = valor; // ultimo do arquivo mais novo vence
                    }
                }
                // Null when the folder, the files or any matching line is absent; any other
                // failure also yields null, treated like an absent ID.
                return id;
            }
            catch (Exception) { return null; }
        }

        // "596182418" -> "596 182 418"
        private static string Formatar(string id)
        {
            // Spaces are stripped, then a space goes before every position whose remaining length
            // is a multiple of three, so the ten digits "1234567890" become "1 234 567 890".
            string limpo = id.Replace(" ", string.Empty);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < limpo.Length; i++)
            {
                if (i > 0 && (limpo.Length - i) % 3 == 0) sb.Append(' ');
                sb.Append(limpo[i]);
            }
            return sb.ToString();
        }

        private static void ApagarTemporario(string caminho)
        {
            // Best effort: a temporary file that is still locked is left behind, and failures here
            // never change the result already decided.
            try { if (File.Exists(caminho)) File.Delete(caminho); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
