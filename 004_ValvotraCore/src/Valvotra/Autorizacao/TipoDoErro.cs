namespace Valvotra.Autorizacao;

/// <summary>O nome curto de uma falha para o diário: o tipo, nunca a mensagem crua.</summary>
public static class TipoDoErro
{
    public static string Nomear(Exception? e) => e is null ? "nenhum" : e.GetType().Name;
}
