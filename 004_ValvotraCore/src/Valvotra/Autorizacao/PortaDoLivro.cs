using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Valvotra.Autorizacao;

/// <summary>
/// A ponte de ingestão do livro: valida a forma das linhas que chegam de
/// um peer, separa eventos de Dispensas e entrega cada tipo a quem o guarda.
/// </summary>
public static partial class PortaDeIngestaoDoLivro
{
    /// <summary>
    /// A forma canônica da assinatura do livro: 86 caracteres de base64
    /// puro, padding <c>==</c>, e os quatro últimos bits do penúltimo
    /// caractere zerados — a parte não decodificada do bloco é padding
    /// disfarçado, e aceitá-la abriria assinaturas que o mundo não
    /// reconhece como iguais.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9+/]{85}[AQgw]==\z", RegexOptions.CultureInvariant)]
    private static partial Regex AssinaturaCanonica();

    /// <summary>
    /// A ponte estrita do peer: só a forma canônica, com padding
    /// (86 caracteres codificam os 64 bytes de uma Ed25519).
    /// </summary>
    public static bool AssinaturaNoFioEstrita(string assinatura) =>
        AssinaturaCanonica().IsMatch(assinatura);

    private static readonly HashSet<string> Concluidos = new(StringComparer.Ordinal)
    {
        "ok-autorizado", "idempotente", "recusado-ancora-divergente",
    };

    /// <param name="linhas">As linhas do livro como ele as guarda.</param>
    /// <param name="guardarDispensas">O guardador das linhas Dispensa do
    /// pedido; sem ele as Dispensas recebidas são ignoradas.</param>
    public static void Ingerir(
        ArmazemComWAL<EstadoDoLivro> armazem,
        string contaId,
        IReadOnlyList<LinhaDoLivro> linhas,
        Action<IReadOnlyList<DispensaDePedido>>? guardarDispensas = null)
    {
        // Cada linha com assinatura estrita é lida primeiro como evento e,
        // se não for, como Dispensa; uma assinatura fora da forma canônica
        // pula a linha sem ingerir.
        var eventos = new List<EventoP3>();
        var dispensas = new List<DispensaDePedido>();
        foreach (var linha in linhas)
        {
            if (!AssinaturaNoFioEstrita(linha.Assinatura)) continue;
            if (EventoP3Canonico.DoCanonico(linha.Corpo, linha.Assinatura) is { } evento)
            {
                eventos.Add(evento);
            }
            else if (DispensaDePedido.DoCanonico(linha.Corpo, linha.Assinatura) is { } dispensa)
            {
                dispensas.Add(dispensa);
            }
        }
        if (eventos.Count > 0)
        {
            var estado = AutoridadeDaConta.IngerirNo(armazem, contaId, eventos);
            if (!Concluidos.Contains(estado))
            {
                // Um estado não concluído não confirma a entrega.
                throw new ErroDeIngestaoDoLivro(estado);
            }
        }
        if (dispensas.Count > 0 && guardarDispensas is not null)
        {
            try { guardarDispensas(dispensas); }
            // Dispensas não guardadas, como um estado não ingerido: a entrega não se confirma.
            catch (Exception e) { throw new ErroDeIngestaoDoLivro("dispensas: " + e.GetType().Name); }
        }
    }

    /// <summary>
    /// O que este cliente publica para a própria conta agarrar: só os
    /// eventos da conta cujo autor é ele mesmo, estruturalmente íntegros,
    /// e as Dispensas que ele autorizou nesta conta.
    /// </summary>
    public static List<LinhaDoLivro> Meus(
        IEnumerable<EventoP3> eventosDoWal, string contaId, string meuId,
        IEnumerable<DispensaDePedido>? dispensas = null)
    {
        var minhas = new List<LinhaDoLivro>();
        foreach (var e in eventosDoWal)
        {
            if (e.AutorizadorId != meuId) continue; // o evento não é meu: outro o publica
            if (!ConfiancaP3.EstruturalmenteValido(e, contaId)) continue; // íntegro e na conta
            minhas.Add(new LinhaDoLivro(
                EventoP3Canonico.Id(e), EventoP3Canonico.Canonico(e), e.Assinatura, 0L));
        }
        // As Dispensas do pedido também são do que se publica para a conta.
        foreach (var d in dispensas ?? [])
        {
            if (d.AutorizadorId != meuId || d.ContaId != contaId) continue;
            minhas.Add(new LinhaDoLivro(d.Id, d.Canonico(), d.Assinatura, 0L));
        }
        return minhas;
    }
}

