namespace LorsaNex.Par;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Guarda-livros do executor: cada impressão que o terminal entregou, o que aconteceu com ela
/// e, se já tem desfecho, o texto que o atendente precisa ler.
/// </summary>
/// <remarks>
/// Mora embaixo da pasta de trabalho, não na memória. Uma pane do serviço, uma falha do
/// computador ou um desligamento no meio de uma entrega não apagam o que foi feito.
///
/// Grava inteiro, por escrita de troca: primeiro um arquivo temporário, depois a troca pelo
/// definitivo.
///
/// A serialização usa `WriteIndented` e nomes em caixa de serpente.
/// </remarks>
internal sealed class RegistroDeImpressoes
{
    /// <summary>
    /// Guarda a nova situação do pedido ou cria a ficha, se ainda não há uma com o mesmo PrintId.
    /// </summary>
    /// <param name="item">O pedido a guardar.</param>
    internal void Guardar(Item item)
    {
        lock (_trava)
        {
            // Each change copies the list, edits the copy and then swaps it in, so readers under
            // the lock never see a half-edited list.
            var itens = new List<Item>(_itens);
            var i = itens.FindIndex(x => x.PrintId == item.PrintId);
            if (i >= 0)
                itens[i] = item;
            else
                itens.Add(item);

            _itens = itens;
            // Gravar swallows I/O and permission errors, so the in-memory change stands even when
            // the disk write fails.
            Gravar(itens);
        }
    }

    /// <summary>
    /// Inclui o pedido só se ainda não há um com o mesmo PrintId. A procura e a inclusão
    /// acontecem sob a mesma trava, então dois pedidos iguais ao mesmo tempo não criam
    /// duas fichas.
    /// </summary>
    internal (Item Ficha, bool Incluida) CriarSeAusente(Item novo)
    {
        lock (_trava)
        {
            var ficha = _itens.FirstOrDefault(x => x.PrintId == novo.PrintId);
            if (ficha is not null)
                return (ficha, false);

            var itens = new List<Item>(_itens) { novo };
            _itens = itens;
            Gravar(itens);
            return (novo, true);
        }
    }

    /// <summary>
    /// Registra a mudança de estado só se o pedido ainda está no estado esperado. Duplicatas
    /// simultâneas da mesma tarefa não terminam o mesmo pedido várias vezes. Mesma regra na
    /// memória e no disco.
    /// </summary>
    internal bool TentarTransicao(Guid printId, byte de, byte para, long agora,
        Func<Item, Item>? tambem = null)
    {
        // Stored PrintIds are compared as 32 hex digits without hyphens. An ID stored in another
        // form never matches, and Guardar compares item.PrintId exactly as given.
        string id = printId.ToString("N");
        lock (_trava)
        {
            var itens = new List<Item>(_itens);
            int i = itens.FindIndex(x => x.PrintId == id);
            // A missing item, a state other than de, or a disallowed pair all return false without
            // writing.
            if (i < 0 || itens[i].Estado != de)
                return false;
            // O que não é uma transição permitida não acontece, e o pedido fica como estava.
            if (!MaquinaDeEstadosDaImpressao.Permitida(de, para))
                return false;

            var atualizado = itens[i] with { Estado = para, AtualizadoEm = agora };
            // tambem runs under the lock after Estado and AtualizadoEm are set, and its result is
            // stored as is, so it can override both.
            if (tambem is not null)
                atualizado = tambem(atualizado);
            itens[i] = atualizado;
            _itens = itens;
            Gravar(itens);
            return true;
        }
    }


    /// <summary>
    /// Alteração livre do pedido. A mudança recebe o pedido atual e devolve o revisado,
    /// para caminhos diferentes usarem a mesma porta sem repetir a leitura da trava nem
    /// a escrita do arquivo.
    /// </summary>
    /// <param name="printId">O pedido a alterar.</param>
    /// <param name="mudanca">A regra aplicada ao pedido encontrado.</param>
    /// <returns>O pedido depois da mudança, ou <c>null</c> se não havia um com esse PrintId.</returns>
    internal Item? Mudar(Guid printId, Func<Item, Item> mudanca)
    {
        string id = printId.ToString("N");
        lock (_trava)
        {
            var itens = new List<Item>(_itens);
            int i = itens.FindIndex(x => x.PrintId == id);
            if (i < 0)
                return null;

            // mudanca runs while the lock is held.
            Item revisado = mudanca(itens[i]);
            itens[i] = revisado;
            _itens = itens;
            Gravar(itens);
            return revisado;
        }
    }

