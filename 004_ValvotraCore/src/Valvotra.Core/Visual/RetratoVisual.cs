namespace Valvotra.Core.Visual;

/// <summary>
/// A tela de Configuração mostra UMA seção, sem abas. É ela que materializa o
/// princípio "um lugar só": o motor e o artefato que o carrega aparecem juntos,
/// e jamais existe uma lista de motores e de artefatos que o usuário precise
/// reconciliar depois na cabeça.
/// </summary>
public sealed record RetratoVisual
(
    string Estado,
    bool Ativado,
    bool ModelosProntos,
    bool PodeBuscar,
    string Motivo,
    long BytesBaixados,
    long BytesTotais,
    string ArtefatoEmCurso,
    int Indexadas,
    int Falhas,
    int NaoSuportados,
    int Vistos,
    bool Indexando,
    string TorreAtual,
    int SessoesVivas,
    int MaximoDeSessoesObservado,
    int TrocasDeTorre,
    long UltimaTrocaDescarteMs,
    long UltimaTrocaCargaMs,
    string MotivoDaUltimaCessao,
    long RamMb,
    double MsPorImagem,
    double PrimeiroTercoMs,
    double UltimoTercoMs,
    long BuscaFriaMs,
    long BuscaQuenteMs,
    string? MotivoDoInicio = null,
    int VarredurasConcluidas = 0,
    int TotalDescoberto = 0,
    int Apresentacao = 0,
    bool HouveUsoAnterior = false,
    long BytesDosModelos = 0,
    long BytesDoIndice = 0,
    string PreferenciaEstado = "ausente",
    bool MostrarMiniaturasRemotas = false)
{
    /// <summary>O número que a tela realmente mede: os dois medidores somam o que está no disco.</summary>
    public long BytesTotal => BytesDosModelos + BytesDoIndice;

    /// <summary>Verdadeiro quando o recado do configuracoes.json estava estragado e o config é o que restou.</summary>
    public bool PreferenciaRestaurada => string.Equals(PreferenciaEstado, "corrompido", StringComparison.Ordinal);

    public ContagemVisual Contagem => new(TotalDescoberto, Indexadas, NaoSuportados, Falhas);
}
