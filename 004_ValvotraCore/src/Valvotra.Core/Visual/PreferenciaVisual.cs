using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valvotra.Core.Visual;

/// <summary>
/// A preferência de usar a visualidade no computador, lida do <c>visual.json</c>. Se o
/// arquivo estiver ausente, vira o padrão e nunca derruba nada.
/// <see cref="CarregarComEstado"/> distingue um arquivo ausente de um corrompido. A
/// escrita passa por um <c>.novo</c> e depois troca o arquivo.
/// </summary>
public sealed class PreferenciaVisual : IJsonOnDeserialized
{
    [JsonPropertyName("ativado")]
    public bool Ativado { get; set; }

    /// <summary>
    /// Quando o usuário aceitou (0 = nunca aceitou; arquivo antigo sem o campo = 0).
    /// </summary>
    [JsonPropertyName("ativado_em")]
    public long AtivadoEm { get; set; }

    /// <summary>
    /// O aparelho já <b>recusou</b> a visualidade. A escolha mora no computador.
    /// </summary>
    [JsonPropertyName("recusado")]
    public bool Recusado { get; set; }

    /// <summary>
    /// A resposta dada à apresentação, gravada como número. Quem lê usa
    /// <see cref="RespostaDaApresentacao"/>: um valor fora de 0–3 vale como não respondido.
    /// </summary>
    [JsonPropertyName("apresentacao")]
    public int Apresentacao { get; set; }

    /// <summary>
    /// Mostrar as miniaturas vindas de outros computadores. Padrão: sim.
    /// </summary>
    [JsonPropertyName("mostrar_miniaturas_remotas")]
    public bool MostrarMiniaturasRemotas
    {
        get => _mostrarMiniaturasRemotas;
        set
        {
            _mostrarMiniaturasRemotas = value;
            _mostrarFoiLido = true;
        }
    }

    /// <summary>
    /// Arquivos antigos gravavam <c>miniaturas_remotas</c>. Ainda lemos esse campo quando
    /// a configuração nova não existe, para uma instalação anterior mostrar a mesma escolha
    /// que o usuário já tinha feito.
    /// </summary>
    [JsonPropertyName("miniaturas_remotas")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? MiniaturasRemotasLegado { get; set; }

    private bool _mostrarFoiLido;
    private bool _mostrarMiniaturasRemotas = true;

    void IJsonOnDeserialized.OnDeserialized()
    {
        if (MiniaturasRemotasLegado is { } legado && !_mostrarFoiLido)
            _mostrarMiniaturasRemotas = legado;
        MiniaturasRemotasLegado = null;
    }

    [JsonIgnore]
    public RespostaDaApresentacao RespostaDaApresentacao
    {
        get => Apresentacao is >= 0 and <= 3 ? (RespostaDaApresentacao)Apresentacao : RespostaDaApresentacao.NaoRespondido;
        set => Apresentacao = (int)value;
    }

    public static string CaminhoPadrao()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvotra", "visual.json");

    /// <summary>O arquivo existe? (não o lê.)</summary>
    public static bool Existe(string? caminho = null)
    {
        try { return File.Exists(caminho ?? CaminhoPadrao()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return false; }
    }

    /// <summary>
    /// O resultado da leitura do arquivo de preferência. <see cref="Ausente"/> quer dizer
    /// que a pergunta nunca foi feita. <see cref="Lido"/> entrega a preferência gravada.
    /// <see cref="Corrompido"/> quer dizer que o arquivo existe mas não pôde ser lido.
    /// </summary>
    public enum EstadoDoArquivo
    {
        /// <summary>O arquivo não existe.</summary>
        Ausente,
        /// <summary>Leu e entregou a preferência do arquivo.</summary>
        Lido,
        /// <summary>O arquivo existe, mas não pôde ser lido.</summary>
        Corrompido,
    }

    /// <summary>
    /// Lê a preferência DISTINGUINDO ausente de corrompido.
    /// </summary>
    public static (PreferenciaVisual Preferencia, EstadoDoArquivo Estado) CarregarComEstado(string? caminho = null)
    {
        caminho ??= CaminhoPadrao();
        try
        {
            if (!File.Exists(caminho)) return (new PreferenciaVisual(), EstadoDoArquivo.Ausente);
            var p = JsonSerializer.Deserialize<PreferenciaVisual>(File.ReadAllText(caminho));
            return p is null ? (new PreferenciaVisual(), EstadoDoArquivo.Corrompido) : (p, EstadoDoArquivo.Lido);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return (new PreferenciaVisual(), EstadoDoArquivo.Corrompido);
        }
    }

    /// <summary>
    /// Atalho para <see cref="CarregarComEstado"/> que devolve só a preferência.
    /// </summary>
    public static PreferenciaVisual Carregar(string? caminho = null) => CarregarComEstado(caminho).Preferencia;

    public void Gravar(string? caminho = null)
    {
        caminho ??= CaminhoPadrao();
        var dir = Path.GetDirectoryName(caminho);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var novo = caminho + ".novo";
        File.WriteAllText(novo, JsonSerializer.Serialize(this, Opcoes));
        File.Move(novo, caminho, overwrite: true);
    }

    private static readonly JsonSerializerOptions Opcoes = new() { WriteIndented = true };
}
