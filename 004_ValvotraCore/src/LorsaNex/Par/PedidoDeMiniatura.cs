namespace LorsaNex.Par;

/// <summary>O pedido de miniatura que chega de um par: o item, a assinatura que ele conhece, o lado máximo, o formato e a versão.</summary>
internal readonly record struct PedidoDeMiniatura(string RowKey, string? Assinatura, int LadoMax, byte Formato, byte Versao);
