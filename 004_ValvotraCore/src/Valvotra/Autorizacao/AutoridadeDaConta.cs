using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Valvotra.Autorizacao;

/// <summary>
/// Fachada da AUTORIDADE da conta pessoal (P3).
/// Fala com os canais de Aprovação e Remoção sobre o CartaoDoAparelho
/// do solicitado: a raiz pode ser uma ÂNCORA JÁ ASSINADA recebida/lida (adoção local);
/// as fixações em vigor vêm do livro; e o endosso é o evento P3.
/// Execução controlada: MutacaoP3.Ativa faz o defeito aparecer (só em teste).
/// </summary>
public sealed class AutoridadeDaConta
{
    public const string Liberado = "CONTEUDO_LIBERADO";
    public const string Negado = "CONTEUDO_NEGADO";
    public const string RecusadoAprovacaoDeOutroPedido = "recusado-aprovacao-de-outro-pedido";

    public ArmazemComWAL<EstadoDoLivro> Armazem { get; }
    public IdentidadeDaConta Eu { get; }
    public string ContaId { get; }
    public RelogioAut Relogio { get; set; }

    private readonly Lock _travaDaFila = new();
    /// <summary>
    /// The queue is keyed by the canonical event id, so queueing the same event again overwrites
    /// the entry instead of duplicating it.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, EventoP3> _fila = new();

    public System.Collections.Generic.HashSet<string> ServidorAfirmaAutorizados { get; set; } = new();
    public System.Collections.Generic.HashSet<string> CrencaDoSolicitante { get; set; } = new();

    public AutoridadeDaConta(ArmazemComWAL<EstadoDoLivro> armazem, IdentidadeDaConta eu, string contaId, RelogioAut relogio)
    {
        Armazem = armazem;
        Eu = eu;
        ContaId = contaId;
        Relogio = relogio;
    }

    /// <summary>Lê o livro; nulo se a leitura falhar.</summary>
    private EstadoDoLivro? LerOuNulo()
    {
        // Any failure while reading becomes null. Callers treat it as an empty ledger: no
        // fixations, epoch 0, empty strings.
        try { return Armazem.Ler(); }
        catch (System.Exception) { return null; }
    }

    /// <summary>As fixações (acordos aceitos) em vigor, reconstruídas no arquivo.</summary>
    public System.Collections.Generic.Dictionary<string, FixacaoDaConta> FixacoesDaConta()
    {
        // cada consulta de "o que esta fixado" fica atras da mesma pre-condicao das
        //   outras leituras de autoridade: ancora efetiva e nenhuma migracao pendente.
        //   A pre-condicao eh com FALLBACK vazio (em vez de erro): quem pergunta antes
        //   do login recebe "nenhuma fixacao confiavel" em vez de excecao.
        EstadoDoLivro? s = LerOuNulo();
        // Before the anchor is effective, or while migration is pending, the answer is an empty
        // set and never the stored fixations.
        if (s == null || !EstadoDaAncoraTexto.Efetiva(s.EstadoDaAncora) || s.PrecisaMigracao)
            return new System.Collections.Generic.Dictionary<string, FixacaoDaConta>();
        return s.FixacoesDaConta;
    }

    /// <summary>Estou autorizado? (existe uma fixação em meu nome)</summary>
    public bool EstouAutorizado() => FixacoesDaConta().ContainsKey(Eu.ValvotraId);

    /// <summary>Estado da ancora como veio do arquivo agora (para a UI mostrar confirmar/recusar).</summary>
    public EstadoDaAncora EstadoDaAncoraAgora() => LerOuNulo()?.EstadoDaAncora ?? EstadoDaAncora.Ausente;
    /// <summary>Arquivo antigo exige migração; não o renova em silêncio.</summary>
    public bool PrecisaMigracao() => LerOuNulo()?.PrecisaMigracao ?? false;
    public string RaizPkProvisoria() => LerOuNulo()?.RaizPkProvisoria ?? "";

    /// <summary>
    /// A raiz que ANCORA um pedido: a provisória enquanto a âncora não é efetiva,
    /// depois a assinatura da raiz.
    /// </summary>
    public string RaizPkParaSolicitacao()
    {
        EstadoDoLivro? s = LerOuNulo();
        if (s == null) return "";
        if (!EstadoDaAncoraTexto.Efetiva(s.EstadoDaAncora))
            return s.RaizPkProvisoria;
        return s.RaizPkAssinatura;
    }

    /// <summary>
    /// A maior época de MINHA própria identidade que foi lapidada (esquecida) no
    /// livro. 0 se nunca me vi esquecido, ou se a âncora ainda não é efetiva.
    /// </summary>
    public uint MinhaMaiorEpocaLapidada()
    {
        EstadoDoLivro? s = LerOuNulo();
        if (s == null) return 0;
        if (!EstadoDaAncoraTexto.Efetiva(s.EstadoDaAncora)) return 0;
        (_, System.Collections.Generic.HashSet<ChaveDaLapide> lapides) =
            ConfiancaP3.ReconstruirComLapides(s.Raiz, s.RaizPkAssinatura, s.Eventos.Values, ContaId);
        uint maior = 0;
        foreach (ChaveDaLapide l in lapides)
            if (l.ValvotraId == Eu.ValvotraId && l.Epoca > maior) maior = l.Epoca;
        return maior;
    }

    /// <summary>Fui lapidado: houve época minha esquecida.</summary>
    public bool FuiLapidado() => MinhaMaiorEpocaLapidada() != 0;

