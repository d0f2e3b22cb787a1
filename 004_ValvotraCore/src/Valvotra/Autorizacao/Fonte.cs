namespace Valvotra.Autorizacao;

/// <summary>🔒 A fonte de <see cref="AvaliadorP3"/>: as peças de uma sessão
/// LOCAL e LOGADA, numa fronteira única.
/// </summary>
public interface IFonteDaAvaliacao
{
    /// <summary>🔒 O dono da SESSÃO.</summary>
    string UserIdDaSessao { get; }
    /// <summary>🔒 O dono gravado na CONFIGURAÇÃO LOCAL.</summary>
    string UserIdDaConfiguracao { get; }
    Task<bool?> MarcaAtivaAsync(CancellationToken t);
    Task<IReadOnlyList<(string JsonCanonicoP3000, string AssinaturaAut)>> DeclaracoesAsync(CancellationToken t);
#if NETFRAMEWORK
    // net48 (Mono): sem corpo em membro de interface; nenhuma fonte é compilada para net48.
    Task<string?> DigitalDosPedidosAsync(CancellationToken t);
#else
    Task<string?> DigitalDosPedidosAsync(CancellationToken t)
        => Task.FromResult<string?>(null);
#endif
}
