using LorsaNex.Par;
using LorsaNex.Relay;

namespace LorsaNex.Ipc;

/// <summary>
/// O estado do download da abertura, como a janela o mostra: o texto e a barra andam juntos. Depois de pronto o
/// arquivo já está aqui, aberto com o aplicativo normal.
/// </summary>
internal sealed record DownloadNaJanela
{
    internal const string OrigemOffline = "origem_offline";

    public DownloadNaJanela(string Estado, long Recebidos = 0, long Totais = 0, string? TransferId = null, string? CaminhoFinal = null, string? Motivo = null, long DecorridoMs = 0, long BytesPorSegundo = 0, CaminhoDoPar Caminho = CaminhoDoPar.Negociando)
    {
        this.Estado = Estado;
        this.Recebidos = Recebidos;
        this.Totais = Totais;
        this.TransferId = TransferId;
        this.CaminhoFinal = CaminhoFinal;
        this.Motivo = Motivo;
        this.DecorridoMs = DecorridoMs;
        this.BytesPorSegundo = BytesPorSegundo;
        this.Caminho = Caminho;
    }

    /// <summary>
    /// O estado do download recebido — uma string do par: `Estado` nunca foi uma enumeração, é o rótulo que chega
    /// do par.
    /// </summary>
    public string Estado { get; init; }

    public long Recebidos { get; init; }

    public long Totais { get; init; }

    public string? TransferId { get; init; }

    public string? CaminhoFinal { get; init; }

    public string? Motivo { get; init; }

    /// <summary>O tempo da resposta do par, em milissegundos.</summary>
    public long DecorridoMs { get; init; }

    /// <summary>A vazão da resposta do par, em bytes por segundo.</summary>
    public long BytesPorSegundo { get; init; }

    /// <summary>O caminho de passagem do arquivo, como o par o informou.</summary>
    public CaminhoDoPar Caminho { get; init; }

    /// <remarks>
    /// Os estados em que o download ainda se move. Nunca como enumeração, é string do par.
    /// </remarks>
    internal bool EmAndamento => Estado is "solicitando" or "transferindo" or "baixando-do-icloud";

    internal bool Concluido => Estado == "recebido";

    /// <summary>A foto está no iCloud do outro aparelho.</summary>
    internal bool NoICloud => Estado == "so-na-nuvem";

    internal bool BaixandoDaNuvem => Estado == "baixando-do-icloud";

    internal bool PermiteNovaTentativa => Estado is "falhou" or "cancelado" or "so-na-nuvem" or OrigemOffline;

    /// <summary>
    /// O texto para quando o aparelho que tinha o arquivo saiu do ar antes da passagem.
    /// </summary>
    internal static string TextoOrigemOffline(string nomeDoAparelho)
    {
        return nomeDoAparelho + " está offline. O arquivo pode ser baixado quando ele estiver online.";
    }

    internal int? Percentual => Totais > 0 ? (int)Math.Min(100, Recebidos * 100 / Totais) : null;

    internal string? Velocidade => BytesPorSegundo > 0 ? MedidaDaVelocidade.EmVelocidade(BytesPorSegundo) : null;

    internal string? Tamanho => Totais > 0 ? MedidaDaVelocidade.EmBytes(Totais) : null;

    internal string? Duracao =>
        DecorridoMs > 0 ? MedidaDaVelocidade.EmTempo(TimeSpan.FromMilliseconds(DecorridoMs)) : null;

    /// <summary>O sinal do caminho por que o arquivo passou, vindo do par.</summary>
    internal string? Sinal => ClassificacaoDoCaminho.Sinal(Caminho);

    internal string? ExplicacaoDoSinal => ClassificacaoDoCaminho.Explicacao(Caminho);

    /// <summary>
    /// A medida do que chegou ou está chegando, numa linha só: o tamanho e a velocidade, o que houver. Nada quando
    /// não chega medido: nunca um zero que não existiu.
    /// </summary>
    internal string? Medida()
    {
        string?[] sobra = [Tamanho, Velocidade];
        string[] ditos = sobra.Where(p => p is not null).Cast<string>().ToArray();

        return ditos.Length > 0 ? string.Join(" · ", ditos) : null;
    }

    /// <summary>
    /// O texto do cartão para _agora_. Andamento soma percentual e medida na mesma linha; recebido, medida e
    /// duração; e o que faltou ao par vira frase curta.
    /// </summary>
    internal string ParaATela()
    {
        return Estado switch
        {
            "solicitando" => "Pedindo o arquivo…",
            "transferindo" => Percentual is { } pct ? Junta($"Baixando… {pct}%", Medida()) : Junta("Baixando…", Medida()),
            "recebido" => Junta("Recebido", Medida(), Duracao),
            "cancelado" => "Cancelado",
            "so-na-nuvem" => "☁ No iCloud",
            "baixando-do-icloud" => "☁ Baixando do iCloud…",
            OrigemOffline => Motivo ?? "Offline",
            _ => Motivo is { Length: > 0 } motivo ? $"Não veio: {motivo}" : "Não veio."
        };
    }

    /// <summary>O texto do cartão do detalhe: o mesmo da tela.</summary>
    internal string ParaOCartao()
    {
        return ParaATela();
    }

    private static string Junta(string cabeca, params string?[] resto)
    {
        string[] presentes = resto.Where(p => !string.IsNullOrEmpty(p)).ToArray();

        return presentes.Length == 0 ? cabeca : $"{cabeca} · {string.Join(" · ", presentes)}";
    }

    /// <summary>
    /// A frase que aparece sobre a mensagem enquanto a foto está no iCloud ou está sendo baixada de lá, ou nada nos
    /// outros estados. O texto mora aqui, não em cada linha da tela.
    /// </summary>
    internal string? Recado => Estado switch
    {
        "so-na-nuvem" => $"{ConviteDoICloud.Pergunta}",
        "baixando-do-icloud" => "Baixando a foto do iCloud no aparelho de origem…",
        _ => null
    };

    /// <summary>O estado da janela a partir do que o agente mandou.</summary>
    internal static DownloadNaJanela De(AgentDownloadPayload p)
    {
        return new DownloadNaJanela(p.Estado, p.Recebidos, p.Totais, p.TransferId, p.CaminhoFinal, p.Motivo, p.DecorridoMs, p.BytesPorSegundo, ClassificacaoDoCaminho.DoRotulo(p.Caminho));
    }

    public void Deconstruct(out string Estado, out long Recebidos, out long Totais, out string? TransferId, out string? CaminhoFinal, out string? Motivo, out long DecorridoMs, out long BytesPorSegundo, out CaminhoDoPar Caminho)
    {
        Estado = this.Estado;
        Recebidos = this.Recebidos;
        Totais = this.Totais;
        TransferId = this.TransferId;
        CaminhoFinal = this.CaminhoFinal;
        Motivo = this.Motivo;
        DecorridoMs = this.DecorridoMs;
        BytesPorSegundo = this.BytesPorSegundo;
        Caminho = this.Caminho;
    }
}
