namespace Valvotra.Core.Visual;

// O pedido de miniatura de um item com arquivo atrás.
public readonly record struct PedidoDeMiniatura(string RowKey, string FolderId, string CaminhoRelativo);

// O JPEG da miniatura e o tamanho do quadro dentro dele.
public sealed record MiniaturaJpeg(byte[] Jpeg, int Largura, int Altura);

// O porquê de a miniatura remota não ter saído:
//   FormatoNaoSuportado — a primeira codificação não entregou nada.
//   GrandeDemais — nem o menor degrau cabe no teto de bytes.
//   Invalida — o quadro não tem forma válida, o JPEG não se deixa
//     sanitizar, ou uma codificação depois da primeira falhou.
//   NaoDecodificavel — o decodificador não sabe fazer miniatura JPEG.
public enum FalhaDaMiniaturaRemota
{
    Nenhuma,
    FormatoNaoSuportado,
    GrandeDemais,
    Invalida,
    NaoDecodificavel,
}

public static class TamanhosDeMiniatura
{
    public const int Cartao = 44;
    public const int Pedido = 96;
    public const int Maximo = 512;
    public const int TetoDeBytes = 32768;

    public static int Normalizar(int lado)
        => lado > 0 ? Math.Min(lado, Maximo) : Pedido;
}

/// <summary>
/// O pedido de miniatura em forma textual: a chave da linha, a pasta
/// autorizada e o caminho relativo dentro dela.
/// </summary>
public sealed record PedidoDeMiniaturaTextual(
    string RowKey,
    string FolderId,
    string CaminhoRelativo);

// A produção da miniatura remota: desce em degraus de qualidade e lado até
// o JPEG, já sem metadados, caber no teto de bytes.
public static class MiniaturaRemota
{
    public const int LadoPadrao = 256;
    public const int LadoMaximoNoFio = 512;
    public const double Qualidade = 0.65;
    // A qualidade dos degraus de descida.
    public const double QualidadeMinima = 0.4;
    // O teto de bytes da miniatura sanitizada.
    public const int TetoDeBytes = 51_200;
    // O código do formato JPEG na resposta.
    public const byte FormatoJpeg = 1;
    // A versão do sanitizador; entra na variante da miniatura.
    public const byte VersaoDeSanitizacao = 1;

    // A variante de toda miniatura daqui: lado, formato e versão do
    // sanitizador.
    public const string Variante = "256|jpeg|1";

    /// <summary>
    /// A descida da miniatura remota com a codificação plugada: em qualidade
    /// padrão, na qualidade mínima, a três quartos e à metade do lado, parando
    /// no primeiro JPEG cuja reescrita sem metadados cabe no teto. Degraus
    /// depois do primeiro com lado menor que 16 px não são tentados.
    /// </summary>
    /// <param name="ladoPedido">
    /// O lado pedido; limitado ao intervalo de 1 a <see cref="LadoPadrao"/>.
    /// </param>
    /// <param name="codificar">
    /// A codificação plugada de fora: recebe o lado e a qualidade do degrau e
    /// entrega o JPEG do quadro pronto, ou <c>null</c> quando nada codificou.
    /// </param>
    /// <returns>O JPEG sanitizado e o tamanho do quadro, ou <c>null</c> e o
    /// motivo da falha.</returns>
    public static (MiniaturaJpeg? Miniatura, FalhaDaMiniaturaRemota Falha)
        Produzir(Func<int, double, MiniaturaJpeg?> codificar, int ladoPedido,
            System.Threading.CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(codificar);
        var lado = Math.Clamp(ladoPedido, 1, LadoPadrao);
        var degraus = new[]
        {
            (lado, Qualidade),
            (lado, QualidadeMinima),
            ((lado * 3) / 4, QualidadeMinima),
            (lado / 2, QualidadeMinima),
        };
        var primeiro = true;
        foreach (var (lado2, qualidade) in degraus)
        {
            if (!primeiro && lado2 < 16)
            {
                break;
            }

            token.ThrowIfCancellationRequested();
            var m1 = codificar(lado2, qualidade);
            if (m1 is null)
            {
                // Se nem a primeira codificação saiu, o formato não é
                // suportado; depois dela, a imagem é inválida.
                return (null, primeiro
                    ? FalhaDaMiniaturaRemota.FormatoNaoSuportado
                    : FalhaDaMiniaturaRemota.Invalida);
            }

            primeiro = false;
            if (m1.Largura < 1 || m1.Altura < 1 || Math.Max(m1.Largura, m1.Altura) > lado2)
            {
                return (null, FalhaDaMiniaturaRemota.Invalida);
            }

            // A última barreira, que vale para qualquer codificação.
            var limpa = SanitizadorDeJpeg.Sanitizar(m1.Jpeg);
            if (limpa is null)
            {
                return (null, FalhaDaMiniaturaRemota.Invalida);
            }

            if (limpa.Length <= TetoDeBytes)
            {
                return (new MiniaturaJpeg(limpa, m1.Largura, m1.Altura),
                    FalhaDaMiniaturaRemota.Nenhuma);
            }
        }

        return (null, FalhaDaMiniaturaRemota.GrandeDemais);
    }
}

