using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;

namespace LorsaNex.E2EE;

/// <summary>
/// As sessões vivas desta instalação, uma por Sid (VALVOTRA_E2EE §4.3.4–§4.3.6).
///
/// O Sid é dado claro, como o Sim (§3.3): o correio entrega a quem, e a cifra põe chave e segredo
/// no sítio. Por isso basta o lado que vê chegar o pedido.
///
/// Quantas sessões cabem num par, e o que as varre, são os Limites: com os padrões de §4.3.6.
/// Os limites e o varredor são de quem as guarda, como as sessões e os Tx que gastam nelas, e são
/// as de cá e de lá.
/// </summary>
public sealed class Sessao
{
    private Efemero? _efemero;
    private Derivacao.ChavesDoPar? _chaves;

    public string Sid { get; }             // 16 bytes em Base64
    public string Par { get; }             // o do outro lado
    public bool EuIniciei { get; }         // o da Identificacao, não o do Kx
    public DateTimeOffset CriadaEm { get; }
    public EstadoDaSessao Estado { get; private set; }
    public DateTimeOffset UltimoUso { get; private set; }
    public byte[]? MeuEk { get; private set; }
    public bool DeveFecha { get; internal set; }

    internal Sessao(string sid, string par, bool euIniciei, Efemero efemero, DateTimeOffset agora)
    {
        Sid = sid;
        Par = par;
        EuIniciei = euIniciei;
        _efemero = efemero;
        MeuEk = efemero.Publica;
        DeveFecha = !euIniciei;        // quem recebe o Kx fecha; quem o envia, abre primeiro
        CriadaEm = agora;
        UltimoUso = agora;
    }

    internal Efemero EfemeroParaAcordo()
    {
        var e = _efemero;
        // The ephemeral is null after Promover or Apagar, and not Vivo after its agreement or
        // Destruir. In each case a second agreement on this session is refused.
        if (e == null || !e.Vivo) throw new ErroDoCofre("Sessão " + Sid + " já fechou o acordo.");
        return e;
    }

    internal void Promover(Derivacao.ChavesDoPar chaves, DateTimeOffset agora)
    {
        _chaves = chaves;
        // Only the reference is dropped here. Afterwards Vazia depends on _chaves alone.
        _efemero = null;
        Estado = EstadoDaSessao.Viva;
        UltimoUso = agora;
    }

    internal Derivacao.ChavesDoPar ChavesVivas() =>
        _chaves ?? throw new ErroDoCofre("Sessão " + Sid + " ainda não está viva.");

    internal void Tocar(DateTimeOffset agora) => UltimoUso = agora;

    internal void Apagar()
    {
        _efemero?.Destruir();
        _efemero = null;
        if (_chaves != null)
        {
            // The arrays are zeroed in place, so anyone else holding this same ChavesDoPar sees
            // zeros from now on.
            CryptographicOperations.ZeroMemory(_chaves.ParaSelar);
            CryptographicOperations.ZeroMemory(_chaves.ParaAbrir);
        }
        _chaves = null;
        MeuEk = null;
    }

    /// <summary>O Kx desta sessão já foi por diante: o efémero desfez-se e as chaves foram para a do
    /// pedido (VALVOTRA_E2EE §4.3.4). O que o varredor dormente reconhece e apaga antes do prazo.</summary>
    public bool Vazia => _efemero == null && _chaves == null;
}

/// <summary>
/// Os limites destas sessões (VALVOTRA_E2EE §4.3.6). As constantes são da plataforma: todas as
/// instalações as têm iguais, porque as de cá e de lá varrem pelas mesmas contas. Entram só no
/// construtor desta classe, o ponto único onde elas entram.
/// </summary>
public sealed record LimitesDaSessao(
    TimeSpan AcordoPendente,
    TimeSpan Inatividade,
    TimeSpan IdadeAbsoluta,
    int SessoesPorPar)
{
    public static LimitesDaSessao Padrao => new(
        TimeSpan.FromSeconds(10),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(30),
        4);
}
