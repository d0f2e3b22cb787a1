using System.Security.Cryptography;
using System.Text;

using static Valvotra.Autorizacao.ConstantesDaSincronizacao;

namespace Valvotra.Autorizacao;

/// <summary>
/// A sincronia do Livro e este motor; o transporte, a ingestao, as linhas proprias e a gravacao do estado
/// entram de fora, na forma de delegados. A ordem das camadas e a aritmetica do cursor e das publicacoes
/// vivem aqui.
/// </summary>
public sealed class MotorDaSincronizacaoDoLivro
{
    /// <summary>
    /// Transport, ingestion, own lines and persistence are all injected. This class owns only the
    /// ordering and the cursor and publication arithmetic.
    /// </summary>
    private readonly ITransporteDoLivro _transporte;
    private readonly Action<IReadOnlyList<LinhaDoLivro>> _ingerir;
    private readonly Func<IReadOnlyList<LinhaDoLivro>> _meus;
    private readonly Action<EstadoDaSincronizacao> _gravar;

    /// <summary>Tamanho da pagina pedida ao servidor.</summary>
    public int Pagina { get; init; } = ConstantesDaSincronizacao.Pagina;

    /// <summary>Quantos identificadores cabem em cada pagina da lista de ids.</summary>
    public int LoteIds { get; init; } = ConstantesDaSincronizacao.LoteIds;

    /// <summary>
    /// Confere que o identificador de uma linha e o hash do seu corpo, por <c>Sha256Hex</c>.
    /// </summary>
    public Func<LinhaDoLivro, bool> IdConfere { get; init; } = l => Sha256Hex(l.Corpo) == l.Id;

    /// <summary>Tamanho local do Livro, ou nulo quando nao se sabe.</summary>
    public Func<long?> TamanhoLocal { get; init; } = () => 0;

    /// <summary>O estado persistido.</summary>
    /// <inheritdoc cref="EstadoDaSincronizacao"/>
    public EstadoDaSincronizacao Estado { get; }

    /// <summary>Recebe a causa de uma publicacao que diverge da linha de mesmo identificador que o servidor ja tem.</summary>
    public Action<string>? Alerta { get; init; }

    /// <summary>A falha que parou a ultima <see cref="PassadaAsync"/>, ou nula quando ela foi ate o fim. Nesse caso o motor nao grava a marca de sucesso.</summary>
    public Exception? FalhaDaPassada { get; private set; }

    /// <summary>Quantas linhas conferidas foram entregues a ingestao.</summary>
    public int Entregues { get; private set; }

    /// <summary>A causa do ultimo erro de rede.</summary>
    public string? UltimoErroDeRede { get; private set; }

    /// <summary>Quantas publicacoes foram dadas ao transporte.</summary>
    public int Publicacoes { get; private set; }

    /// <summary>Diz se o Livro local sumiu; entao a passada recomeca do zero.</summary>
    public Func<bool>? LivroSemRaiz { get; init; }

    public MotorDaSincronizacaoDoLivro(ITransporteDoLivro transporte, Action<IReadOnlyList<LinhaDoLivro>> ingerir,
        Func<IReadOnlyList<LinhaDoLivro>> meus, Action<EstadoDaSincronizacao> gravar, EstadoDaSincronizacao? estado = null)
    {
        _transporte = transporte;
        _ingerir = ingerir;
        _meus = meus;
        _gravar = gravar;
        Estado = estado ?? new();
    }

