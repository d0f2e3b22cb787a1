namespace LorsaNex.Conta;

/// <summary>
/// O passe offline de produto: o armazenamento do passe e a <see cref="RegraDoPasseOffline"/>
/// juntos. É o único caminho para avaliar o passe — cada avaliação válida grava a leitura de
/// agora, para que o próximo intervalo (e um relógio que volte) seja medido a partir dela.
/// </summary>
internal sealed class GuardaDoPasse
{
    private readonly IArmazenamentoDoPasse _armazenamento;
    private readonly Func<ObservacaoDoTempo> _relogio;
    private readonly Action<string>? _diario;
    private readonly Lock _trava = new();

    internal GuardaDoPasse(IArmazenamentoDoPasse armazenamento, Func<ObservacaoDoTempo> relogio, Action<string>? diario = null)
    {
        _armazenamento = armazenamento;
        _relogio = relogio;
        _diario = diario;
    }

    /// <summary>O passe do produto: arquivo protegido ao lado da sessão e o relógio do sistema.</summary>
    internal static GuardaDoPasse DoProduto(Action<string> diario) =>
        new(new ArmazenamentoDoPasseDPAPI(), RelogioDoSistema.Observar, diario);

    /// <summary>
    /// Avalia o passe gravado para a conta. O aparelho do passe é este perfil: o arquivo só se
    /// lê com a proteção deste usuário nesta máquina.
    /// </summary>
    internal AvaliacaoDoPasse Avaliar(string? conta)
    {
        if (string.IsNullOrEmpty(conta))
            return new AvaliacaoDoPasse(SituacaoDoPasse.SemSessao, null);

        lock (_trava)
        {
            var passe = _armazenamento.Ler();
            if (passe is null)
                return new AvaliacaoDoPasse(SituacaoDoPasse.Ausente, null);

            var avaliacao = RegraDoPasseOffline.Avaliar(passe, conta, string.Empty, _relogio());

            // Só o passe recalculado guarda a leitura nova; o relógio inconsistente mantém a âncora antiga.
            if (avaliacao.Situacao is SituacaoDoPasse.Valido or SituacaoDoPasse.Vencido
                && !ReferenceEquals(avaliacao.Passe, passe))
                Gravar(avaliacao.Passe);

            if (!avaliacao.Valido)
                _diario?.Invoke($"Passe offline: {avaliacao.Situacao}");
            return avaliacao;
        }
    }

    /// <summary>A conta acabou de se validar na rede: passe novo, 30 dias a partir de agora.</summary>
    internal void Emitir(string conta)
    {
        lock (_trava)
        {
            var agora = _relogio();
            Gravar(RegraDoPasseOffline.Emitir(conta, string.Empty, agora.RelogioS, agora));
        }
    }

    internal void Apagar()
    {
        lock (_trava) _armazenamento.Apagar();
    }

    private void Gravar(PasseOffline passe)
    {
        try
        {
            _armazenamento.Gravar(passe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            _diario?.Invoke($"Passe offline: não foi possível gravar ({ex.GetType().Name}).");
        }
    }
}
