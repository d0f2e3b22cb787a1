using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorsaNex.E2EE;

/// <summary>
/// Guard and session store default to fresh in-memory instances when not given.
/// </summary>
public sealed class Correio(Cofre cofre, GuardaDeRepeticao? guarda = null, ArmazemDeSessoes? sessoes = null)
{
    // Campo null é omitido na serialização.
    private static readonly JsonSerializerOptions Opcoes = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public Cofre Cofre { get; } = cofre;
    public GuardaDeRepeticao Guarda { get; } = guarda ?? new GuardaDeRepeticao();
    public ArmazemDeSessoes Sessoes { get; } = sessoes ?? new ArmazemDeSessoes();

    /// <param name="novaSessao">
    /// <c>true</c> força um acordo novo em vez de reaproveitar a sessão viva do par.
    /// </param>
    public Envelope SelarBusca(PedidoPrivado pedido, string requestId, string paraId, DateTimeOffset? agora = null,
        bool novaSessao = false)
    {
        var claro = JsonSerializer.SerializeToUtf8Bytes(pedido, Opcoes);
        return SelarPedidoCom(claro, "busca", requestId, paraId, agora, novaSessao);
    }

    /// <summary>
    /// O caminho de leitura: <see cref="SelarBusca"/> sem o <c>PedidoPrivado</c>.
    /// </summary>
    public Envelope SelarExplorar(byte[] claro, string requestId, string paraId, DateTimeOffset? agora = null,
        bool novaSessao = false)
        => SelarPedidoCom(claro, "explorar", requestId, paraId, agora, novaSessao);

    private Envelope SelarPedidoCom(byte[] claro, string evento, string requestId, string paraId,
        DateTimeOffset? agora, bool novaSessao)
    {
        var momento = agora ?? DateTimeOffset.UtcNow;
        // This check runs before any session is created or reused, so an unknown pair never leaves
        // a pending session behind.
        if (Cofre.Fixacao.Fixado(paraId) is null)
            throw new ErroDoCofre($"Não há relação estabelecida com {paraId}. Autorize o aparelho antes.");
        var sessao = novaSessao ? null : Sessoes.Viva(paraId, momento);

        if (sessao is not null)
        {
            // Reusing a live session means phase "sessao", no ephemeral and the session keys.
            var viva = Montar(claro, evento, "sessao", requestId, sessao.Sid, paraId,
                efemero: null, sessao.ChavesVivas().ParaSelar);
            // Tocar runs only after Montar succeeds, so a failed seal does not extend the session.
            sessao.Tocar(momento);
            return viva;
        }

        // Without a live session, the request opens a new one with phase "abre". It carries our
        // ephemeral and is sealed with the pair's long-term key.
        var nova = Sessoes.Iniciar(paraId, momento);
        return Montar(claro, evento, "abre", requestId, nova.Sid, paraId,
            nova.MeuEk, Cofre.ChavesPara(paraId).ParaSelar);
    }

    /// <summary>Resposta para quem perguntou.</summary>
    public Envelope SelarResposta(RespostaPrivada resposta, string requestId, string paraId, string sid,
        DateTimeOffset? agora = null)
    {
        var claro = JsonSerializer.SerializeToUtf8Bytes(resposta, Opcoes);
        return SelarRespostaCom(claro, "resultado", requestId, paraId, sid, agora);
    }

    public Envelope SelarListagem(byte[] claro, string requestId, string paraId, string sid,
        DateTimeOffset? agora = null)
        => SelarRespostaCom(claro, "listagem", requestId, paraId, sid, agora);

    private Envelope SelarRespostaCom(byte[] claro, string evento, string requestId, string paraId,
        string sid, DateTimeOffset? agora)
    {
        var momento = agora ?? DateTimeOffset.UtcNow;
        var sessao = Sessoes.PorSid(sid, momento);
        if (sessao is null || sessao.Par != paraId)
            throw new ErroDoCorreio(
                $"Sessão {sid} desconhecida ou já expirada. Descartado em silêncio.");
        if (sessao.Estado != EstadoDaSessao.Viva)
            throw new ErroDoCorreio($"Sessão {sid}: ainda não está viva.");

        // The first reply on a session opened by the other side goes out as "fecha" and carries
        // our ephemeral. Later replies are plain "sessao".
        var fase = sessao.DeveFecha ? "fecha" : "sessao";
        var ek = sessao.DeveFecha ? sessao.MeuEk : null;
        var envelope = Montar(claro, evento, fase, requestId, sessao.Sid, paraId, ek,
            sessao.ChavesVivas().ParaSelar);
        // The flag clears only after Montar returns. If sealing throws, the next reply still goes
        // out as "fecha".
        sessao.DeveFecha = false;
        sessao.Tocar(momento);
        return envelope;
    }

