namespace LorsaNex.Par;

/// <summary>Os canais de dados de uma conexão de par (um canal WebRTC cada).</summary>
internal enum CanalDoPar
{
    Arquivo,
    Catalogo,
    Busca,
    Controle,
    ControleDaLinha,
    Miniatura,
}
