namespace LorsaNex.Par;

/// <summary>Se uma conexão de par está pronta para os quadros, ainda abrindo, ou perdida.</summary>
internal enum EstadoDaProntidao
{
    Perdida,
    Pronta,
    Aguardando,
}
