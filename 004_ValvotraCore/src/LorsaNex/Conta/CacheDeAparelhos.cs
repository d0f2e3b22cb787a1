using System.Text.Json;

namespace LorsaNex.Conta;

/// <summary>
/// O cache local dos aparelhos da conta — o espelho do diretório do serviço que deixa o app
/// dizer o nome de um aparelho mesmo quando a rede caiu.
///
/// É <em>memória, não veredito</em>: nunca autoriza confiar em nada — isso é a fixação, no cofre do
/// Agent. Um arquivo por conta, no perfil do usuário, JSON com o contexto source-generated; a
/// escrita é atômica (grava num temporário ao lado e troca). Um arquivo que não dá para ler vale
/// como cache vazio.
/// </summary>
internal sealed class CacheDeAparelhos
{
    private readonly string _caminho;

    internal CacheDeAparelhos(string? caminho = null, string userId = "desconhecido")
    {
        _caminho = caminho ?? CaminhoPadrao(userId);
    }

    /// <summary>O caminho do arquivo deste cache.</summary>
    internal string Caminho => _caminho;

    /// <summary>O arquivo da conta, na pasta local de dados do usuário.</summary>
    internal static string CaminhoPadrao(string userId)
    {
        return System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Valvotra", $"aparelhos-{userId}.json");
    }

    /// <summary>
    /// Guarda a última leitura do diretório junto com os aparelhos do cache anterior que o
    /// serviço não confirmou agora: esses ficam lembrados como fora da conta, nunca apagados.
    /// </summary>
    internal bool Guardar(IEnumerable<AparelhoLembrado> aparelhos, DateTimeOffset? agora = null)
    {
        // The fresh list is read once, into an array, before the old file is read.
        var frescos = aparelhos.ToArray();
        // Fresh entries win. Cached devices that the service left out are kept and marked
        // SaiuDaConta. An unreadable file merges as empty, so those devices are lost.
        var fundidos = Mesclar(Ler().Aparelhos, frescos);
        // Unix milliseconds. Ler treats 0 as "never written", so an agora of exactly the epoch
        // reads back as no update.
        var diretorio = new DiretorioLembrado(agora?.ToUnixTimeMilliseconds() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), fundidos);
        // A unique name beside the target means two writers never share a temp file, and the Move
        // stays within one directory.
        var temporario = $"{_caminho}.{Guid.NewGuid():N}.novo";
        try
        {
            var pasta = System.IO.Path.GetDirectoryName(_caminho);
            // GetDirectoryName is empty for a bare file name, which then resolves against the
            // current directory.
            if (!string.IsNullOrEmpty(pasta)) System.IO.Directory.CreateDirectory(pasta);
            System.IO.File.WriteAllText(temporario,
                JsonSerializer.Serialize(diretorio, CacheDeAparelhosJson.Default.DiretorioLembrado));
            // Readers see the old file or the new one, never a partial write.
            System.IO.File.Move(temporario, _caminho, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            Descartar(temporario);
            return false;
        }
    }

    /// <summary>Une a resposta fresca aos aparelhos do cache anterior que o serviço não confirmou agora.</summary>
    internal static AparelhoLembrado[] Mesclar(
        IEnumerable<AparelhoLembrado> anteriores,
        IEnumerable<AparelhoLembrado> novos)
    {
        // The dictionary does not keep order, so this list does. Fresh entries come first, then
        // the remembered ones.
        var ordem = new List<string>();
        var porId = new Dictionary<string, AparelhoLembrado>(StringComparer.OrdinalIgnoreCase);
        foreach (var aparelho in novos)
        {
            // A repeated id among the fresh entries keeps its first position, and its last value
            // wins.
            if (!porId.ContainsKey(aparelho.ValvotraId)) ordem.Add(aparelho.ValvotraId);
            porId[aparelho.ValvotraId] = aparelho;
        }

        foreach (var antigo in anteriores)
        {
            // A failing TryAdd means the service confirmed this id now, so the old entry is
            // dropped. Example: novos [A,B], anteriores [b,C] gives [A,B,C(saiu)].
            if (!porId.TryAdd(antigo.ValvotraId, antigo with { SaiuDaConta = true })) continue;
            ordem.Add(antigo.ValvotraId);
        }

        return [.. ordem.Select(id => porId[id])];
    }

    /// <summary>
    /// O nome de um aparelho: o que esta leitura dá, ou o que era dado antes quando a leitura não o traz.
    /// O serviço não confirmou o aparelho nesta leitura — e isso, por si só, não apaga nome conhecido.
    /// </summary>
    internal static string? NomePorId(
        string valvotraId,
        IEnumerable<AparelhoLembrado> vivos,
        Func<IEnumerable<AparelhoLembrado>>? lembrados)
    {
        // lembrados is called only when the live list has no name. An entry whose NomeExibido is
        // null also falls through.
        return NomeNaLista(vivos, valvotraId) ?? (lembrados == null ? null : NomeNaLista(lembrados(), valvotraId));
    }

    /// <summary>O que o cache da conta guarda — o diretório vazio quando não há arquivo ou não dá para ler.</summary>
    internal DiretorioLembrado Ler()
    {
        if (!System.IO.File.Exists(_caminho)) return new DiretorioLembrado(0, []);
        try
        {
            return JsonSerializer.Deserialize(System.IO.File.ReadAllText(_caminho),
                CacheDeAparelhosJson.Default.DiretorioLembrado) ?? new DiretorioLembrado(0, []);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or JsonException)
        {
            return new DiretorioLembrado(0, []);
        }
    }

    /// <summary>O nome que o diretório deste aparelho tinha na última leitura, ou nulo.</summary>
    internal string? NomeDe(string valvotraId) =>
        Ler().Aparelhos.FirstOrDefault(a => string.Equals(a.ValvotraId, valvotraId, StringComparison.Ordinal))?.NomeExibido;

    /// <summary>Quando o cache foi atualizado pela última vez — nulo sem arquivo.</summary>
    internal DateTimeOffset? AtualizadoEm
    {
        get
        {
            var ms = Ler().AtualizadoEm;
            // 0 is the empty directory's timestamp.
            return ms == 0 ? null : DateTimeOffset.FromUnixTimeMilliseconds(ms);
        }
    }

    /// <summary>
    /// O rótulo de um aparelho: o nome que é de fato um nome, senão um
    /// rótulo com o trecho curto do identificador. Nunca o GUID inteiro na cara da pessoa.
    /// </summary>
    internal static string NomeParaExibir(string? conhecido, string valvotraId)
    {
        if (!string.IsNullOrWhiteSpace(conhecido)) return conhecido;
        // Keeps the last 6 characters. Example: an id ending in "e5f6a1b2c3d4" shows "Outro
        // aparelho (b2c3d4)". Shorter ids are shown whole.
        var curto = valvotraId.Length <= 6 ? valvotraId : valvotraId[^6..];
        return $"Outro aparelho ({curto})";
    }

    private static void Descartar(string temporario)
    {
        try
        {
            if (System.IO.File.Exists(temporario)) System.IO.File.Delete(temporario);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Sobra só um .novo ao lado do arquivo verdadeiro — a leitura segue íntegra.
        }
    }

    internal static string? NomeNaLista(IEnumerable<AparelhoLembrado> lista, string id)
        => lista.FirstOrDefault(a => string.Equals(a.ValvotraId, id, StringComparison.OrdinalIgnoreCase))?.NomeExibido;
}
