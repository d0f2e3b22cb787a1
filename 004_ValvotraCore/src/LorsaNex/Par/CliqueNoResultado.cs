namespace LorsaNex.Par;

/// <summary>Um resultado remoto clicado: a chave que o identifica entre os aparelhos (aparelho + item).</summary>
internal static class CliqueNoResultado
{
    internal static string Chave(string valvotraId, string rowKey) => IdDoFio.Canonico(valvotraId) + "|" + rowKey;
}
