using System.Text.Json;

namespace LorsaNex.Par;

/// A escolha de impressoras compartilhadas com o par fica num arquivo em disco, não na memória do
/// agente: ela sobrevive à troca de sessão. O arquivo é sempre a verdade; cada consulta o relê.
///
/// O caminho fica FORA da pasta do par, na raiz dos recebidos.
internal static class PreferenciaDeImpressao
{
    private const string NomeDoArquivo = "permitir-impressao-remota.json";

    internal static string CaminhoPadrao => System.IO.Path.Combine(PastaDeRecebidos.Raiz, NomeDoArquivo);

    /// Arquivo ausente é "primeira vez"; arquivo ilegível ou vazio é "não foi possível ler".
    internal static LeituraDaPreferencia Ler(string caminho = null)
    {
        var arquivo = caminho ?? CaminhoPadrao;
        try
        {
            if (!System.IO.File.Exists(arquivo))
                return new LeituraDaPreferencia(ProcedenciaDaEscolha.PrimeiraVez, false, System.Array.Empty<string>());

            var noDisco = JsonSerializer.Deserialize<NoDisco>(System.IO.File.ReadAllText(arquivo), Opcoes);
            if (noDisco == null)
                return new LeituraDaPreferencia(ProcedenciaDaEscolha.NaoFoiPossivelLer, false, System.Array.Empty<string>());

            var escolhidas = (noDisco.Impressoras ?? new System.Collections.Generic.List<string>())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim())
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();

            // null = o arquivo não tem a lista, o que é DIFERENTE de ter lista vazia
            var conhecidas = noDisco.Conhecidas == null
                ? null
                : noDisco.Conhecidas
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Select(p => p.Trim())
                    .Distinct(System.StringComparer.OrdinalIgnoreCase)
                    .ToList();

            return new LeituraDaPreferencia(ProcedenciaDaEscolha.Salva, noDisco.Ligada, escolhidas,
                conhecidas);
        }
        catch (Exception exc) when (exc is System.IO.IOException or UnauthorizedAccessException or JsonException)
        {
            return new LeituraDaPreferencia(ProcedenciaDaEscolha.NaoFoiPossivelLer, false, System.Array.Empty<string>());
        }
    }

    /// A regra, separada de onde o dado mora: testável sem subir agente.
    internal static EscolhaDeImpressao Resolver(LeituraDaPreferencia leitura,
        System.Collections.Generic.IReadOnlyList<string> elegiveis)
    {
        switch (leitura.Procedencia)
        {
            case ProcedenciaDaEscolha.PrimeiraVez:
                // Ficha limpa: marca as disponíveis e já as registra como vistas.
                return new EscolhaDeImpressao(elegiveis.Count > 0, [.. elegiveis],
                    ProcedenciaDaEscolha.PrimeiraVez, [.. elegiveis]);

            case ProcedenciaDaEscolha.Salva:
                // Tudo que já era visível antes DESTA passagem. Fonte: o conhecidas do arquivo; se a
                // versão que escreveu não pôs o campo, vale o que ela marcou mais as elegíveis de agora.
                var antes = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                var vistasAntes = leitura.Conhecidas;
                if (vistasAntes != null) antes.UnionWith(vistasAntes);
                else
                {
                    antes.UnionWith(leitura.Impressoras);
                    antes.UnionWith(elegiveis);
                }

                if (!leitura.Ligada)
                {
                    // Desligada: a marcação fica como está, e as elegíveis de agora passam a
                    // contar como conhecidas.
                    antes.UnionWith(elegiveis);
                    return new EscolhaDeImpressao(false, leitura.Impressoras,
                        ProcedenciaDaEscolha.Salva, [.. antes]);
                }

                // Ligada: o que ficou marcado continua, e o que nunca foi visto entra MARCADO.
                var seguir = new System.Collections.Generic.List<string>(leitura.Impressoras);
                foreach (var el in elegiveis)
                    if (antes.Add(el)) seguir.Add(el);
                return new EscolhaDeImpressao(true, seguir, ProcedenciaDaEscolha.Salva, [.. antes]);

            default:
                // Ilegível não é falta: não cai no caminho de primeira vez.
                return new EscolhaDeImpressao(false, System.Array.Empty<string>(),
                    ProcedenciaDaEscolha.NaoFoiPossivelLer);
        }
    }

    internal static EscolhaDeImpressao Efetiva(System.Func<System.Collections.Generic.IReadOnlyList<string>> elegiveis,
        string caminho = null) => Resolver(Ler(caminho), Seguro(elegiveis));

    /// Descobre o estado ATUAL das impressoras e, se ele difere do que o arquivo guarda, ATUALIZA O
    /// ARQUIVO. Só grava quando já existe preferência salva.
    internal static DescobertaDeImpressoras Descobrir(System.Func<System.Collections.Generic.IReadOnlyList<string>> elegiveis,
        string caminho = null)
    {
        var leitura = Ler(caminho);
        var escolha = Resolver(leitura, Seguro(elegiveis));

        if (leitura.Procedencia != ProcedenciaDaEscolha.Salva)
            return new DescobertaDeImpressoras(escolha, false);

        var mudou = !MesmoConjunto(leitura.Impressoras, escolha.Impressoras);
        var mudouVistas = !MesmoConjunto(leitura.Conhecidas ?? System.Array.Empty<string>(),
            escolha.Conhecidas ?? System.Array.Empty<string>());
        if (!mudou && !mudouVistas) return new DescobertaDeImpressoras(escolha, false);

        var gravado = Definir(escolha, caminho);
        return new DescobertaDeImpressoras(escolha, gravado && mudou);
    }

    private static bool MesmoConjunto(System.Collections.Generic.IReadOnlyList<string> a,
        System.Collections.Generic.IReadOnlyList<string> b)
    {
        if (a.Count != b.Count) return false;
        return new System.Collections.Generic.HashSet<string>(a, System.StringComparer.OrdinalIgnoreCase)
            .SetEquals(b);
    }

    private static System.Collections.Generic.IReadOnlyList<string> Seguro(
        System.Func<System.Collections.Generic.IReadOnlyList<string>> elegiveis)
    {
        try { return elegiveis(); }
        catch (Exception exc) when (exc is System.IO.IOException or InvalidOperationException)
            { return System.Array.Empty<string>(); }
    }

    /// Grava a escolha. Devolve false se não conseguiu escrever.
    internal static bool Definir(EscolhaDeImpressao escolha, string caminho = null)
    {
        var arquivo = caminho ?? CaminhoPadrao;
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(arquivo)!);
            // Temporário mais rename: quem lê nunca encontra um arquivo escrito pela metade.
            var temporario = arquivo + ".tmp";
            using (var arq = new System.IO.FileStream(temporario, System.IO.FileMode.Create,
                System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                // As conhecidas incluem sempre as marcadas.
                JsonSerializer.Serialize(arq, new NoDisco(escolha.Ligada, escolha.Impressoras.ToList(),
                    new System.Collections.Generic.HashSet<string>(
                        (escolha.Conhecidas ?? System.Array.Empty<string>()).Concat(escolha.Impressoras),
                        System.StringComparer.OrdinalIgnoreCase).ToList()), Opcoes);
                arq.Flush(flushToDisk: true);
            }
            System.IO.File.Move(temporario, arquivo, overwrite: true);
            return true;
        }
        catch (Exception exc) when (exc is System.IO.IOException or UnauthorizedAccessException)
            { return false; }
    }

    /// Snake_case e indentado, legível pra quem abre o arquivo.
    private static readonly JsonSerializerOptions Opcoes = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <param name="Ligada">Se o compartilhamento está ligado.</param>
    /// <param name="Impressoras">O que está marcado.</param>
    /// <param name="Conhecidas">As impressoras já vistas. <c>null</c> = campo ausente;
    /// <c>[]</c> = nenhuma vista.</param>
    private sealed record NoDisco(bool Ligada, List<string> Impressoras, List<string>? Conhecidas = null);
}

