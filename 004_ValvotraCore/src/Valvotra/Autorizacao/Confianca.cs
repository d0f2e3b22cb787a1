
/*
 * Rebuilds, for one account, which user ids are pinned at which epoch and with which keys, from a
 * collection of signed authorization and tombstone events. Each event first passes
 * EstruturalmenteValido. The root is seeded from its self-issued event carrying the anchor key. An
 * authorization closure over epochs then alternates with tombstone collection until the tombstone
 * set stops growing, and ids tombstoned at or above their pinned epoch are dropped. Callers either
 * pass the anchor key or have it derived from the events. AprovacaoTeriaEfeito reruns the same
 * reconstruction with one extra unsigned event, and many steps change behaviour according to the
 * global MutacaoP3.Ativa string.
 */
namespace Valvotra.Autorizacao;

/// <summary>🔒 A confiança local vem da CADEIA DE DELEGAÇÃO ASSINADA, ancorada no
/// PRIMEIRO USUÁRIO da conta: o autogênito <c>raiz→raiz</c> com a chave-âncora.
/// Lápides (retiradas) vencem as autorizações que alcançam a mesma época.
/// </summary>
public static class ConfiancaP3
{
    /// <summary>🔒 Evento da conta, com identificadores preenchidos, épocas a partir
    /// de 1, chaves públicas válidas e assinatura conferida.</summary>
    public static bool EstruturalmenteValido(EventoP3 e, string contaId)
    {
        // The account check runs first and the signature check last, so the costlier verification
        // only runs on events whose fields already passed.
        if (MutacaoP3.Ativa != "ignora-conta" && e.ContaId != contaId) { return false; }
        if (e.RequestId.Length == 0 || e.AutorizadorId.Length == 0 || e.SolicitadoId.Length == 0)
        {
            return false;
        }
        // Epoch 0 (or lower) is rejected on both sides; later code relies on epochs starting at 1.
        if (e.AutorizadorEpoca < 1 || e.SolicitadoEpoca < 1) { return false; }
        if (!ValidaAut.PublicaEhValida(e.SolicitadoPkAcordo)) { return false; }
        if (!ValidaAut.PublicaEhValida(e.SolicitadoPkAssinatura)) { return false; }
        if (!ValidaAut.PublicaEhValida(e.AutorizadorPkAssinatura)) { return false; }
        // 🤖 A MUTAÇÃO `aceita-assinatura-invalida` OMITE A VERIFICAÇÃO.
        if (MutacaoP3.Ativa == "aceita-assinatura-invalida") { return true; }
        return EventoP3Canonico.AssinaturaConfere(e);
    }

    /// <summary>🔒 Wrapper para a sequência natural do ledger em disco.</summary>
    public static Dictionary<string, FixacaoDaConta> Reconstruir(
        string raiz, string chaveRaiz, List<EventoP3> sequencia, string contaId) =>
        ReconstruirComLapides(raiz, chaveRaiz, sequencia, contaId).Fixacoes;

    /// <summary>🔒 Reconstrói a partir do dicionário de eventos, com a âncora dada.</summary>
    public static Dictionary<string, FixacaoDaConta> Reconstruir(
        string raiz, string chaveRaiz, Dictionary<string, EventoP3> eventos, string contaId) =>
        Reconstruir(raiz, chaveRaiz, eventos.Values.ToList(), contaId);

    /// <summary>🔒 A chave-âncora é DERIVADA dos próprios eventos: sem um único
    /// autogênito válido da raiz, não há reconstrução nenhuma.</summary>
    public static (Dictionary<string, FixacaoDaConta> Fixacoes, HashSet<ChaveDaLapide> Lapides)
        ReconstruirDerivandoAncora(
            string raiz, Dictionary<string, EventoP3> eventos, string contaId) =>
        ReconstruirDerivandoAncora(raiz, eventos.Values, contaId);

    /// <summary>🤖 Mesma derivação, sobre uma sequência de eventos. Duas raízes
    /// autogênitas com chaves distintas são ambíguas e ninguém vence entre elas.</summary>
    public static (Dictionary<string, FixacaoDaConta> Fixacoes, HashSet<ChaveDaLapide> Lapides)
        ReconstruirDerivandoAncora(
            string raiz, IEnumerable<EventoP3> sequencia, string contaId)
    {
        // This filtered list is used only to pick the anchor key; the unfiltered sequence goes on
        // to ReconstruirComLapides, which filters again on its own.
        var validos = sequencia
            .Where(e => EstruturalmenteValido(e, contaId))
            .ToList();
        // Example: two valid raiz→raiz authorizations signed with keys A and B give a two-key set,
        // so the result is null and an empty pair is returned.
        string? chaveRaiz = ChaveUnicaDaRaiz(raiz, validos);
        // 🤖 sem chave-âncora única, devolve VAZIO.
        if (chaveRaiz == null) { return (new(), new()); }
        return ReconstruirComLapides(raiz, chaveRaiz, sequencia, contaId);
    }

