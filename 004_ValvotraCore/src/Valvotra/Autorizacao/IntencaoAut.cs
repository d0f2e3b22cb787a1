// =============================================================================
// Autorizacao de Pedido — intencao e journal duravel da sonda de autorizacao.
// =============================================================================

using System.Security.Cryptography;

namespace Valvotra.Autorizacao;

/// <summary>A decisao escolhida para um pedido.</summary>
public sealed record IntencaoAut(string RequestId, string Decisao)
{
    /// <summary>A varredura: nao e decisao de pedido nenhum.</summary>
    public static IntencaoAut Varredura() => new("*", "expirar");
}

/// <summary>O journal da decisao: cabecalho com a intencao e o SHA-256 do snapshot, separador e o snapshot.</summary>
public sealed partial record JournalAut(IntencaoAut Intencao, string TextoDoSnapshot)
{
    /// <summary>Identifica o formato do journal.</summary>
    public const string Formato = "valvotra-sonda-autorizacao-journal-1";
    // Nao e linha 'k=v': separa o cabecalho do snapshot.
    public const string Separador = "--- snapshot ---";

    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 bytes, always 64 characters. Any change to a single
    /// byte of the snapshot text changes it.
    /// </summary>
    public static string Sha256Hex(string s) => Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s)));

    /// <summary>O texto do arquivo: journal + separador + snapshot. O SHA cobre 'TextoDoSnapshot'.</summary>
    public string Texto()
    {
        var t = new Tabela();
        t.Por("formato", Formato);
        t.Por("request_id", Intencao.RequestId);
        t.Por("decisao", Intencao.Decisao);
        t.Por("sha256", Sha256Hex(TextoDoSnapshot));
        // The separator line and a newline come after the table, then the snapshot verbatim. The
        // sha256 field was computed over exactly those snapshot characters.
        return t.Texto(
            "JOURNAL DA SONDA DE AUTORIZACAO — intencao duravel.",
            "Se este arquivo existe e e valido, a decisao JA FOI ESCOLHIDA de forma duravel.",
            "A recuperacao reaplica o snapshot abaixo. NAO apague este arquivo a mao.") +
            Separador + "\n" + TextoDoSnapshot;
    }
}