    /// <summary>O hash SHA-256 do texto em UTF-8, em 64 letras hexadecimais minusculas.</summary>
    public static string Sha256Hex(string texto) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(texto)));

    /// <summary>Grava uma copia do estado.</summary>
    private void Gravar() => _gravar(Estado.Copia());

    /// <summary>Avanca o cursor, que comeca em nulo; as paginas andando para tras nao mudam nada.</summary>
    private void Avancar(LinhaDoLivro l)
    {
        var novo = CursorDoLivro.De(l);
        // The cursor only moves forward. A page whose last line is older than the current cursor
        // leaves it as it is.
        if (Estado.Cursor is not { } c || CursorDoLivro.Comparar(novo, c) > 0) Estado.Cursor = novo;
    }

    /// <summary>Incorpora, sem repetir, e atualiza o tamanho lido depois da gravacao.</summary>
    public void Aplicar(IReadOnlyList<LinhaDoLivro> linhas)
    {
        // Um identificador ja visto nao passa outra vez.
        var novos = linhas.Where(l => !Estado.Vistos.Contains(l.Id)).ToList();
        // With nothing new, there is no ingestion and LivroN is not updated.
        if (novos.Count == 0) return;
        // So as linhas cujo id confere vao para a ingestao; todas as novas entram nos vistos.
        var conferidos = novos.Where(IdConfere).ToList();
        // Ingestion runs before the ids are marked as seen. If it throws, those lines are fetched
        // again on the next pass. Lines whose id does not match are still marked as seen, so they
        // are not fetched again.
        _ingerir(conferidos);
        Entregues += conferidos.Count;
        foreach (var l in novos) Estado.Vistos.Add(l.Id);
        // A null size leaves LivroN as it was.
        if (TamanhoLocal() is { } n) Estado.LivroN = n;
    }

    /// <summary>
    /// Recomeca quando o Livro local ficou menor que o tamanho lido depois da ultima gravacao.
    /// </summary>
    public bool ConferirLivro()
    {
        // An unknown size never triggers a restart. With LivroN 120 and a local size of 100, the
        // state is reset.
        if (TamanhoLocal() is not { } n || n >= Estado.LivroN) return false;
        Recomecar();
        return true;
    }

    /// <summary>Zera o cursor, os vistos, a divergencia, as marcas de tempo e o tamanho lido.</summary>
    private void Recomecar()
    {
        Estado.Cursor = null;
        Estado.Vistos.Clear();
        Estado.Divergencia = false;
        Estado.UltimaIdsS = null;
        Estado.UltimaCompletaS = null;
        Estado.LivroN = 0;
    }

    /// <summary>
    /// Busca o que mudou desde cinco minutos antes do cursor, pagina a pagina.
    /// </summary>
    public async Task IncrementalAsync(long agoraS, CancellationToken t = default)
    {
        if (Estado.Cursor is not { } cursor)
        {
            // Sem cursor, o ciclo e a completa inteira.
            await CompletaAsync(agoraS, t).ConfigureAwait(false);
            return;
        }
        // The fetch starts JanelaUs before the cursor, so late-arriving lines are read again.
        // Aplicar drops the ones already seen.
        var desde = cursor.CriadoEmUs - JanelaUs;
        CursorDoLivro? antes = null;
        while (true)
        {
            var paginas = await _transporte.IncrementaisAsync(desde, antes, Pagina, t).ConfigureAwait(false);
            if (paginas.Count == 0) break;
            Aplicar(paginas);
            Avancar(paginas[^1]);
            // The state is saved after every page, so an interruption resumes from the last saved
            // page.
            Gravar();
            antes = CursorDoLivro.De(paginas[^1]);
            // A short page is the last one. A full page costs one more request, which may come
            // back empty.
            if (paginas.Count < Pagina) break;
        }
    }

    /// <summary>
    /// Le a lista de ids do servidor, busca de cem em cem os que ainda nao foram vistos e marca divergencia
    /// quando faltava algum.
    /// </summary>
    public async Task ConferirIdsAsync(long agoraS, CancellationToken t = default)
    {
        var servidor = new HashSet<string>(StringComparer.Ordinal);
        string? depois = null;
        while (true)
        {
            var pagina = await _transporte.IdsAsync(depois, LoteIds, t).ConfigureAwait(false);
            servidor.UnionWith(pagina);
            // Id pages follow the same rule: a short page ends the loop, and the last id is the
            // next starting point.
            if (pagina.Count < LoteIds) break;
            depois = pagina[^1];
        }
        // Sorted ordinally so the LoteIn batches are the same on every run.
        var faltam = servidor.Where(i => !Estado.Vistos.Contains(i)).Order(StringComparer.Ordinal).ToList();
        for (var i = 0; i < faltam.Count; i += LoteIn)
        {
            var porCima = await _transporte.PorIdsAsync(faltam.GetRange(i, Math.Min(LoteIn, faltam.Count - i)), t).ConfigureAwait(false);
            Aplicar(porCima);
        }
        // Divergence is set whenever something was missing, even if it was fetched now. This
        // forces the next plan to do a full pass.
        if (faltam.Count > 0) Estado.Divergencia = true;
        Auditar(servidor, agoraS);
        Estado.UltimaIdsS = agoraS;
        Gravar();
    }

    /// <summary>
    /// Volta para pendente cada publicacao confirmada cujo id o servidor nao tem mais.
    /// </summary>
    public void Auditar(IReadOnlySet<string> servidor, long agoraS)
    {
        // ToList copies the entries because Pub is reassigned inside the loop.
        foreach (var (id, situacao) in Estado.Pub.ToList())
        {
            if (situacao.Estado == EstadoDePublicacao.CONFIRMADO && !servidor.Contains(id))
                Estado.Pub[id] = new(EstadoDePublicacao.PENDENTE, 0, agoraS);
        }
    }

    /// <summary>
    /// Le tudo e recomeca o cursor, que volta a ancorar no novo.
    /// </summary>
    public async Task CompletaAsync(long agoraS, CancellationToken t = default)
    {
        var servidor = new HashSet<string>(StringComparer.Ordinal);
        CursorDoLivro? cursor = null;
        while (true)
        {
            var paginas = await _transporte.CompletaAsync(cursor, Pagina, t).ConfigureAwait(false);
            if (paginas.Count == 0) break;
            Aplicar(paginas);
            servidor.UnionWith(paginas.Select(l => l.Id));
            Avancar(paginas[^1]);
            Gravar();
            cursor = CursorDoLivro.De(paginas[^1]);
            if (paginas.Count < Pagina) break;
        }
        Auditar(servidor, agoraS);
        Estado.UltimaCompletaS = agoraS;
        Estado.UltimaIdsS = agoraS;
        // A complete read has seen everything, so divergence is cleared here and only here.
        Estado.Divergencia = false;
        Gravar();
    }

    /// <summary>Publica o que esta pendente, sem gatilhos.</summary>
    public Task PublicarAsync(long agoraS, CancellationToken t = default) => PublicarAsync(agoraS, [], t);

    /// <summary>
    /// Confere no servidor as linhas proprias cuja publicacao ainda nao se sabe se chegou, e publica as que
    /// ficaram pendentes. Um gatilho de ids antecipa o que estava esperando.
    /// </summary>
    public async Task PublicarAsync(long agoraS, IEnumerable<string> gatilhos, CancellationToken t = default)
    {
        var meus = new Dictionary<string, LinhaDoLivro>(StringComparer.Ordinal);
        foreach (var l in _meus()) meus[l.Id] = l;
        foreach (var id in meus.Keys.Order(StringComparer.Ordinal))
            if (!Estado.Pub.ContainsKey(id)) Estado.Pub[id] = new(EstadoDePublicacao.DESCONHECIDO, 0, agoraS);
        // Com gatilho, o que ja foi mandado ou esta na primeira espera nao espera mais.
        if (gatilhos.Any(ConstantesDaSincronizacao.GatilhosIds.Contains))
            foreach (var (id, situacao) in Estado.Pub.ToList())
                if ((situacao.Estado == EstadoDePublicacao.ENVIADO || situacao.Estado == EstadoDePublicacao.PENDENTE && situacao.Tentativas == 0) && situacao.ProximoS > agoraS)
                    Estado.Pub[id] = situacao with { ProximoS = agoraS };
        // The `or` patterns bind before `&&`. All three states must also be due and belong to this
        // device.
        var consultar = Estado.Pub.Where(p => p.Value.Estado is EstadoDePublicacao.DESCONHECIDO or EstadoDePublicacao.ENVIADO or EstadoDePublicacao.DIVERGENTE && p.Value.ProximoS <= agoraS && meus.ContainsKey(p.Key)).Select(p => p.Key).Order(StringComparer.Ordinal).ToList();
        if (consultar.Count > 0)
        {
            // Antes de publicar de novo, olha o que o servidor ja tem com estes ids.
            Dictionary<string, LinhaDoLivro>? remotas = new(StringComparer.Ordinal);
            try
            {
                for (var i = 0; i < consultar.Count; i += LoteIn)
                    foreach (var l in await _transporte.PorIdsAsync(consultar.GetRange(i, Math.Min(LoteIn, consultar.Count - i)), t).ConfigureAwait(false))
                        remotas[l.Id] = l;
            }
            catch (ErroDeRedeDoLivro e)
            {
                // On a network error, only unknown lines become pending with 0 attempts. Sent and
                // divergent lines keep their state and are checked again on a later pass.
                remotas = null;
                UltimoErroDeRede = e.NomeDaCausa;
                foreach (var id in consultar)
                    if (Estado.Pub[id].Estado == EstadoDePublicacao.DESCONHECIDO)
                        Estado.Pub[id] = new(EstadoDePublicacao.PENDENTE, 0, agoraS);
            }
            if (remotas != null)
            {
                foreach (var id in consultar)
                {
                    var (estado, tentativas, _) = Estado.Pub[id];
                    var minha = meus[id];
                    // Confirmation needs both the body and the signature to match ordinally. It
                    // resets attempts and the due time.
                    if (remotas.TryGetValue(id, out var remota) && string.Equals(remota.Corpo, minha.Corpo, StringComparison.Ordinal) && string.Equals(remota.Assinatura, minha.Assinatura, StringComparison.Ordinal))
                    {
                        Estado.Pub[id] = new(EstadoDePublicacao.CONFIRMADO, 0, 0);
                    }
                    else if (remota is not null)
                    {
                        // The wait grows with attempts through EsperaS. An exception thrown by
                        // Alerta is swallowed so the remaining ids are still processed.
                        Estado.Pub[id] = new(EstadoDePublicacao.DIVERGENTE, tentativas + 1, agoraS + EsperaS(tentativas + 1));
                        try
                        {
                            Alerta?.Invoke($"livro: publicacao DIVERGENTE · id {id.Substring(0, Math.Min(8, id.Length))} · o servidor tem outro conteudo com este id");
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else if (estado == EstadoDePublicacao.DESCONHECIDO)
                    {
                        // A never-sent line that is missing on the server is published now,
                        // without counting an attempt.
                        Estado.Pub[id] = new(EstadoDePublicacao.PENDENTE, 0, agoraS);
                    }
                    else
                    {
                        // A sent line that the server still lacks is retried with a growing wait.
                        Estado.Pub[id] = new(EstadoDePublicacao.PENDENTE, tentativas + 1, agoraS + EsperaS(tentativas + 1));
                    }
                }
            }
        }
        var pendentes = Estado.Pub.Where(p => p.Value.Estado == EstadoDePublicacao.PENDENTE && p.Value.ProximoS <= agoraS && meus.ContainsKey(p.Key)).Select(p => p.Key).Order(StringComparer.Ordinal).ToList();
        foreach (var id in pendentes)
        {
            var tentativas = Estado.Pub[id].Tentativas;
            int codigo;
            try
            {
                // Counted before the call, so failed attempts are included.
                Publicacoes++;
                codigo = await _transporte.PublicarAsync(meus[id], t).ConfigureAwait(false);
            }
            catch (ErroDeRedeDoLivro e)
            {
                UltimoErroDeRede = e.NomeDaCausa;
                // A network error keeps the attempt count and waits EsperaS(1).
                Estado.Pub[id] = new(EstadoDePublicacao.PENDENTE, tentativas, agoraS + EsperaS(1));
                continue;
            }
            // Any 2xx means sent, not confirmed: it is checked against the server again after 60
            // s.
            Estado.Pub[id] = codigo is >= 200 and < 300
                ? new(EstadoDePublicacao.ENVIADO, tentativas, agoraS + 60)
                : new(EstadoDePublicacao.PENDENTE, tentativas + 1, agoraS + EsperaS(tentativas + 1));
        }
        Gravar();
    }

    /// <summary>
    /// Escolhe as camadas desta passada: a completa, quando nao ha cursor, ela venceu, ha divergencia ou a
    /// ultima passada boa ficou velha; senao a incremental e, quando venceu ou ha gatilho, a lista de ids.
    /// </summary>
    public IReadOnlyList<string> Planejar(long agoraS, IEnumerable<string> gatilhos)
    {
        // A missing mark is always due, and so is a mark in the future when the clock went back.
        // With v=1000 and an interval of 300, now=1300 is due and now=900 is also due.
        bool Vencido(long? x, long intervalo) => x is not { } v ? true : agoraS - v >= intervalo || agoraS < v;
        // When a full pass is needed, it is the only layer. Incremental and the id list are
        // skipped.
        if (Estado.Cursor is null || Vencido(Estado.UltimaCompletaS, IntervaloCompletaS) || Estado.Divergencia || Vencido(Estado.UltimaOkS, OfflineLongoS)) return new[] { CamadaCompleta };
        var camadas = new List<string> { CamadaIncremental };
        if (Vencido(Estado.UltimaIdsS, IntervaloIdsS) || gatilhos.Any(ConstantesDaSincronizacao.GatilhosIds.Contains)) camadas.Add(CamadaIds);
        return camadas;
    }

    /// <summary>
    /// Uma passada inteira: as camadas planejadas e a publicacao. Uma falha de rede, de ingestao ou de
    /// gravacao fica em <see cref="FalhaDaPassada"/> e a passada volta como nao concluida, sem a marca de sucesso.
    /// </summary>
    public async Task<(IReadOnlyList<string> Camadas, bool Concluida)> PassadaAsync(long agoraS, IEnumerable<string>? gatilhos = null, CancellationToken t = default)
    {
        FalhaDaPassada = null;
        // A missing book resets everything; otherwise a book that shrank does.
        if (LivroSemRaiz?.Invoke() ?? false) Recomecar();
        else ConferirLivro();
        var camadas = Planejar(agoraS, gatilhos ?? []);
        try
        {
            foreach (var c in camadas)
            {
                switch (c)
                {
                    case CamadaCompleta: await CompletaAsync(agoraS, t).ConfigureAwait(false); break;
                    case CamadaIncremental: await IncrementalAsync(agoraS, t).ConfigureAwait(false); break;
                    case CamadaIds: await ConferirIdsAsync(agoraS, t).ConfigureAwait(false); break;
                }
            }
            await PublicarAsync(agoraS, gatilhos ?? [], t).ConfigureAwait(false);
            // UltimaOkS is set only after every layer and the publication have finished.
            // Exceptions of other types reach the caller without setting FalhaDaPassada.
            Estado.UltimaOkS = agoraS;
            Gravar();
        }
        catch (Exception e) when (e is ErroDeRedeDoLivro or ErroDeIngestaoDoLivro or ErroDeGravacaoDoLivro) { FalhaDaPassada = e; return (camadas, false); }
        return (camadas, true);
    }
}
