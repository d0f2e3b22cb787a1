using LorsaNex.Par;

namespace LorsaNex.Ipc;

/// <summary>
/// Trata os acionamentos de um resultado remoto. Acionamentos repetidos dentro da janela
/// (500 ms por padrão) são descartados. Os demais seguem o estado do download da origem:
/// abrir a cópia local, avisar que a transferência está em andamento ou iniciar o download.
///
/// O relógio, o estado e a janela são injetados, e cada decisão vai para o diário.
/// </summary>
internal sealed class AcionadorDoResultadoRemoto
{
    internal static readonly TimeSpan JanelaPadrao = TimeSpan.FromMilliseconds(500);

    private readonly Func<string, DownloadNaJanela> _estado;
    private readonly Func<string, bool> _podeAbrir;
    private readonly Action<string>? _diario;
    private readonly GuardaDoAcionamento _guarda;

    internal AcionadorDoResultadoRemoto(
        Func<string, DownloadNaJanela> estado,
        Func<string, bool> podeAbrir,
        Action<string>? diario = null,
        TimeSpan? janela = null,
        Func<DateTimeOffset>? agora = null)
    {
        _estado = estado;
        _podeAbrir = podeAbrir;
        _diario = diario;
        _guarda = new GuardaDoAcionamento(janela ?? JanelaPadrao, agora);
    }

    /// <summary>
    /// Trata um acionamento: dentro da janela, descartado como gesto repetido; fora dela,
    /// decide pelo estado do download da chave se abre a cópia local, avisa que a
    /// transferência já está em andamento ou inicia o download. O diagnóstico nomeia a decisão.
    /// </summary>
    internal AcaoDoAcionamento Acionar(
        string chave,
        string valvotraId,
        string origem,
        Action baixar,
        Action abrir,
        Action jaEmAndamento)
    {
        if (!_guarda.Permitir(chave))
        {
            _diario?.Invoke(LorsaNex.Par.DiagnosticoDaJanela.Download(valvotraId, origem, "gesto-repetido"));
            return AcaoDoAcionamento.GestoRepetido;
        }

        var acao = AcionamentoDoResultadoRemoto.Decidir(_estado(chave), _podeAbrir);
        switch (acao)
        {
            case AcaoDoAcionamento.Abrir:
                _diario?.Invoke(LorsaNex.Par.DiagnosticoDaJanela.Download(valvotraId, origem, "abrir-copia-local"));
                abrir();
                break;
            case AcaoDoAcionamento.JaEmAndamento:
                _diario?.Invoke(LorsaNex.Par.DiagnosticoDaJanela.Download(valvotraId, origem, "transferencia-em-andamento"));
                jaEmAndamento();
                break;
            default:
                _diario?.Invoke(LorsaNex.Par.DiagnosticoDaJanela.Download(valvotraId, origem, "download-iniciado"));
                baixar();
                break;
        }

        return acao;
    }
}
