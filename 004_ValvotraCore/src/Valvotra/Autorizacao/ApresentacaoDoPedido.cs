namespace Valvotra.Autorizacao;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// Apresentação que o aparelho anexa a um pedido: a própria identificação — request_id,
/// Valvotra ID, plataforma e nome legível — em forma canônica (cabeçalho versionado, um campo
/// por linha, em ordem fixa), seguida, depois de <see cref="SeparadorDaAssinatura"/>, da
/// assinatura desse canônico.
/// </summary>
public static class ApresentacaoDoPedido
{
    /// Versão do formato — a primeira linha da coluna.
    public const string Cabecalho = "valvotra-apresentacao-v1";

    /// <summary>
    /// Separador entre o canônico e a assinatura na coluna; a última ocorrência marca onde o
    /// canônico termina e a assinatura começa.
    /// </summary>
    public const string SeparadorDaAssinatura = "\nassinatura=";

    /// <summary>Limite do nome na coluna, em escalares Unicode.</summary>
    public const int LimiteDoNome = 80;

    /// <summary>
    /// Normalização do nome destinado a esta coluna: descarta os caracteres de controle (abaixo
    /// de 32 e DEL), corta espaço das pontas, limita a <see cref="LimiteDoNome"/> escalares
    /// Unicode e torna a cortar espaço caso o corte tenha caído atrás de um separador.
    /// <c>null</c> para o que entra <c>null</c> ou para o que fica vazio depois disso.
    /// </summary>
    public static string NormalizarNome(string bruto)
    {
        // A null input returns null before any work, so callers can pass an absent nickname or
        // system name straight through.
        if (bruto is null) return null;
        var semControle = new StringBuilder(bruto.Length);
        foreach (var caractere in bruto)
            if (caractere > 31 && caractere != 127) semControle.Append(caractere);
        // Trimming before counting keeps leading spaces from using up the limit.
        var aparado = semControle.ToString().Trim();
        var cortado = new StringBuilder(aparado.Length);
        var contado = 0;
        // Counts Unicode scalars, not chars: 80 emoji outside the BMP fill the limit at 160 chars.
        // An unpaired surrogate comes out of EnumerateRunes as U+FFFD, so such a name never equals
        // its own normalization.
        foreach (var escalar in aparado.EnumerateRunes())
        {
            if (contado == LimiteDoNome) break;
            cortado.Append(escalar);
            contado += 1;
        }
        // The cut can leave a trailing space. For example, 79 letters, then a space, then more
        // text keeps the space as scalar 80, and this trim removes it.
        var normalizado = cortado.ToString().Trim();
        return normalizado.Length == 0 ? null : normalizado;
    }

    /// <summary>
    /// Canônico da apresentação: o cabeçalho e os quatro campos, um por linha. <c>null</c>
    /// quando um dos ids é vazio ou tem quebra de linha, quando a plataforma está fora de
    /// <see cref="Plataformas"/> ou quando o nome fica vazio depois da normalização.
    /// </summary>
    public static string Canonico(string requestId, string valvotraId, string plataforma, string nome)
    {
        if (requestId.Length == 0 || valvotraId.Length == 0) return null;
        // A newline in an id would add a line to the canonical form and break the fixed five-line
        // layout that Validar parses.
        if (requestId.Contains('\n') || valvotraId.Contains('\n')) return null;
        if (!Plataformas.Contains(plataforma)) return null;
        var nomeNormalizado = NormalizarNome(nome);
        if (nomeNormalizado is null) return null;
        // Field order and key spelling are part of the signed text. Validar rebuilds this string
        // and compares it exactly, so any change here invalidates every existing column.
        return string.Join(
            "\n",
            Cabecalho,
            "request_id=" + requestId,
            "valvotra_id=" + valvotraId,
            "plataforma=" + plataforma,
            "nome=" + nomeNormalizado);
    }

    /// <summary>
    /// Coluna da apresentação — o canônico do pedido seguido do separador e da assinatura dele
    /// pelo par dado. <c>null</c> quando não há nome ou canônico utilizável.
    /// </summary>
    public static string Coluna(SolicitacaoDeEntrada pedido, string plataforma, string nome, ParDeAssinatura par)
    {
        if (nome is null) return null;
        var canonico = Canonico(pedido.RequestId, pedido.Cartao.ValvotraId, plataforma, nome);
        if (canonico is null) return null;
        return canonico + SeparadorDaAssinatura + par.Assinar(canonico);
    }

