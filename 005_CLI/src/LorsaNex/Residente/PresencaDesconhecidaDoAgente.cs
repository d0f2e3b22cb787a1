using LorsaNex.Conta;
using LorsaNex.Par;
using Valvotra.Autorizacao;

namespace LorsaNex.Residente;

/// <summary>
/// Quem enxerga aparelhos presentes que o livro ainda não conhece pede a
/// autorização sozinho, numa passada só.
/// </summary>
internal sealed class PresencaDesconhecidaDoAgente
{
    /// <summary>O que cabe numa passada só.</summary>
    internal static readonly TimeSpan PrazoDoPedido = TimeSpan.FromSeconds(20);

    private readonly Func<string> _lerConta;
    private readonly Func<IEnumerable<string>> _conhecidos;
    private readonly Func<IReadOnlyList<string>, CancellationToken, Task> _pedir;
    private readonly Action<string>? _registrar;
    private readonly Func<long> _agoraS;
    private readonly CancellationToken _vida;
    private readonly System.Threading.Lock _trava = new();
    private readonly Dictionary<string, long> _jaPedidos = new(StringComparer.Ordinal);
    private string? _conta;
    private long? _ultimaS; // o último PEDIDO desta conta — o que segura a cadência

    public PresencaDesconhecidaDoAgente(
        Func<string> conta,
        Func<IEnumerable<string>> conhecidos,
        Func<IReadOnlyList<string>, CancellationToken, Task> pedir,
        Action<string>? registrar = null,
        Func<long>? agoraS = null,
        CancellationToken vida = default)
    {
        _lerConta = conta;
        _conhecidos = conhecidos;
        _pedir = pedir;
        _registrar = registrar;
        // Default clock in Unix seconds; the cadence is kept at one-second resolution.
        _agoraS = agoraS ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        _vida = vida;
    }

    /// <summary>
    /// Os aparelhos que o livro já conhece: os fixados, este aparelho e os
    /// lembrados no cache que não saíram da conta.
    /// </summary>
    internal static IEnumerable<string> Conhecidos(
        IEnumerable<string>? fixacoes, string? eu, CacheDeAparelhos? cache)
    {
        // Null inputs count as empty. An empty own id is left out. A cache entry with no
        // SaiuDaConta value counts as still known.
        var fixados = fixacoes ?? [];
        IEnumerable<string> doPar = eu is { Length: > 0 } ? [eu] : [];
        var doCache = cache?.Ler().Aparelhos
            .Where(a => !a.SaiuDaConta.GetValueOrDefault())
            .Select(a => a.ValvotraId);
        IEnumerable<string> lembrados = doCache ?? [];
        return fixados.Concat(doPar).Concat(lembrados);
    }

    /// <summary>Avalia os presentes em segundo plano, sem segurar quem chamou.</summary>
    internal void AoVerPresentes(IReadOnlyCollection<string> presentes)
    {
        // Copied before leaving the caller's thread, so later changes to the caller's collection
        // do not reach the evaluation.
        var copia = presentes.ToArray();
        // The task is discarded; AvaliarAsync catches every exception, so none goes unobserved.
        _ = Task.Run(() => AvaliarAsync(copia));
    }

    /// <summary>Devolve os aparelhos pelos quais a passada foi pedida; vazio quando nenhuma foi.</summary>
    internal async Task<IReadOnlyList<string>> AvaliarAsync(IReadOnlyCollection<string> presentes)
    {
        try
        {
            var conta = _lerConta();
            if (string.IsNullOrEmpty(conta)) return [];

            string[] ids = [.. presentes.Select(IdDoFio.Canonico)];
            var conhecidos = _conhecidos().Select(IdDoFio.Canonico).ToArray();

            IReadOnlyList<string> novos;
            using (_trava.EnterScope())
            {
                // On an account change, the devices already asked about and the cadence start over
                // for the new account.
                if (_conta != conta)
                {
                    _conta = conta;
                    _jaPedidos.Clear();
                    _ultimaS = null; // cada conta pode perguntar o seu próprio primeiro aparelho
                }
                var agora = _agoraS();
                novos = PoliticaDeConsultasDoLivro.AnteciparPorPresenca(agora, _ultimaS, ids, conhecidos, _jaPedidos);
                if (novos.Count == 0) return [];
                // Marked as asked before the pass runs, and a failed pass does not clear them.
                foreach (var n in novos) _jaPedidos[n] = agora;
                _ultimaS = agora;
            }

            _registrar?.Invoke($"livro: presenca de {novos.Count} aparelho(s) desconhecido(s) — uma passada e a lista.");
            using var prazo = CancellationTokenSource.CreateLinkedTokenSource(_vida);
            prazo.CancelAfter(PrazoDoPedido);
            // One pass serves every new device, whatever their count.
            await _pedir(["presenca_desconhecida"], prazo.Token).ConfigureAwait(false);
            return novos;
        }
        catch (Exception ex)
        {
            _registrar?.Invoke($"livro: passada por presenca falhou ({ex.GetType().Name}).");
            return [];
        }
    }
}
