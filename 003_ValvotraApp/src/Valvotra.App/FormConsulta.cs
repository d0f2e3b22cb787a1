namespace Valvotra.App;

/// <summary>
/// Uma linha do cabeçalho de um grupo: o título, a contagem, se ainda está buscando, um aviso opcional, se está
/// recolhido, o texto de espera e o nível.
/// </summary>
internal sealed record CabecalhoDeGrupo(
    string Chave, string Titulo, int Contagem, bool Buscando, string? Aviso, bool Recolhido,
    string EsperaTexto = "perguntando…", int Nivel = 0);

/// <summary>
/// O aviso que a busca mostra enquanto está andando.
/// </summary>
internal sealed record AvisoDaBusca(string Texto);

/// <summary>
/// O rodapé que diz por que a lista não traz todas as pastas.
/// </summary>
internal sealed record AvisoDoFiltroDePastas(string Texto);

/// <summary>
/// O rodapé do aparelho, com a ação de uso remoto que a linha oferece.
/// </summary>
internal sealed record AvisoDoAparelho(
    string Texto, Valvotra.Core.Apresentacao.AcaoDoUsoRemoto Acao = default);

/// <summary>
/// O rodapé da busca visual; <see cref="PodeTentarDeNovo"/> diz se vale tentar de novo.
/// </summary>
internal sealed record AvisoDaBuscaVisual(string Texto, bool PodeTentarDeNovo);