    /// <summary>
    /// Lê e confere uma coluna recebida: só vale a apresentação de um pedido cuja autoassinatura
    /// confere, com os campos no conjunto e na ordem exatos, o <c>request_id</c> e o
    /// <c>valvotra_id</c> do pedido, uma plataforma conhecida, um nome já normalizado, um
    /// canônico que se reconstrói letra por letra e uma assinatura que confere com a PK de
    /// assinatura do cartão. Qualquer outra coisa, ou um erro no caminho, dá <c>null</c>.
    /// </summary>
    public static ApresentacaoValida Validar(string coluna, SolicitacaoDeEntrada pedido)
    {
        // Any exception along the way, for example a missing card on the request, is treated as an
        // invalid presentation.
        try
        {
            if (string.IsNullOrEmpty(coluna)) return null;
            // The card's own signature is checked first, because the card's signing PK is used
            // further down.
            if (!pedido.AutoassinaturaConfere()) return null;
            // Neither the name, which has had its control characters removed, nor the ids may
            // contain '\n'. So the separator never appears inside a well-formed canonical form,
            // and the last occurrence is the appended one.
            var separador = coluna.LastIndexOf(SeparadorDaAssinatura, StringComparison.Ordinal);
            if (separador < 0) return null;
            var canonico = coluna[..separador];
            var assinaturaQueChegou = coluna[(separador + SeparadorDaAssinatura.Length)..];
            if (assinaturaQueChegou.Length == 0) return null;
            // Only '\n' splits lines. A stray '\r' stays in the field and later fails the
            // normalization or reconstruction checks.
            var linhas = canonico.Split('\n');
            if (linhas.Length != 5 || linhas[0] != Cabecalho) return null;
            // Only the "key=" prefix is removed, so a value may itself contain '='.
            static string Campo(string[] linhas, int i, string chave) => linhas[i].StartsWith(chave + "=", StringComparison.Ordinal) ? linhas[i][(chave.Length + 1)..] : null;
            var requestId = Campo(linhas, 1, "request_id");
            var valvotraId = Campo(linhas, 2, "valvotra_id");
            var plataforma = Campo(linhas, 3, "plataforma");
            var nome = Campo(linhas, 4, "nome");
            if (requestId is null || valvotraId is null || plataforma is null || nome is null) return null;
            // Ties the presentation to this request and this card. A column copied from another
            // request or another device is rejected.
            if (requestId != pedido.RequestId || valvotraId != pedido.Cartao.ValvotraId) return null;
            if (!Plataformas.Contains(plataforma)) return null;
            // The name must already be in normalized form, so the name shown is exactly the name
            // that was signed. For example, " Ana" is rejected.
            if (NormalizarNome(nome) != nome) return null;
            // The exact rebuild also rejects empty ids and any difference the field checks above
            // do not catch.
            if (Canonico(requestId, valvotraId, plataforma, nome) != canonico) return null;
            // The signature is verified last, after all the cheaper structural checks.
            if (!AssinaturaP3.Confere(canonico, assinaturaQueChegou, pedido.Cartao.PkAssinatura)) return null;
            return new ApresentacaoValida(requestId, valvotraId, plataforma, nome);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Apresentações válidas indexadas pelo <c>request_id</c> do pedido — cada uma já confere com
    /// o pedido e a assinatura do cartão dele (<see cref="Validar"/>). Vazio quando nada
    /// recolhido é apresentação.
    /// </summary>
    public static Dictionary<string, ApresentacaoValida> ValidasPorPedido(IEnumerable<PedidoRecolhido> recolhidos)
    {
        var resultado = new Dictionary<string, ApresentacaoValida>(StringComparer.Ordinal);
        foreach (var recolhido in recolhidos)
        {
            var valida = ApresentacaoDoPedido.Validar(recolhido.Apresentacao, recolhido.Pedido);
            if (valida is not null) resultado[valida.RequestId] = valida; // duplicata de request_id: última vence
        }
        return resultado;
    }

    /// <summary>
    /// O nome de exibição de um pedido de entrada, nesta precedência: o nome vivo; o nome da
    /// apresentação, quando ela é do mesmo aparelho do pedido; o nome lembrado; <c>null</c> para
    /// o que sobrou.
    /// </summary>
    public static string NomeParaPedido(
        SolicitacaoDeEntrada pedido,
        Func<string, string> vivo,
        IReadOnlyDictionary<string, ApresentacaoValida> apresentacoes,
        Func<string, string> lembrado)
        => NomeComApresentacao(pedido, vivo, Da(pedido, apresentacoes), lembrado);

    /// <summary>
    /// Mesma precedência de <see cref="NomeParaPedido"/> com a apresentação já resolvida por
    /// quem chamou.
    /// </summary>
    public static string NomeComApresentacao(
        SolicitacaoDeEntrada pedido,
        Func<string, string> vivo,
        ApresentacaoValida apresentacao,
        Func<string, string> lembrado)
    {
        var id = pedido.Cartao.ValvotraId;
        var doVivo = vivo?.Invoke(id);
        // A name that is only whitespace does not win and falls through to the presentation.
        if (doVivo is not null && !string.IsNullOrWhiteSpace(doVivo)) return doVivo;
        var aparelho = DoMesmoAparelho(pedido, apresentacao);
        if (aparelho is not null)
        {
            return aparelho.Nome; // já normalizado, conferido em Validar
        }
        var doLembrado = lembrado?.Invoke(id);
        if (doLembrado is not null && !string.IsNullOrWhiteSpace(doLembrado)) return doLembrado;
        return null;
    }

    /// <summary>A apresentação, só quando o Valvotra ID dela é o do cartão do pedido.</summary>
    private static ApresentacaoValida DoMesmoAparelho(SolicitacaoDeEntrada pedido, ApresentacaoValida apresentacao)
    {
        // This check is repeated here even though Validar already did it, because
        // NomeComApresentacao and DetalheComApresentacao accept any presentation from their
        // caller.
        if (apresentacao is null || apresentacao.ValvotraId != pedido.Cartao.ValvotraId) return null;
        return apresentacao;
    }

    /// <summary>
    /// Apresentação do pedido em <paramref name="apresentacoes"/>, só quando o Valvotra ID dela é
    /// o do cartão do pedido.
    /// </summary>
    public static ApresentacaoValida Da(SolicitacaoDeEntrada pedido, IReadOnlyDictionary<string, ApresentacaoValida> apresentacoes)
    {
        // The dictionary is keyed only by request_id, so an entry under the same key for a
        // different card is discarded.
        if (apresentacoes is null || !apresentacoes.TryGetValue(pedido.RequestId, out var valida) || valida.ValvotraId != pedido.Cartao.ValvotraId) return null;
        return valida;
    }

    /// <summary>
    /// Detalhe da linha para um pedido de entrada: o Valvotra ID curto e a época do cartão —
    /// mais a plataforma legível, quando a apresentação é do mesmo aparelho do pedido.
    /// </summary>
    public static string DetalheDoPedido(
        SolicitacaoDeEntrada pedido,
        IReadOnlyDictionary<string, ApresentacaoValida> apresentacoes)
        => DetalheComApresentacao(pedido, Da(pedido, apresentacoes));

    /// <summary>
    /// Mesmo detalhe de <see cref="DetalheDoPedido"/> com a apresentação já resolvida por quem
    /// chamou.
    /// </summary>
    public static string DetalheComApresentacao(SolicitacaoDeEntrada pedido, ApresentacaoValida apresentacao)
    {
        var detalhe = $"ID {RotuloDoAparelho.Curto(pedido.Cartao.ValvotraId)} · época {pedido.Cartao.Epoca}";
        // With no matching presentation, the null platform falls to the default arm and only the
        // ID and epoch are shown.
        var plataforma = RotuloDaPlataforma(DoMesmoAparelho(pedido, apresentacao)?.Plataforma);
        return plataforma is null ? detalhe : detalhe + " · " + plataforma;
    }

    // os três valores aceitos no campo plataforma da apresentação
    public static readonly IReadOnlyList<string> Plataformas = ["ios", "android", "windows"];

    /// <summary>Nome de exibição da plataforma, null para valor fora do conjunto.</summary>
    public static string RotuloDaPlataforma(string plataforma)
        => plataforma switch { "ios" => "iOS", "android" => "Android", "windows" => "Windows", _ => null };

    /// <summary>
    /// O nome legível que o aparelho apresenta: o apelido normalizado, senão o nome do sistema
    /// normalizado, senão a plataforma legível mais os oito primeiros caracteres do Valvotra ID.
    /// </summary>
    public static string NomeLegivel(
        string apelido,
        string nomeDoSistema,
        string plataformaLegivel,
        string valvotraId)
    {
        var doCortador = NormalizarNome(apelido);
        if (doCortador is not null) return doCortador;
        var doSistema = NormalizarNome(nomeDoSistema);
        if (doSistema is not null) return doSistema;
        // The fallback does not go through NormalizarNome. The cut is by chars, giving for example
        // "Android · 1a2b3c4d"; an id of 8 chars or fewer is used whole.
        var id = valvotraId.Length <= 8 ? valvotraId : valvotraId[..8];
        return plataformaLegivel + " · " + id;
    }
}