    /// <summary>
    /// semântica da autoridade: o snapshot de leitura decide em UMA leitura só (mesmo
    /// estado), de modo que nenhuma decisão se limita a parte do que o livro prova.
    /// </summary>
    public uint MinhaMaiorEpocaEstabelecida()
    {
        EstadoDoLivro? s = LerOuNulo();
        if (s == null) return 0;
        if (!EstadoDaAncoraTexto.Efetiva(s.EstadoDaAncora)) return 0;
        (System.Collections.Generic.Dictionary<string, FixacaoDaConta> fixacoes, System.Collections.Generic.HashSet<ChaveDaLapide> lapides) =
            ConfiancaP3.ReconstruirComLapides(s.Raiz, s.RaizPkAssinatura, s.Eventos.Values, ContaId);
        // The established epoch is the larger of my current fixation and my lapides. Fixed at 3
        // with a lapide at 5 gives 5, so the next request uses 6.
        uint maior = fixacoes.TryGetValue(Eu.ValvotraId, out FixacaoDaConta? f) ? f.Epoca : 0;
        foreach (ChaveDaLapide l in lapides)
            if (l.ValvotraId == Eu.ValvotraId && l.Epoca > maior) maior = l.Epoca;
        return maior;
    }

    /// <summary>
    /// A regra PURA e publica puxando só pelos números: a próxima época de uma
    /// conta cuja maior época estabelecida é <paramref name="n"/> (atual-ou-lapidada).
    /// <c>n = 0</c> significa "sem época estabelecida" e a conta parte em 1; em uint
    /// não há negativo, e qualquer valor é válido. Em <c>uint.MaxValue</c> não há
    /// próxima — nunca vira numeração de outro aparelho nem consome época de novo.
    /// Não lê o arquivo e não depende de instância.
    /// </summary>
    public static uint ProximaEpoca(uint n)
    {
        // 0 gives 1, 7 gives 8, and uint.MaxValue throws instead of wrapping to 0.
        if (n == 0) return 1;
        if (n == uint.MaxValue)
            throw new ErroContrato("epoca-no-maximo", $"epoca no maximo; nao ha proxima");
        return n + 1;
    }

    /// <summary>
    /// O diagnóstico TIPADO do próximo pedido desta conta. Diz a situação E o
    /// número que usaria, no mesmo objeto, de modo que quem pergunta pelo número
    /// é forçado a ler o motivo: <c>Epoca</c> será vazio em <c>NaoHaProximaEpoca</c>.
    /// </summary>
    public ProximoPedido DiagnosticoDoMeuProximoPedido()
    {
        // semântica da autoridade: o livro ainda não efetivo é LIDO POR DERIVAÇÃO
        //   da âncora presente; histórico sem chave única da raiz aparece como
        //   HistoricoNaoDerivavel.
        ProximoPedido Fechar(SituacaoDoProximoPedido situacao, uint maior) =>
            maior == uint.MaxValue
                ? new ProximoPedido(SituacaoDoProximoPedido.NaoHaProximaEpoca, maior, null)
                : new ProximoPedido(situacao, maior, ProximaEpoca(maior));

        EstadoDoLivro? s = LerOuNulo();
        if (s == null)
            return Fechar(SituacaoDoProximoPedido.LivroVazio, 0);

        if (EstadoDaAncoraTexto.Efetiva(s.EstadoDaAncora))
            return Fechar(SituacaoDoProximoPedido.AncoraEfetiva, MinhaMaiorEpocaEstabelecida());
        // Without an effective anchor, an empty root is reported as an empty ledger, the same as a
        // failed read.
        if (string.IsNullOrEmpty(s.Raiz))
            return Fechar(SituacaoDoProximoPedido.LivroVazio, 0);

        System.Collections.Generic.List<EventoP3> eventos = [.. s.Eventos.Values];
        System.Collections.Generic.List<EventoP3> estruturalmenteValidos =
            [.. eventos.Where(e => ConfiancaP3.EstruturalmenteValido(e, ContaId))];
        // The single-key check looks only at structurally valid events, while the derivation below
        // receives all of them.
        if (ConfiancaP3.ChaveUnicaDaRaiz(s.Raiz, estruturalmenteValidos) == null)
            return Fechar(SituacaoDoProximoPedido.HistoricoNaoDerivavel, 0);

        System.Collections.Generic.HashSet<ChaveDaLapide> lapides =
            ConfiancaP3.ReconstruirDerivandoAncora(s.Raiz, eventos, ContaId).Lapides;
        uint maiorLapidada = 0;
        foreach (ChaveDaLapide l in lapides)
            if (l.ValvotraId == Eu.ValvotraId && l.Epoca > maiorLapidada) maiorLapidada = l.Epoca;
        // Without an effective anchor only my lapides count. A lapide at epoch 2 makes the next
        // request 3, and none makes it 1.
        return Fechar(maiorLapidada == 0 ? SituacaoDoProximoPedido.SemLapideMinha : SituacaoDoProximoPedido.LapideMinha,
                      maiorLapidada);
    }

    /// <summary>
    /// A época que o próximo pedido desta conta usaria, lida de
    /// <see cref="DiagnosticoDoMeuProximoPedido"/>. Sem número (época no máximo),
    /// falha com a exceção tipada em vez de voltar 0.
    /// </summary>
    public uint EpocaDoMeuProximoPedido()
    {
        ProximoPedido d = DiagnosticoDoMeuProximoPedido();
        // A null Epoca throws with the situation in the message, so callers never receive 0 as an
        // epoch.
        if (d.Epoca is not uint e)
            throw new ErroContrato("epoca-no-maximo",
                $"epoca no maximo ({d.MaiorEstabelecida}); nao ha proxima — situacao {d.Situacao}");
        return e;
    }

