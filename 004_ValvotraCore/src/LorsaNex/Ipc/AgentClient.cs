using System.IO.Pipes;
using System.Text.Json;
using LorsaNex.Index;
using LorsaNex.Indexing;

namespace LorsaNex.Ipc;

/// <summary>Cliente do Agent pelo pipe nomeado do usuário atual. Uma resposta inválida do Agent é uma falha do próprio Agent, e aqui ela aparece como tal.</summary>
internal sealed class AgentClient
{
    private readonly AgentEndpoint _endpoint;

    /// <summary>Por quanto tempo esperar o pipe existir antes de declarar o Agent ausente.</summary>
    private const int ConnectTimeoutMilliseconds = 1500;

    internal AgentClient(AgentEndpoint endpoint = null)
    {
        _endpoint = endpoint ?? AgentEndpoint.ForCurrentUser();
    }

    /// <summary>Pergunta pela situação, trocando o Agent ausente por <c>null</c>.</summary>
    internal AgentStatePayload TryState()
    {
        try
        {
            return State();
        }
        catch (IndexUnavailableException)
        {
            return null;
        }
    }

    internal AgentStatePayload State()
    {
        return Require(Send(new AgentRequest("estado"))).State ?? throw new IOException("O Agent respondeu um estado vazio.");
    }

    /// <summary>Avisa o Agent da pasta que o usuário acabou de adicionar.</summary>
    internal void AddFolder(string absolutePath)
    {
        Require(Send(new AgentRequest("pastas-adicionar", Path: absolutePath)));
    }

    /// <summary>Avisa o Agent de que uma pasta saiu, e devolve quantas linhas do índice ela levou.</summary>
    internal int? RemoveFolder(string absolutePath)
    {
        return Require(Send(new AgentRequest("pastas-remover", Path: absolutePath))).Removed;
    }

    /// <summary>Pede uma indexação completa, repassando cada avanço recebido antes da resposta final.</summary>
    internal (IndexingReport Report, WalkPayload Walk) Index(string absolutePath, Action<AgentProgressPayload> onProgress = null)
    {
        var response = Require(Send(new AgentRequest("indexar", Path: absolutePath), onProgress));
        return (response.Report ?? throw new IOException("O Agent respondeu uma indexação sem relatório."), response.Walk ?? throw new IOException("O Agent respondeu uma indexação sem relatório."));
    }

