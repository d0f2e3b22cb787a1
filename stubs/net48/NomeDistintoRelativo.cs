// Só no build net48 (a janela no Mono): X500DistinguishedName.EnumerateRelativeDistinguishedNames e
// X500RelativeDistinguishedName são do .NET 7+. Aqui o nome em DER é lido pelo BouncyCastle (X509Name), um par
// OID/valor por componente, na ordem do certificado.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

internal sealed class NomeDistintoRelativo
{
    private readonly Oid _tipo;
    private readonly string _valor;

    internal NomeDistintoRelativo(string oid, string valor)
    {
        _tipo = new Oid(oid);
        _valor = valor;
    }

    public Oid GetSingleElementType() => _tipo;

    public string GetSingleElementValue() => _valor;
}

internal static class NomesDistintosNoNet48
{
    extension(X500DistinguishedName nome)
    {
        public IEnumerable<NomeDistintoRelativo> EnumerateRelativeDistinguishedNames()
        {
            var lido = X509Name.GetInstance(Asn1Object.FromByteArray(nome.RawData));
            var oids = lido.GetOidList();
            var valores = lido.GetValueList();
            for (var i = 0; i < oids.Count; i++)
            {
                yield return new NomeDistintoRelativo(oids[i].Id, valores[i]);
            }
        }
    }
}