    /// <summary>
    /// A época do cartão de um pedido novo: exige época atual válida (mínimo 1)
    /// e delega a <see cref="EpocaDoMeuProximoPedido"/>.
    /// </summary>
    public uint EpocaParaNovoPedido()
    {
        // The identity's own epoch only has to be at least 1. The epoch actually returned comes
        // from the ledger.
        if (Eu.Epoca < 1)
            throw new ErroContrato("epoca-invalida", "epoca atual e 0; o minimo e 1");
        return EpocaDoMeuProximoPedido();
    }

    /// <summary>O CARTÃO com que esta conta se apresenta num pedido que VAI sair.</summary>
    public CartaoDoAparelho CartaoParaNovoPedido() => Eu.Cartao() with { Epoca = EpocaParaNovoPedido() };

    /// <summary>`Raiz` e a raiz atual da conta ('' se nao esta aberta).</summary>
    public string Raiz() => LerOuNulo()?.Raiz ?? "";

    /// <summary>A chave de assinatura da raiz desta conta; '' em vez de lancar.</summary>
    public string RaizPkAssinatura() => LerOuNulo()?.RaizPkAssinatura ?? "";

    /// <summary>Os eventos do livro, por id.</summary>
    public System.Collections.Generic.Dictionary<string, EventoP3> Eventos() => LerOuNulo()?.Eventos
        ?? new System.Collections.Generic.Dictionary<string, EventoP3>();

    /// <summary>
    /// Só PROVA DE LIVRO PROPRIO SERVE: existe uma fixação VIGENTE para
    /// <c>(valvotraId, epoca, chave)</c>, com EPOCA E CHAVE exatas.
    /// Caso contrário devolve <see cref="Negado"/>.
    /// </summary>
    public string PodeFornecerConteudo(string id, uint epoca, string chave)
    {
        // Mutações de teste: confiar no que o servidor afirma ou na crença do solicitante.
        if (MutacaoP3.Ativa == "confia-no-servidor" && ServidorAfirmaAutorizados.Contains(id)) return Liberado;
        if (MutacaoP3.Ativa == "gate-usa-crenca-do-solicitante" && CrencaDoSolicitante.Contains(id)) return Liberado;

        // id, epoch and agreement key must all match the fixation. An older epoch or a rotated key
        // is denied.
        return FixacoesDaConta().TryGetValue(id, out FixacaoDaConta? f) && f.Epoca == epoca && f.ChaveDeAcordo == chave
            ? Liberado : Negado;
    }

    /// <summary>O EventoP3 pendente na fila; nulo se não houver.</summary>
    public EventoP3? MensagemPendente(string eventoId)
    {
        using Lock.Scope _ = _travaDaFila.EnterScope();
        return _fila.GetValueOrDefault(eventoId);
    }

    /// <summary>
    /// Reivindica a raiz da conta com uma âncora assinada localmente por mim.
    /// </summary>
    public string ReivindicarRaiz(AcaoHumanaLocal acao) => GravarRaiz(AssinarAncora());

    /// <summary>
    /// Constroi e assina localmente o evento-ancora: eu autorizo a mim mesmo (`Eu`).
    /// </summary>
    public EventoP3 AssinarAncora() => EventoP3Canonico.Assinado(
        ContaId, "raiz", Eu.ValvotraId, Eu.Epoca, Eu.ParDeAssinatura,
        Eu.ValvotraId, Eu.Epoca, Eu.PkAcordoB64(), Eu.PkAssinaturaB64(), DecisaoP3.Autorizar, Relogio.Agora.Invoke());

    /// <summary>
    /// ADOÇÃO LOCAL: a MINHA própria ÂNCORA-EVENTO P3 recebida, com a prova de que
    /// o servidor a aceitou. Confere que é desta conta, minha, com minhas chaves,
    /// estruturalmente válida e com assinatura correta — sem isso recusa.
    /// </summary>
    public string FixarPropriaAncora(EventoP3 ancora, AncoraAceitaPeloServidor prova)
    {
        System.ArgumentNullException.ThrowIfNull(ancora);
        System.ArgumentNullException.ThrowIfNull(prova);
        string meuId = Eu.ValvotraId; string minha = Eu.PkAssinaturaB64();
        bool legitima =
            prova.De(ancora) &&
            ancora.ContaId == ContaId && ancora.RequestId == "raiz" &&
            ancora.AutorizadorId == meuId && ancora.SolicitadoId == meuId &&
            ancora.Decisao == DecisaoP3.Autorizar &&
            ancora.AutorizadorPkAssinatura == minha && ancora.SolicitadoPkAssinatura == minha &&
            ancora.SolicitadoPkAcordo == Eu.PkAcordoB64() &&
            ConfiancaP3.EstruturalmenteValido(ancora, ContaId) &&
            EventoP3Canonico.AssinaturaConfere(ancora);
        // Every failed check reports the same result, whichever condition failed.
        return legitima ? GravarRaiz(ancora) : "recusado-conta-ja-existe";
    }