    /// <summary>
    /// Tira o pedido do registro. Se não havia um com esse PrintId, nada é gravado.
    /// </summary>
    /// <param name="printId">O pedido a tirar.</param>
    internal void Remover(Guid printId)
    {
        string id = printId.ToString("N");
        lock (_trava)
        {
            var itens = _itens.Where(x => x.PrintId != id).ToList();
            // Equal counts mean nothing matched, so nothing is written.
            if (itens.Count == _itens.Count)
                return;

            _itens = itens;
            Gravar(itens);
        }
    }

    /// <summary>
    /// O que o serviço encontra ao subir. Nada volta para a sala de espera: Executando vira
    /// Incerto, porque algo pode ter saído para a impressora antes da queda; os demais ainda
    /// ativos viram Cancelado. Os que já terminaram só perdem a pasta temporária e o EmUso.
    /// </summary>
    /// <remarks>
    /// Devolve quem virou Incerto, quem foi interrompido e as pastas temporárias a apagar.
    /// O estado novo já vai gravado antes de a trava ser solta.
    /// </remarks>
    internal Retomada AoSubir(long agora)
    {
        var viraramIncertos = new List<Guid>();
        var interrompidos = new List<Guid>();
        var pastasParaApagar = new List<string>();
        lock (_trava)
        {
            var lista = new List<Item>(_itens);
            for (int i = 0; i < lista.Count; i++)
            {
                Item item = lista[i];
                // Order matters: final states first, then Executando, then other active ones.
                // Items that fit none of these keep their state.
                if (item.Terminal)
                {
                    if (item.PastaTemporaria.Length > 0)
                        pastasParaApagar.Add(item.PastaTemporaria);
                    lista[i] = item with { PastaTemporaria = "", EmUso = "" };
                    continue;
                }

                if (item.Estado == ImpressaoRemota.Estado.Executando)
                {
                    // ParseExact throws on a PrintId not in "N" form, and then nothing is written.
                    viraramIncertos.Add(Guid.ParseExact(item.PrintId, "N"));
                    lista[i] = item with {
                        Estado = ImpressaoRemota.Estado.Incerto,
                        Erro = ImpressaoRemota.Erro.Nenhum,
                        AtualizadoEm = agora,
                        Motivo = "Não deu para confirmar — verifique a impressora",
                        PastaTemporaria = "",
                        EmUso = ""
                    };
                    if (item.PastaTemporaria.Length > 0)
                        pastasParaApagar.Add(item.PastaTemporaria);
                    continue;
                }

                if (item.Ativo)
                {
                    interrompidos.Add(Guid.ParseExact(item.PrintId, "N"));
                    lista[i] = item with {
                        Estado = ImpressaoRemota.Estado.Cancelado,
                        Erro = ImpressaoRemota.Erro.ServicoInterrompido,
                        AtualizadoEm = agora,
                        Motivo = "o Valvotra foi encerrado durante o trabalho",
                        PastaTemporaria = "",
                        EmUso = ""
                    };
                    if (item.PastaTemporaria.Length > 0)
                        pastasParaApagar.Add(item.PastaTemporaria);
                }
            }
            _itens = lista;
            // The file is always written, even when no item changed.
            Gravar(lista);
        }
        return new Retomada(viraramIncertos, interrompidos, pastasParaApagar);
    }

    /// <summary>
    /// Cancela as reservas cujo prazo já venceu. Só grava se alguma venceu.
    /// </summary>
    internal IReadOnlyList<Guid> ExpirarReservas(long agora)
    {
        var expiraram = new List<Guid>();
        lock (_trava)
        {
            var lista = new List<Item>(_itens);
            for (int i = 0; i < lista.Count; i++)
            {
                Item item = lista[i];
                // A reservation counts as expired when agora equals the deadline: with
                // ReservaExpiraEm 1000 and agora 1000 it is cancelled. PastaTemporaria and EmUso
                // stay as they were.
                if (item.Estado == ImpressaoRemota.Estado.Reservada && agora >= item.ReservaExpiraEm)
                {
                    expiraram.Add(Guid.ParseExact(item.PrintId, "N"));
                    lista[i] = item with {
                        Estado = ImpressaoRemota.Estado.Cancelado,
                        Erro = ImpressaoRemota.Erro.ReservaExpirada,
                        AtualizadoEm = agora,
                        Motivo = "a reserva venceu antes de o arquivo chegar"
                    };
                }
            }
            if (expiraram.Count > 0)
            {
                _itens = lista;
                Gravar(lista);
            }
        }
        return expiraram;
    }

