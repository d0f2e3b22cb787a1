namespace LorsaNex.Conta
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = false, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LorsaNex.Conta.DiretorioLembrado))]
    internal sealed partial class CacheDeAparelhosJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