    /// <summary>Sem serviço e sem raiz: a condição da adoção *criar* a conta.</summary>
    public bool ArmazemVirgem()
    {
        // This reads through Armazem.Ler directly, so a read failure propagates instead of being
        // turned into an empty ledger.
        EstadoDoLivro r = Armazem.Ler();
        return !r.PrecisaMigracao && r.Raiz.Length == 0 && r.Eventos.Count == 0 && r.FixacoesDaConta.Count == 0;
    }

    /// <remarks>
    /// Uma só raiz-conta por aparelho no livro. Repetir com o MESMO valvotraId é
    /// idempotente; tomar uma raiz segunda é RECUSADO.
    /// </remarks>
    private string GravarRaiz(EventoP3 ancora)
    {
        try
        {
            return Armazem.SobTrava((EstadoDoLivro s, ArmazemComWAL<EstadoDoLivro>.ContextoDaTrava ctx) =>
            {
                ctx.Intencao = new IntencaoAut("raiz", "p3-raiz");
                if (s.PrecisaMigracao)
                    return (s, "recusado-migracao-necessaria");
                EstadoDoLivro n = s.Copia();
                // An existing root counts as "idempotente" when it equals my own id, whatever the
                // anchor passed in.
                if (n.Raiz.Length != 0 && MutacaoP3.Ativa != "raiz-sem-limite")
                    return (s, n.Raiz == Eu.ValvotraId ? "idempotente" : "recusado-raiz-ja-existe");
                // Bootstrap is accepted only on a ledger with no events and no fixations. An empty
                // Raiz on its own is not enough.
                if (MutacaoP3.Ativa != "bootstrap-ignora-fixacao")
                {
                    // Sem nem um evento prévio nem fixação já tomada:
                    // é bootstrap bem-vindo.
                    if (n.Eventos.Count != 0 || n.FixacoesDaConta.Count != 0)
                        return (s, "recusado-conta-ja-existe");
                }
                n.Raiz = Eu.ValvotraId;
                n.RaizPkAssinatura = Eu.PkAssinaturaB64();
                n.RaizPkProvisoria = "";
                n.EstadoDaAncora = EstadoDaAncora.Local;
                // A âncora entra no conjunto de eventos e as fixações são reconstruídas.
                n.Eventos[EventoP3Canonico.Id(ancora)] = ancora;
                n.Vistos.Add(EventoP3Canonico.Id(ancora));
                n.FixacoesDaConta = ConfiancaP3.Reconstruir(n.Raiz, n.RaizPkAssinatura, n.Eventos, ContaId);
                return (n, "ok-raiz-reivindicada");
            });
        }
        catch (System.Exception erro) { return Mapear(erro); }
    }

    /// <summary>
    /// Adoção LOCAL provisória: fixa a semente da ÂNCORA presente no livro, mas
    /// ela continua não provada. Antes disso, não há fixações nem confiança.
    /// </summary>
    public string AdotarAncoraNaoVerificada(string id)
    {
        try
        {
            return Armazem.SobTrava((EstadoDoLivro s, ArmazemComWAL<EstadoDoLivro>.ContextoDaTrava ctx) =>
            {
                ctx.Intencao = new IntencaoAut("raiz", "p3-raiz");
                if (s.PrecisaMigracao) return (s, "recusado-migracao-necessaria");
                if (s.Raiz.Length != 0 && MutacaoP3.Ativa != "login-substitui-raiz")
                    return (s, s.Raiz == id ? "idempotente" : "recusado-raiz-ja-existe");
                EstadoDoLivro n = s.Copia();
                System.Collections.Generic.HashSet<string> seeds = [];
                foreach (EventoP3 a in n.Eventos.Values)
                    if (ConfiancaP3.EstruturalmenteValido(a, ContaId)
                        && a.AutorizadorId == id && a.SolicitadoId == id
                        && a.Decisao == DecisaoP3.Autorizar)
                        seeds.Add(a.AutorizadorPkAssinatura);
                // seeds is a set of keys. Several root self-authorisations signed with the same
                // key count once, and only two different keys make the anchor ambiguous.
                if (seeds.Count > 1) return (s, "recusado-ancora-ambigua");
                if (seeds.Count == 0) return (s, "recusado-ancora-ausente");
                n.Raiz = id;
                // The seed stays provisional, signing key empty and fixations cleared. Nothing
                // derived from it is trusted until promotion or confirmation.
                n.RaizPkAssinatura = "";
                n.RaizPkProvisoria = seeds.First();
                n.EstadoDaAncora = EstadoDaAncora.Provisoria;
                n.FixacoesDaConta = new System.Collections.Generic.Dictionary<string, FixacaoDaConta>();
                return (n, "ok-raiz-reivindicada");
            });
        }
        catch (System.Exception e) { return Mapear(e); }
    }

