namespace Valvotra.Core.Atualizacao;

/// <summary>Resultado de preparar o instalador em disco.</summary>
public sealed record PreparacaoDaInstalacao(bool Pronta, string Instalador, string Argumentos, string Motivo);
