using System.Text.Json.Serialization;

namespace LorsaNex.Explorar;

[JsonSerializable(typeof(string[]))]
internal sealed partial class CursorJson : JsonSerializerContext
{
}