    /// <summary>Uma cópia de todos os pedidos.</summary>
    internal IReadOnlyList<Item> Todos()
    {
        lock (_trava)
            return [.. _itens];
    }

    /// <param name="printId">O pedido procurado.</param>
    internal Item? Por(Guid printId)
    {
        string id = printId.ToString("N");
        lock (_trava)
            return _itens.FirstOrDefault(i => i.PrintId == id);
    }

    /// <summary>
    /// Quantos pedidos daquele par ainda não chegaram a um estado final.
    /// </summary>
    internal int EmCursoDoPar(string par)
    {
        lock (_trava)
            return _itens.Count(i => i.Par == par && !i.Terminal);
    }

    /// <summary>
    /// Impressora de cada pedido ainda ativo, pela marca de uso que ele detém.
    /// </summary>
    internal IReadOnlyDictionary<string, string> EmUsoPorImpressao()
    {
        lock (_trava)
        {
            // Keys ignore case. If two active items hold the same mark, the later one in the list
            // wins.
            var respostas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in _itens.Where(i => i.Ativo && i.EmUso.Length > 0))
                respostas[item.EmUso] = item.Impressora;
            return respostas;
        }
    }

    private void Gravar(List<Item> l)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_arquivo)!);
            string tmp = _arquivo + ".tmp";
            using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(f, l, Opcoes);
                // The data is flushed to disk before the rename, so the definitive file is always
                // either the previous complete one or the new complete one.
                f.Flush(true);
            }
            File.Move(tmp, _arquivo, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private List<Item> Ler()
    {
        try
        {
            if (!File.Exists(_arquivo))
                return [];
            // An unreadable file gives an empty list, and the first write after startup replaces
            // it.
            return JsonSerializer.Deserialize<List<Item>>(File.ReadAllText(_arquivo), Opcoes) ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Um arquivo ilegível vale o mesmo que não existir: o serviço sobe sem histórico.
            return [];
        }
    }

    private List<Item> _itens;
    private readonly string _arquivo;
    private readonly object _trava = new();

    internal RegistroDeImpressoes(string arquivo)
    {
        _arquivo = arquivo;
        // The file is read only here, so later edits to it on disk are not picked up.
        _itens = Ler();
    }

    /// <remarks>
    /// Onde o serviço grava o registro: <c>impressoes.json</c> na raiz da pasta de recebidos.
    /// </remarks>
    internal static string CaminhoPadrao => Path.Combine(PastaDeRecebidos.Raiz, "impressoes.json");

    /// <summary>
    /// These options define the file format. A renamed property is read back as its default.
    /// </summary>
    private static readonly JsonSerializerOptions Opcoes = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Um pedido, com o arquivo e o estado no campo único.</summary>
    internal sealed record Item(
        string PrintId,
        string Par,
        byte Origem,
        string Conteudo,
        string Impressora,
        ushort Copias,
        byte Formato,
        byte Estado,
        byte Erro,
        uint JobId,
        long CriadoEm,
        long AtualizadoEm,
        long ReservaExpiraEm,
        string PastaTemporaria = "",
        string EmUso = "",
        string Motivo = "")
    {
        /// <summary>Assinatura do pedido: origem, conteúdo, impressora, cópias e formato.</summary>
        internal AssinaturaDoPedido Assinatura => new(Origem, Conteudo, Impressora, Copias, Formato);

        /// <summary>Aceito ou em trabalho.</summary>
        internal bool Ativo => Estado is >= 1 and <= 3;

        /// <summary>Já chegou a um estado final.</summary>
        internal bool Terminal => ImpressaoRemota.Estado.Terminal(Estado);
    }

    /// <summary>
    /// O que ficou de uma execução encerrada à força.
    /// </summary>
    internal sealed record Retomada(
        IReadOnlyList<Guid> ViraramIncertos,
        IReadOnlyList<Guid> Interrompidos,
        IReadOnlyList<string> PastasParaApagar);
}
