namespace Valvotra.Core.Apresentacao;

/// <summary>
/// Por que o uso remoto não chegou a responder. Não ter plano não é falha.
/// </summary>
public enum FalhaDaPerguntaDoUsoRemoto
{
    SemConexao,
    SemSessao,
    Recusada,
    FuncaoInexistente,
    NaoEntrou,
}
