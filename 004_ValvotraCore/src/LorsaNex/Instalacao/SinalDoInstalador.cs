namespace LorsaNex.Instalacao;

/// <summary>
/// O sinal que o instalador deixa na pasta da instalação enquanto troca os arquivos: com ele presente e recente,
/// a janela e o Agent não sobem, e os que estão abertos fecham. Um sinal velho (instalador que morreu no meio)
/// deixa de valer depois de <see cref="Validade"/>.
/// </summary>
/// <remarks>
/// O arquivo <see cref="NomeDoArquivo"/>: primeira linha, a hora UTC em que o instalador começou (ISO 8601);
/// segunda linha, opcional, o motivo. Sem hora legível, vale a hora da gravação do arquivo.
/// </remarks>
internal static class SinalDoInstalador
{
    internal const string NomeDoArquivo = "instalador-em-andamento.txt";

    /// <summary>Depois disto o sinal é de um instalador que não terminou: não prende mais ninguém.</summary>
    internal static readonly TimeSpan Validade = TimeSpan.FromMinutes(30);

    /// <summary>
    /// O instalador está em andamento na pasta <paramref name="pastaDaInstalacao"/>? <paramref name="motivo"/>:
    /// o que o instalador escreveu (vazio sem motivo).
    /// </summary>
    internal static bool Ativo(string pastaDaInstalacao, DateTime agoraUtc, out string motivo)
    {
        motivo = "";
        var caminho = Path.Combine(pastaDaInstalacao, NomeDoArquivo);
        string[] linhas;
        DateTime gravadoEm;
        try
        {
            if (!File.Exists(caminho)) return false;
            linhas = File.ReadAllLines(caminho);
            gravadoEm = File.GetLastWriteTimeUtc(caminho);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // O instalador está escrevendo o sinal agora mesmo.
            return true;
        }

        var inicio = linhas.Length > 0
                     && DateTimeOffset.TryParse(linhas[0].Trim(), System.Globalization.CultureInfo.InvariantCulture,
                         System.Globalization.DateTimeStyles.AssumeUniversal, out var lido)
            ? lido.UtcDateTime
            : gravadoEm;
        // Um sinal do futuro ou velho demais não vale: relógio trocado ou instalador morto.
        if (inicio > agoraUtc + TimeSpan.FromMinutes(5) || agoraUtc - inicio > Validade) return false;
        motivo = linhas.Length > 1 ? linhas[1].Trim() : "";
        return true;
    }

    /// <summary>A frase para quem tentou abrir durante a instalação.</summary>
    internal static string Frase(string motivo) =>
        "O Valvotra está sendo instalado ou atualizado neste computador. Aguarde o instalador terminar e abra de novo."
        + (string.IsNullOrWhiteSpace(motivo) ? "" : $" ({motivo})");
}
