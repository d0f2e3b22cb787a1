using System.Globalization;

namespace Valvotra.Core.Apresentacao;

/// <summary>
/// Acende o aviso do ícone quando a quantia de envios recebidos sobe; subidas próximas no tempo
/// viram um só aviso com a quantidade somada.
/// </summary>
internal sealed class AvisoDeRecebimentos
{
    /// <summary>Arquivos que chegam em sequência dentro deste intervalo viram um aviso só.</summary>
    internal static readonly TimeSpan JanelaDeAgrupamento = TimeSpan.FromSeconds(5);

    private int? _base;
    private int _noGrupo;
    private DateTime _inicioDoGrupo = DateTime.MinValue;

    /// <summary>
    /// O texto do aviso quando a quantia sobe, ou null. A primeira leitura e qualquer baixa só
    /// passam a valer como base, sem aviso.
    /// </summary>
    /// <param name="contador">A quantia do agente (null quando não respondeu).</param>
    /// <param name="ultimoRemetente">O aparelho do envio mais novo, para o texto do aviso.</param>
    internal string? Observar(int? contador, string? ultimoRemetente, DateTime agora) {
        if (contador is not int agora_) {
            return null;
        }

        // A drop in the count only moves the base down, so the next rise is measured from the
        // lower value and the difference is never negative.
        if (_base is not int anterior || agora_ < anterior) {
            _base = agora_;
            return null;
        }

        if (agora_ == anterior) {
            return null;
        }

        int cresceu = agora_ - anterior;
        _base = agora_;
        // The window counts from the group's first rise, not the latest: rises at 0s, 4s and 6s
        // give 6s a new group. The MinValue start makes the first rise always open a group.
        if (agora - _inicioDoGrupo <= JanelaDeAgrupamento) {
            _noGrupo += cresceu;
        } else {
            _noGrupo = cresceu;
            _inicioDoGrupo = agora;
        }

        return Texto(_noGrupo, ultimoRemetente);
    }

    internal static string Texto(int quantos, string? remetente) => quantos > 1
        ? quantos.ToString(CultureInfo.InvariantCulture) + " arquivos recebidos"
        : "Arquivo recebido de " + (string.IsNullOrWhiteSpace(remetente) ? "outro aparelho" : remetente);
}
