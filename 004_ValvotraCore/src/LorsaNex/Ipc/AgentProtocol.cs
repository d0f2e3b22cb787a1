/*
 * Frames JSON messages one per line over a stream. WriteMessage serializes with the given type
 * info, appends an LF byte and flushes. ReadMessage collects bytes up to LF and deserializes them.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace LorsaNex.Ipc;

// Protocolo do canal local: JSON por linha (LF).
internal static class AgentProtocol
{
    // Mantem tamanho maximo de mensagem para evitar DoS por memoria.
    internal const int MaxLineBytes = 6 * 1024 * 1024;

    internal static void WriteMessage<T>(Stream stream, T message, JsonTypeInfo<T> typeInfo)
    {
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(message, typeInfo);
        stream.Write(body);
        stream.WriteByte(0x0A);
        stream.Flush();
    }

    internal static T? ReadMessage<T>(Stream stream, JsonTypeInfo<T> typeInfo) where T : class
    {
        using MemoryStream buffer = new(256);

        while (true)
        {
            int value = stream.ReadByte();
            // End of stream before any byte is a clean close and yields null. End of stream
            // partway through a line throws.
            if (value < 0) return buffer.Length == 0 ? null : throw new IOException("Mensagem interrompida no meio.");
            if (value == 0x0A) break;
            // The check runs before appending, so a line may hold exactly MaxLineBytes bytes, and
            // one more byte throws.
            if (buffer.Length >= MaxLineBytes) throw new IOException($"Mensagem maior que o limite de {MaxLineBytes} bytes.");
            buffer.WriteByte((byte)value);
        }

        return JsonSerializer.Deserialize(buffer.ToArray(), typeInfo);
    }
}
