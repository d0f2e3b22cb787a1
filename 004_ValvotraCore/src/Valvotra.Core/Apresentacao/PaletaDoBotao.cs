namespace Valvotra.Core.Apresentacao;

/// <summary>
/// Paleta de um botão, em termos de geometria (gradiente, superfície, borda) e de texto.
/// </summary>
/// <remarks>
/// <para>
/// Desenhar o fundo é uma decisão de geometria; a <em>cor</em> do fundo, não.
/// </para>
/// <para>
/// Desabilitado, o botão perde o gradiente e o texto fica apagado. O botão fantasma só ganha
/// superfície com o ponteiro sobre ele.
/// </para>
/// </remarks>
public readonly record struct PaletaDoBotao(
    bool Gradiente,
    bool Superficie,
    bool Borda,
    TomDoTexto Texto)
{
    /// <summary>
    /// A paleta de um botão conforme o peso e o estado.
    /// </summary>
    /// <param name="peso">Peso visual do botão.</param>
    /// <param name="habilitado">Se o botão está habilitado.</param>
    /// <param name="sobreOMouse">Se o ponteiro está sobre o botão.</param>
    public static PaletaDoBotao De(PesoVisual peso, bool habilitado, bool sobreOMouse)
        => !habilitado
            ? new PaletaDoBotao(
                Gradiente: false,
                Superficie: peso != PesoVisual.Fantasma,
                Borda: peso == PesoVisual.Superficie,
                Texto: TomDoTexto.Apagado)
            : peso switch
            {
                PesoVisual.Primario => new PaletaDoBotao(
                    Gradiente: true,
                    Superficie: false,
                    Borda: false,
                    Texto: TomDoTexto.Forte),

                PesoVisual.Superficie => new PaletaDoBotao(
                    Gradiente: false,
                    Superficie: true,
                    Borda: true,
                    Texto: TomDoTexto.Forte),

                _ => new PaletaDoBotao(
                    Gradiente: false,
                    Superficie: sobreOMouse,
                    Borda: false,
                    Texto: sobreOMouse ? TomDoTexto.Forte : TomDoTexto.Normal)
            };
}