/// <summary>
/// Gera miniaturas de arquivos para o par sem derrubar a sessão: exceções viram falha da
/// miniatura, e no máximo <see cref="MaximoSimultaneo"/> gerações correm ao mesmo tempo.
/// </summary>
internal sealed class ProdutorDeMiniaturasRemotas
{
    internal const int MaximoSimultaneo = 4;

    private readonly System.Func<bool> _visualDisponivel;
    private readonly System.Func<string, int, System.Threading.CancellationToken,
        (Valvotra.Core.Visual.MiniaturaJpeg? Miniatura, Valvotra.Core.Visual.FalhaDaMiniaturaRemota? Falha)> _gerar;
    private readonly System.Func<bool>? _geraSemVisual;
    private int _emCurso;

    internal ProdutorDeMiniaturasRemotas(
        System.Func<bool> visualDisponivel,
        System.Func<string, int, System.Threading.CancellationToken,
            (Valvotra.Core.Visual.MiniaturaJpeg? Miniatura, Valvotra.Core.Visual.FalhaDaMiniaturaRemota? Falha)> gerar,
        System.Func<bool>? geraSemVisual = null)
    {
        _visualDisponivel = visualDisponivel;
        _gerar = gerar;
        _geraSemVisual = geraSemVisual;
    }

