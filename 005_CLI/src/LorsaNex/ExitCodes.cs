namespace LorsaNex;

/// <summary>
/// Códigos de saída do Agent na linha de comando.
///
/// São contratos, não acidentes de implementação: quem lê a saída depende deles.
/// O código 1 cobre também as falhas do programa que não entram na tabela.
/// </summary>
internal static class ExitCodes
{
    /// <summary>Sucesso.</summary>
    internal const int Success = 0;

    /// <summary>Erro de uso, e também falhas do programa fora dos casos listados.</summary>
    internal const int UsageError = 1;

    /// <summary>Pasta inválida.</summary>
    internal const int FolderError = 2;

    /// <summary>Erro no banco.</summary>
    internal const int DatabaseError = 3;

    /// <summary>Agent indisponível.</summary>
    internal const int AgentUnavailable = 4;

    /// <summary>Agent já em execução.</summary>
    internal const int AgentAlreadyRunning = 5;

    /// <summary>Instalação em andamento (a migração aguarda a atualização terminar).</summary>
    internal const int InstaladorEmAndamento = 6;
}