    private Envelope Montar(byte[] claro, string evento, string fase, string requestId, string sid,
        string paraId, byte[]? efemero, byte[] chave)
    {
        var alvo = Cofre.Fixacao.Fixado(paraId)
            ?? throw new ErroDoCofre($"Não há relação estabelecida com {paraId}. Autorize o aparelho antes.");
        if (!Envelope.CombinacaoValida(fase, evento))
            throw new ErroDoCorreio($"Combinação fase={fase} evento={evento} não existe no protocolo.");

        // The AAD is built from exactly the header fields passed to the Envelope below, ephemeral
        // included. Both lists must stay in step, or the receiver's AadDoCabecalho will not match.
        var aad = Envelope.Aad(2, evento, fase, requestId, sid,
            Cofre.Eu.Id, paraId, Cofre.Eu.Epoca, alvo.Epoca, efemero);
        var (nonce, cifrado) = Cofre.Selar(claro, aad, chave);
        return new Envelope(2, evento, fase, requestId, sid,
            Cofre.Eu.Id, paraId, Cofre.Eu.Epoca, alvo.Epoca, efemero, nonce, cifrado);
    }

    /// <remarks>
    /// Destino, época e relação são conferidos antes de tudo.
    ///
    /// Repetição e sessão desconhecida vêm <b>antes</b> da chave: cifrar e decifrar é o
    /// caro, e um começo de rajada hostil tem de cair sem pagar por isso.
    /// </remarks>
    public Aberto Abrir(Envelope envelope, DateTimeOffset? agora = null)
    {
        var momento = agora ?? DateTimeOffset.UtcNow;
        // These checks only compare header fields. They come before any session lookup or
        // decryption.
        if (envelope.Target != Cofre.Eu.Id)
            throw new ErroDoCorreio(
                $"Envelope endereçado a {envelope.Target}; eu sou {Cofre.Eu.Id}. Descartado sem tentar abrir.");
        if (envelope.Et != Cofre.Eu.Epoca)
            throw new ErroDoCorreio($"Envelope selado para a minha época {envelope.Et}; estou na {Cofre.Eu.Epoca}.");
        var fixado = Cofre.Fixacao.Fixado(envelope.From)
            ?? throw new ErroDoCofre($"Não há relação estabelecida com {envelope.From}. Autorize o aparelho antes.");
        if (fixado.Epoca != envelope.Ef)
            throw new ErroDoCorreio(
                $"Envelope de {envelope.From} declara época {envelope.Ef}; a relação fixada é da época {fixado.Epoca}.");
        if (!Envelope.CombinacaoValida(envelope.Fase, envelope.Evento))
            throw new ErroDoCorreio($"Combinação fase={envelope.Fase} evento={envelope.Evento} não existe no protocolo.");

        return envelope.Fase switch
        {
            "abre" => AbrirAbertura(envelope, momento),
            "fecha" => AbrirFechamento(envelope, momento),
            _ => AbrirNaSessao(envelope, momento),
        };
    }

    /// <summary>
    /// A primeira mensagem da sessão: a única cifrada com a chave longa.
    /// </summary>
    /// <remarks>
    /// O efêmero chega junto e entra no AAD: trocá-lo numa cópia do envelope faz a abertura
    /// falhar.
    /// </remarks>
    private Aberto AbrirAbertura(Envelope envelope, DateTimeOffset agora)
    {
        var efemero = envelope.Ek ?? throw new ErroDoCorreio("Fase abre chegou sem efêmero público.");

        // sid já visto: repetição fora desta sequência não conta no guarda de baixo.
        if (Sessoes.PorSid(envelope.Sid, agora) is not null)
            throw new ErroDoCorreio(
                $"Abertura repetida da sessão {envelope.Sid}. Ignorada — um sid tem um efêmero só.");
        // The guard comes before Cofre.Abrir, so a replay is rejected without decrypting. A triple
        // registered here stays registered even if opening fails later.
        if (!Guarda.Registrar(envelope.From, envelope.Sid, envelope.RequestId, agora))
            throw new ErroDoCorreio(
                $"Envelope repetido na sessão {envelope.Sid} (request_id {envelope.RequestId}).");

        var claro = Cofre.Abrir(envelope.Nonce, envelope.Cifrado, envelope.AadDoCabecalho,
            Cofre.ChavesPara(envelope.From).ParaAbrir);
        // The payload is opened and parsed before Aceitar. A body that fails to decrypt or parse
        // creates no session.
        var pedido = envelope.Evento == "explorar"
            ? null
            : JsonSerializer.Deserialize<PedidoPrivado>(claro);

        // Null here means another caller registered the same sid after the check above.
        var sessao = Sessoes.Aceitar(envelope.Sid, envelope.From, agora)
                     ?? throw new ErroDoCorreio(
                         $"Abertura repetida da sessão {envelope.Sid}.");
        try
        {
            var chaves = Cofre.ChavesDeSessao(envelope.From, sessao.EfemeroParaAcordo(), efemero, envelope.Sid);
            sessao.Promover(chaves, agora);
        }
        catch
        {
            // Abertura pela metade: derruba a sessão em vez de deixá-la pendente.
            Sessoes.Destruir(envelope.Sid);
            throw;
        }

        return pedido is null
            ? new Aberto.Explorar(claro, envelope.Sid)
            : new Aberto.Pedido(pedido, envelope.Sid);
    }