/// <summary>
/// Reescreve um JPEG sem reencode, mantendo os segmentos que governam a
/// decodificação e descartando APP1 a APP15 (EXIF, ICC, XMP) e comentários.
/// </summary>
public static class SanitizadorDeJpeg
{
    private const byte Soi = 0xD8, Eoi = 0xD9, Sos = 0xDA, Com = 0xFE;

    private static bool Descartavel(byte m)
        => m is >= 0xE1 and <= 0xEF || m == Com; // APP1..APP15 e COM

    private static bool SemComprimento(byte m)
        => m is >= 0xD0 and <= 0xD7 or 0x01; // RST0..7 e TEM

    public static byte[]? Sanitizar(ReadOnlySpan<byte> jpeg)
    {
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != Soi)
        {
            return null;
        }

        using var o = new MemoryStream(jpeg.Length);
        o.WriteByte(0xFF);
        o.WriteByte(Soi);
        int i = 2;
        while (true)
        {
            // Todo marcador começa com 0xFF.
            if (i >= jpeg.Length || jpeg[i] != 0xFF)
            {
                return null;
            }

            // Um marcador é 0xFF seguido do código; 0xFF repetido é enchimento.
            while (i < jpeg.Length && jpeg[i] == 0xFF)
            {
                i++;
            }

            if (i >= jpeg.Length)
            {
                return null;
            }

            byte m = jpeg[i++];
            if (m == Eoi)
            {
                o.WriteByte(0xFF);
                o.WriteByte(Eoi);
                return o.ToArray();
            }

            if (m == 0x00 || m == 0xD8)
            {
                return null; // 0xFF00 não é marcador; segundo SOI é lixo
            }

            if (SemComprimento(m))
            {
                o.WriteByte(0xFF);
                o.WriteByte(m);
                continue;
            }

            if (i + 2 > jpeg.Length)
            {
                return null;
            }

            int len = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(jpeg.Slice(i));
            if (len < 2 || i + len > jpeg.Length)
            {
                return null;
            }

            if (!Descartavel(m))
            {
                o.WriteByte(0xFF);
                o.WriteByte(m);
                o.Write(jpeg.Slice(i, len));
            }

            i += len;
            if (m == Sos)
            {
                // Copia do início da scan até o próximo marcador que não seja
                // enchimento nem RST; 0xFF00 é byte de entropia, não fronteira.
                int start = i;
                while (true)
                {
                    if (i + 1 >= jpeg.Length)
                    {
                        return null;
                    }

                    byte d1 = jpeg[i + 1];
                    if (jpeg[i] == 0xFF && d1 != 0x00 && d1 != 0xFF && d1 is not (>= 0xD0 and <= 0xD7))
                    {
                        break;
                    }

                    i++;
                }

                o.Write(jpeg.Slice(start, i - start));
            }
        }
    }

    /// <summary>
    /// Os marcadores do JPEG, na ordem em que aparecem. Serve para
    /// conferir o trabalho do sanitizador.
    /// </summary>
    public static IReadOnlyList<byte> Marcadores(ReadOnlySpan<byte> jpeg)
    {
        var lista = new List<byte>();
        if (jpeg.Length < 2 || jpeg[0] != 0xFF || jpeg[1] != Soi)
        {
            return lista;
        }

        lista.Add(Soi);
        int i = 2;
        while (i < jpeg.Length && jpeg[i] == 0xFF)
        {
            while (i < jpeg.Length && jpeg[i] == 0xFF)
            {
                i++;
            }

            if (i >= jpeg.Length)
            {
                break;
            }

            byte m = jpeg[i++];
            lista.Add(m);
            if (m == Eoi)
            {
                break;
            }

            if (SemComprimento(m))
            {
                continue;
            }

            if (i + 2 > jpeg.Length)
            {
                break;
            }

            int len = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(jpeg.Slice(i));
            if (len < 2)
            {
                break;
            }

            i += len;
            if (m == Sos)
            {
                while (i + 1 < jpeg.Length)
                {
                    if (jpeg[i] == 0xFF && jpeg[i + 1] != 0x00 && jpeg[i + 1] != 0xFF
                        && jpeg[i + 1] is not (>= 0xD0 and <= 0xD7))
                    {
                        break;
                    }

                    i++;
                }
            }
        }

        return lista;
    }

    public static bool TemMetadados(ReadOnlySpan<byte> jpeg)
        => Marcadores(jpeg).Any(Descartavel);
}
