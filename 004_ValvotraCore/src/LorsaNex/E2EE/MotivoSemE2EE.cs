namespace LorsaNex.E2EE;

/// <summary>Por que o aparelho ficou sem E2EE; <see cref="Nenhum"/> quando a identidade abriu.</summary>
public enum MotivoSemE2EE
{
    Nenhum,
    /// <summary>O cofre do SO (CNG) não abriu nem criou a chave.</summary>
    CngIndisponivel,
    /// <summary>A chave aberta deixa a privada sair: recusada.</summary>
    ChaveExportavel,
    /// <summary>O estado da identidade não pôde ser gravado.</summary>
    DiscoRecusou,
}
