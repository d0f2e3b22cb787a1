namespace Valvotra.Tests;

/// <summary>
/// Os testes que mudam o console e as variáveis do ambiente (dados, canal do Agent)
/// rodam sozinhos, sem outras classes em paralelo.
/// </summary>
[CollectionDefinition(nameof(Console), DisableParallelization = true)]
public sealed class ColecaoDoConsole;
