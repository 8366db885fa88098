/*
 * Carries an expected update failure up to whoever ends the process: the base message holds the
 * customer-facing text, while Codigo and CodigoSaida stay apart for the log and the exit status.
 */
namespace ValdaRo.Setup.Core
{
    // Falha esperada da atualizacao: carrega a mensagem ja pronta para o cliente
    // (sem jargao tecnico), o codigo para a equipe localizar no log e o codigo
    // de saida com que o processo deve terminar.
    internal sealed class FalhaAtualizacao : System.Exception
    {
        public FalhaAtualizacao(string codigo, string mensagemAmigavel, int codigoSaida,
            System.Exception causa = null) : base(mensagemAmigavel, causa)
        {
            Codigo = codigo;
            CodigoSaida = codigoSaida;
        }

        public string Codigo { get; }

        public int CodigoSaida { get; }
    }
}