    /// <summary>
    /// Promove uma semente provisória para primeiro uso só quando ela é a única
    /// semente da raiz e o livro, reconstruído por ela, já me fixa com minhas chaves.
    /// NÃO cria nem troca a raiz.
    /// </summary>
    public string PromoverAncoraSeJaHaEndosso()
    {
        try
        {
            return Armazem.SobTrava((EstadoDoLivro s, ArmazemComWAL<EstadoDoLivro>.ContextoDaTrava ctx) =>
            {
                ctx.Intencao = new IntencaoAut("raiz", "p3-raiz");
                if (s.PrecisaMigracao) return (s, "recusado-migracao-necessaria");
                if (s.Raiz.Length == 0) return (s, "recusado-ancora-divergente");
                if (EstadoDaAncoraTexto.Efetiva(s.EstadoDaAncora)) return (s, "idempotente");
                System.Collections.Generic.HashSet<string> seeds = [];
                foreach (EventoP3 a in s.Eventos.Values)
                    if (ConfiancaP3.EstruturalmenteValido(a, ContaId)
                        && a.AutorizadorId == s.Raiz && a.SolicitadoId == s.Raiz
                        && a.Decisao == DecisaoP3.Autorizar)
                        seeds.Add(a.AutorizadorPkAssinatura);
                if (seeds.Count > 1) return (s, "recusado-ancora-ambigua");
                if (seeds.Count == 0) return (s, "recusado-ancora-divergente");
                string seed = seeds.First();
                // The return at 454 already covers an effective anchor, so here this always picks
                // RaizPkProvisoria.
                string esperado = EstadoDaAncoraTexto.Efetiva(s.EstadoDaAncora)
                    ? s.RaizPkAssinatura
                    : s.RaizPkProvisoria;
                if (esperado.Length == 0) return (s, "recusado-ancora-ausente");
                if (esperado != seed) return (s, "recusado-ancora-divergente");
                System.Collections.Generic.Dictionary<string, FixacaoDaConta> fixacoes =
                    ConfiancaP3.Reconstruir(s.Raiz, seed, s.Eventos, ContaId);
                // Promotion also requires that the ledger rebuilt from the seed fixes me with both
                // my signing key and my agreement key. Any mismatch leaves the anchor provisional.
                if (!fixacoes.TryGetValue(Eu.ValvotraId, out FixacaoDaConta? fix)
                    || fix.ChaveDeAssinatura != Eu.PkAssinaturaB64()
                    || fix.ChaveDeAcordo != Eu.PkAcordoB64())
                    return (s, "recusado-ancora-divergente");
                EstadoDoLivro n = s.Copia();
                n.RaizPkAssinatura = seed; n.RaizPkProvisoria = "";
                n.EstadoDaAncora = EstadoDaAncora.PrimeiroUso;
                n.FixacoesDaConta = fixacoes;
                return (n, "ok-autorizado");
            });
        }
        catch (System.Exception e) { return Mapear(e); }
    }

    /// <summary>Só para teste: adota a âncora não verificada da raiz informada.</summary>
    public string DefinirRaizParaTeste(string id) => AdotarAncoraNaoVerificada(id);

    /// <summary>
    /// Só para teste: confirma a âncora provisória mesmo sem endosso, pela chave
    /// única da raiz.
    /// </summary>
    public string ConfirmarAncora_APENAS_TESTE(AcaoHumanaLocal acao)
    {
        try
        {
            return Armazem.SobTrava((EstadoDoLivro s, ArmazemComWAL<EstadoDoLivro>.ContextoDaTrava ctx) =>
            {
                ctx.Intencao = new IntencaoAut("raiz", "p3-raiz");
                if (s.PrecisaMigracao) return (s, "recusado-migracao-necessaria");
                // Confirmation only moves forward from Provisoria. Every other state, including
                // Ausente, is reported as the root already existing.
                if (s.EstadoDaAncora != EstadoDaAncora.Provisoria) return (s, "recusado-raiz-ja-existe");
                List<EventoP3> atuais = [.. s.Eventos.Values.Where(e => ConfiancaP3.EstruturalmenteValido(e, ContaId))];
                string? seed = ConfiancaP3.ChaveUnicaDaRaiz(s.Raiz, atuais);
                if (seed == null) return (s, "recusado-ancora-ambigua");
                EstadoDoLivro n = s.Copia();
                n.RaizPkAssinatura = seed; n.RaizPkProvisoria = "";
                n.EstadoDaAncora = EstadoDaAncora.Confirmada;
                n.FixacoesDaConta = ConfiancaP3.Reconstruir(n.Raiz, seed, n.Eventos, ContaId);
                return (n, "ok-raiz-reivindicada");
            });
        }
        catch (System.Exception e) { return Mapear(e); }
    }

    /// <summary>
    /// Acredito estar autorizado: com âncora efetiva, estou entre as fixações do
    /// livro; com âncora provisória, estou entre as fixações derivadas da âncora.
    /// </summary>
    public bool AcreditoEstarAutorizado()
    {
        EstadoDoLivro? s = LerOuNulo();
        if (s == null || s.Raiz.Length == 0) return false;
        // With an effective anchor the stored fixations are used. Otherwise they are derived from
        // the anchor present in the ledger, because the stored set stays empty in that state.
        if (EstadoDaAncoraTexto.Efetiva(s.EstadoDaAncora))
            return s.FixacoesDaConta.ContainsKey(Eu.ValvotraId);
        // Provisoria/Ausente: deriva as fixacoes da ancora presente no livro.
        return ConfiancaP3.ReconstruirDerivandoAncora(s.Raiz, s.Eventos.Values, ContaId).Fixacoes.ContainsKey(Eu.ValvotraId);
    }

    /// <summary>
    /// <c>autoritativo</c> · <c>nao-autoritativo-ate-reconhecimento</c> · <c>sem-conta</c> —
    /// o primeiro e o ÚNICO que libera; os demais o produto mostra sem pedir
    /// autorização. Sob a mutação de teste, a âncora provisória aparece como autoritativa.
    /// </summary>
    public string EstadoExibidoAgora()
    {
        EstadoDoLivro? s = LerOuNulo();
        if (s == null || s.Raiz.Length == 0) return EstadoExibido.SemConta;
        return s.EstadoDaAncora switch
        {
            EstadoDaAncora.Ausente => EstadoExibido.SemConta,
            EstadoDaAncora.Provisoria => MutacaoP3.Ativa == "novo-confia-na-raiz-do-servidor"
                ? EstadoExibido.Autoritativo
                : EstadoExibido.NaoAutoritativoAteReconhecimento,
            _ => s.FixacoesDaConta.ContainsKey(Eu.ValvotraId) ? EstadoExibido.Autoritativo : EstadoExibido.SemConta,
        };
    }

