namespace Valvotra.Autorizacao;

/// <summary>
/// Propõe o primeiro aparelho da conta, quando o servidor ainda não tem livro
/// dela — e regista o desfecho, seja ele qual for.
///
/// As condições, na ordem:
///
///   (1) Livro local VIRGEM.
///   (2) O aparelho está registrado nesta conta.
///   (3) O servidor consultado NÃO TEM eventos desta conta.
///
/// Se valem, a âncora é assinada e publicada. Aceita, ela é gravada como raiz
/// do Livro local; RECUSADA, o aparelho NÃO é o primeiro. Qualquer outra
/// resposta — indisponível, timeout, resposta desconhecida — é indeterminada:
/// nada se grava, e a próxima sondagem tenta de novo.
/// </summary>
public static class PrimeiroAparelhoAutomatico
{
    public enum Desfecho { RAIZ_CRIADA, NAO_E_O_PRIMEIRO, NAO_SE_APLICA, INDETERMINADO }

    /// <summary>Uma linha que conta o que de fato se passou, ponto.</summary>
    public sealed record Resultado(Desfecho Desfecho, string Detalhe)
    {
        public string LinhaDoDiario() => $"primeiro aparelho · {Desfecho} · {Detalhe}";
        /// <summary>
        /// True only for RAIZ_CRIADA; an idempotent fixation also reports RAIZ_CRIADA.
        /// </summary>
        public bool CriouRaiz => Desfecho == Desfecho.RAIZ_CRIADA;
    }

    /// <summary>
    /// Tudo o que a decisão precisa, atrás de uma porta testável.
    /// </summary>
    public interface IPorta<TAncora>
    {
        bool ArmazemVirgem();
        Task<int> ContarEventosDaContaAsync(System.Threading.CancellationToken t);
        TAncora AssinarAncora();
        Task<PublicacaoDaAncora.Resposta> PublicarAsync(TAncora ancora, System.Threading.CancellationToken t);

        /// <summary>
        /// Grava a âncora como a raiz do Livro local, junto com a prova de que o
        /// servidor a aceitou.
        /// </summary>
        string FixarLocal(TAncora ancora, AncoraAceitaPeloServidor prova);
    }

