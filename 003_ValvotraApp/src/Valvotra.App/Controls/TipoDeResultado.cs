namespace Valvotra.App.Controls;

/// <summary>
/// O gabarito do resultado revelado no mobile.
/// </summary>
internal enum TipoDeResultado { Documento, Planilha, Pdf, Imagem }
