using System;
using System.Collections.Generic;
using System.Linq;

namespace Valvotra.Core.Apresentacao;

/// <summary>
/// Texto e decisões da tela de escolha dos aparelhos: o que entra no plano
/// quando a conta tem mais aparelhos que o limite.</summary>
public static class EscolhaDeAparelhos
{
    // ------------------------------------------------------------- textos fixos

    public const string Titulo = "Aparelhos com uso entre aparelhos";

    /// <summary>Por que a tela aparece: o plano permite um certo número de
    /// aparelhos.</summary>
    public static string Subtitulo(int limite) =>
        "Seu plano permite " + Aparelhos(limite) +
        ". Os outros continuam na conta, com tudo o que é local.";

    /// <summary>O limite do plano, em texto.</summary>
    public static string TextoDoLimite(int limite) =>
        "O plano permite até " + Aparelhos(limite) + ".";

    public const string Salvar = "Salvar";

    /// <summary>A marca do aparelho em que o programa está.</summary>
    public const string EsteAparelho = "(este aparelho)";

    /// <summary>O que sai quando a escolha não pôde ser salva.</summary>
    public const string TextoDoErro = "Não foi possível salvar a escolha agora. Tente de novo.";

    /// <summary>O que sai quando a lista dos aparelhos não pôde ser carregada.</summary>
    public const string TextoDoErroAoCarregar = "Não foi possível carregar os aparelhos agora. Tente de novo.";

    /// <summary>Aviso enquanto a lista dos aparelhos é consultada.</summary>
    public const string TextoCarregando = "Consultando os aparelhos da conta…";

    /// <summary>Rótulo do botão que tenta de novo.</summary>
    public const string TentarDeNovo = "Tentar de novo";

    /// <summary>
    /// Only exactly 1 takes the singular; 0 and negative counts read as plural, e.g. 0 gives "0
    /// aparelhos".
    /// </summary>
    private static string Aparelhos(int n) => n == 1 ? "1 aparelho" : $"{n} aparelhos";

    /// <summary>Põe este aparelho em primeiro lugar; os outros ficam na ordem em que vieram.</summary>
    public static IReadOnlyList<AparelhoNoPlano> Ordenar(IEnumerable<AparelhoNoPlano> aparelhos,
                                                         Guid? esteAparelho) =>
        [..
            aparelhos
                .Select((a, i) => (a, i))
                .OrderBy(x => esteAparelho is { } id && x.a.ValvotraId == id ? 0 : 1)
                .ThenBy(x => x.i)
                .Select(x => x.a)];

    /// <summary>Quais vêm marcados ao abrir: os já escolhidos.</summary>
    public static IReadOnlySet<Guid> SelecaoInicial(IEnumerable<AparelhoNoPlano> aparelhos) =>
        aparelhos.Where(a => a.Escolhido).Select(a => a.ValvotraId).ToHashSet();

    /// <summary>True se ainda cabe marcar mais um aparelho.</summary>
    public static bool PodeMarcarMais(int marcados, int limite) => marcados < limite;

    /// <summary>True se pode salvar: de 1 até o limite.</summary>
    public static bool PodeSalvar(int marcados, int limite) => marcados >= 1 && marcados <= limite;

    /// <summary>O nome de um aparelho na lista, com a marca de qual é este.
    /// O apelido ganha do nome.</summary>
    public static string NomeNaLista(AparelhoNoPlano a, Guid? esteAparelho)
    {
        // A nickname or name made only of whitespace counts as absent. The chosen one is trimmed,
        // and "Aparelho" is used when both are blank. E.g. Apelido " Sala " and Nome "X" give
        // "Sala".
        string nome = !string.IsNullOrWhiteSpace(a.Apelido) ? a.Apelido.Trim()
                    : !string.IsNullOrWhiteSpace(a.Nome)    ? a.Nome.Trim()
                    : "Aparelho";
        // The marker is added only when esteAparelho has a value equal to the device id. With
        // null, no entry is marked.
        return esteAparelho is { } id && a.ValvotraId == id ? nome + " " + EsteAparelho : nome;
    }

    /// <summary>O nome do sistema de cada aparelho.</summary>
    public static string Plataforma(string? codigo) => codigo switch
    {
        "ios" => "iPhone", "android" => "Android", "windows" => "Windows", "mac" => "Mac",
        _ => codigo is null or "" ? "—" : codigo,
    };

    /// <summary>O primeiro limite positivo da lista, ou 0.</summary>
    public static int Limite(IReadOnlyList<AparelhoNoPlano> aparelhos) =>
        aparelhos.Select(a => a.Limite).FirstOrDefault(l => l > 0);

    /// <summary>True se algum aparelho pede a escolha.</summary>
    public static bool PrecisaEscolher(IReadOnlyList<AparelhoNoPlano> aparelhos) =>
        aparelhos.Any(a => a.PrecisaEscolher);
}
