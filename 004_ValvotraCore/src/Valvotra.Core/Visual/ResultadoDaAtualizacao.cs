namespace Valvotra.Core.Visual;

/// <summary>Resposta pura de <see cref="GerenciadorDeModelosVisuais.AtualizarAsync"/>.</summary>
public sealed record ResultadoDaAtualizacao(
    TipoDoResultado Tipo,
    int Geracao,
    IReadOnlyList<string> Artefatos,
    int GeracaoOfertada = 0,
    int GeracaoAceita = 0,
    string? EspacoDoManifesto = null,
    string? EspacoDoIndice = null);
