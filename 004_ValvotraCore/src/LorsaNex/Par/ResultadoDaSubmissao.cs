namespace LorsaNex.Par;

/// <summary>O que o spooler respondeu: aceito com o número do job, ou o erro do spooler (§10.5).</summary>
internal sealed record ResultadoDaSubmissao(bool Aceito, uint JobId, byte Erro, string Motivo, bool Incerto = false)
{
    /// <summary>Aceito, com o número que o spooler deu (§10.5).</summary>
    internal static ResultadoDaSubmissao Ok(uint jobId) => new(true, jobId, 0, "");

    /// <summary>O spooler disse não, com o código do erro.</summary>
    internal static ResultadoDaSubmissao Falha(byte erro, string motivo) => new(false, 0, erro, motivo);

    /// <summary>A conexão caiu depois do envio: talvez já tenha ido — não repetir (§3 — reenvio manual).</summary>
    internal static ResultadoDaSubmissao TalvezTenhaIdo(string motivo) => new(false, 0, 0, motivo, Incerto: true);
}
