namespace LorsaNex.Par;

/// <summary>O nome de cada canal do par, como vai no rótulo do canal de dados e nos registros.</summary>
internal static class NomesDeCanal
{
    internal static string De(CanalDoPar canal) => canal switch
    {
        CanalDoPar.Arquivo => "valvotra-arquivo",
        CanalDoPar.Catalogo => "valvotra-catalogo",
        CanalDoPar.Busca => "valvotra-busca",
        CanalDoPar.Controle => "valvotra-controle",
        CanalDoPar.ControleDaLinha => "valvotra-controle-da-linha",
        CanalDoPar.Miniatura => "valvotra-miniatura",
        _ => canal.ToString(),
    };
}
