namespace LorsaNex.Catalogo
{
    [System.Text.Json.Serialization.JsonSerializable(typeof(global::LorsaNex.Catalogo.PedidoDeCatalogo))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(global::LorsaNex.Catalogo.RespostaDeCatalogo))]
    internal sealed partial class CatalogoNoFioJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
