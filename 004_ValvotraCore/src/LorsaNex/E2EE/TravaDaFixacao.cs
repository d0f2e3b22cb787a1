using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace LorsaNex.E2EE;

/// <summary>
/// A seção crítica da fixação: um <see cref="Mutex"/> nomeado, cujo nome deriva do
/// userId, garante que só um processo por vez lê e grava o mapa de fixações daquele
/// usuário.
/// </summary>
public static class TravaDaFixacao
{
    public static readonly TimeSpan EsperaPadrao = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Hashing turns any userId into a fixed-length hex name. The first 32 hex characters keep 16
    /// of the 32 digest bytes.
    /// </summary>
    public static string Nome(string userId)
        => "Valvotra-Fixacao-" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(userId))).ToLowerInvariant()[..32];   // 16 bytes

    /// <summary>
    /// Uma representação estável do mapa: cada material, em ordem ordinal de id, como
    /// <c>id:chave:época|</c>.
    /// </summary>
    public static string Retrato(Fixacao fixacao)
    {
        var sb = new StringBuilder();
        // Ordinal ordering makes the text independent of dictionary order and culture, so equal
        // maps give equal snapshots.
        foreach (var material in fixacao.Tudo.Values.OrderBy(m => m.Id, StringComparer.Ordinal))
            sb.Append(material.Id).Append(':').Append(Convert.ToBase64String(material.Chave)).Append(':').Append(material.Epoca).Append('|');
        return sb.ToString();
    }

    /// <summary>
    /// Executa <paramref name="corpo"/> com a trava; devolve <c>false</c> se a trava não
    /// foi obtida dentro da espera. A <see cref="AbandonedMutexException"/> é tomada como
    /// aquisição: o portador anterior morreu, e a trava passa a ser deste processo.
    /// </summary>
    public static bool Executar(string userId, Action corpo, TimeSpan? espera = null)
    {
        using var mutex = new Mutex(false, Nome(userId));
        bool adquirida;
        try { adquirida = mutex.WaitOne(espera ?? EsperaPadrao); }
        catch (AbandonedMutexException) { adquirida = true; }   // ver o sumário
        if (!adquirida) return false;

        // The body runs only while the lock is held, including after an abandoned mutex. The
        // finally releases it even when the body throws.
        try { corpo(); }
        finally { mutex.ReleaseMutex(); }
        return true;
    }
}