    /// <summary>🔒 Um candidato a âncora só confere EXISTINDO um evento autogênito de
    /// autorização da raiz, com a chave dada e estruturalmente válido.</summary>
    public static bool AncoraCandidataConfere(
        string raiz, string chave, IEnumerable<EventoP3> sequencia, string contaId)
    {
        // An empty root or key never matches, even if some event carries an empty field.
        if (raiz.Length == 0 || chave.Length == 0) { return false; }
        foreach (EventoP3 e in sequencia)
        {
            // Unlike ChaveUnicaDaRaiz, one matching event is enough here; other self-issued root
            // events with different keys do not make the candidate fail.
            if (e.AutorizadorId == raiz && e.SolicitadoId == raiz
                && e.Decisao == DecisaoP3.Autorizar
                && e.AutorizadorPkAssinatura == chave
                && EstruturalmenteValido(e, contaId))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>🔒 Simula a aprovação do cartão pelo aprovador: verdadeiro quando a
    /// autorização hipotética fixaria o cartão na sua época ou acima.</summary>
    public static bool AprovacaoTeriaEfeito(
        string raiz, string chaveRaiz, IEnumerable<EventoP3> sequencia,
        string contaId, string aprovadorId, CartaoDoAparelho cartao)
    {
        // Materialised once because the sequence is reconstructed twice, before and after the
        // hypothesis.
        List<EventoP3> lista = sequencia.ToList();
        Dictionary<string, FixacaoDaConta> antes = ReconstruirComLapides(
            raiz, chaveRaiz, lista, contaId).Fixacoes;
        // The approver must be pinned now, meaning present and not removed by a tombstone at or
        // above its epoch.
        if (!antes.TryGetValue(aprovadorId, out FixacaoDaConta? fix)) { return false; }
        if (aprovadorId == cartao.ValvotraId) { return false; }  // 🔒 sem self-approval
        // The hypothetical event reuses the approver's pinned epoch and signing key, so it passes
        // the closure's epoch and key checks. It is appended after the validity filter, so its
        // signature is never verified.
        var hipotese = new EventoP3(
            contaId, "hipotese", aprovadorId, fix.Epoca, fix.ChaveDeAssinatura,
            cartao.ValvotraId, cartao.Epoca, cartao.PkAcordo, cartao.PkAssinatura,
            DecisaoP3.Autorizar, 0, [], "");
        Dictionary<string, FixacaoDaConta> depois = ReconstruirComLapides(
            raiz, chaveRaiz, lista, contaId, hipotese).Fixacoes;
        // Only the state after the hypothesis is checked, so a card already pinned at its epoch
        // beforehand also yields true.
        return depois.TryGetValue(cartao.ValvotraId, out FixacaoDaConta? novo)
            && novo.Epoca >= cartao.Epoca;
    }

    /// <summary>🔒 A CHAVE-ÂNCORA, DERIVADA: a chave do autogênito da raiz, quando
    /// há EXATAMENTE UMA entre os eventos válidos. <c>null</c> em qualquer outro caso.</summary>
    public static string? ChaveUnicaDaRaiz(string raiz, List<EventoP3> validos)
    {
        // A set, so several self-issued root events signed with the same key still count as one
        // key.
        var chaves = new HashSet<string>();
        foreach (EventoP3 e in validos)
        {
            if (e.AutorizadorId == raiz && e.SolicitadoId == raiz
                && e.Decisao == DecisaoP3.Autorizar)
            {
                chaves.Add(e.AutorizadorPkAssinatura);
            }
        }
        return chaves.Count == 1 ? chaves.First() : null;
    }

    /// <summary>
    /// 🔒 Reconstrói as fixações a partir da raiz: calcula o fecho das autorizações,
    /// aplica as lápides até estabilizar e remove quem tem lápide na sua época ou acima.
    /// </summary>
    public static (Dictionary<string, FixacaoDaConta> Fixacoes, HashSet<ChaveDaLapide> Lapides) ReconstruirComLapides(
        string raiz,
        string chaveRaiz,
        IEnumerable<EventoP3> sequencia,
        string contaId,
        EventoP3? hipotese = null)
    {
        var fixacoes = new Dictionary<string, FixacaoDaConta>();
        // Without a root id or anchor key nothing can be seeded, so both results are empty.
        if (raiz.Length == 0 || chaveRaiz.Length == 0) { return (fixacoes, []); }

        var validos = sequencia.Where(
            e => EstruturalmenteValido(e, contaId)).ToList();

        // The hypothesis is added after filtering, so it skips EstruturalmenteValido.
        if (hipotese != null)
        {
            validos.Add(hipotese);
        }

        // Ordinal sorting by canonical id makes every later pass and tie-break independent of
        // input order.
        List<EventoP3> ordenados = validos
            .OrderBy(e => EventoP3Canonico.Id(e), StringComparer.Ordinal).ToList();

        // A raiz da conta é o PRIMEIRO USUÁRIO: o autogênito `raiz→raiz` com a
        // chave-âncora recebida de fora.
        string chaveAncora = chaveRaiz;
        bool EhAutogenito(EventoP3 e) =>
            e.AutorizadorId == raiz && e.SolicitadoId == raiz
            && e.Decisao == DecisaoP3.Autorizar
            && e.AutorizadorPkAssinatura == chaveAncora;

        var semente = new Dictionary<string, FixacaoDaConta>();
        uint baseDaRaiz = 0;
        // O autogênito de menor época (e menor id) fixa a raiz.
        EventoP3? autogenito = ordenados.Where(EhAutogenito)
            .OrderBy(e => e.SolicitadoEpoca)
            .ThenBy(e => EventoP3Canonico.Id(e), StringComparer.Ordinal).FirstOrDefault();
        // Without a self-issued event carrying the anchor key the root gets no seed; unless the
        // "fecho-sem-raiz" mode adds seeds, the check below then returns empty results.
        if (autogenito != null)
        {
            semente[raiz] = FixacaoDe(autogenito);
            // The root's epoch chain starts at its seed epoch instead of 1; a zero base later
            // skips the root as a target.
            baseDaRaiz = autogenito.SolicitadoEpoca;
        }

        // In the "fecho-sem-raiz" mode every authorizer becomes a seed with its own epoch and
        // signing key, and empty agreement key and fingerprint.
        if (MutacaoP3.Ativa == "fecho-sem-raiz")
        {
            foreach (EventoP3 vEv in ordenados)
            {
                if (!semente.ContainsKey(vEv.AutorizadorId))
                {
                    semente[vEv.AutorizadorId] = new FixacaoDaConta(
                        vEv.AutorizadorId, vEv.AutorizadorEpoca, "", vEv.AutorizadorPkAssinatura,
                        "", EventoP3Canonico.Id(vEv), vEv.EmitidoEm);
                }
            }
        }

        if (semente.Count == 0) { return (fixacoes, []); }

        FixacaoDaConta? ancoraFix = semente.GetValueOrDefault(raiz);
        HashSet<ChaveDaLapide> lapides = [];
        // Holds the tombstone events accepted so far; AutorSobrevive reads it.
        List<EventoP3> eventosDeLapide = [];

        List<EventoP3> LapidesDe(string id, uint epoca) =>
            eventosDeLapide.Where(x => x.SolicitadoId == id && x.SolicitadoEpoca == epoca).ToList();

        // 🔒 O autorizador removido só produz eventos que todas as suas lápides já viram.
        bool AutorSobrevive(EventoP3 e)
        {
            if (MutacaoP3.Ativa == "removido-ainda-produz-evento") { return true; }
            // Only tombstones for the author's exact id and epoch count.
            List<EventoP3> lapidesDoAutor = LapidesDe(e.AutorizadorId, e.AutorizadorEpoca);
            if (lapidesDoAutor.Count == 0) { return true; }
            if (MutacaoP3.Ativa == "remocao-em-cascata") { return false; }
            string idDoEvento = EventoP3Canonico.Id(e);
            // With tombstones present, the event counts only if every one of them lists its
            // canonical id in EventosVistos.
            return lapidesDoAutor.All(marca => marca.EventosVistos.Contains(idDoEvento));
        }

        // 🔒 Fecho das autorizações a partir da raiz, até não mudar mais nada.
        Dictionary<string, FixacaoDaConta> Fecho()
        {
            // Each call starts again from the anchor alone, so tombstones found in an earlier
            // outer round change which authorizers count.
            var atual = new Dictionary<string, FixacaoDaConta>();
            if (ancoraFix != null) { atual[raiz] = ancoraFix; }
            if (MutacaoP3.Ativa == "fecho-sem-raiz")
            {
                foreach (EventoP3 vEv in ordenados)
                {
                    if (!atual.ContainsKey(vEv.AutorizadorId))
                    {
                        atual[vEv.AutorizadorId] = new FixacaoDaConta(
                            vEv.AutorizadorId, vEv.AutorizadorEpoca, "", vEv.AutorizadorPkAssinatura,
                            "", EventoP3Canonico.Id(vEv), vEv.EmitidoEm);
                    }
                }
            }

            bool estavel;
            do
            {
                // Snapshot compared at the end of the pass to detect stability.
                var antes = new Dictionary<string, FixacaoDaConta>(atual);
                var pendente = new Dictionary<string, List<EventoP3>>();

                // Collects, per target, the authorizations whose author is currently pinned with
                // the same epoch and signing key and survives its tombstones.
                foreach (EventoP3 evento in ordenados)
                {
                    if (evento.Decisao != DecisaoP3.Autorizar) { continue; }
                    // 🔒 auto-endosso só vale para a raiz.
                    if (evento.AutorizadorId == evento.SolicitadoId
                        && MutacaoP3.Ativa != "aceita-auto-endosso"
                        && evento.SolicitadoId != raiz)
                    {
                        continue;
                    }
                    // Authors pinned during this pass are only seen in the next one, because atual
                    // changes only after collection; hence the repeat-until-stable loop.
                    if (!atual.TryGetValue(evento.AutorizadorId, out FixacaoDaConta? autor))
                    {
                        if (MutacaoP3.Ativa != "aceita-autorizador-desconhecido" || !AutorSobrevive(evento))
                        {
                            continue;
                        }
                    }
                    else if ((MutacaoP3.Ativa != "ignora-epoca" && autor.Epoca != evento.AutorizadorEpoca)
                        || (MutacaoP3.Ativa != "ignora-chave-fixada" && autor.ChaveDeAssinatura != evento.AutorizadorPkAssinatura)
                        || !AutorSobrevive(evento))
                    {
                        continue;
                    }

                    if (!pendente.TryGetValue(evento.SolicitadoId, out var lista))
                    {
                        lista = [];
                        pendente[evento.SolicitadoId] = lista;
                    }
                    lista.Add(evento);
                }

                foreach ((string alvo, List<EventoP3> eventosPendentes) in pendente)
                {
                    bool ehRaiz = alvo == raiz;
                    // A raiz só aceita autorizações de terceiros sobre a chave-âncora.
                    List<EventoP3> aceitos = ehRaiz
                        ? eventosPendentes.Where(e => e.AutorizadorId != alvo
                            && e.SolicitadoPkAssinatura == chaveAncora).ToList()
                        : eventosPendentes;
                    // Non-root targets start at epoch 1; the root starts at its seed epoch.
                    uint inicio = ehRaiz ? baseDaRaiz : 1u;
                    if (inicio < 1) { continue; }

                    // Reachable epochs are the authorized ones plus any tombstoned epoch of the
                    // same target, and the start itself for the root.
                    var epocas = new HashSet<uint>(aceitos.Select(e => e.SolicitadoEpoca));
                    var alcancaveis = new HashSet<uint>(epocas);
                    if (ehRaiz) { alcancaveis.Add(inicio); }
                    foreach (ChaveDaLapide lapide in lapides)
                    {
                        if (lapide.ValvotraId == alvo) { alcancaveis.Add(lapide.Epoca); }
                    }
                    if (!alcancaveis.Contains(inicio)) { continue; }

                    // A maior época contígua a partir do início.
                    uint alcancadas = inicio;
                    // Example: authorized epochs {1,2,4} with a tombstone at 3 reach up to 4 and
                    // pick 4; without that tombstone the reach stops at 2 and 2 is picked. The
                    // uint.MaxValue guard prevents overflow.
                    while (alcancadas < uint.MaxValue && alcancaveis.Contains(alcancadas + 1))
                    {
                        alcancadas++;
                    }
                    if (!epocas.Any(ep => ep <= alcancadas)) { continue; }

                    uint melhorEpoca = epocas.Where(ep => ep <= alcancadas).Max();
                    // Ties at the chosen epoch go to the smallest canonical id.
                    EventoP3? escolhido = aceitos
                        .Where(e => e.SolicitadoEpoca == melhorEpoca)
                        .OrderBy(e => EventoP3Canonico.Id(e), StringComparer.Ordinal)
                        .FirstOrDefault();
                    if (escolhido == null) { continue; }

                    // A pin is only created or raised within one closure, never lowered.
                    if (!atual.TryGetValue(alvo, out FixacaoDaConta? vigente) || melhorEpoca > vigente.Epoca)
                    {
                        atual[alvo] = FixacaoDe(escolhido);
                    }
                }

                // Stable once no key was added and every value equals its previous one under ==.
                estavel = atual.Count == antes.Count
                    && atual.All(kv => antes.TryGetValue(kv.Key, out FixacaoDaConta? anterior) && anterior == kv.Value);
            } while (!estavel);
            return atual;
        }

        Dictionary<string, FixacaoDaConta> fecho;
        int quantasAntes;
        // Tombstones are only ever added, so this loop stops as soon as a round adds no new key.
        do
        {
            fecho = Fecho();
            var novas = new HashSet<ChaveDaLapide>();
            var novosEventos = new List<EventoP3>();

            foreach (EventoP3 evento in ordenados)
            {
                if (!DecisaoP3Texto.EhLapide(evento.Decisao)) { continue; }

                // The ceiling is the target's pinned epoch or its highest tombstoned epoch; a
                // tombstone may reach at most one epoch above. Example: pinned at 2, tombstones
                // for epoch 3 are accepted, for 4 skipped.
                uint teto = fecho.TryGetValue(evento.SolicitadoId, out FixacaoDaConta? alvoFix) ? alvoFix.Epoca : 0;
                foreach (ChaveDaLapide lapide in lapides)
                {
                    if (lapide.ValvotraId == evento.SolicitadoId && lapide.Epoca > teto) { teto = lapide.Epoca; }
                }
                // When the ceiling is uint.MaxValue the +1 would overflow, so the check is
                // skipped.
                if (teto != uint.MaxValue && evento.SolicitadoEpoca > teto + 1) { continue; }

                // A tombstone counts only if its author is pinned in the current closure.
                if (!fecho.TryGetValue(evento.AutorizadorId, out FixacaoDaConta? autor))
                {
                    if (MutacaoP3.Ativa == "aceita-autorizador-desconhecido")
                    {
                        novas.Add(new ChaveDaLapide(evento.SolicitadoId, evento.SolicitadoEpoca));
                        novosEventos.Add(evento);
                    }
                    continue;
                }
                if (MutacaoP3.Ativa != "ignora-epoca" && autor.Epoca != evento.AutorizadorEpoca) { continue; }
                if (MutacaoP3.Ativa != "ignora-chave-fixada" && autor.ChaveDeAssinatura != evento.AutorizadorPkAssinatura) { continue; }
                // An author already tombstoned at its pinned epoch cannot issue tombstones.
                if (lapides.Contains(new ChaveDaLapide(evento.AutorizadorId, autor.Epoca))) { continue; }

                novas.Add(new ChaveDaLapide(evento.SolicitadoId, evento.SolicitadoEpoca));
                novosEventos.Add(evento);
            }

            // In the "lapide-nao-eh-terminal" mode this round's findings are discarded, so the
            // loop ends after its first round.
            if (MutacaoP3.Ativa == "lapide-nao-eh-terminal")
            {
                novas.Clear();
                novosEventos.Clear();
            }

            quantasAntes = lapides.Count;
            lapides.UnionWith(novas);
            foreach (EventoP3 novo in novosEventos)
            {
                // The same events are found again every round, so they are deduplicated by
                // canonical id.
                if (!eventosDeLapide.Any(x => EventoP3Canonico.Id(x) == EventoP3Canonico.Id(novo)))
                {
                    eventosDeLapide.Add(novo);
                }
            }
        } while (lapides.Count != quantasAntes);

        if (MutacaoP3.Ativa == "autorizar-vence-lapide") { return (fecho, lapides); }

        // Example: pinned at 2, a tombstone at 1 keeps the pin, while one at 2 or 3 removes it.
        foreach ((string id, FixacaoDaConta fix) in fecho)
        {
            bool removido = false;
            foreach (ChaveDaLapide lapide in lapides)
            {
                if (lapide.ValvotraId == id && lapide.Epoca >= fix.Epoca)
                {
                    removido = true;
                    break;
                }
            }
            if (!removido) { fixacoes[id] = fix; }
        }
        // The tombstone set is returned as well, for callers that need the ChaveDaLapide set.
        return (fixacoes, lapides);
    }

    /// <summary>
    /// The pin describes the requested side of the event, with the fingerprint computed from its
    /// agreement key and the event's canonical id as the source.
    /// </summary>
    internal static FixacaoDaConta FixacaoDe(EventoP3 e) =>
        new FixacaoDaConta(
            e.SolicitadoId, e.SolicitadoEpoca, e.SolicitadoPkAcordo, e.SolicitadoPkAssinatura,
            AssinaturaP3.Fingerprint(e.SolicitadoPkAcordo), EventoP3Canonico.Id(e), e.EmitidoEm);
}
