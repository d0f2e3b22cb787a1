namespace LorsaNex.Explorar;

using LorsaNex.Ipc;

/// <summary>
/// Aplica uma escolha do Smart a cada arquivo que ela cobre, na ordem em que vieram, e espera
/// cada um andar até um fim antes de seguir. Um arquivo que falha não impede os seguintes.
///
/// O que cada Agent precisa saber sobre a própria base entra aqui como funções, para este arquivo
/// não depender de Index nem de Transfer.
/// </summary>
internal static class AcoesEmLote
{
    /// <summary>Estados da transferência que ainda não pararam — enquanto houver um, o arquivo está a caminho.</summary>
    private static readonly string[] EmAndamento = ["conectando", "oferecendo", "enviando"];

    /// <summary>
    /// Manda cada arquivo aos destinos dados, esperando cada um acabar.
    /// </summary>
    /// <param name="itens">Os arquivos, como o Smart os mostra.</param>
    /// <param name="destinos">Para onde cada um vai.</param>
    /// <param name="iniciar">
    /// Quem começa: recebe o caminho absoluto de um arquivo e os alvos, e devolve a listagem do
    /// envio (<c>null</c> com o recado quando não deu para começar). O <c>envioId</c> da listagem é
    /// o que <paramref name="estado"/> acompanha.
    /// </param>
    /// <param name="estado">Quem acompanha o <c>envioId</c> — <c>null</c> quando o Agent não responde.</param>
    /// <param name="intervalo">De quanto em quanto o acompanhamento olha o envio.</param>
    /// <param name="aoTerminar">Quem conta o que já passou — a cada arquivo, pronto ou não.</param>
    /// <param name="ct">Para parar no meio.</param>
    /// <returns>O resultado de cada arquivo, na mesma ordem dos itens.</returns>
    internal static async Task<IReadOnlyList<ResultadoDoItemNoLote>> EnviarAsync(
        IReadOnlyList<ItemDoExplorar> itens,
        IReadOnlyList<string> destinos,
        Func<string, IReadOnlyList<string>, (AgentEnvioPayload? Listagem, string? Recado)> iniciar,
        Func<string, AgentEnvioPayload?> estado,
        TimeSpan intervalo,
        Action<ResultadoDoItemNoLote>? aoTerminar = null,
        CancellationToken ct = default)
    {
        var resultados = new List<ResultadoDoItemNoLote>(itens.Count);
        foreach (var item in itens)
        {
            ct.ThrowIfCancellationRequested();
            var r = await EnviarUmAsync(item, destinos, iniciar, estado, intervalo, ct).ConfigureAwait(false);
            resultados.Add(r);
            aoTerminar?.Invoke(r);
        }
        return resultados;
    }

    /// <summary>
    /// Acompanha uma listagem até nenhum destino estar mais em andamento. Se o Agent some do IPC
    /// no meio, todos os destinos leem-se como falhou.
    /// </summary>
    private static async Task<ResultadoDoItemNoLote> EnviarUmAsync(
        ItemDoExplorar item,
        IReadOnlyList<string> destinos,
        Func<string, IReadOnlyList<string>, (AgentEnvioPayload? Listagem, string? Recado)> iniciar,
        Func<string, AgentEnvioPayload?> estado,
        TimeSpan intervalo,
        CancellationToken ct)
    {
        var chave = item.Chave ?? "";
        var titulo = item.Titulo ?? "";
        if (string.IsNullOrEmpty(item.CaminhoAbsoluto))
            return new ResultadoDoItemNoLote(chave, titulo, false,
                "Este item não é deste computador.");

        var (listagem, recado) = iniciar(item.CaminhoAbsoluto, destinos);
        var id = listagem?.EnvioId;
        if (id is null)
            return new ResultadoDoItemNoLote(chave, titulo, false,
                recado ?? "Não deu para começar o envio.");

        var acompanhado = listagem!;
        while (acompanhado.Destinos.Any(d => EmAndamento.Contains(d.Fase, StringComparer.Ordinal)))
        {
            await Task.Delay(intervalo, ct).ConfigureAwait(false);
            var agora = estado(id);
            if (agora is not null)
                acompanhado = agora;
            else
                // O Agent não respondeu mais — cada destino conta-se como falha.
                acompanhado = acompanhado with
                {
                    Destinos = [.. acompanhado.Destinos
                        .Select(d => d with { Fase = "falhou", Motivo = "o Agent não respondeu" })],
                };
        }

        var ok = acompanhado.Destinos.Count > 0
            && acompanhado.Destinos.All(d => d.Fase is "enviado" or "ja_tinha");
        var texto = string.Join(" · ", acompanhado.Destinos.Select(d => $"{d.Nome}: {TextoDaFase(d)}"));
        return new ResultadoDoItemNoLote(chave, titulo, ok, texto);
    }

    /// <summary>
    /// A fase de um destino, escrita para quem lê de relance.
    /// </summary>
    internal static string TextoDaFase(AgentDestinoDeEnvio d)
    {
        return d.Fase switch
        {
            "enviado"  => "enviado",
            "ja_tinha" => "já tinha este arquivo",
            "cancelado" => "cancelado",
            _ when !string.IsNullOrEmpty(d.Motivo) => d.Motivo!,
            _ => d.Fase,
        };
    }

    /// <summary>
    /// Obtém cada arquivo, trazendo-o para esta máquina, esperando cada um acabar antes de seguir
    /// (a mesma regra do envio).
    /// </summary>
    /// <param name="itens">Os arquivos, como o Explorar os mostra. Só arquivo, com chave.</param>
    /// <param name="baixar">
    /// Quem pede um arquivo ao Agent dono dele e acompanha até parar.
    /// </param>
    /// <param name="aoTerminar">Quem conta o que já passou — a cada arquivo, pronto ou não.</param>
    /// <param name="ct">Para parar no meio. O arquivo em curso termina antes.</param>
    internal static IReadOnlyList<ResultadoDoItemNoLote> Obter(
        IReadOnlyList<ItemDoExplorar> itens,
        Func<ItemDoExplorar, AgentDownloadPayload> baixar,
        Action<ResultadoDoItemNoLote>? aoTerminar = null,
        CancellationToken ct = default)
    {
        var resultados = new List<ResultadoDoItemNoLote>(itens.Count);
        foreach (var item in itens)
        {
            ct.ThrowIfCancellationRequested();
            ResultadoDoItemNoLote r;
            if (!item.EhArquivo || string.IsNullOrEmpty(item.Chave))
            {
                r = new ResultadoDoItemNoLote(item.Chave ?? "", item.Titulo ?? item.Nome ?? "", false, "Só arquivos podem ser obtidos.");
            }
            else
            {
                AgentDownloadPayload resultado;
                try { resultado = baixar(item); }
                catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException)
                {
                    // Um arquivo que não se cumpre não pode derrubar os arquivos do lote que
                    // estavam para vir depois.
                    resultado = new AgentDownloadPayload(Guid.Empty.ToString(), "falhou", 0, 0, null, null, "o Agent não respondeu", 0, 0, null);
                }
                r = new ResultadoDoItemNoLote(item.Chave, item.Titulo ?? "", resultado.Estado == "recebido", resultado.Estado == "recebido"
                    ? "obtido"
                    : resultado.Motivo ?? "não deu para obter");
            }
            resultados.Add(r);
            aoTerminar?.Invoke(r);
        }

        return resultados;
    }
}