    /// <summary>
    /// O ciclo todo, e o desfecho dele dito por extenso.
    /// </summary>
    public static async Task<Resultado> ExecutarAsync<TAncora>(
        IPorta<TAncora> p, bool registradoNaConta, System.Threading.CancellationToken t = default)
    {
        ArgumentNullException.ThrowIfNull(p);

        // (1) A condição local. Sem ela, não há o que propor.
        bool virgem;
        // A failed read gives INDETERMINADO rather than NAO_SE_APLICA, so a later probe still
        // checks the local book again.
        try { virgem = p.ArmazemVirgem(); }
        catch (Exception) { return new(Desfecho.INDETERMINADO, "não foi possível ler o Livro local"); }
        if (!virgem) return new(Desfecho.NAO_SE_APLICA, "livro local existente");

        // (2) O registro na conta — a única precondição que não mora no
        // armazém, e por isso vem como argumento.
        if (!registradoNaConta) return new(Desfecho.INDETERMINADO, "aparelho ainda não registrado na conta");

        // (3) Antes de decidir qualquer coisa: o servidor tem livro desta
        // conta? Se tem — ou se não souber informar —, nada se cria.
        int existentes;
        // Cancellation through t also lands in this catch, so a cancelled probe reports
        // INDETERMINADO instead of throwing.
        try { existentes = await p.ContarEventosDaContaAsync(t).ConfigureAwait(false); }
        catch (Exception)
        {
            return new(Desfecho.INDETERMINADO, "não foi possível consultar o livro da conta");
        }
        // Only a positive count stops here; zero, and any negative value, go on to signing the
        // anchor.
        if (existentes > 0)
            return new(Desfecho.NAO_E_O_PRIMEIRO,
                "a conta já tem livro de autorização");

        // (4) A âncora só é assinada quando a conta não tem eventos.
        TAncora ancora;
        // Only the exception type name goes into the log line, never its message.
        try { ancora = p.AssinarAncora(); }
        catch (Exception e) { return new(Desfecho.INDETERMINADO, "assinatura da âncora: " + e.GetType().Name); }

        // (5) A publicação.
        PublicacaoDaAncora.Resposta r;
        try { r = await p.PublicarAsync(ancora, t).ConfigureAwait(false); }
        catch (Exception) { r = new(PublicacaoDaAncora.Resultado.INDISPONIVEL, "sem resposta do servidor"); }

        switch (r.Resultado)
        {
            // (6) Aceita: a âncora é gravada como raiz do Livro local, com a
            // prova de aceitação do servidor.
            case PublicacaoDaAncora.Resultado.ACEITA:
                // Only the two outcome strings checked below count as a root. An exception while
                // building the proof or in FixarLocal becomes its type name, so the result is
                // INDETERMINADO even though the server already accepted the anchor.
                string achado;
                try
                {
                    var garantia = AncoraAceitaPeloServidor.DoServidor(ancora!);
                    achado = p.FixarLocal(ancora, garantia);
                }
                catch (Exception e) { achado = e.GetType().Name; }
                // "ok-raiz-reivindicada" é a fixação deste aparelho caminhando
                // limpo; "idempotente" é a âncora que já estava gravada.
                return achado == "ok-raiz-reivindicada" || achado == "idempotente"
                    ? new(Desfecho.RAIZ_CRIADA, "âncora aceita pelo servidor e gravada")
                    : new(Desfecho.INDETERMINADO, "âncora aceita; gravação local recusou: " + achado);

            // (7) Recusada: outro aparelho já é o primeiro desta conta.
            case PublicacaoDaAncora.Resultado.RECUSADA:
                // The server's detail is passed unchanged into the log line.
                return new(Desfecho.NAO_E_O_PRIMEIRO, r.Detalhe);

            // (8) Qualquer outra resposta: só log. O livro local segue virgem e
            // nada é marcado.
            default:
                return new(Desfecho.INDETERMINADO, "publicação da âncora: " + r.Detalhe);
        }
    }

    /// <summary>
    /// A implementação de verdade da porta — amarra a <c>AutoridadeDaConta</c>
    /// que assina e grava, o <c>ICaixaPostal</c> que recolhe os eventos da conta
    /// e a <c>PublicacaoDaAncora</c> que a publica.
    /// </summary>
    public sealed class PortaDoLivro : IPorta<EventoP3>
    {
        private readonly AutoridadeDaConta _autoridade;
        private readonly ICaixaPostal _caixa;
        private readonly PublicacaoDaAncora _publicacao;
        private readonly string _contaId, _userId;
        private readonly Func<string?> _tokenAgora;

        public PortaDoLivro(
            AutoridadeDaConta autoridade, ICaixaPostal caixa, PublicacaoDaAncora publicacao,
            string contaId, string userId, Func<string?> tokenAgora)
        {
            _autoridade = autoridade; _caixa = caixa; _publicacao = publicacao;
            _contaId = contaId; _userId = userId; _tokenAgora = tokenAgora;
        }

        public bool ArmazemVirgem() => _autoridade.ArmazemVirgem();

        public async Task<int> ContarEventosDaContaAsync(CancellationToken t)
            => (await _caixa.RecolherEventosAsync(_contaId, t).ConfigureAwait(false)).Count;

        public EventoP3 AssinarAncora() => _autoridade.AssinarAncora();

        public Task<PublicacaoDaAncora.Resposta> PublicarAsync(EventoP3 ancora, CancellationToken t)
        {
            var access = _tokenAgora();
            // Without a session token the server is never called; the INDISPONIVEL reply makes the
            // cycle end indeterminate, with nothing written.
            if (access is null)
                return Task.FromResult(
                    new PublicacaoDaAncora.Resposta(PublicacaoDaAncora.Resultado.INDISPONIVEL, "sem sessão"));

            return _publicacao.PublicarAsync(ancora, _contaId, _userId, access, t);
        }

        public string FixarLocal(EventoP3 ancora, AncoraAceitaPeloServidor prova) =>
            _autoridade.FixarPropriaAncora(ancora, prova);
    }
}