/// <summary>
/// Onde o estado da sincronização mora: um sidecar ao lado do arquivo do
/// livro, com trava no SO para todos os processos que o tocam. Cada papel
/// (janela, Agent) escreve o próprio arquivo.
/// </summary>
public sealed class ArquivoDaSincronizacao
{
    public const string PapelDaJanela = "janela";
    public const string PapelDoAgent = "agent";
    public const string Prefixo = "sincronizacao-livro-v2.";

    public ArquivoDaSincronizacao(string pastaDoLivro, string papel)
    {
        if (papel.Length == 0 || !papel.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-'))
            throw new ArgumentException("papel invalido", nameof(papel));
        Caminho = Path.GetFullPath(Path.Combine(pastaDoLivro, Prefixo + papel + ".json"));
    }

    /// <summary>O sidecar de um papel ao lado do Celado deste processo.</summary>
    public static ArquivoDaSincronizacao AoLadoDo(ArmazemComWAL<EstadoDoLivro> armazem, string papel) =>
        new(Path.GetDirectoryName(Path.GetFullPath(armazem.Caminho)) ?? ".", papel);

    // Trava em processo.
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Semaforos = new(StringComparer.Ordinal);

    /// <summary>Onde o estado mora.</summary>
    public string Caminho { get; }

    public EstadoDaSincronizacao Ler()
    {
        // Ausente ou ilegível, o estado começa vazio.
        try
        {
            return File.Exists(Caminho)
                ? EstadoDaSincronizacao.Ler(File.ReadAllText(Caminho, Encoding.UTF8)) ?? new EstadoDaSincronizacao()
                : new EstadoDaSincronizacao();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new EstadoDaSincronizacao();
        }
    }

    /// <summary>
    /// Grava o estado: escreve um temporário, leva-o ao disco e o põe no
    /// lugar do arquivo de forma durável.
    /// </summary>
    public void Gravar(EstadoDaSincronizacao estado)
    {
        var pasta = Path.GetDirectoryName(Caminho) ?? ".";
        var temporario = Caminho + ".tmp." + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(pasta);
            var texto = estado.Texto();
            var bytes = Encoding.UTF8.GetBytes(texto);
            using (var fs = new FileStream(
                temporario, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                fs.Write(bytes);
                if (!DiscoDoWAL.Atual.Arquivo(fs))
                    throw new ErroDeGravacaoDoLivro("flush do temporario falhou");
            }
            if (!DiscoDoWAL.Atual.SubstituirDuravel(temporario, Caminho).destaque)
                throw new ErroDeGravacaoDoLivro("rename falhou");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new ErroDeGravacaoDoLivro(e.GetType().Name, e);
        }
        finally
        {
            try { if (File.Exists(temporario)) File.Delete(temporario); }
            catch (Exception) { /* o delete frustrado fica para a próxima passagem */ }
        }
    }

    /// <summary>
    /// Um gravador que só grava quando o estado mudou: republicar bytes
    /// idênticos seria escrita à toa.
    /// </summary>
    public Action<EstadoDaSincronizacao> GravadorDoQueMudou(EstadoDaSincronizacao inicial)
    {
        var ultimo = inicial.Texto();
        return e =>
        {
            var agora = e.Texto();
            if (agora == ultimo && File.Exists(Caminho)) return; // bytes iguais: o arquivo já diz isto
            Gravar(e); ultimo = agora;
        };
    }

    /// <summary>
    /// Trava de processo + do SO e a releitura de dentro dela: o estado
    /// visto de quem segura a vez. Sem a vez dentro da espera, não roda.
    /// </summary>
    public async Task<(bool Acquired, T? Body)> SobTravaAsync<T>(
        Func<EstadoDaSincronizacao, Task<T>> corpo, TimeSpan espera, CancellationToken t)
    {
        var semaforo = Semaforos.GetOrAdd(Caminho, _ => new SemaphoreSlim(1, 1));
        if (!await semaforo.WaitAsync(espera, t).ConfigureAwait(false)) return (false, default);
        try
        {
            FileStream? trava = null;
            var limite = DateTime.UtcNow + espera;
            while (trava is null)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Caminho) ?? ".");
                    trava = new FileStream(
                        Caminho + ".trava", FileMode.OpenOrCreate,
                        FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    if (DateTime.UtcNow > limite) return (false, default);
                    await Task.Delay(20, t).ConfigureAwait(false);
                }
                catch (UnauthorizedAccessException)
                {
                    return (false, default);
                }
            }
#if NETFRAMEWORK
            using (trava) // net48: o FileStream do .NET Framework não tem DisposeAsync
#else
            await using (trava)
#endif
            {
                var estado = Ler(); // o que mora no chão agora: quem passou na frente já gravou
                T body = await corpo(estado).ConfigureAwait(false);
                return (true, body);
            }
        }
        finally
        {
            semaforo.Release();
        }
    }
}

