using System.Security.Cryptography;

namespace LorsaNex.E2EE;

/// <summary>
/// O porteiro. Selar e abrir, com a fixação atrás.
///
/// Selar e abrir para um aparelho só andam quando ele já foi fixado: as chaves do
/// par saem do acordo com a chave fixada dele.
/// </summary>
public sealed class Cofre : IDisposable
{
    /// <summary>
    /// The cache maps an id to the shared secret and the keys derived from it. An entry must be
    /// dropped whenever that id's fixation changes, or the old keys keep being used.
    /// </summary>
    private readonly Dictionary<string, NoCache> _cache = [];

    // Dois travamentos.
    //
    // `_trava` guarda o cache, e só ele. `_travaDaRecarga` segura a recarga de ponta
    // a ponta, para que duas recargas não se cruzem; o cache segue livre enquanto isso.
    private readonly Lock _trava = new();
    private readonly Lock _travaDaRecarga = new();
    public const int NonceBytes = 12;
    public const int EtiquetaBytes = 16;

    /// <summary>Quanto a moldura acrescenta ao conteúdo: nonce mais etiqueta.</summary>
    public const int OverheadSemCompressao = NonceBytes + EtiquetaBytes;

    /// <summary>A frase dita sempre que o envelope não abre; uma só para não distinguir causas.</summary>
    internal const string Falhou = "O envelope não abriu: assinatura inválida, cabeçalho adulterado ou chave errada.";

    public Cofre(Identidade eu, Fixacao? fixacao = null)
    {
        Eu = eu;
        Fixacao = fixacao ?? new Fixacao();
    }

    public Identidade Eu { get; }
    public Fixacao Fixacao { get; }

    // ------------------------------------------------------------------
    // A fixação por fora.
    //
    // Julgar é ler. Autorizar é escrever, e por isso passa pelo cofre: ele junta o
    // ato com a limpeza do cache do aparelho.
    // ------------------------------------------------------------------

    /// <summary>O que um material recebido seria, antes de ele mesmo decidir isso.</summary>
    public Veredito Julgar(MaterialPublico dele) => Fixacao.Julgar(dele);

    /// <summary>
    /// Confia sem perguntar: fixa o material e descarta as chaves guardadas para o aparelho.
    /// </summary>
    public void AutorizarAutomaticamente(MaterialPublico dele)
    {
        Fixacao.FixarAutomaticamente(dele);
        // The fixation changes before the cache entry is removed. In the reverse order, a
        // concurrent No() between the two steps could re-cache keys from the old material.
        lock (_trava) _cache.Remove(dele.Id);
    }

    /// <summary>Tira do cofre o que se sabia do aparelho e a conta com que se dialogava com ele.</summary>
    public void Esquecer(string id)
    {
        Fixacao.Esquecer(id);
        lock (_trava) _cache.Remove(id);
    }

    /// <summary>
    /// Alinha a fixação do cofre com uma fixação gravada.
    ///
    /// Esquece os aparelhos que a gravada não tem, e autoriza os que ela tem e o
    /// cofre não tem, ou tem com outro período ou outra chave.
    /// </summary>
    public void RecarregarDe(Fixacao gravada)
    {
        // Esquecer and AutorizarAutomaticamente take _trava inside this lock. No() never takes
        // _travaDaRecarga, so the lock order is always recarga, then cache.
        lock (_travaDaRecarga)
        {
            // The ids are copied first because Esquecer changes the fixation being walked.
            foreach (var id in Fixacao.Tudo.Keys.ToList())
                if (gravada.Fixado(id) is null) Esquecer(id);

            foreach (var dele in gravada.Tudo.Values)
            {
                var aqui = Fixacao.Fixado(dele.Id);
                // Entries with the same epoch and key are left alone, so their cached keys survive
                // the reload.
                if (aqui is null || aqui.Epoca != dele.Epoca || !aqui.MesmaChaveQue(dele))
                    AutorizarAutomaticamente(dele);
            }
        }
    }

    // ------------------------------------------------------------------
    // selar
    // ------------------------------------------------------------------

    private NoCache No(string id)
    {
        lock (_trava)
        {
            // A cache hit does not re-check the fixation. Correctness relies on every change to an
            // id going through Esquecer or AutorizarAutomaticamente.
            if (_cache.TryGetValue(id, out var j)) return j;

            var dele = Fixacao.Fixado(id)
                ?? throw new ErroDoCofre($"Não há relação estabelecida com {id}. Autorize o aparelho antes.");

            // Agreement and derivation run under _trava, so each id is derived once even when
            // callers race.
            var segredo = Eu.Chave.Acordo(dele.Chave);
            var chaves = Derivacao.Chaves(segredo, Eu.Material, dele);
            var novo = new NoCache(segredo, chaves);

            _cache[id] = novo;
            return novo;
        }
    }