    /// <summary>
    /// Exibe os estados reais do produto. Os textos são contrato de interface.
    /// </summary>
    public static class EstadoExibido
    {
        /// <summary>É o valor que LIBERA.</summary>
        public const string Autoritativo = "autoritativo";
        public const string NaoAutoritativoAteReconhecimento = "nao-autoritativo-ate-reconhecimento";
        public const string SemConta = "sem-conta";
    }

    /// <summary>
    /// Ingere eventos recebidos: só os estruturalmente válidos entram, e uma
    /// âncora da raiz com semente divergente é recusada.
    /// </summary>
    public string Ingerir(List<EventoP3> recebidos) => IngerirNo(Armazem, ContaId, recebidos);

    /// <summary>Variante PURA da ingestão, sobre um armazém qualquer (testável sem conta).</summary>
    public static string IngerirNo(ArmazemComWAL<EstadoDoLivro> armazem, string contaId, List<EventoP3> recebidos)
    {
        try
        {
            return armazem.SobTrava((EstadoDoLivro s, ArmazemComWAL<EstadoDoLivro>.ContextoDaTrava ctx) =>
            {
                ctx.Intencao = new IntencaoAut("ingestao", "p3-ingestao");
                if (s.PrecisaMigracao) return (s, "recusado-migracao-necessaria");
                EstadoDoLivro n = s.Copia();
                int entraram = 0; bool raizDivergente = false;
                foreach (EventoP3 e in recebidos)
                    if (ConfiancaP3.EstruturalmenteValido(e, contaId))
                    {
                        // The anchor state in n does not change during the loop, so every event is
                        // compared against the same seed.
                        string seed = EstadoDaAncoraTexto.Efetiva(n.EstadoDaAncora)
                            ? n.RaizPkAssinatura
                            : n.RaizPkProvisoria;
                        // A self-authorisation of the root signed with a key other than the pinned
                        // seed is skipped, not stored. The rest of the batch still goes in. The
                        // check applies only once a seed exists.
                        if (seed.Length != 0 && e.AutorizadorId == n.Raiz && e.SolicitadoId == n.Raiz
                            && e.Decisao == DecisaoP3.Autorizar && e.AutorizadorPkAssinatura != seed)
                        { raizDivergente = true; continue; }
                        string id = EventoP3Canonico.Id(e);
                        // The counter can rise twice for one event, once as seen and once as
                        // stored. Only zero versus non-zero is used below.
                        if (n.Vistos.Add(id)) entraram++;
                        if (!n.Eventos.ContainsKey(id)) { n.Eventos[id] = e; entraram++; }
                    }
                // Zero means every valid event was already seen and stored, or was dropped as
                // divergent. The file is left as it was in either case.
                if (entraram == 0) return (s, raizDivergente ? "recusado-ancora-divergente" : "idempotente");
                // Fixations are rebuilt only under an effective anchor. Any other state clears
                // them, so ingestion never grants trust before the anchor is effective.
                n.FixacoesDaConta = EstadoDaAncoraTexto.Efetiva(n.EstadoDaAncora)
                    ? ConfiancaP3.Reconstruir(n.Raiz, n.RaizPkAssinatura, n.Eventos, contaId)
                    : new Dictionary<string, FixacaoDaConta>();
                return (n, "ok-autorizado");
            });
        }
        catch (System.Exception e) { return Mapear(e); }
    }

    /// <summary>
    /// Autoriza: o AUTORIZADOR GRAVA o evento assinado no PRÓPRIO livro, com a
    /// sua chave, e o enfileira para envio.
    /// </summary>
    public string Autorizar(SolicitacaoDeEntrada p, AcaoHumanaLocal a) =>
        Decidir(p.Cartao, null, p.RequestId, DecisaoP3.Autorizar);

    /// <summary>
    /// Negação: mesmo movimento da autorização; a decisao assinada muda (Negar).
    /// </summary>
    public string Negar(SolicitacaoDeEntrada p, AcaoHumanaLocal a) =>
        Decidir(p.Cartao, null, p.RequestId, DecisaoP3.Negar);

    /// <summary>Autoriza por uma aprovação de avaliação, desde que ela seja deste pedido e a autoassinatura confira.</summary>
    public string AutorizarPorAvaliacao(SolicitacaoDeEntrada p, AprovacaoDeAvaliacao a) =>
        !a.EDe(p) || !p.AutoassinaturaConfere()
            ? RecusadoAprovacaoDeOutroPedido
            : Decidir(p.Cartao, null, p.RequestId, DecisaoP3.Autorizar);

    /// <summary>Remove o aparelho fixado com o id dado.</summary>
    public string Remover(string alvo, AcaoHumanaLocal a) =>
        Decidir(null, alvo, "remocao:" + alvo, DecisaoP3.Remover);

