/*
 * Asks the update API which system files changed after a reference date and returns them as
 * SetupFile entries. VerificarAsync first resolves the API address through EnderecoApiAsync, then
 * posts the date and deserializes the reply. Every network or format failure is logged and becomes
 * a FalhaAtualizacao with its own code and exit code 3. SetupFile turns each entry's folder and
 * name into a web path and a path relative to PastaSistema, refusing any path that resolves
 * outside that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ValdaRo.Setup.Core
{
    internal static class SetupApi
    {
        // as duas pontas sao fixas. Endereco da API vem do ini.html; os arquivos
        // baixam de outra origem.
        public const string PastaSistema = @"C:\ValdaRo\CFCB\";
        public const string UrlArquivos = "https://storage.googleapis.com/atualizador_setup/";

        private const string UrlIni = "https://storage.googleapis.com/atualizador_store/Exe/ini.html";
        private const string UrlLegado = "https://api-legacy.servidor-cfc.example/api/";

        // Data de referencia: a da dll principal do sistema, recuada 3 horas.
        public static DateTime DataBase()
        {
            // When the dll is missing, File.GetLastWriteTime returns its earliest file-time value
            // instead of throwing, so the reference date falls before any file.
            DateTime dataExe = File.GetLastWriteTime(Path.Combine(PastaSistema, "aavaldaro.dll"));
            return dataExe.AddHours(-3);
        }

        public static async Task<List<SetupFile>> VerificarAsync(DateTime dataBase)
        {
            string api = await EnderecoApiAsync();

            Log.Passo("Procurando atualizacoes mais novas que " +
                dataBase.ToString("dd/MM/yyyy HH:mm:ss"));

            JavaScriptSerializer serializador = new JavaScriptSerializer();
            // Only DataModificacao carries meaning here; the other properties go out with their
            // defaults.
            string corpo = serializador.Serialize(new SetupFile { DataModificacao = dataBase });

            string resposta;
            using (WebClient cliente = new WebClient { Encoding = Encoding.UTF8 })
            {
                cliente.Headers[HttpRequestHeader.ContentType] = "application/json";
                try
                {
                    // The address is concatenated directly, so it has to end with a slash, as
                    // UrlLegado does.
                    resposta = await Task.Run(() => cliente.UploadString(api + "setup/verificar", "POST", corpo));
                }
                catch (WebException ex)
                {
                    // Falha de rede: para por aqui, com o detalhe no log.
                    Log.Erro("consulta de atualizacoes nao respondeu", ex);
                    throw new FalhaAtualizacao(
                        "IA-1103",
                        "O servidor de atualização não respondeu. Tente novamente em alguns minutos.",
                        3, ex);
                }
            }

            try
            {
                var lista = serializador.Deserialize<List<SetupFile>>(resposta);
                // A literal null reply deserializes to null and becomes an empty list, meaning
                // there is nothing to update.
                return lista ?? new List<SetupFile>();
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is FormatException)
            {
                // resposta que nao e a lista de arquivos (HTML de erro, JSON truncado)
                Log.Erro("consulta de atualizacoes devolveu resposta invalida", ex);
                throw new FalhaAtualizacao(
                    "IA-1104",
                    "O servidor de atualização respondeu algo inesperado. Tente novamente em alguns minutos.",
                    3, ex);
            }
        }

        /// <summary>
        /// Returns the API base address; from Windows 10 on, it is read fresh from the ini page on
        /// every call.
        /// </summary>
        private static async Task<string> EnderecoApiAsync()
        {
            // Antes do Windows 10 usa o endereco legado fixo, sem buscar o ini.
            if (Environment.OSVersion.Version.Major < 10)
            {
                return UrlLegado;
            }

            string ini;
            using (WebClient iniCliente = new WebClient { Encoding = Encoding.UTF8 })
            {
                try
                {
                    // o "date" com o tick do momento fura qualquer cache de DownloadString
                    ini = await Task.Run(() => iniCliente.DownloadString(UrlIni + "?date" + DateTime.Now.Ticks));
                }
                catch (WebException ex)
                {
                    Log.Erro("servidor da ValdaRo nao respondeu", ex);
                    throw new FalhaAtualizacao(
                        "IA-1101",
                        "Não foi possível falar com o servidor da ValdaRo. Confira a internet e tente novamente.",
                        3, ex);
                }
            }

            // o endereco e o texto entre o primeiro > e o < seguinte
            int aberta = ini.IndexOf('>');
            int fechada = aberta < 0 ? -1 : ini.IndexOf('<', aberta + 1);
            // For a reply like "<b>ADDR</b>", aberta points at the first '>', fechada at the next
            // '<', and the trimmed text between them is ADDR. With either marker missing, the
            // result is empty and fails the http check below.
            string url = fechada < 0 ? "" : ini.Substring(aberta + 1, fechada - aberta - 1).Trim();
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                Log.Alerta("servidor da ValdaRo respondeu sem endereco valido");
                throw new FalhaAtualizacao(
                    "IA-1102",
                    "Não foi possível falar com o servidor da ValdaRo. Tente novamente em alguns minutos.",
                    3);
            }

            return url;
        }
    }

    public class SetupFile
    {
        /// <summary>
        /// Relative web path with forward slashes: Path "arquivos\sub" and Nome "a.dll" give
        /// "arquivos/sub/a.dll.zip".
        /// </summary>
        public string GetPathWeb()
        {
            return Pasta('/') + Nome + ".zip";
        }

        /// <summary>
        /// Returns the path relative to PastaSistema, but only after resolving it in full. With
        /// Path ".." and Nome "x", the full path is C:\ValdaRo\x, which lies outside the folder, so
        /// InvalidDataException is thrown.
        /// </summary>
        public string GetPathLocal()
        {
            string local = Pasta('\\') + Nome;
            string baseSistema = System.IO.Path.GetFullPath(SetupApi.PastaSistema);
            string destino = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseSistema, local));
            if (!destino.StartsWith(baseSistema, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Arquivo de atualizacao fora da pasta do sistema: " + local);
            }

            return local;
        }

        // "arquivos" e raiz da pasta; "arquivos/sub" vira "arquivos\sub\"
        private string Pasta(char separador)
        {
            // Both separators are normalized first, so mixed input works and a null Path counts as
            // the root.
            string caminho = (Path ?? "").Replace('\\', separador).Replace('/', separador);

            if (caminho.Length == 0 || caminho == separador.ToString())
            {
                return "";
            }

            // Leading separators are removed so the folder stays relative; Path.Combine would
            // otherwise treat a path starting with a backslash as rooted.
            caminho = caminho.TrimStart(separador);
            if (!caminho.EndsWith(separador.ToString(), StringComparison.Ordinal))
            {
                caminho += separador;
            }

            return caminho;
        }

        public short Id { get; set; }
        /// <summary>
        /// Defaults to empty, so an entry without a folder maps to the root of the system folder.
        /// </summary>
        public string Path { get; set; } = "";
        public string Nome { get; set; }
        public DateTime DataModificacao { get; set; }
    }
}
