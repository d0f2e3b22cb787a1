/*
 * Maps key ids to the Ed25519 public keys that manifest envelopes may be signed with; DoApp is the
 * default set and holds a single key parsed from hex.
 */
namespace Valvotra.Core.Visual;

/// <summary>Chaves públicas Ed25519 aceitas para os manifestos, por key_id.</summary>
public sealed class ChaveiroDeModelos
{
    /// <summary>
    /// Must decode to exactly 32 bytes, or the verifier reports the key as unknown.
    /// </summary>
    public const string ChaveDeDesenvolvimentoHex = "a1dd5c953027863b780df21670c23659deef9c3443332c2fd496dd68f18668f7";

    public IReadOnlyDictionary<string, byte[]> Chaves { get; }

    public ChaveiroDeModelos(IReadOnlyDictionary<string, byte[]> chaves)
    {
        Chaves = chaves;
    }

    public static ChaveiroDeModelos DoApp { get; } = new(new Dictionary<string, byte[]>
    {
        ["dev-stage3-2026-09"] = Convert.FromHexString(ChaveDeDesenvolvimentoHex),
    });
}
