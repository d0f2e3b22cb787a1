namespace Valvotra.Core.Visual;

/// <summary>
/// Os avisos da secao visual: texto e botão saem daqui, um lugar só para todas as telas lerem iguais.
/// </summary>
public static class AvisoDaSecaoVisual
{
    /// <summary>O agente nao respondeu a tempo. Pode tentar de novo.</summary>
    public const string PrazoVencido = "A busca por imagem não terminou a tempo.";

    /// <summary>Falha detectada, ex.: incompatibilidade de indice. Pode tentar de novo.</summary>
    public const string Falhou = "A busca por imagem falhou.";

    /// <summary>Agente ausente/sem índice: não é problema delas, nao oferece repetir.</summary>
    public const string Indisponivel = "A busca por imagem não está disponível agora.";

    /// <summary>
    /// Label for the retry button. The notes above offer a retry after PrazoVencido and Falhou but
    /// not after Indisponivel, so this text belongs only with those two notices.
    /// </summary>
    public const string TentarDeNovo = "Tentar novamente";

    /// <summary>Prefixo que o agente usa em toda falha de busca no index. Distingue a falha real.</summary>
    public const string PrefixoDeFalha = "a busca visual falhou";

    /// <summary>Quanto a secao espera pela resposta do agente.</summary>
    public static readonly TimeSpan Prazo = TimeSpan.FromSeconds(15);
}
