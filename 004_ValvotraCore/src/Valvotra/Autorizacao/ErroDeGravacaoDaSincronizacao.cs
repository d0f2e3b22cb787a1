namespace Valvotra.Autorizacao;

/// <summary>
/// O estado da sincronização não foi gravado.
/// </summary>
public sealed class ErroDeGravacaoDoLivro(string motivo, Exception? causa = null)
    : Exception("estado da sincronizacao nao gravado: " + motivo, causa);
