namespace LorsaNex.Ipc;

/// <summary>
/// O ritmo de repintar o cartão de um download: o progresso chega muitas vezes por segundo e repintar a cada pacote
/// trava a lista. Pinta quando o estado muda, quando o download termina, e no máximo a cada <see cref="Intervalo"/>.
/// </summary>
internal sealed class RitmoDaRepintura
{
    internal static readonly TimeSpan Intervalo = TimeSpan.FromMilliseconds(250);

    internal readonly record struct Decisao(bool Pintar, int Indice);

    private readonly Dictionary<string, (string Estado, DateTimeOffset Quando)> _ultimas = new(StringComparer.Ordinal);

    /// <summary>Decide se o cartão da <paramref name="chave"/>, na linha dada (negativa: fora da lista), repinta agora.</summary>
    internal Decisao Decidir(string chave, DownloadNaJanela estado, int linha, DateTimeOffset agora)
    {
        if (linha < 0) return new Decisao(false, linha);
        if (_ultimas.TryGetValue(chave, out var ultima)
            && string.Equals(ultima.Estado, estado.Estado, StringComparison.Ordinal)
            && !estado.Concluido
            && agora - ultima.Quando < Intervalo)
        {
            return new Decisao(false, linha);
        }
        _ultimas[chave] = (estado.Estado, agora);
        return new Decisao(true, linha);
    }

    /// <summary>Uma busca nova: as linhas mudaram, nada do que foi pintado vale mais.</summary>
    internal void EsquecerTudo() => _ultimas.Clear();
}
