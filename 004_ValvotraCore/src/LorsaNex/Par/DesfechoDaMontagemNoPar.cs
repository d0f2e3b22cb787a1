namespace LorsaNex.Par;

/// <summary>Como terminou a montagem de um corpo em pedaços.</summary>
internal enum DesfechoDaMontagemNoPar
{
    Recusada,
    Incompleta,
    Completa,
}
