using System.Globalization;
using Valvotra.Core.Apresentacao;

namespace Valvotra.App;

/// <summary>
/// Os textos da atualização na janela (a tela de atualização e a faixa do rodapé), a partir do que o agente informa
/// em <c>AgentAtualizacaoPayload</c>: tipo (<c>obrigatoria</c>, <c>obrigatoria-em-breve</c> ou opcional), builds,
/// motivo, prazo e andamento do download.
/// </summary>
internal static class TextosDaAtualizacao
{
    /// <summary>
    /// A fixed pt-BR culture keeps month names in Portuguese whatever the machine's culture is. The
    /// dates are also converted to local time first, so the day shown follows the user's clock. For
    /// example, "d 'de' MMMM" gives "5 de março".
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// The match is exact and case-sensitive. Any other value, including an empty string or a
    /// differently cased "Obrigatoria", falls to the optional title.
    /// </summary>
    internal static string Titulo(string tipo) => tipo switch
    {
        "obrigatoria" => "Atualização obrigatória",
        "obrigatoria-em-breve" => "Atualização obrigatória em breve",
        _ => "Atualização disponível",
    };

    /// <summary>
    /// A blank or whitespace-only version shows only the build, e.g. "build 412". Otherwise the
    /// result reads "2.3.1 (build 412)".
    /// </summary>
    internal static string Versao(string versao, int build) =>
        string.IsNullOrWhiteSpace(versao) ? $"build {build}" : $"{versao} (build {build})";

    /// <summary>O motivo publicado no manifesto, dito por extenso; vazio quando não há motivo conhecido.</summary>
    internal static string Motivo(string? motivo) => motivo switch
    {
        "seguranca" => "Esta atualização corrige um problema de segurança",
        "compatibilidade" => "Esta atualização mantém a compatibilidade com os outros aparelhos e o serviço",
        _ => "",
    };

    /// <summary>O que a versão instalada já não faz enquanto a atualização obrigatória não é instalada.</summary>
    internal static string Efeito(bool aplicativoBloqueado) => aplicativoBloqueado
        ? "Até instalar, o Valvotra fica bloqueado neste aparelho."
        : "Até instalar, a busca em outros aparelhos fica suspensa neste aparelho.";

    /// <summary>A data a partir da qual a atualização passa a ser obrigatória, e o que ela vai travar.</summary>
    internal static string EmBreve(DateTimeOffset desde, bool aplicativo) =>
        $"A partir de {desde.ToLocalTime().ToString("d 'de' MMMM", PtBr)}, ela será obrigatória: sem ela, "
        + (aplicativo ? "o Valvotra deixa de abrir neste aparelho." : "a busca em outros aparelhos para neste aparelho.");

    /// <summary>O andamento do download do instalador.</summary>
    internal static string Baixando(long baixado, long total) => total > 0
        ? $"Baixando a atualização… {FormatacaoPtBr.Bytes(baixado)} de {FormatacaoPtBr.Bytes(total)}"
        : $"Baixando a atualização… {FormatacaoPtBr.Bytes(baixado)}";

    /// <summary>A frase do rodapé da janela principal; nula quando não há o que avisar.</summary>
    internal static string? Faixa(string tipo, bool aplicativoBloqueado, int? buildDisponivel, DateTimeOffset? obrigatoriaDesde) => tipo switch
    {
        "obrigatoria" => aplicativoBloqueado
            ? "Atualização obrigatória: instale para continuar usando o Valvotra."
            : "Atualização obrigatória: instale para voltar a buscar em outros aparelhos.",
        "obrigatoria-em-breve" => obrigatoriaDesde is { } desde
            ? $"Atualização obrigatória a partir de {desde.ToLocalTime().ToString("d 'de' MMMM", PtBr)}. Clique para ver."
            : "Atualização obrigatória em breve. Clique para ver.",
        _ => buildDisponivel is { } build ? $"Nova versão disponível (build {build}). Clique para ver." : null,
    };
}
