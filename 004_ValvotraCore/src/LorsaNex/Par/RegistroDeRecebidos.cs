using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorsaNex.Par;

/// <summary>Estante de arquivos recebidos. Um JSON ao lado dos arquivos.</summary>
/// <remarks>Origem |REGISTRO|. Falha de gravação nunca derruba o envio.</remarks>
internal sealed class RegistroDeRecebidos
{
    /// <summary>
    /// Members are stored by name. A renamed member writes different text, and a name the converter
    /// does not know makes Ler fail and the registry start empty.
    /// </summary>
    internal enum Estado
    {
        Baixando,
        Conferido,
        Recebido,
    }

    /// <remarks>Registro |ORIGEM|: «envio» veio de outro PC; «download» foi baixado de um URL (Pasta da Página).</remarks>
    internal enum Origem
    {
        Envio,
        Download,
        /// <summary>
        /// The aliases share the values of Envio and Download, so comparisons treat them as the
        /// same origin.
        /// </summary>
        Aparelho = Envio,
        PeloApp = Download,
    }

    internal sealed record Item(
        string Id,
        Origem Origem,
        string RemetenteId,
        string RemetenteNome,
        string NomeOriginal,
        string NomeGravado,
        string Parcial,
        long Tamanho,
        string Sha256,
        Estado Estado,
        long RecebidoEm = 0,
        long? VisualizadoEm = null,
        long? RemovidoEm = null,
        bool ArquivoExcluido = false,
        bool Temporario = false);

