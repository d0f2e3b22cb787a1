namespace Valvotra.Core.Visual;

/// <summary>
/// Only Disponivel counts for search: the page filter drops a row in any other state.
/// </summary>
public enum EstadoVisual
{
    /// <summary>Indexado com sucesso.</summary>
    Indexado,
    /// <summary>Tentou indexar e falhou.</summary>
    Falhou,
    /// <summary>Não suportado para indexação visual.</summary>
    NaoSuportado,
    /// <summary>Vetor gravado e utilizável pela busca.</summary>
    Disponivel,
}
