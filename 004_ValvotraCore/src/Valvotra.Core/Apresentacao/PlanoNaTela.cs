namespace Valvotra.Core.Apresentacao;

public static class PlanoNaTela
{
    public const string TextoSemRemoto = "O seu plano não inclui o uso entre aparelhos.";

    public const string TextoParForaDoPlano =
        "Este aparelho está fora dos aparelhos escolhidos para o uso entre aparelhos.";

    public const string LegendaForaDoPlano = "fora do plano";

    public const string LegendaNaoAutorizado = "não autorizado";

    /// <summary>
    /// Interpreta o que a verificação do uso remoto respondeu. Nos três motivos conhecidos (limite de aparelhos,
    /// escolha pendente, fora do plano) a frase já vem pronta do servidor; nos outros vale o texto genérico do plano.
    /// Sem verificação, o que vale é o que os pares disseram.
    /// </summary>
    public static RestricaoDoPlano? DoExplorar(DecisaoDoUsoRemoto? meu, bool parForaDoPlano)
    {
        if (meu is { Conectar: false, Texto: not null })
        {
            return meu.Motivo is "limite_de_aparelhos" or "escolha_pendente" or "fora_do_plano"
                ? new RestricaoDoPlano(meu.Texto, meu.Acao)
                : new RestricaoDoPlano(TextoSemRemoto, AcaoDoUsoRemoto.VerPlanos);
        }
        return parForaDoPlano ? new RestricaoDoPlano(TextoParForaDoPlano, AcaoDoUsoRemoto.EscolherAparelhos) : null;
    }

    public static string? LegendaAntesDaPresenca(string plataforma, bool pendenteDeAutorizacao, bool foraDoPlano,
        bool offline, string textoOffline)
    {
        if (pendenteDeAutorizacao) return plataforma + " · " + LegendaNaoAutorizado;
        if (foraDoPlano) return plataforma + " · " + LegendaForaDoPlano;
        return offline ? textoOffline : null;
    }

    /// <summary>
    /// Quais pares ficam fora do plano: os que a última leitura marcou como inativos. Uma leitura mais velha que a
    /// validade, ou adiantada além dela, não vale; se o servidor não tem a função, nenhum par fica de fora.
    /// </summary>
    public static IReadOnlyList<string> ParesForaDoPlano(LeituraDosPares leitura, DateTimeOffset agora)
    {
        if (leitura.Falha == FalhaDaPerguntaDoUsoRemoto.FuncaoInexistente) return Array.Empty<string>();
        if (leitura.Lista is not { Count: > 0 } pares || leitura.LidaEm is not { } lida) return Array.Empty<string>();
        if (agora - lida > PlanoDosPares.Validade || lida > agora + PlanoDosPares.Validade) return Array.Empty<string>();
        return pares.Where(par => !par.Ativo).Select(par => par.ValvotraId.ToString("d").ToLowerInvariant()).ToArray();
    }
}
