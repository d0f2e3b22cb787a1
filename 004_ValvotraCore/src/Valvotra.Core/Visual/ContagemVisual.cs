using System.Globalization;

namespace Valvotra.Core.Visual;

/// <summary>
/// O que o Diretor sabe sobre a unidade que o usuario pediu para pesquisar.
///
/// <para>Existe porque a barra so via o que ja tinha sido <i>indexado</i>,
/// enquanto quem faz o trabalho enumera o resto da arvore a parte. Uma
/// pasta inteira nova chegava no indice a poucos itens por segundo: a
/// barra andava devagar demais para um estado que a maquina conhece no
/// segundo exato em que ele acontece.</para>
///
/// <para>A resposta e saber o total <b>antes</b> de abrir a primeira
/// foto. Ele nao e estimado: o Scribe conta a lista primeiro e mostra
/// "Processando foto 3 de 128" no console ha muito tempo — a informacao
/// ja era local e ficava la, inacessivel aos olhos de quem espera uma
/// cortina e recebe cinco imagens. Esta record e so o jeito de
/// entregar esse numero a um lugar que nao abre terminal:
/// <see cref="ApresentacaoDaBuscaVisual"/> guarda um destes e a
/// <c>CortinaVisual</c> o desenha.</para>
///
/// <para>E um contador vindo de um canal que a armazem autoriza, nunca
/// do desenho: a mesma fronteira do Raio-X. Um glifo ou uma descricao
/// que cheguem aqui entram pelo metodo no lado de la, melhoram ou
/// somem e deixam o testemunho intacto — exceto a ausencia, que e a
/// <c>null</c> do <see cref="RespostaDaApresentacao.Contagem"/> e
/// cancela.</para>
///
/// <para>Contado em <b>fotos</b>, nao em pastas: uma pasta aninhada
/// carrega a da mae, e o usuario que pediu "e meus filmes" quer saber
/// quantas imagens ja olhou, nao em quantas pastas isso foi parar.</para>
/// </summary>
public readonly record struct ContagemVisual(
    int TotalDescoberto,
    int Indexadas,
    int SemSuporte,
    int ComFalha)
{
    /// <summary>
    /// A contagem ainda nao existe. O coordenador comeca nela e a cortina
    /// continua onde esta — exatamente como antes existir esta record.
    /// </summary>
    public static ContagemVisual Zero { get; } = new(0, 0, 0, 0);

    /// <summary>Ha um total descoberto maior que zero.</summary>
    public bool TotalConhecido => TotalDescoberto > 0;

    /// <summary>
    /// Soma o que chegou com o que falhou em vez de descarta-lo.
    ///
    /// <para><c>FotosProcessadas</c> do Porteiro vale so para as que
    /// indexaram bem: cada miniatura morta ficava fora e a barra travava
    /// alguns poucos por cento antes do fim. O usuario quer saber que a
    /// visita terminou, e uma miniatura que virou o tile de erro cumpriu
    /// a sua parte igual a qualquer outra.</para>
    /// </summary>
    public int Processadas
    {
        get
        {
            int soma = Indexadas + SemSuporte + ComFalha;
            return TotalConhecido ? Math.Min(soma, TotalDescoberto) : soma;
        }
    }

    /// <summary>Fotos ainda sem destino — o que falta, em numeros.</summary>
    public int Pendentes => TotalConhecido ? Math.Max(0, TotalDescoberto - Processadas) : 0;

    /// <summary>De 0 a 100, sem NaN e sem passar de cem. Sem total, zero —
    /// uma barra indeterminada nao inventa numero nenhum.</summary>
    public int Percentual =>
        TotalConhecido
            ? (int)Math.Clamp(100L * Processadas / TotalDescoberto, 0, 100)
            : 0;

    /// <summary>Tudo que esta no total esta em alguma conta. E a alta
    /// da cortina, junto com o toldo e a palavra de quem exibe.</summary>
    public bool Completa => TotalConhecido && Pendentes == 0;

    /// <summary>
    /// A contagem principal: o que o usuario leu na barra.
    ///
    /// <para>"120 de 128 fotos processadas", e nunca o contrario em linguas
    /// que escrevem os numeros ao contrario do brasileiro — o formato e
    /// fixo, os numeros sao variaveis.</para>
    /// </summary>
    public string Andamento(CultureInfo? cultura = null)
    {
        CultureInfo c = cultura ?? CultureInfo.CurrentCulture;

        if (!TotalConhecido)
        {
            return Indexadas != 0
                ? string.Create(c, $"{Indexadas:N0} foto(s) indexada(s)")
                : string.Empty;
        }

        return string.Create(c, $"{Processadas:N0} de {TotalDescoberto:N0} fotos processadas");
    }

    /// <summary>
    /// Onde foi parar o resto — a resposta do "por que nao chegou em dez".
    ///
    /// <para>Quem so via o numero andar parado nao sabia que duas fotos
    /// nao tinham copia no indice, mas uma imagem nova e muito provavelmente
    /// ainda estava sendo conferida. Abrir o terminal para descobrir isso
    /// era inaceitavel; esta linha responde na propria barra, em texto que
    /// o <see cref="Lente.TextoDaParada"/> ja separou do jargao da maquina.</para>
    /// </summary>
    public string Detalhe(CultureInfo? cultura = null)
    {
        CultureInfo c = cultura ?? CultureInfo.CurrentCulture;
        List<string> partes = new(4);

        if (Indexadas > 0)
        {
            partes.Add(string.Create(c, $"{Indexadas:N0} indexada(s)"));
        }
        if (Pendentes > 0)
        {
            partes.Add(string.Create(c, $"{Pendentes:N0} pendente(s)"));
        }
        if (SemSuporte > 0)
        {
            partes.Add(string.Create(c, $"{SemSuporte:N0} sem suporte"));
        }
        if (ComFalha > 0)
        {
            partes.Add(string.Create(c, $"{ComFalha:N0} com falha"));
        }

        return string.Join(" · ", partes);
    }
}
