namespace LorsaNex.Ipc;

/// <summary>
/// Andamento da etapa do agent, no fio: a raiz percorrida, quantos arquivos
/// foram encontrados e extraídos, e o último caminho relativo tratado.
/// </summary>
internal sealed record AgentProgressPayload(
    string Root,
    int Found,
    int Extracted,
    string LastRelativePath);
