using System.Text.Json.Serialization;

namespace Valvotra.Core.Atualizacao;

/// <summary>
/// O manifesto de versões, como chega (depois de a assinatura do envelope ser conferida). Só dados: quem julga
/// o contrato é <see cref="LeitorDoManifestoDeVersoes"/>; quem julga o prazo e a versão, a camada de cima.
/// Campos no fio em <c>snake_case</c>.
/// </summary>
public sealed class ManifestoDeVersoes
{
    /// <summary>
    /// Mapped through AtualizacaoJson: ValidoAte is read from valido_ate, and ReversaoMinima from
    /// reversao_minima.
    /// </summary>
    public int Formato { get; init; }
    /// <summary>
    /// String fields default to "", so an absent field reads as empty, not null.
    /// </summary>
    public string Produto { get; init; } = "";
    public string Canal { get; init; } = "";
    public long Geracao { get; init; }
    public DateTimeOffset EmitidoEm { get; init; }
    public DateTimeOffset ValidoAte { get; init; }
    public string AprovadoPor { get; init; } = "";
    public PlataformasDoManifesto Plataformas { get; init; } = new();
}

public sealed class PlataformasDoManifesto
{
    /// <summary>
    /// Null when the manifest has no Windows entry, which the orquestrador treats as nothing
    /// available.
    /// </summary>
    public VersaoWindows? Windows { get; init; }
}

/// <summary>A versão publicada para o Windows.</summary>
public sealed class VersaoWindows
{
    public int Build { get; init; }
    public string Versao { get; init; } = "";
    /// <summary>Abaixo deste build não se volta (um build instalado menor não recebe esta versão como reversão).</summary>
    public int ReversaoMinima { get; init; }
    public RequisitosWindows Requisitos { get; init; } = new();
    public InstaladorWindows Instalador { get; init; } = new();
    public ParDoPacote Par { get; init; } = new();
    public IReadOnlyList<ExigenciaDeVersao> Exigencias { get; init; } = [];
}

public sealed class RequisitosWindows
{
    public int BuildMinimoParaAtualizar { get; init; }
    public string? Arquitetura { get; init; }
    /// <summary>
    /// A null or unparsable SistemaMinimo imposes no limit in the orquestrador.
    /// </summary>
    public string? SistemaMinimo { get; init; }
}

/// <summary>O instalador apontado pelo manifesto: HTTPS, tamanho e sha256; o editor Authenticode, quando exigido.</summary>
public sealed class InstaladorWindows
{
    public string Url { get; init; } = "";
    /// <summary>
    /// Tamanho also seeds the progress total before the download reports its own.
    /// </summary>
    public long Tamanho { get; init; }
    public string Sha256 { get; init; } = "";
    /// <summary>
    /// When present in an accepted manifest, this sets AssinaturaExigida for good.
    /// </summary>
    public EditorEsperado? Authenticode { get; init; }
}

/// <summary>Os sha256 da janela e do Agent do mesmo pacote.</summary>
public sealed class ParDoPacote
{
    public string Janela { get; init; } = "";
    public string Agent { get; init; } = "";
}

/// <summary>
/// Um recurso bloqueado abaixo de <see cref="BuildMinimo"/>: <c>remoto</c> (o uso entre aparelhos) ou
/// <c>aplicativo</c> (o app inteiro).
/// </summary>
public sealed class ExigenciaDeVersao
{
    /// <summary>
    /// These are the known values of Recurso and Motivo. "aplicativo" blocks the whole app on top
    /// of remote use.
    /// </summary>
    public static readonly IReadOnlyList<string> Recursos = ["remoto", "aplicativo"];
    public static readonly IReadOnlyList<string> Motivos = ["seguranca", "compatibilidade"];

    public string Recurso { get; init; } = "";
    public string Motivo { get; init; } = "";
    public int BuildMinimo { get; init; }
    public string Mensagem { get; init; } = "";
}

/// <summary>O documento não honra o contrato do manifesto.</summary>
public sealed class ErroDoManifestoDeVersoesException : Exception
{
    public ErroDoManifestoDeVersoesException(string mensagem) : base(mensagem)
    {
    }
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(ManifestoDeVersoes))]
[JsonSerializable(typeof(RegistroDaAtualizacao))]
internal sealed partial class AtualizacaoJson : JsonSerializerContext
{
}
