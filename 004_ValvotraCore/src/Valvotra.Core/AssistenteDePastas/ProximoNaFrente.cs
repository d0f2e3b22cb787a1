namespace Valvotra.Core.AssistenteDePastas;

/// <summary>
/// O que vem a seguir no mesmo espaço do aviso das pastas — UMA pergunta
/// por vez, e nada em pilha.
/// </summary>
internal enum ProximoNaFrente
{
    /// <summary>
    /// Nada is the zero value, so by default nothing takes the space.
    /// </summary>
    Nada,
    Convite,
    Assistente,
    Tutorial,
}
