namespace LorsaNex.Par;

/// <summary>De onde vem a configuração ICE (servidores STUN/TURN) de uma negociação de par.</summary>
internal interface IIceConfigProvider
{
    Task<ConfiguracaoIce> ObterAsync(CancellationToken cancelar);
}