    /// <summary>
    /// O último envelope do acordo: traz o efêmero da outra ponta e já vem cifrado com as
    /// chaves da sessão.
    /// </summary>
    /// <remarks>
    /// Se derivar as chaves ou abrir o conteúdo falhar, a sessão é derrubada.
    /// </remarks>
    private Aberto AbrirFechamento(Envelope envelope, DateTimeOffset agora)
    {
        var efemeroNetoEle = envelope.Ek ?? throw new ErroDoCorreio("Fase fecha chegou sem efêmero público.");
        var sessao = Sessoes.PorSid(envelope.Sid, agora);
        if (sessao is null || sessao.Par != envelope.From)
            throw new ErroDoCorreio(
                $"Sessão {envelope.Sid} desconhecida ou já expirada. Descartado em silêncio.");
        // Only the side that sent "abre" may receive "fecha", and only while its session is still
        // pending.
        if (!sessao.EuIniciei)
            throw new ErroDoCorreio($"Sessão {envelope.Sid}: não fui eu que iniciei.");
        if (sessao.Estado != EstadoDaSessao.Pendente)
            throw new ErroDoCorreio($"Sessão {envelope.Sid}: o acordo já estava fechado.");
        if (!Guarda.Registrar(envelope.From, envelope.Sid, envelope.RequestId, agora))
            throw new ErroDoCorreio(
                $"Envelope repetido na sessão {envelope.Sid} (request_id {envelope.RequestId}).");

        // Keys are derived and the session promoted before the body is opened. Any failure in
        // here, including a body that does not open, destroys the pending session.
        try
        {
            var chaves = Cofre.ChavesDeSessao(envelope.From, sessao.EfemeroParaAcordo(), efemeroNetoEle, envelope.Sid);
            sessao.Promover(chaves, agora);

            var claro = Cofre.Abrir(envelope.Nonce, envelope.Cifrado, envelope.AadDoCabecalho, chaves.ParaAbrir);
            return envelope.Evento == "listagem"
                ? new Aberto.Listagem(claro, envelope.Sid)
                : new Aberto.Resposta(JsonSerializer.Deserialize<RespostaPrivada>(claro),
                    envelope.Sid);
        }
        catch
        {
            Sessoes.Destruir(envelope.Sid);
            throw;
        }
    }

    /// <summary>Caminho ordinário, dentro de uma sessão viva.</summary>
    private Aberto AbrirNaSessao(Envelope envelope, DateTimeOffset agora)
    {
        var sessao = Sessoes.PorSid(envelope.Sid, agora);
        if (sessao is null || sessao.Par != envelope.From)
            throw new ErroDoCorreio(
                $"Sessão {envelope.Sid} desconhecida ou já expirada. Descartado em silêncio.");
        if (sessao.Estado != EstadoDaSessao.Viva)
            throw new ErroDoCorreio($"Sessão {envelope.Sid}: ainda não está viva.");

        if (!Guarda.Registrar(envelope.From, envelope.Sid, envelope.RequestId, agora))
            throw new ErroDoCorreio(
                $"Envelope repetido na sessão {envelope.Sid} (request_id {envelope.RequestId}).");

        var chaves = sessao.ChavesVivas();
        // Tocar runs only after a successful open, so envelopes that fail to decrypt do not keep
        // the session alive.
        var claro = Cofre.Abrir(envelope.Nonce, envelope.Cifrado, envelope.AadDoCabecalho, chaves.ParaAbrir);
        sessao.Tocar(agora);
        // Any event not listed here is read as a RespostaPrivada.
        return envelope.Evento switch
        {
            "busca" => new Aberto.Pedido(JsonSerializer.Deserialize<PedidoPrivado>(claro), envelope.Sid),
            "explorar" => new Aberto.Explorar(claro, envelope.Sid),
            "listagem" => new Aberto.Listagem(claro, envelope.Sid),
            _ => new Aberto.Resposta(JsonSerializer.Deserialize<RespostaPrivada>(claro), envelope.Sid),
        };
    }

    /// <summary>
    /// O chamador desiste da busca — o aparelho não respondeu a tempo. A sessão vai embora
    /// na busca em vez de ficar morta à espera do próprio tempo.
    /// </summary>
    public void BuscaFalhou(string sid) => Sessoes.Destruir(sid);

    /// <summary>
    /// O usuário revogou este aparelho: a relação cai e as sessões com ele perdem a chave.
    /// </summary>
    /// <remarks>
    /// A relação cai primeiro; depois as sessões do par são derrubadas.
    /// </remarks>
    public void Esquecer(string id)
    {
        // The relation goes first, then the pair's sessions are wiped.
        Cofre.Esquecer(id);
        Sessoes.DestruirDoPar(id);
    }

    /// <summary>Fecha o agente: nenhum efêmero sobrevive.</summary>
    public void EncerrarSessoes() => Sessoes.DestruirTudo();
}
