using System.Collections.Generic;

namespace LorsaNex.Ipc;

/// <summary>Impressoras que o peer oferece.</summary>
internal sealed record AgentImpressorasDoParPayload(
    string Situacao, string Motivo, IReadOnlyList<AgentImpressoraDoPar> Impressoras);

/// <summary>
/// One entry of AgentImpressorasDoParPayload.Impressoras. As a record it compares by value, so
/// entries with the same Nome and EhPadrao are equal. Nothing here stops more than one entry
/// setting EhPadrao.
/// </summary>
internal sealed record AgentImpressoraDoPar(string Nome, bool EhPadrao);

/// <summary>Fase de um trabalho de impressão.</summary>
internal sealed record AgentImpressaoTrabalhoPayload(
    string PrintId,
    string Fase,
    string Texto,
    bool Terminal,
    bool PodeTentarDeNovo,
    uint JobId);

/// <summary>Arquivos recebidos e o que está chegando.</summary>
internal sealed record AgentArquivosRecebidosPayload(
    bool PermitirReceber,
    int NaoVisualizados,
    IReadOnlyList<AgentRecebidoItem> Itens,
    IReadOnlyList<AgentRecebendoItem> Recebendo);

/// <summary>Um candidato novo no alcance.</summary>
internal sealed record AgentCandidatoDeEnvio(string ValvotraId, string Nome);

/// <summary>Um envio e seu progresso.</summary>
internal sealed record AgentDestinoDeEnvio(
    string OfertaId,
    string ValvotraId,
    string Nome,
    string Fase,
    long Enviados,
    long Total,
    string Motivo);
