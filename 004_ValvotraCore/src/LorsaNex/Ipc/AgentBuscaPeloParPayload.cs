namespace LorsaNex.Ipc;

/// <summary>Corpo do frame <c>documento.busca_pelo_par</c>: o caminho próprio da coluna,
/// o caminho da transcrição do par e o estado que, com ele, diz o que a coluna pode
/// oferecer. Só dois caminhos e um estado — nunca o conteúdo do documento nem o modelo de
/// resposta. Vazio com <c>sem-conexao</c> quando não há transcrição disponível; carrega a
/// mensagem aprovada do plano em <c>Resposta</c> com <c>sem-resposta</c> e, ausente o modelo,
/// o motivo do plano no prefixo <c>plano:</c> de <c>Motivo</c>. O motivo da data maior só
/// se liga a outro estado pelo prefixo codificado ali — o estado continua dizendo ao painel
/// o que a coluna pode oferecer.</summary>
internal sealed record AgentBuscaPeloParPayload(
    string Estado,
    string? Resposta = null,
    string? Caminho = null,
    string? Motivo = null)
{
    internal const string Ok = "ok";
    internal const string SemConexao = "sem-conexao";
    internal const string SemResposta = "sem-resposta";

    /// <summary>O agente está desatualizado em relação ao contrato remoto: o plano não
    /// serve. Vai como motivo do <c>sem-resposta</c> — a busca pelo par continua funcionado,
    /// só o enquadramento da mensagem não aconteceu.</summary>
    internal const string MotivoAtualizacaoObrigatoria = "atualizacao-obrigatoria";

    /// <summary>
    /// Only this prefix ties Motivo to the plan's reason. Changing it stops values written with the
    /// old prefix from being read back.
    /// </summary>
    internal const string PrefixoDoPlano = "plano:";

    /// <summary>
    /// Example: "x" becomes "plano:x". An empty reason gives just "plano:", which MotivoDoPlano
    /// reads back as null.
    /// </summary>
    internal static string MotivoPeloPlano(string motivo) => PrefixoDoPlano + motivo;

    /// <summary>
    /// The match is ordinal and case-sensitive. A null value, a missing prefix or the bare prefix
    /// alone all return null.
    /// </summary>
    internal static string? MotivoDoPlano(string? motivo) =>
        motivo is not null && motivo.StartsWith(PrefixoDoPlano, StringComparison.Ordinal) && motivo.Length > PrefixoDoPlano.Length
            ? motivo[PrefixoDoPlano.Length..]
            : null;
}