    /// <summary>As cópias recebidas de outras máquinas. Vazio quando o Agent não responde.</summary>
    internal IReadOnlyList<AgentCopiaRecebida> Recebidos()
    {
        try
        {
            return Send(new AgentRequest("recebidos")).Recebidos ?? [];
        }
        catch (Exception error) when (error is IOException || error is TimeoutException || error is UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>Pede ao Agent a cópia de um arquivo que está em outra máquina, repassando cada avanço até o desfecho. Sem desfecho na resposta, devolve um download falho com o erro do Agent.</summary>
    internal AgentDownloadPayload Baixar(string valvotraId, string titulo, string caminhoRelativo, Action<AgentDownloadPayload> aoProgredir = null, string identidade = null, string assinatura = null, bool autorizarNuvem = false)
    {
        var resposta = EnviarDownload(new AgentRequest("baixar", ValvotraId: valvotraId, Titulo: titulo, CaminhoRelativo: caminhoRelativo, Identidade: identidade, Assinatura: assinatura, AutorizarNuvem: autorizarNuvem), aoProgredir);
        return resposta.Download ?? new AgentDownloadPayload(Guid.Empty.ToString(), "falhou", 0, 0, null, null,
            resposta.Error ?? "O Agent respondeu sem desfecho.", 0, 0, null);
    }

    /// <summary>Cancela um download em curso; <c>true</c> só quando o Agent o confirma cancelado.</summary>
    internal bool CancelarDownload(string transferId, string origem = null)
    {
        var resposta = EnviarDownload(new AgentRequest("baixar-cancelar", TransferId: transferId, OrigemDoCancelamento: origem));
        return resposta.Ok && resposta.Download?.Estado == "cancelado";
    }

    private AgentResponse EnviarDownload(AgentRequest request, Action<AgentDownloadPayload> aoProgredir = null)
    {
        using var pipe = new NamedPipeClientStream(".", _endpoint.PipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
        try
        {
            pipe.Connect(ConnectTimeoutMilliseconds);
        }
        catch (Exception error) when (error is TimeoutException || error is IOException || error is UnauthorizedAccessException)
        {
            return AgentResponse.Failure("par", "O LorsaNex não está em execução.");
        }

        AgentProtocol.WriteMessage(pipe, request, AgentJson.Default.AgentRequest);
        // Cada quadro traz um avanço do download ou o desfecho; o laço lê até o desfecho.
        while (true)
        {
            var response = AgentProtocol.ReadMessage(pipe, AgentJson.Default.AgentResponse);
            if (response is null) return AgentResponse.Failure("par", "O Agent encerrou antes de responder.");
            if (!response.Ok || response.Download is null || response.Download.Terminal) return response;
            aoProgredir?.Invoke(response.Download);
        }
    }

    private AgentResponse Send(AgentRequest request, Action<AgentProgressPayload> onProgress = null)
    {
        using var pipe = new NamedPipeClientStream(".", _endpoint.PipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
        try
        {
            pipe.Connect(ConnectTimeoutMilliseconds);
        }
        catch (Exception error) when (error is TimeoutException || error is IOException || error is UnauthorizedAccessException)
        {
            throw new IndexUnavailableException(IndexUnavailableReason.AgentStopped, "O LorsaNex não está em execução — e é ele quem escreve no índice.", error);
        }

        AgentProtocol.WriteMessage(pipe, request, AgentJson.Default.AgentRequest);
        // Cada quadro traz um avanço ou a resposta final; o laço lê até a resposta final.
        while (true)
        {
            var response = AgentProtocol.ReadMessage(pipe, AgentJson.Default.AgentResponse)
                           ?? throw new IndexUnavailableException(IndexUnavailableReason.AgentStopped, "O LorsaNex encerrou antes de responder.", null);
            if (response.Progress is { } progress)
            {
                onProgress?.Invoke(progress);
                continue;
            }

            return response;
        }
    }

    /// <summary>Devolve a resposta aceita. Uma recusa vira exceção escolhida pelo código que o Agent mandou — não pela mensagem.</summary>
    private static AgentResponse Require(AgentResponse response)
    {
        if (response.Ok) return response;
        var message = response.Error ?? "O Agent recusou o pedido sem dizer por quê.";
        throw response.Code switch
        {
            "pasta" => new IOException(message),
            "banco" => new Microsoft.Data.Sqlite.SqliteException(message, 1),
            _ => new IOException(message),
        };
    }

    /// <summary>Entrega um comando cru ao Agent e devolve a resposta.</summary>
    internal AgentResponse EnviarComandoCru(string comando)
    {
        return Send(new AgentRequest(comando));
    }

    /// <summary>Comando cru de atualização; <c>null</c> em qualquer falha.</summary>
    internal AgentResponse Atualizacao(string comando)
    {
        try { return Send(new AgentRequest(comando)); } catch (Exception) { return null; }
    }

    /// <summary>O relatório de uso remoto do Agent. <c>null</c> quando o Agent não respondeu ou recusou.</summary>
    internal AgentUsoRemotoPayload UsoRemoto(string gatilho)
    {
        try
        {
            return Send(new AgentRequest("uso-remoto", Gatilho: gatilho)) is { Ok: true } resposta ? resposta.UsoRemoto : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Pede ao Agent a reconciliação do livro. <c>null</c> quando o Agent não respondeu ou recusou.</summary>
    internal string ReconciliarLivro()
    {
        try
        {
            var resposta = Send(new AgentRequest("livro-reconciliar"));
            return resposta.Ok ? resposta.Livro : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>O estado da busca visual local. <c>null</c> quando o Agent não responde.</summary>
    internal AgentVisualEstadoPayload VisualEstado()
    {
        try { return Send(new AgentRequest("visual-estado")).Visual; }
        catch (Exception e) when (e is IOException || e is TimeoutException || e is UnauthorizedAccessException || e is InvalidOperationException || e is IndexUnavailableException) { return null; }
    }

    private AgentVisualEstadoPayload VisualSimples(string comando)
    {
        try { return Send(new AgentRequest(comando)).Visual; }
        catch (Exception e) when (e is IOException || e is TimeoutException || e is UnauthorizedAccessException || e is InvalidOperationException || e is IndexUnavailableException) { return null; }
    }

    internal AgentVisualEstadoPayload VisualAtivar() => VisualSimples("visual-ativar");

    /// <summary>Cancela o download dos modelos.</summary>
    internal AgentVisualEstadoPayload VisualCancelarDownload() => VisualSimples("visual-ativar-cancelar");

    internal AgentVisualEstadoPayload VisualIndexar() => VisualSimples("visual-indexar");

    /// <summary>Pede que a indexação visual em curso pare.</summary>
    internal AgentVisualEstadoPayload VisualPararIndexacao() => VisualSimples("visual-indexar-parar");

    internal AgentVisualEstadoPayload VisualDesativar() => VisualSimples("visual-desativar");

    internal AgentVisualEstadoPayload VisualApagarIndice() => VisualSimples("visual-apagar-indice");

    internal AgentVisualEstadoPayload VisualRemoverModelos() => VisualSimples("visual-remover-modelos");

    /// <summary>Cancela a busca visual em andamento sem esperar resposta; se o pipe falha, o cancelamento simplesmente não pegou.</summary>
    internal void VisualCancelarBusca()
    {
        try { Send(new AgentRequest("visual-buscar-cancelar")); }
        catch (Exception e) when (e is IOException || e is TimeoutException || e is UnauthorizedAccessException || e is InvalidOperationException || e is IndexUnavailableException) { /* cancelamento sem resposta é aceitável */ }
    }

    /// <summary>Entrega ao Agent a resposta do usuário a uma apresentação. <c>null</c> quando o Agent não respondeu.</summary>
    internal AgentVisualEstadoPayload VisualApresentacao(Valvotra.Core.Visual.RespostaDaApresentacao resposta)
    {
        try { return Send(new AgentRequest("visual-apresentacao", Apresentacao: (int)resposta)).Visual; }
        catch (Exception e) when (e is IOException || e is TimeoutException || e is UnauthorizedAccessException || e is InvalidOperationException || e is IndexUnavailableException) { return null; }
    }

    internal byte[] VisualMiniatura(string folderId, string caminhoRelativo, int lado)
    {
        try
        {
            var resposta = Send(new AgentRequest("visual-miniatura", CaminhoRelativo: caminhoRelativo, FolderId: folderId, Lado: lado));
            var png = resposta.VisualMiniatura?.PngBase64;
            return png is null ? null : Convert.FromBase64String(png);
        }
        catch (Exception e) when (e is IOException || e is TimeoutException || e is UnauthorizedAccessException || e is InvalidOperationException || e is FormatException || e is IndexUnavailableException) { return null; }
    }

    /// <summary>A miniatura de um arquivo guardado em outra máquina. Nunca <c>null</c>: as ausências vêm como payload falho com o motivo.</summary>
    internal AgentMiniaturaRemotaPayload MiniaturaRemota(string valvotraId, string rowKey, string assinatura, string transferId)
    {
        try
        {
            var resposta = Send(new AgentRequest("par-miniatura", ValvotraId: valvotraId, TransferId: transferId, Identidade: rowKey, Assinatura: assinatura));
            return resposta.MiniaturaRemota ?? new AgentMiniaturaRemotaPayload(transferId, "falhou", null, 0, 0, null, resposta.Ok ? "sem-resposta" : "agent-recusou");
        }
        catch (Exception e) when (e is IOException || e is TimeoutException || e is UnauthorizedAccessException || e is InvalidOperationException || e is JsonException || e is IndexUnavailableException)
        {
            return new AgentMiniaturaRemotaPayload(transferId, "falhou", null, 0, 0, null, "agent-indisponivel");
        }
    }

    internal AgentBuscaPeloParPayload BuscaPeloPar(string valvotraId, string pedidoSelado, int prazoMs)
    {
        try
        {
            var resposta = Send(new AgentRequest("par-busca", ValvotraId: valvotraId, CorpoDaBusca: pedidoSelado, PrazoMs: prazoMs));
            return resposta.BuscaPeloPar ?? new AgentBuscaPeloParPayload("sem-conexao", null, null, resposta.Ok ? "sem-resposta-do-agent" : "agent-recusou");
        }
        catch (Exception e) when (e is IOException || e is TimeoutException || e is UnauthorizedAccessException || e is InvalidOperationException || e is JsonException || e is IndexUnavailableException)
        {
            return new AgentBuscaPeloParPayload("sem-conexao",
                null, null, "agent-indisponivel");
        }
    }

    /// <summary>Pede ao Agent que aborte um pedido de miniatura. <c>false</c> se o Agent não confirma o aborto.</summary>
    internal bool CancelarMiniaturaRemota(string transferId)
    {
        try
        {
            var resposta = Send(new AgentRequest("par-miniatura-cancelar", TransferId: transferId));
            return resposta.Ok && resposta.MiniaturaRemota?.Estado == "cancelada";
        }
        catch (Exception e) when (e is IOException || e is TimeoutException || e is UnauthorizedAccessException || e is InvalidOperationException || e is JsonException || e is IndexUnavailableException) { return false; }
    }

    private AgentResponse TentarEnviar(AgentRequest pedido)
    {
        try { return Send(pedido); }
        catch (Exception e) when (e is IOException || e is TimeoutException || e is UnauthorizedAccessException || e is InvalidOperationException || e is IndexUnavailableException) { return null; }
    }

    /// <summary>A caixa de <i>Arquivos recebidos</i>. <c>null</c> só se o Agent não respondeu o pedido.</summary>
    internal AgentArquivosRecebidosPayload ArquivosRecebidos()
    {
        return TentarEnviar(new AgentRequest("arquivos-recebidos"))?.ArquivosRecebidos;
    }

    /// <summary>Marca uma cópia recebida como visualizada.</summary>
    internal AgentArquivosRecebidosPayload MarcarRecebidoVisualizado(string id)
    {
        return TentarEnviar(new AgentRequest("arquivos-recebidos-marcar", RecebidoId: id))?.ArquivosRecebidos;
    }

    /// <summary>Exclui uma cópia recebida. Devolve a mensagem quando o Agent não pôde ou não respondeu.</summary>
    internal (AgentArquivosRecebidosPayload Estado, string ErrorMessage) ExcluirArquivoRecebido(string id)
    {
        var resposta = TentarEnviar(new AgentRequest("arquivos-recebidos-excluir", RecebidoId: id));
        if (resposta is null) return (null, "O Agent não respondeu.");
        return resposta.Ok ? (resposta.ArquivosRecebidos, null) : (null, resposta.Error);
    }

    /// <summary>Avisa o Agent da saída da conta, que encerra os downloads. <c>false</c> se o Agent não respondeu.</summary>
    internal bool SairDaContaEncerraDownloads()
        => TentarEnviar(new AgentRequest("arquivos-recebidos-sessao-sair-da-conta", JanelaPid: Environment.ProcessId)) is not null;

    /// <summary>Abre ou fecha a sessão da tela de <i>Arquivos recebidos</i> deste processo.</summary>
    internal bool SessaoDosDownloads(bool abrindo, string motivo)
        => TentarEnviar(new AgentRequest(abrindo ? "arquivos-recebidos-sessao-abrir" : "arquivos-recebidos-sessao-fechar", Titulo: motivo, JanelaPid: Environment.ProcessId)) is not null;

    /// <summary>Marca todas as cópias recebidas como visualizadas.</summary>
    internal AgentArquivosRecebidosPayload MarcarTodosVisualizados()
    {
        return TentarEnviar(new AgentRequest("arquivos-recebidos-marcar-todos"))?.ArquivosRecebidos;
    }

    /// <summary>Permite ou não que novas cópias cheguem. <c>null</c> se o Agent não respondeu.</summary>
    internal AgentArquivosRecebidosPayload PermitirReceber(bool permitir)
    {
        return TentarEnviar(new AgentRequest("recebimento-permitir", PermitirReceber: permitir))?.ArquivosRecebidos;
    }

    /// <summary>A configuração do diário de impressões. <c>null</c> quando o Agent não respondeu.</summary>
    internal AgentImpressaoConfiguracaoPayload ConfiguracaoDeImpressao()
        => TentarEnviar(new AgentRequest("impressao-configuracao"))?.ImpressaoConfiguracao;

    /// <summary>Liga ou desliga o diário de impressões e envia a lista de impressoras monitoradas.</summary>
    internal AgentImpressaoConfiguracaoPayload DefinirImpressao(bool ligada, IReadOnlyList<string> impressoras)
        => TentarEnviar(new AgentRequest("impressao-definir", PermitirImpressao: ligada, ImpressorasEscolhidas: impressoras))?.ImpressaoConfiguracao;

    /// <summary>As impressoras do Windows deste computador.</summary>
    internal IReadOnlyList<AgentDestinoDeImpressao> DestinosDeImpressao()
        => TentarEnviar(new AgentRequest("impressao-destinos"))?.DestinosDeImpressao;

    /// <summary>As impressoras de uma máquina pareada. <c>null</c> quando não há resposta.</summary>
    internal AgentImpressorasDoParPayload ImpressorasDoPar(string valvotraId)
        => TentarEnviar(new AgentRequest("impressao-impressoras", ImpressaoPar: valvotraId))?.ImpressorasDoPar;

    /// <summary>Manda imprimir na impressora escolhida, com as cópias pedidas.</summary>
    internal (AgentImpressaoTrabalhoPayload Trabalho, string ErrorMessage) Imprimir(string valvotraId, string impressora, int copias, string caminho = null, string chave = null, long? tamanho = null, string nome = null)
    {
        var resposta = TentarEnviar(new AgentRequest("impressao-imprimir", ImpressaoPar: valvotraId, ImpressaoCaminho: caminho, ImpressaoChave: chave, ImpressaoTamanho: tamanho, ImpressaoImpressora: impressora, ImpressaoCopias: copias, ImpressaoNome: nome));
        if (resposta is null) return (null, "O Valvotra deste computador não respondeu.");
        return resposta.Ok ? (resposta.Trabalho, null) : (null, resposta.Error);
    }

    /// <summary>Pergunta o estado de um trabalho de impressão.</summary>
    internal AgentImpressaoTrabalhoPayload TrabalhoDeImpressao(string printId)
        => TentarEnviar(new AgentRequest("impressao-trabalho", ImpressaoPrintId: printId))?.Trabalho;

    /// <summary>Marca ou desmarca um favorito. Devolve o estado agora, ou a mensagem quando o Agent não pôde ou não respondeu.</summary>
    internal (bool? Favorito, string ErrorMessage) DefinirFavorito(string chave, bool favorito)
    {
        var resposta = TentarEnviar(new AgentRequest("explorar-favorito", Identidade: chave, Favorito: favorito));
        if (resposta is null) return (null, "O Valvotra deste computador não respondeu.");
        return resposta.Ok ? (resposta.Favorito ?? favorito, null) : (null, resposta.Error);
    }

    /// <summary>As pastas candidatas a envio. <c>null</c> quando o Agent não respondeu; lista vazia quando tudo já está em dia.</summary>
    internal IReadOnlyList<AgentCandidatoDeEnvio> CandidatosDeEnvio()
        => TentarEnviar(new AgentRequest("envio-candidatos"))?.Envio?.Candidatos;

    /// <summary>Inicia o envio de uma pasta para os destinos indicados.</summary>
    internal (AgentEnvioPayload Envio, string ErrorMessage) IniciarEnvio(string caminho, IReadOnlyList<string> destinos)
    {
        var resposta = TentarEnviar(new AgentRequest("envio-iniciar", Path: caminho, Destinos: destinos));
        if (resposta is null) return (null, "O Agent não respondeu.");
        return resposta.Ok ? (resposta.Envio, null) : (null, resposta.Error);
    }

    /// <summary>O estado do envio: <c>null</c> quando o Agent não responde.</summary>
    internal AgentEnvioPayload EstadoDoEnvio(string envioId)
        => TentarEnviar(new AgentRequest("envio-estado", EnvioId: envioId))?.Envio;

    /// <summary>Cancela o envio em curso. <c>false</c> quando o Agent não respondeu ou recusou.</summary>
    internal bool CancelarEnvio(string ofertaId)
        => TentarEnviar(new AgentRequest("envio-cancelar", OfertaId: ofertaId))?.Ok ?? false;

    /// <summary>Tenta de novo o que ficou para trás no envio.</summary>
    internal AgentEnvioPayload TentarEnvioDeNovo(string ofertaId)
        => TentarEnviar(new AgentRequest("envio-tentar-de-novo", OfertaId: ofertaId))?.Envio;

    internal AgentVisualEstadoPayload DefinirMiniaturasRemotas(bool mostrar)
    {
        try { return Send(new AgentRequest("visual-miniaturas-remotas", MostrarMiniaturasRemotas: mostrar)).Visual; }
        catch (Exception e) when (e is IOException || e is TimeoutException || e is UnauthorizedAccessException || e is InvalidOperationException || e is IndexUnavailableException) { return null; }
    }

    /// <summary>A busca visual por texto. <c>null</c> quando o Agent não responde.</summary>
    internal AgentVisualBuscaPayload VisualBuscar(string consulta, IReadOnlyList<string> pastas, string apos = null)
    {
        try { return Send(new AgentRequest("visual-buscar", Consulta: consulta, Pastas: pastas, VisualApos: apos)).VisualBusca; }
        catch (Exception e) when (e is IOException || e is TimeoutException || e is UnauthorizedAccessException || e is InvalidOperationException || e is IndexUnavailableException) { return null; }
    }
}
