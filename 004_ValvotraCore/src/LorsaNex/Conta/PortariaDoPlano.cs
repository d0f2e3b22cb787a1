using Valvotra.Core.Apresentacao;

namespace LorsaNex.Conta;

/// <summary>
/// Os pares do lado do plano: lê a lista dos aparelhos que o plano mantém e encerra as sessões abertas com os
/// pares que ficaram de fora. A decisão de cada par é a de <see cref="PlanoDosPares.Decidir"/>; aqui só se lê,
/// se guarda a última leitura e se age sobre ela.
/// </summary>
internal sealed class PortariaDoPlano
{
    private readonly Func<CancellationToken, Task<IReadOnlyList<AparelhoNoPlano>>> _ler;
    private readonly Func<DateTimeOffset> _agora;
    private readonly Action<string>? _diario;
    private readonly Lock _trava = new();

    // Só com o _trava.
    private LeituraDosPares _leitura = LeituraDosPares.Nenhuma;
    private bool _lendo;

    /// <param name="ler">A ida ao plano pela lista; falhas como <see cref="ErroDaPerguntaDoUsoRemoto"/>.</param>
    /// <param name="agora">O relógio — injetável para o teste.</param>
    /// <param name="diario">Uma linha no diário.</param>
    internal PortariaDoPlano(
        Func<CancellationToken, Task<IReadOnlyList<AparelhoNoPlano>>> ler,
        Func<DateTimeOffset>? agora = null,
        Action<string>? diario = null)
    {
        _ler = ler;
        _agora = agora ?? (() => DateTimeOffset.UtcNow);
        _diario = diario;
    }

    /// <summary>Os pares (ValvotraId) com sessão aberta agora — quem tem as sessões diz.</summary>
    internal Func<IReadOnlyCollection<string>>? ParesAbertos { get; set; }

    /// <summary>Encerra as sessões com um par: (ValvotraId do par, motivo).</summary>
    internal Action<string, string>? Encerrar { get; set; }

    internal LeituraDosPares Leitura { get { lock (_trava) return _leitura; } }

    /// <summary>Lê a lista sem esperar; uma leitura em andamento basta.</summary>
    internal void LerEmSegundoPlano(string gatilho) => _ = LerAsync(gatilho, CancellationToken.None);

    /// <summary>
    /// Lê a lista — não antes de <see cref="PlanoDosPares.IntervaloDaReleitura"/> da última tentativa — e encerra
    /// as sessões dos pares que o plano recusa.
    /// </summary>
    internal async Task LerAsync(string gatilho, CancellationToken ct)
    {
        lock (_trava)
        {
            var agora = _agora();
            if (_lendo) return;
            if (_leitura.TentadaEm is { } tentada && tentada <= agora && agora - tentada < PlanoDosPares.IntervaloDaReleitura)
                return;
            _lendo = true;
        }
        try
        {
            IReadOnlyList<AparelhoNoPlano>? lista = null;
            FalhaDaPerguntaDoUsoRemoto falha = FalhaDaPerguntaDoUsoRemoto.SemConexao;
            try { lista = await _ler(ct).ConfigureAwait(false); }
            catch (ErroDaPerguntaDoUsoRemoto erro) { falha = erro.Falha; }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is not OutOfMemoryException) { /* rede, prazo, resposta ilegível: sem conexão */ }

            lock (_trava)
            {
                var agora = _agora();
                _leitura = lista is not null ? _leitura.ComLista(lista, agora) : _leitura.ComFalha(falha, agora);
            }
            if (lista is null)
            {
                _diario?.Invoke($"PLANO DOS PARES · a leitura falhou ({falha}) · gatilho {gatilho}");
                return;
            }
            EncerrarForaDoPlano();
        }
        finally
        {
            lock (_trava) _lendo = false;
        }
    }

    /// <summary>Os pares que a tela mostra como fora do plano.</summary>
    internal IReadOnlyList<string> ForaDoPlanoNaTela() => PlanoNaTela.ParesForaDoPlano(Leitura, _agora());

    private void EncerrarForaDoPlano()
    {
        var abertos = ParesAbertos?.Invoke();
        if (abertos is null || abertos.Count == 0) return;
        var leitura = Leitura;
        var agora = _agora();
        foreach (var par in abertos)
        {
            var decisao = PlanoDosPares.Decidir(leitura, par, agora);
            if (decisao.Veredito != VereditoDoPar.Recusa) continue;
            var motivo = decisao.Motivo ?? PermissaoDoUsoRemoto.ForaDoPlano;
            _diario?.Invoke(PlanoDosPares.LinhaDoDiario(par, motivo));
            try { Encerrar?.Invoke(par, motivo); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _diario?.Invoke($"PLANO DOS PARES · encerrar {par} falhou ({ex.GetType().Name})");
            }
        }
    }
}
