using System.Collections.Concurrent;
using System.Globalization;

namespace LorsaNex.Par;

/// <summary>
/// A pasta onde chegam os arquivos recebidos de outros aparelhos, a pasta dos temporários ao lado
/// dela e a subpasta dos parciais (o que ainda está chegando).
/// </summary>
internal static class PastaDeRecebidos
{
    private const string NomeDosParciais = ".parciais";
    private const string ExtensaoDoParcial = ".parcial";

    /// <summary>O que fica livre no disco depois de receber: abaixo disso o arquivo é recusado.</summary>
    internal const long ReservaDoDisco = 64L * 1024 * 1024;

    private static readonly ConcurrentDictionary<string, byte> _jaLimpas = new(StringComparer.OrdinalIgnoreCase);
    private static readonly DateTime _inicioDoProcesso = DateTime.UtcNow;

    /// <summary>A raiz dos dados locais do Valvotra.</summary>
    internal static string Raiz => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvotra");

    /// <summary>A pasta de recebidos da raiz padrão.</summary>
    internal static string Caminho => CaminhoEm(Raiz);

    internal static string CaminhoEm(string raiz) => Path.Combine(raiz, "recebidos");

    internal static string TemporariosEm(string raiz) => Path.Combine(raiz, "temporarios");

    internal static string Parciais(string pasta) => Path.Combine(pasta, NomeDosParciais);

    /// <summary>O parcial de uma transferência.</summary>
    internal static string Parcial(string pasta, Guid id) =>
        Path.Combine(Parciais(pasta), id.ToString("N", CultureInfo.InvariantCulture) + ExtensaoDoParcial);

    /// <summary>As transferências que estão gravando um parcial agora (o parcial delas não é abandonado).</summary>
    internal static ConcurrentDictionary<Guid, byte> Ativos { get; } = new();

    /// <summary>Cria a pasta e a dos parciais; false se não deu.</summary>
    internal static bool Garantir(string pasta)
    {
        try
        {
            Directory.CreateDirectory(pasta);
            Directory.CreateDirectory(Parciais(pasta));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>Bytes livres no disco da pasta; null se não dá para saber.</summary>
    internal static long? EspacoLivre(string pasta)
    {
        try
        {
            var raiz = Path.GetPathRoot(Path.GetFullPath(pasta));
            return string.IsNullOrEmpty(raiz) ? null : new DriveInfo(raiz).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    internal static bool TemEspaco(long livres, long tamanho) => tamanho >= 0 && livres - tamanho >= ReservaDoDisco;

    /// <summary>
    /// Uma vez por pasta e por processo: apaga os parciais que ninguém está gravando e que já
    /// existiam antes deste processo. Devolve os apagados, ou null se a pasta já foi limpa.
    /// </summary>
    internal static IReadOnlyList<string>? LimparAbandonadosUmaVez(string pasta)
    {
        if (!_jaLimpas.TryAdd(Path.GetFullPath(pasta), 0)) return null;
        var apagados = new List<string>();
        try
        {
            var parciais = Parciais(pasta);
            if (!Directory.Exists(parciais)) return apagados;
            foreach (var arquivo in Directory.EnumerateFiles(parciais, "*" + ExtensaoDoParcial))
            {
                if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(arquivo), "N", out var id) && Ativos.ContainsKey(id))
                    continue;
                if (File.GetLastWriteTimeUtc(arquivo) >= _inicioDoProcesso) continue;
                try
                {
                    File.Delete(arquivo);
                    apagados.Add(arquivo);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return apagados;
    }

    /// <summary>
    /// Apaga da pasta de temporários o que foi gravado antes de <paramref name="antesDe"/> (UTC) e
    /// não está na lista; devolve o que devia sair e ficou.
    /// </summary>
    internal static IReadOnlyList<string> LimparTemporarios(string pasta, DateTime antesDe, IReadOnlySet<string> daLista)
    {
        var ficaram = new List<string>();
        if (!Directory.Exists(pasta)) return ficaram;
        IEnumerable<string> arquivos;
        try { arquivos = Directory.EnumerateFiles(pasta).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ficaram; }
        foreach (var arquivo in arquivos)
        {
            if (daLista.Contains(Path.GetFileName(arquivo))) continue;
            try
            {
                if (File.GetLastWriteTimeUtc(arquivo) >= antesDe) continue;
                File.Delete(arquivo);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ficaram.Add(arquivo);
            }
        }
        return ficaram;
    }

    /// <summary>
    /// Reserva o nome final (criando o arquivo vazio): o nome pedido, ou "nome (2).ext", "nome (3).ext"…
    /// Null se o nome sai da pasta ou nenhum dos mil nomes está livre.
    /// </summary>
    internal static string? ReservarNomeFinal(string pasta, string nomeSeguro)
    {
        var raiz = Path.GetFileNameWithoutExtension(nomeSeguro);
        var extensao = Path.GetExtension(nomeSeguro);
        for (var tentativa = 1; tentativa <= 1000; tentativa++)
        {
            var nome = tentativa == 1
                ? nomeSeguro
                : string.Create(CultureInfo.InvariantCulture, $"{raiz} ({tentativa}){extensao}");
            var destino = Path.Combine(pasta, nome);
            if (!NomeSeguroDeArquivo.DentroDaPasta(pasta, destino)) return null;
            try
            {
                using (new FileStream(destino, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
                return Path.GetFullPath(destino);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
        return null;
    }
}
