namespace LorsaNex.Ipc;

/// <summary>Como terminou <see cref="ExportacaoDaCopia.Exportar"/>.</summary>
internal enum DesfechoDaExportacao
{
    Exportada,
    Cancelada,
    OrigemInvalida,
    NaoDeuParaEscrever,
}