    /// <summary>
    /// O commit único do endosso (autorizar/negar/remover): época do autorizador
    /// da FIXAÇÃO EM VIGOR, UMA relação, recusa de auto-endosso e de alvo lapidado,
    /// exigência de efeito e enfileiramento do MESMO evento assinado.
    /// </summary>
    private string Decidir(CartaoDoAparelho? cartaoDado, string? alvoParaRemover, string requestId, DecisaoP3 decisao)
    {
        // The clock is read once, before the lock, so the event checked inside the commit and the
        // one queued afterwards carry the same timestamp.
        long agora = Relogio.Agora.Invoke();
        if (MutacaoP3.Ativa == "mensagem-antes-do-commit-p3" && cartaoDado != null)
        {
            EventoP3 v = Montar(cartaoDado, requestId, decisao, agora, Eu.Epoca);
            using (_travaDaFila.EnterScope())
                _fila[EventoP3Canonico.Id(v)] = v;
        }
        CartaoDoAparelho? cartaoResolvido = null;
        // semântica da autoridade: os vistos que AMARRAM o evento saem do SNAPSHOT do
        //   commit (entram no hash), de modo que o evento assinado prova o que foi visto.
        List<string> vistosDoCommit = [];
        // This is only a default. Inside the lock it is replaced by the epoch of my fixation in
        // the ledger, so the event is signed under the epoch the ledger recognises, not the one
        // the identity carries.
        uint epocaDoAutor = Eu.Epoca;
        string r;
        try
        {
            r = Armazem.SobTrava((EstadoDoLivro s, ArmazemComWAL<EstadoDoLivro>.ContextoDaTrava ctx) =>
            {
                ctx.Intencao = new IntencaoAut(requestId, "p3-" + DecisaoP3Texto.Texto(decisao));
                if (s.PrecisaMigracao)
                    return (s, "recusado-migracao-necessaria");
                if (s.Raiz.Length == 0) return (s, "recusado-sem-conta");
                if (!EstadoDaAncoraTexto.Efetiva(s.EstadoDaAncora))
                    return (s, "recusado-nao-sou-autorizado");
                CartaoDoAparelho cartao;
                if (cartaoDado != null) cartao = cartaoDado;
                else if (alvoParaRemover != null)
                {
                    // A removal builds its card from the fixation in force, so the lapide names
                    // the exact epoch and keys the ledger holds for the target. A target that is
                    // not fixed is refused.
                    if (!s.FixacoesDaConta.TryGetValue(alvoParaRemover, out FixacaoDaConta? quem))
                        return (s, "recusado-solicitacao-desconhecida");
                    cartao = new CartaoDoAparelho(quem.ValvotraId, quem.Epoca, quem.ChaveDeAcordo, quem.ChaveDeAssinatura);
                }
                else return (s, "recusado-solicitacao-desconhecida");
                cartaoResolvido = cartao;
                // The author is checked against fixations rebuilt from the events, not the cached
                // FixacoesDaConta. Being fixed is not enough: the fixation must also hold my
                // current signing key.
                if (!ConfiancaP3.Reconstruir(s.Raiz, s.RaizPkAssinatura, s.Eventos, ContaId)
                        .TryGetValue(Eu.ValvotraId, out FixacaoDaConta? materia))
                    return (s, "recusado-nao-sou-autorizado");
                if (materia.ChaveDeAssinatura != Eu.PkAssinaturaB64())
                    return (s, "recusado-nao-sou-autorizado");

                epocaDoAutor = materia.Epoca;
                // Self-endorsement is refused only after the author checks. A device that is not
                // authorised therefore gets "recusado-nao-sou-autorizado" even when it targets
                // itself.
                if (cartao.ValvotraId == Eu.ValvotraId)
                    return (s, "recusado-auto-endosso");
                // semântica da autoridade: alvo lapidado naquela época não é autorizado de novo.
                if (decisao == DecisaoP3.Autorizar && s.Eventos.Values.Any(x =>
                        DecisaoP3Texto.EhLapide(x.Decisao)
                        && x.SolicitadoId == cartao.ValvotraId && x.SolicitadoEpoca == cartao.Epoca))
                    return (s, "recusado-alvo-lapidado");
                // Only lapide decisions bind the seen list. It is sorted ordinally so the same set
                // always gives the same order, and so the same hash, whatever the HashSet
                // iteration order.
                List<string> vistos = DecisaoP3Texto.EhLapide(decisao)
                    ? [.. s.Vistos.Order(StringComparer.Ordinal)] : [];
                vistosDoCommit = vistos;
                EventoP3 evento = Montar(cartao, requestId, decisao, agora, epocaDoAutor, vistos);
                // The event id comes from its canonical bytes. An identical decision already in
                // the ledger returns s unchanged, and nothing is queued.
                if (s.Eventos.ContainsKey(EventoP3Canonico.Id(evento)))
                    return (s, "idempotente");
                EstadoDoLivro n = s.Copia();
                n.Eventos[EventoP3Canonico.Id(evento)] = evento;
                n.Vistos.Add(EventoP3Canonico.Id(evento));
                (System.Collections.Generic.Dictionary<string, FixacaoDaConta> prox, System.Collections.Generic.HashSet<ChaveDaLapide> lapid) =
                    ConfiancaP3.ReconstruirComLapides(n.Raiz, n.RaizPkAssinatura, n.Eventos.Values, ContaId);
                // semântica da autoridade: a decisão precisa ter efeito observado.
                //   Para autorizar, o alvo fica fixado na época pedida ou maior;
                //   para lapidar, a lápide do alvo passa a existir.
                bool efeitoNecessario = decisao == DecisaoP3.Autorizar
                    ? prox.TryGetValue(cartao.ValvotraId, out FixacaoDaConta? promovida) && promovida.Epoca >= cartao.Epoca
                    : lapid.Contains(new ChaveDaLapide(cartao.ValvotraId, cartao.Epoca));
                // Every refusal returns the original s, so nothing in n is kept. For example, an
                // authorisation of epoch 4 is refused if the rebuild leaves the target at epoch 3.
                if (!efeitoNecessario)
                    return (s, "recusado-decisao-sem-efeito");
                n.FixacoesDaConta = prox;
                return (n, decisao switch
                {
                    DecisaoP3.Autorizar => "ok-autorizado",
                    DecisaoP3.Negar => "ok-negado",
                    _ => "ok-removido",
                });
            });
        }
        catch (System.Exception e) { return Mapear(e); }

        // Only the three ok results queue anything, so "idempotente" and every refusal leave the
        // queue untouched. The event is rebuilt outside the lock from the same inputs used inside
        // it: the same agora, the author epoch read from my fixation, and the same seen list.
        if ((r == "ok-autorizado" || r == "ok-negado" || r == "ok-removido")
            && (cartaoDado ?? cartaoResolvido) is { } cart)
        {
            // A fila guarda o evento JÁ ASSINADO e BYTE CANÔNICO, com os vistos do commit.
            EventoP3 v = Montar(cart, requestId, decisao, agora, epocaDoAutor, vistosDoCommit);
            using Lock.Scope _ = _travaDaFila.EnterScope();
            _fila[EventoP3Canonico.Id(v)] = v;
        }
        return r;
    }

