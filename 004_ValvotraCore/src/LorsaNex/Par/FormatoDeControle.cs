namespace LorsaNex.Par;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Onde estão o nonce e o cifrado dentro de um quadro de controle lido.
///
/// Corpo: <c>Magic(2) | Versao(1) | Tipo(1) | Sid(16) | NonceLen(1) | Nonce | Cifrado</c>.
/// O magic é b"VC".
/// </summary>
internal readonly record struct QuadroDeControle(
    TipoDeControle Tipo,
    Guid Sid,
    int NonceInicio,
    int NonceTamanho,
    int CifradoInicio,
    int CifradoTamanho);

internal static class FormatoDeControle
{
    /// <summary>b"VC".</summary>
    internal const byte Magic0 = 0x56;
    internal const byte Magic1 = 0x43;

    internal const byte Versao = 1;

    /// <summary>Tamanho máximo de um quadro, do cabeçalho até o fim do cifrado.</summary>
    internal const int QuadroMax = 65_536;

    /// <summary>O cabeçalho que diz onde o que importa começa.</summary>
    internal const int Cabecalho = 21;

    /// <summary>Monta o quadro; <c>null</c> se o nonce não couber em um byte ou o quadro passar de <see cref="QuadroMax"/>.</summary>
    internal static byte[]? Escrever(TipoDeControle tipo, Guid sid,
        ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> cifrado)
    {
        if (nonce.Length is < 1 or > byte.MaxValue) return null;
        var tamanho = Cabecalho + nonce.Length + cifrado.Length;
        if (tamanho > QuadroMax) return null;
        var quadro = new byte[tamanho];

        quadro[0] = Magic0;
        quadro[1] = Magic1;
        quadro[2] = Versao;
        quadro[3] = (byte) tipo;
        sid.TryWriteBytes(quadro.AsSpan(4, 16), bigEndian: true, out _);
        quadro[20] = (byte) nonce.Length;
        nonce.CopyTo(quadro.AsSpan(Cabecalho, nonce.Length));
        cifrado.CopyTo(quadro.AsSpan(Cabecalho + nonce.Length, cifrado.Length));
        return quadro;
    }

    /// <summary>
    /// Lê o que é dado público e diz onde o que importa está, sem carregar a chave
    /// nem decifrar nada.
    /// </summary>
    internal static ErroDeQuadroDeControle Ler(ReadOnlySpan<byte> q,
        out QuadroDeControle lido)
    {
        lido = default;

        if (q.Length > QuadroMax) return ErroDeQuadroDeControle.LongoDemais;
        if (q.Length < Cabecalho) return ErroDeQuadroDeControle.CurtoDemais;
        if (q[0] != Magic0 || q[1] != Magic1) return ErroDeQuadroDeControle.MagicInvalido;
        if (q[2] != Versao) return ErroDeQuadroDeControle.VersaoInvalida;

        if (!Enum.IsDefined(typeof(TipoDeControle), q[3]))
            return ErroDeQuadroDeControle.TipoDesconhecido;

        var nonce = q[20];
        if (nonce == 0 || q.Length < Cabecalho + nonce)
            return ErroDeQuadroDeControle.TamanhoIncoerente;

        lido = new QuadroDeControle(
            (TipoDeControle) q[3],
#if NETFRAMEWORK
            Guid.DeBytesBigEndian(q.Slice(4, 16)),
#else
            new Guid(q.Slice(4, 16), bigEndian: true),
#endif
            Cabecalho,
            nonce,
            Cabecalho + nonce,
            q.Length - Cabecalho - nonce);
        return ErroDeQuadroDeControle.Nenhum;
    }
}

/// <summary>
/// Os dados autenticados dos envelopes de negociação e de controle do par: quem
/// manda, para quem, o <c>sid</c> e o <c>tipo</c>.
/// </summary>
internal static class DadoAutenticadoDoPar
{
    internal static byte[] Negociacao(string de, string para, string sid, string tipo)
        => Encoding.UTF8.GetBytes($"valvotra:par:negociacao:v1|{IdDoFio.Canonico(de)}|{IdDoFio.Canonico(para)}|{sid}|{tipo}");

