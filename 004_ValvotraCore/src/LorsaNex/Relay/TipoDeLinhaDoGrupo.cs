namespace LorsaNex.Relay;

/// <summary>
/// Row kinds in a grouped list: device, files, item, photos, photo.
/// </summary>
internal enum TipoDeLinhaDoGrupo
{
    Aparelho,
    Arquivos,
    Item,
    Fotos,
    Foto,
}