    /// <summary>Monta e assina o evento de decisão sobre um CartaoDoAparelho (cabe a autorizar, negar, remover).</summary>
    private EventoP3 Montar(CartaoDoAparelho cartao, string requestId, DecisaoP3 decisao, long agora,
        uint epocaDoAutor, IEnumerable<string>? eventosVistos = null)
    {
        // Mutação de teste: ignora o requestId na hora de assinar.
        string rid = MutacaoP3.Ativa == "ignora-request-id" ? "fixo" : requestId;
        return EventoP3Canonico.Assinado(ContaId, rid, Eu.ValvotraId, epocaDoAutor, Eu.ParDeAssinatura,
            cartao.ValvotraId, cartao.Epoca, cartao.PkAcordo, cartao.PkAssinatura, decisao, agora, eventosVistos);
    }

    /// <summary>Categoria tipada → resultado CANÔNICO (nunca o .Message cru).</summary>
    private static string Mapear(System.Exception erro) => erro is ErroContrato c
        ? c.Categoria switch
        {
            "recuperacao-necessaria" => "recusado-recuperacao-necessaria",
            "durabilidade-indeterminada" => "duravel-indeterminado",
            "ancora-ambigua" => "recusado-ancora-ambigua",
            "epoca-no-maximo" => "recusado-epoca-no-maximo",
            _ => "recusado-falha-de-gravacao",
        }
        : "recusado-falha-de-gravacao";

    /// <summary>
    /// Emite um desafio de presença (nonce fresco) para o aparelho e época dados.
    /// </summary>
    public DesafioDePresenca DesafiarPresenca(VerificadorDePresenca v, string id, uint epoca) =>
        v.Desafiar(id, epoca, Relogio.Agora.Invoke());

    /// <summary>
    /// Verifica a prova de presença e devolve o resultado da verificação. Só sob a
    /// mutação de teste uma presença ativa grava uma fixação no livro; o resultado
    /// devolvido é sempre o da verificação.
    /// </summary>
    public string VerificarPresenca(VerificadorDePresenca v, ProvaDePresenca prova)
    {
        string r = v.Verificar(prova, Relogio.Agora.Invoke());
        // The ledger is written only under this test mutation and only for an "ativo" result. The
        // verification result is returned unchanged either way.
        if (MutacaoP3.Ativa == "presenca-concede-confianca" && r == "ativo")
        {
            try
            {
                Armazem.SobTrava<int>((s, ctx) =>
                {
                    ctx.Intencao = new IntencaoAut("presenca", "p3-ingestao");
                    EstadoDoLivro n = s.Copia();
                    n.FixacoesDaConta[prova.Desafio.AparelhoId] = new FixacaoDaConta(
                        prova.Desafio.AparelhoId, prova.Desafio.Epoca,
                        prova.ChaveApresentadaPeloServidor, prova.ChaveApresentadaPeloServidor,
                        "", "presenca", Relogio.Agora.Invoke());
                    return (n, 0);
                });
            }
            catch (System.Exception) { /* falha ao gravar não muda o resultado da verificação */ }
        }
        return r;
    }

    /// <summary>
    /// Diagnostico tipado do próximo pedido: a SITUAÇÃO e o número no mesmo objeto,
    /// para que quem precisa da época SEJA FORÇADO a consultar o motivo, em vez de
    /// receber 0 plano. <c>Epoca</c> é o que o caller usaria — e falta, de propósito,
    /// quando não há número que já nasça válido.
    /// </summary>
    public sealed record ProximoPedido(SituacaoDoProximoPedido Situacao, uint MaiorEstabelecida, uint? Epoca);

    /// <summary>
    /// As hipóteses exaustivas do próximo número desta conta. Nomes que dizem
    /// o fato.
    /// </summary>
    public enum SituacaoDoProximoPedido
    {
        AncoraEfetiva,
        LivroVazio,
        SemLapideMinha,
        LapideMinha,
        HistoricoNaoDerivavel,
        NaoHaProximaEpoca
    }
}