    internal static byte[] Controle(string de, string para, string sid, byte tipo)
        => Encoding.UTF8.GetBytes($"valvotra:par:controle:v1|{IdDoFio.Canonico(de)}|{IdDoFio.Canonico(para)}|{sid}|{tipo}");
}

/// <summary>A forma canônica de um id, em minúsculas.</summary>
internal static class IdDoFio
{
    internal static string Canonico(string id) => id.ToLowerInvariant();
}

/// <summary>
/// O corpo do desafio v2, em ordem fixa:
/// <c>Magic("VR",2) | Versao(1) | Proposito(1) | Desafio(16)</c> = 20 bytes.
/// </summary>
internal static class CorpoDeControleV2
{
    internal const int Tamanho = 20;

    /// <summary>b"VR"; o do quadro de controle é b"VC".</summary>
    internal const byte Magic0 = (byte) 'V';
    internal const byte Magic1 = (byte) 'R';
    internal const byte Versao = 2;

    internal const int TamanhoDoDesafio = 16;

    /// <summary>Um desafio que não tenha 16 bytes não sai.</summary>
    internal static byte[]? Escrever(PropositoDoControleV2 proposito, ReadOnlySpan<byte> desafio)
    {
        if (desafio.Length != TamanhoDoDesafio) return null;

        var corpo = new byte[Tamanho];
        corpo[0] = Magic0;
        corpo[1] = Magic1;
        corpo[2] = Versao;
        corpo[3] = (byte) proposito;
        desafio.CopyTo(corpo.AsSpan(4));
        return corpo;
    }

    internal static bool Ler(ReadOnlySpan<byte> corpo, out PropositoDoControleV2 proposito, out byte[] desafio)
    {
        proposito = default;
        desafio = [];

        if (corpo.Length != Tamanho) return false;
        if (corpo[0] != Magic0 || corpo[1] != Magic1 || corpo[2] != Versao) return false;

        var porta = corpo[3];
        if (porta is not (1 or 2)) return false;

        proposito = (PropositoDoControleV2) porta;
        desafio = corpo[4..].ToArray();
        return true;
    }

    /// <summary>Desafio novo, de dezesseis bytes aleatórios.</summary>
    internal static byte[] NovoDesafio() => System.Security.Cryptography.RandomNumberGenerator.GetBytes(TamanhoDoDesafio);
}

/// <summary>
/// O dado autenticado do controle v2.  Segue <see cref="DadoAutenticadoDoPar"/> à
/// risca, com um tag próprio para não colidir com o v1.
/// </summary>
internal static class DadoAutenticadoDoParV2
{
    internal static byte[] Controle(string de, string para, string sid, byte tipo)
        => Encoding.UTF8.GetBytes($"valvotra:par:controle:v2|{IdDoFio.Canonico(de)}|{IdDoFio.Canonico(para)}|{sid}|{tipo}");
}

/// <summary>A versão de prontidão que um nó anuncia.</summary>
internal static class ProntidaoAnunciada
{
    /// <summary>A chave sob a qual a versão é anunciada.</summary>
    internal const string Chave = "par_prontidao";

    /// <summary>A versão que este código fala.</summary>
    internal const int VersaoAtual = 2;

    /// <summary>
    /// Se o valor anunciado indica a v2.  Só o tipo numérico conta: uma string "2"
    /// não vale.
    /// </summary>
    internal static bool SuportaV2(System.Text.Json.Nodes.JsonNode? valor)
    {
        if (valor is not System.Text.Json.Nodes.JsonValue valor_) return false;
        if (valor_.GetValueKind() is not System.Text.Json.JsonValueKind.Number) return false;

        return valor_.ToJsonString() is "2";
    }
}
