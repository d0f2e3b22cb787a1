namespace LorsaNex.Par;

/// <summary>O que o árbitro decidiu sobre uma conexão nova de um par.</summary>
internal enum DecisaoDaArbitragem
{
    Publicada,
    Descartada,
    EmProva,
    EmpateFalhaFechado,
    JaAtual,
}