    /// <summary>As chaves pareadas com este aparelho.</summary>
    public Derivacao.ChavesDoPar ChavesPara(string id) => No(id).Chaves;

    /// <summary>
    /// As chaves de uma sessão que se combinou em cima das pareadas.
    ///
    /// O segredo efêmero entra junto com o pareado na derivação e é zerado em seguida.
    /// </summary>
    public Derivacao.ChavesDoPar ChavesDeSessao(
        string id, Efemero efemero, byte[] publicaEfemeraDele, string sid)
    {
        if (!Efemero.PublicaPareceValida(publicaEfemeraDele))
            throw new ErroDoCofre("Efêmero fora do formato x963 de 65 bytes.");

        // Sem a pareada, nem combina.
        var dele = Fixacao.Fixado(id)
            ?? throw new ErroDoCofre($"Não há relação estabelecida com {id}. Autorize o aparelho antes.");

        var parede = No(id).Segredo;
        // The ephemeral secret is zeroed in the finally block, even when derivation throws.
        var efemeroSegredo = efemero.AcordoEDestruir(publicaEfemeraDele);
        try
        {
            return Derivacao.ChavesDeSessao(efemeroSegredo, parede, Eu.Material, dele, sid);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(efemeroSegredo);
        }
    }

    public (byte[] Nonce, byte[] Cifrado) Selar(ReadOnlySpan<byte> claro, byte[] aad, byte[] chave)
    {
        // Compression happens before encryption. Abrir decompresses only after GCM has
        // authenticated the data.
        var comprimido = Compressao.Comprimir(claro);
        return SelarBruto(comprimido, aad, chave);
    }

    public byte[] Abrir(byte[] nonce, byte[] cifrado, byte[] aad, byte[] chave)
    {
        var comprimido = AbrirBruto(nonce, cifrado, aad, chave);
        return Compressao.Descomprimir(comprimido);
    }

    private static (byte[] Nonce, byte[] Cifrado) SelarBruto(ReadOnlySpan<byte> claro, byte[] aad, byte[] chave)
    {
        // Each seal uses a fresh random 12-byte nonce. Under AES-GCM a nonce must never repeat
        // with the same key.
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        // The layout is ciphertext then tag. Example: 100 clear bytes give 116 here plus a
        // separate 12-byte nonce, 128 in all, which is 100 + OverheadSemCompressao.
        var cifrado = new byte[claro.Length + EtiquetaBytes];

        using var aes = new AesGcm(chave, EtiquetaBytes);
        aes.Encrypt(nonce, claro, cifrado.AsSpan(0, claro.Length), cifrado.AsSpan(claro.Length), aad);
        return (nonce, cifrado);
    }

    private static byte[] AbrirBruto(byte[] nonce, byte[] cifrado, byte[] aad, byte[] chave)
    {
        // Malformed sizes get the same Falhou message as a failed tag check.
        if (cifrado.Length < EtiquetaBytes || nonce.Length != NonceBytes)
            throw new ErroDoCofre(Falhou);

        var claro = new byte[cifrado.Length - EtiquetaBytes];
        try
        {
            using var aes = new AesGcm(chave, EtiquetaBytes);
            aes.Decrypt(nonce, cifrado.AsSpan(0, claro.Length), cifrado.AsSpan(claro.Length), claro, aad);
        }
        catch (CryptographicException)
        {
            // Every authentication failure becomes the single Falhou text, so the caller cannot
            // tell which part was wrong.
            throw new ErroDoCofre(Falhou);
        }
        return claro;
    }

    public (byte[] Nonce, byte[] Cifrado) SelarSemCompressao(ReadOnlySpan<byte> claro, byte[] aad, byte[] chave)
        => SelarBruto(claro, aad, chave);

    public byte[] AbrirSemCompressao(byte[] nonce, byte[] cifrado, byte[] aad, byte[] chave)
        => AbrirBruto(nonce, cifrado, aad, chave);

    public (byte[] Nonce, byte[] Cifrado) Selar(ReadOnlySpan<byte> claro, byte[] aad, string paraId)
        => Selar(claro, aad, ChavesPara(paraId).ParaSelar);

    public byte[] Abrir(byte[] nonce, byte[] cifrado, byte[] aad, string deId)
        => Abrir(nonce, cifrado, aad, ChavesPara(deId).ParaAbrir);

    public void Dispose() => Eu.Chave.Dispose();

    private sealed record NoCache(byte[] Segredo, Derivacao.ChavesDoPar Chaves);
}