    /// <summary>
    /// allowIntegerValues is true, so numeric enum values in the file are accepted too.
    /// </summary>
    private static readonly JsonSerializerOptions Opcoes = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower, true) },
    };

    private readonly string _arquivo;
    private readonly string _pasta;
    private readonly string _pastaTemporaria;
    private List<Item> _itens;
    private long _geracao;
    private readonly object _trava = new();

    internal RegistroDeRecebidos(string arquivo, string pastaDosArquivos, string? pastaTemporaria = null)
    {
        _arquivo = arquivo;
        _pasta = pastaDosArquivos;
        // By default the temporary folder sits beside the files folder: for x/recebidos it is
        // x/temporarios.
        _pastaTemporaria = pastaTemporaria
            ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(pastaDosArquivos))!, "temporarios");
        _itens = Ler();
    }

    internal string PastaTemporaria => _pastaTemporaria;
    internal string PastaDe(Item i) => i.Temporario ? _pastaTemporaria : _pasta;

    // O item sabe onde mora: raiz pra o que o PC Falando guardou, a subpasta limpa pros temporários
    internal string ArquivoDe(Item i) => Path.Combine(PastaDe(i), i.NomeGravado);

    internal static string CaminhoPadrao => CaminhoEm(PastaDeRecebidos.Raiz);

    internal static string CaminhoEm(string raiz) => Path.Combine(raiz, "recebidos.json");

    internal IReadOnlyList<Item> Todos()
    {
        lock (_trava)
        {
            return _itens.ToList();
        }
    }

    internal Item? PorId(string id)
    {
        lock (_trava)
        {
            return _itens.FirstOrDefault(i => i.Id == id);
        }
    }

    /// <summary>Só o que chegou até o fim, e ainda está lá. É a lista que aparece.</summary>
    internal IReadOnlyList<Item> ParaALista()
    {
        lock (_trava)
        {
            // Entries whose file is gone are hidden here but stay in the record. Newest RecebidoEm
            // comes first.
            return _itens
                .Where(i => i.Estado == Estado.Recebido
                            && i.RemovidoEm is null
                            && i.NomeGravado.Length > 0
                            && File.Exists(ArquivoDe(i)))
                .OrderByDescending(i => i.RecebidoEm)
                .ToList();
        }
    }

    /// <summary>Enviados de fora ainda sem abrir. Na barra, enquanto a lista não foi aberta.</summary>
    /// <remarks>Origem |VISUALIZADO| |BARRA|: só o que chegou de outro PC conta; baixar da internet é do próprio dono e não espera visto.</remarks>
    internal int NaoVisualizados() =>
        ParaALista().Count(i => i.Origem == Origem.Envio && i.VisualizadoEm is null);

    internal void Baixando(Item i)
    {
        Mudar(l =>
        {
            // An earlier entry with the same Id is replaced, not duplicated, and the new one goes
            // to the end.
            l.RemoveAll(x => x.Id == i.Id);
            l.Add(i with { Estado = Estado.Baixando });
        });
    }

    internal void Conferido(string id, string nomeGravado)
    {
        Mudar(l =>
        {
            int k = l.FindIndex(x => x.Id == id);
            // An unknown id changes nothing, but Mudar still rewrites the file.
            if (k >= 0) { l[k] = l[k] with { Estado = Estado.Conferido, NomeGravado = nomeGravado }; }
        });
    }

    internal void Recebido(string id, long agora)
    {
        Mudar(l =>
        {
            int k = l.FindIndex(x => x.Id == id);
            if (k >= 0) { l[k] = l[k] with { Estado = Estado.Recebido, Parcial = "", RecebidoEm = agora }; }
        });
    }

    /// <summary>Acrescenta um item baixado da internet (Pasta da Página), marcado como download, já no estado de recebido.</summary>
    /// <remarks>Origem |DOWNLOAD| |REGISTRO|: o conteúdo chega inteiro de uma vez e já na pasta compartilhada, por isso não passa pelo estado «baixando» nem pelo parcial que o envio usa.</remarks>
    internal void Download(Item i)
    {
        Mudar(l =>
        {
            l.RemoveAll(x => x.Id == i.Id);
            // Origin, state and Parcial are forced whatever the caller set. RecebidoEm is kept as
            // given.
            l.Add(i with { Origem = Origem.Download, Estado = Estado.Recebido, Parcial = "" });
        });
    }

    internal void Esquecer(string id)
    {
        Mudar(l => l.RemoveAll(x => x.Id == id));
    }

    /// <remarks>Origem |VISUALIZADO|: só o primeiro visto conta; depois o carimbo fica quieto.</remarks>
    internal void MarcarVisualizado(string id, long agora)
    {
        Mudar(l =>
        {
            int k = l.FindIndex(x => x.Id == id);
            if (k >= 0 && l[k].VisualizadoEm is null) { l[k] = l[k] with { VisualizadoEm = agora }; }
        });
    }

    /// <summary>Deixa a impressão escolher se o arquivo pede diálogo (ou já está indo) antes de apagar.</summary>
    /// <remarks>Origem |IMPRIMIR_EM_CONFLITO|: Par não conhece Diálogos, Impressão nem Barra. Quem constrói o registro liga isto; sem ligar, nada é pedido.</remarks>
    internal Func<string, (bool permitido, string? mensagem)>? PodeExcluirPelaImpressao { get; set; }

    /// <summary>Apaga o arquivo físico deste item e tira da lista. Nunca apaga coisa de fora da pasta.</summary>
    /// <remarks>Origem |EXCLUIR |SUPERVISIONADO| |ARQUIVO|: razões — arquivo em impressão, agendado ou prestes a abrir; pasta fora da de recebidos; falha no próprio disco. Excluir tira o item da lista na hora e guarda de onde veio.</remarks>
    internal Exclusao ExcluirArquivo(string id, long agora)
    {
        lock (_trava)
        {
            // Only Recebido entries qualify. One already removed is still found, so a repeated
            // delete reports success with JaNaoExistia.
            Item? item = _itens.FirstOrDefault(i => i.Id == id && i.Estado == Estado.Recebido);
            if (item is null) { return new Exclusao(false, false, "este item não está na lista"); }

            // The trailing separator is trimmed to match GetDirectoryName, which returns none.
            string pasta = Path.GetFullPath(PastaDe(item)).TrimEnd(Path.DirectorySeparatorChar);
            string caminho = Path.GetFullPath(ArquivoDe(item));
            // The resolved file must sit directly in the folder, so a NomeGravado of ../x.pdf or
            // sub/x.pdf is refused.
            if (item.NomeGravado.Length == 0
                || !string.Equals(Path.GetDirectoryName(caminho), pasta, StringComparison.OrdinalIgnoreCase))
            { return new Exclusao(false, false, "o arquivo não está na pasta de recebidos deste computador"); }

            (bool permitido, string? mensagem)? pode = PodeExcluirPelaImpressao?.Invoke(caminho);
            // The hook runs with the lock held and receives the full path. With no hook set,
            // deletion goes ahead.
            if (pode is { permitido: false } recusado)
            { return new Exclusao(false, false, recusado.mensagem); }

            bool jaSumiu = !File.Exists(caminho);
            if (!jaSumiu)
            {
                try { File.Delete(caminho); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { return new Exclusao(false, false, "não deu para apagar o arquivo neste computador"); }

                // The check is repeated after Delete because the absence of an exception is not
                // taken as proof the file is gone.
                if (File.Exists(caminho))
                { return new Exclusao(false, false, "não deu para apagar o arquivo neste computador"); }
            }

            // The entry stays with its first RemovidoEm and with ArquivoExcluido set, which stops
            // Reconciliar from bringing it back.
            Mudar(l =>
            {
                int k = l.FindIndex(i => i.Id == id);
                if (k >= 0)
                { l[k] = l[k] with { RemovidoEm = l[k].RemovidoEm ?? agora, ArquivoExcluido = true }; }
            });
            return new Exclusao(true, jaSumiu);
        }
    }

    /// <summary>Marca tudo o que ainda não foi visto. Roda ao abrir a lista.</summary>
    internal void MarcarTodosVisualizados(long agora)
    {
        Mudar(l =>
        {
            for (int i = 0; i < l.Count; i++)
            {
                if (l[i].Estado == Estado.Recebido && l[i].VisualizadoEm is null)
                { l[i] = l[i] with { VisualizadoEm = agora }; }
            }
        });
    }

    // === Sessão da pasta temporária ===

    /// <summary>O número da sessão em que a gente está. Quem começou um download lembra, pra saber se ainda pode guardar na pasta temporária.</summary>
    internal long GeracaoDaSessao
    {
        get { lock (_trava) { return _geracao; } }
    }

    /// <summary>Só guarda o download se a sessão ainda é a mesma de quando o download começou. Senão apaga o que baixou.</summary>
    /// <remarks>Origem |DESCARTE_TEMPORARIO|: a troca de modo puxa o chão de quem ainda está movendo arquivo, então o download confirma a sessão de novo antes de entregar. Se demorou demais e a janela fechou enquanto isso, o arquivo que acabou de cair na temporária sai junto — é descartável por natureza.</remarks>
    internal bool DownloadDaSessao(Item i, long geracao, string caminhoDoArquivo)
    {
        lock (_trava)
        {
            // This is compared under the lock used for the generation bump, so a download either
            // registers before the bump or is refused after it.
            if (geracao != _geracao)
            {
                // The file is deleted only for a temporary item whose path sits directly in the
                // temporary folder; anything else stays on disk.
                if (i.Temporario && EstaNaPastaTemporaria(caminhoDoArquivo))
                {
                    try { File.Delete(caminhoDoArquivo); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
                return false;
            }
            Download(i);
            return true;
        }
    }

    internal bool EstaNaPastaTemporaria(string caminho) =>
        string.Equals(
            Path.GetFullPath(Path.GetDirectoryName(caminho) ?? "").TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(_pastaTemporaria).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>Troca de sessão: tira da lista o que era temporário, fecha a porta pros downloads em curso e apaga o que sobrou na pasta temporária. É o que o modo temporário usa.</summary>
    /// <remarks>Origem |DESCARTE_TEMPORARIO|: só vale pro que começou antes da troca; o que entrou depois, mesmo sendo temporário, fica.</remarks>
    internal (int retirados, int ficaram) EncerrarSessaoTemporaria(long antesDe)
    {
        // The generation is bumped before removal, so downloads that finish during the cleanup are
        // already refused.
        lock (_trava) { _geracao++; }

        int retirados = 0;
        int ficaram = 0;
        string raiz = Path.GetFullPath(_pastaTemporaria).TrimEnd(Path.DirectorySeparatorChar);

        Mudar(l =>
        {
            l.RemoveAll(x =>
            {
                // Entries with RecebidoEm at or after antesDe stay: with antesDe 5000, an entry
                // received at 5000 is kept.
                if (!x.Temporario || x.RecebidoEm >= antesDe) { return false; }
                // O arquivo tem que estar onde diz a entrada. Arquivo que ficou na raiz, renomeado ou colocado no lugar dele por fora não é daqui: fica na lista, e a coleta da pasta temporária não apaga.
                if (x.NomeGravado.Length > 0)
                {
                    // Files are deleted inside the predicate, before the new list is written.
                    string caminho = Path.GetFullPath(ArquivoDe(x));
                    if (!string.Equals(Path.GetDirectoryName(caminho), raiz, StringComparison.OrdinalIgnoreCase))
                    { ficaram++; return false; }
                    if (File.Exists(caminho))
                    {
                        try { File.Delete(caminho); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                        // An entry whose file survives the delete stays and counts in ficaram.
                        if (File.Exists(caminho)) { ficaram++; return false; }
                    }
                }
                // Entries with no NomeGravado are removed without touching the disk.
                retirados++;
                return true;
            });
        });

        // O resto que caiu na pasta temporária (de downloads cruzados que o registro já não tinha) sai também
        HashSet<string> daLista = new(Todos().Where(i => i.Temporario).Select(i => i.NomeGravado), StringComparer.OrdinalIgnoreCase);
        ficaram += PastaDeRecebidos.LimparTemporarios(_pastaTemporaria, DateTimeOffset.FromUnixTimeMilliseconds(antesDe).UtcDateTime, daLista).Count;

        return (retirados, ficaram);
    }

    /// <summary>No arranque: o que era parcial sumiu em algum desligamento; o conferido vira recebido; o que saiu da lista sem o arquivo ter sido apagado volta para ela.</summary>
    internal List<string> Reconciliar(ICollection<string> ativos, long agora)
    {
        List<string> concluidos = [];
        Mudar(l =>
        {
            for (int i = 0; i < l.Count; i++)
            {
                Item ya = l[i];
                // First pass: a hidden Recebido entry without ArquivoExcluido whose file exists
                // returns to the list, marked viewed so it does not count as new.
                if (ya.Estado != Estado.Recebido) { continue; }
                if (ya.RemovidoEm is null) { continue; }
                if (ya.ArquivoExcluido) { continue; }
                if (!File.Exists(ArquivoDe(ya))) { continue; }

                l[i] = ya with { RemovidoEm = null, VisualizadoEm = ya.VisualizadoEm ?? agora };
            }

            // The loop runs backwards because entries are removed by index.
            for (int i = l.Count - 1; i >= 0; i--)
            {
                Item item = l[i];
                switch (item.Estado)
                {
                    case Estado.Baixando:
                        // A download still listed in ativos is left alone.
                        if (ativos.Contains(item.Id)) { continue; }
                        if (item.Parcial.Length > 0) { TentarApagar(Path.Combine(_pasta, item.Parcial)); }
                        l.RemoveAt(i);
                        break;

                    case Estado.Conferido:
                        string caminho = Path.Combine(_pasta, item.NomeGravado);
                        string? parcial = item.Parcial.Length > 0 ? Path.Combine(_pasta, item.Parcial) : null;
                        try
                        {
                            // The partial is promoted only when its length equals the expected
                            // size, overwriting the final name.
                            if (parcial is not null && File.Exists(parcial) && new FileInfo(parcial).Length == item.Tamanho)
                            { File.Move(parcial, caminho, overwrite: true); }
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

                        // The stored Sha256 must be lowercase hex to equal Sha256Hex. A Conferido
                        // entry that fails this but is still active is left unchanged.
                        if (File.Exists(caminho)
                            && new FileInfo(caminho).Length == item.Tamanho
                            && Sha256Hex(caminho) == item.Sha256)
                        {
                            l[i] = item with { Estado = Estado.Recebido, Parcial = "", RecebidoEm = agora };
                            concluidos.Add(item.Id);
                        }
                        else if (!ativos.Contains(item.Id))
                        {
                            // The final file is deleted only when empty, so a non-empty file under
                            // that name stays on disk.
                            if (parcial is not null) { TentarApagar(parcial); }
                            if (File.Exists(caminho) && new FileInfo(caminho).Length == 0) { TentarApagar(caminho); }
                            l.RemoveAt(i);
                        }
                        break;
                }
            }
        });
        return concluidos;
    }

    // --- Internos ---

    private void Mudar(Action<List<Item>> f)
    {
        // The steps are copy, edit, write, then swap. If Gravar throws, the caller gets the
        // exception and memory is unchanged. Every call rewrites the file.
        lock (_trava)
        {
            List<Item> copia = _itens.ToList();
            f(copia);
            Gravar(copia);
            _itens = copia;
        }
    }

    private void Gravar(List<Item> l)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_arquivo)!);
        string tmp = _arquivo + ".tmp";
        using (FileStream fs = new(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(fs, l, Opcoes);
            fs.Flush(flushToDisk: true);
        }
        File.Move(tmp, _arquivo, overwrite: true);
    }

    private List<Item> Ler()
    {
        try
        {
            if (!File.Exists(_arquivo)) { return []; }
            using FileStream fs = File.OpenRead(_arquivo);
            // An unreadable file gives an empty list, and the first change overwrites it.
            return JsonSerializer.Deserialize<List<Item>>(fs, Opcoes) ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Arquivo ilegível não derruba o PC Falando; começa vazio
            return [];
        }
    }

    private static void TentarApagar(string caminho)
    {
        try { File.Delete(caminho); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    internal static string Sha256Hex(string caminho)
    {
        using FileStream fs = File.OpenRead(caminho);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant();
    }

    internal static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    /// <summary>Resultado de tentar apagar um arquivo da pasta de recebidos.</summary>
    /// <remarks>Origem |EXCLUIR |ARQUIVO|.</remarks>
    internal sealed record Exclusao(bool Ok, bool JaNaoExistia = false, string? Erro = null);
}