/// <summary>
/// O que janela e Agent precisam saber de uma passagem de publicação.
/// </summary>
public sealed record ResultadoDaPublicacao(
    bool Rodou,
    IReadOnlyDictionary<string, SituacaoDePublicacao> Pub,
    string? UltimoErro,
    int Posts)
{
    // Ninguém pediu uma volta e nenhum estado novo existe: mapeamento vazio.
    public static readonly ResultadoDaPublicacao NaoRodou =
        new(false, new Dictionary<string, SituacaoDePublicacao>(), null, 0);

    /// <summary>
    /// A própria da tela: existe o que o registro não sabe que foi feito.
    /// </summary>
    public bool Pendente(string id) =>
        !(Rodou && Pub.TryGetValue(id, out var p)
        && (p.Estado == EstadoDePublicacao.AExportar || p.Estado == EstadoDePublicacao.AImportar));
}

public sealed class PublicadorDoLivro
{
    // Partida em processo: o gatilho "partida" vai só na primeira passagem de cada arquivo.
    private static readonly ConcurrentDictionary<string, byte> Partiram = new(StringComparer.Ordinal);
    private ArquivoDaSincronizacao arquivo;
    private ITransporteDoLivro transporte;
    private Func<IReadOnlyList<LinhaDoLivro>> meus;
    private Func<long> agoraS;

    public PublicadorDoLivro(
        ArquivoDaSincronizacao arquivo, ITransporteDoLivro transporte,
        Func<IReadOnlyList<LinhaDoLivro>> meus, Func<long> agoraS)
    {
        this.arquivo = arquivo;
        this.transporte = transporte;
        this.meus = meus;
        this.agoraS = agoraS;
    }

    /// <summary>
    /// Para onde vão os alertas do motor.
    /// </summary>
    public Action<string>? Diario { get; init; }

    /// <summary>
    /// Quanto esperar pela trava do arquivo de sincronização.
    /// </summary>
    public TimeSpan EsperaDaTrava { get; init; } = TimeSpan.FromSeconds(15);

    private MotorDaSincronizacaoDoLivro Motor(EstadoDaSincronizacao estado) => new(
        transporte,
        _ => throw new InvalidOperationException("a publicacao nao ingere"),
        meus, arquivo.GravadorDoQueMudou(estado), estado) { Alerta = Diario };

    /// <remarks>
    /// Volta obstruída por outra passagem é <c>Rodou = false</c> com o
    /// mapeamento vazio.
    /// </remarks>
    public Task<ResultadoDaPublicacao> PublicarAsync(CancellationToken t = default) =>
        PublicarAsync([], t);

    public async Task<ResultadoDaPublicacao> PublicarAsync(
        IEnumerable<string> gatilhos, CancellationToken t = default)
    {
        var portando = gatilhos.ToList();
        if (Partiram.TryAdd(arquivo.Caminho, 0)) portando.Add(ConstantesDaSincronizacao.GatilhoPartida);
        var (ok, resultado) = await arquivo.SobTravaAsync(async estado =>
        {
            var motor = Motor(estado);
            var gravou = true;
            try { await motor.PublicarAsync(agoraS(), portando, t).ConfigureAwait(false); }
            // Falha ao gravar o estado: a passagem conta como não rodada.
            catch (ErroDeGravacaoDoLivro) { gravou = false; }
            return new ResultadoDaPublicacao(
                gravou, new Dictionary<string, SituacaoDePublicacao>(motor.Estado.Pub),
                motor.UltimoErroDeRede, motor.Publicacoes);
        }, EsperaDaTrava, t).ConfigureAwait(false);
        return ok && resultado is not null ? resultado : ResultadoDaPublicacao.NaoRodou;
    }
}
