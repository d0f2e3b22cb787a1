namespace Valvotra.Autorizacao;

/// <summary>Uma lápide do livro: o aparelho e a época esquecidos. Valor, para os conjuntos.</summary>
public readonly record struct ChaveDaLapide(string ValvotraId, uint Epoca);
