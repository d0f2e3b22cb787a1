using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Valvotra.Autorizacao;

/// <summary>
/// Identidade do pedido de entrada. Aqui se resolve o <c>req-{hash}</c> —
/// ninguém monta esse id fora daqui.
/// </summary>
public static class IdDoPedido
{
    /// <summary>
    /// Domínio da derivação do id. O nome permanece por
    /// estabilidade da derivação.
    /// </summary>
    public const string Dominio = "valvotra-pedido-v1";
    public const string Prefixo = "req-";
    public const string DominioApresentado = "valvotra-pedido-apresentado-v1";

    /// <summary>Alternativo gerado quando a colisão ocorre (raro).</summary>
    public static string Alternativo() => Prefixo + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Ordinal string equality, so ids that differ only in case do not collide.
    /// </summary>
    public static bool Colide(IEnumerable<SolicitacaoDeEntrada> pedidos, string requestId)
        => pedidos.Any(p => p.RequestId == requestId);

    /// <summary>
    /// Codificação canônica do que o id representa: domínio, conta,
    /// valvotra_id, a ÉPOCA e as CHAVES PÚBLICAS do cartão, cada texto com
    /// comprimento big-endian. COM a época e as chaves, "o mesmo cartão" é
    /// exatamente "o mesmo id" — e cartão novo do mesmo aparelho tem id novo
    /// em qualquer conta.
    /// </summary>
    public static byte[] Canonico(string contaId, CartaoDoAparelho c)
        => Canonico(contaId, c, Dominio);

    /// <summary>Canônico sob um domínio explícito (versionado).</summary>
    public static byte[] Canonico(string contaId, CartaoDoAparelho c, string dominio)
    {
        // Each text field is written as a 4-byte big-endian byte count followed by its UTF-8
        // bytes. Field boundaries therefore cannot shift: "ab"+"c" and "a"+"bc" encode
        // differently. A 3-byte text becomes 00 00 00 03 and then its 3 bytes.
        var saida = new List<byte>();
        void Texto(string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);
            byte[] ln = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(ln, (uint)b.Length);
            saida.AddRange(ln); saida.AddRange(b);
        }
        Texto(dominio);
        Texto(contaId);
        Texto(c.ValvotraId);
        byte[] ep = new byte[4];
        // The epoch is a fixed 4 bytes with no length prefix. Epoch 1 is written as 00 00 00 01.
        BinaryPrimitives.WriteUInt32BigEndian(ep, c.Epoca);
        saida.AddRange(ep);
        Texto(c.PkAcordo);
        Texto(c.PkAssinatura);
        return saida.ToArray();
    }

    /// <summary>
    /// Id do pedido para o cartão: o prefixo e os 32 primeiros dígitos hex
    /// do SHA-256 da forma canônica.
    /// </summary>
    public static string DoCartao(string contaId, CartaoDoAparelho c)
        => DoCartao(contaId, c, Dominio);

    /// <summary>Forma DISPLAY do pedido aprovável, distinta do binding autoassinado.</summary>
    public static string Apresentado(string contaId, CartaoDoAparelho c)
        => DoCartao(contaId, c, DominioApresentado);

    /// <summary>Chave de equivalência entre pedidos (2026-07-08).</summary>
    public static string Equivalencia(SolicitacaoDeEntrada p)
    {
        ReadOnlySpan<string> partes =
        [
            p.ContaId,
            p.Cartao.ValvotraId,
            p.Cartao.Epoca.ToString(System.Globalization.CultureInfo.InvariantCulture),
            p.Cartao.PkAcordo,
            p.Cartao.PkAssinatura
        ];
        // The parts are joined with U+0000. The epoch uses the invariant culture so the key is the
        // same under any locale.
        return string.Join((char)0, partes);
    }

    private static string DoCartao(string contaId, CartaoDoAparelho c, string dominio)
    {
        byte[] canonico = Canonico(contaId, c, dominio);
        // 32 hex digits are the first 16 of the 32 hash bytes. The id is always "req-" plus 32
        // lowercase hex characters, 36 characters in all.
        return Prefixo + Convert.ToHexStringLower(SHA256.HashData(canonico))[..32];
    }

    /// <summary>
    /// O pedido publicado para este cartão: o mais
    /// antigo da conta com o mesmo cartão, cuja AUTOASSINATURA confere
    /// integralmente.
    /// </summary>
    public static SolicitacaoDeEntrada? EquivalenteValido(
        IEnumerable<SolicitacaoDeEntrada> pedidos, string contaId, CartaoDoAparelho cartao)
        => pedidos
            .Where(p => p.ContaId == contaId && p.Cartao == cartao && p.AutoassinaturaConfere())
            .OrderBy(p => p.EmitidoEm).ThenBy(p => p.RequestId, StringComparer.Ordinal)
            .FirstOrDefault();
}
