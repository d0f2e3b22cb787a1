namespace Valvotra.Core.Apresentacao;

/// <summary>
/// Diz se o resultado da busca é parcial: truncado, ainda buscando, com mais por vir
/// ou com o catálogo no teto, junto com o limite e quantos resultados chegaram.
/// </summary>
internal readonly record struct SinalDeParcial(
    bool Truncado = false,
    bool Buscando = false,
    bool HaMais = false,
    bool CatalogoNoTeto = false,
    int Limite = 0,
    int Recebidos = 0);