    /// `true` quando a foto-padrão do explorador pode ser servida sem o visual.
    internal bool ServeFotoDoExplorar()
    {
        try { return _geraSemVisual?.Invoke() ?? false; }
        catch (Exception) { return false; }   // é cosmético: o erro não pode virar problema dele
    }

    internal bool VisualDisponivel()
    {
        try { return _visualDisponivel(); }
        catch (Exception) { return false; }
    }

    internal int EmCurso => System.Threading.Volatile.Read(ref _emCurso);

    internal bool TentarOcupar()
    {
        if (System.Threading.Interlocked.Increment(ref _emCurso) <= MaximoSimultaneo)
            return true;
        System.Threading.Interlocked.Decrement(ref _emCurso);
        return false;
    }

    internal void Liberar() => System.Threading.Interlocked.Decrement(ref _emCurso);

    /// Qualquer falha que não seja cancelamento vira <c>Invalida</c>.
    internal (Valvotra.Core.Visual.MiniaturaJpeg? Miniatura, Valvotra.Core.Visual.FalhaDaMiniaturaRemota Motivo)
        Gerar(string caminhoAbsoluto, int lado, System.Threading.CancellationToken token)
    {
        try
        {
            var (miniatura, falha) = _gerar(caminhoAbsoluto, lado, token);
            return (miniatura, falha ?? Valvotra.Core.Visual.FalhaDaMiniaturaRemota.Nenhuma);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // a miniatura é cosmética: o erro dela NÃO pode virar problema do par
            return (null, Valvotra.Core.Visual.FalhaDaMiniaturaRemota.Invalida);
        }
    }
}

internal static class ProntidaoDaConexao
{
    internal static EstadoDaProntidao Avaliar(bool conectada, string controle, string arquivo, bool temChaves)
    {
        if (!temChaves || Fechado(controle) || Fechado(arquivo)) return EstadoDaProntidao.Perdida;
        if (!conectada || !Aberto(controle) || !Aberto(arquivo)) return EstadoDaProntidao.Aguardando;
        return EstadoDaProntidao.Pronta;
    }

    internal static string Falta(string controle, string arquivo)
    {
        if (!Aberto(arquivo)) return "canal-arquivo";
        if (!Aberto(controle)) return "canal-controle";
        return "transporte";
    }

    private static bool Aberto(string estado) => estado == "open";
    private static bool Fechado(string estado) => estado == "closing" || estado == "closed";
}
