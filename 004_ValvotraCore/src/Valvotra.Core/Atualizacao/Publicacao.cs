using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Valvotra.Core.Atualizacao;

/// <summary>O que a assinatura de código do arquivo diz, lido pelo Windows.</summary>
/// <param name="Assinado">Há assinatura Authenticode.</param>
/// <param name="Valido">A assinatura confere com o conteúdo e a corrente fecha sem exceção.</param>
/// <param name="Editor">O campo <c>O=</c> do certificado; é o que <see cref="EditorEsperado.Editor" /> compara.</param>
/// <param name="Emissor">
///     O nome simples do emissor; é o que <see cref="EditorEsperado.Emissor" /> compara.
/// </param>
/// <param name="Detalhe">
///     O resultado em texto de diagnóstico.
/// </param>
public sealed record ResultadoDoAuthenticode(bool Assinado, bool Valido, string Editor, string Emissor, string Detalhe)
{
    /// <summary>A impressão digital do certificado; é o que <see cref="EditorEsperado.ImpressaoDigital" /> compara.</summary>
    public string ImpressaoDigital { get; init; } = "";
}

/// <summary>Conferência de assinatura, isolada atrás de uma interface para o teste não depender do Windows.</summary>
public interface IConferenciaDeAuthenticode
{
    /// <summary>O que a assinatura do arquivo diz. Fora do Windows, <see cref="ResultadoDoAuthenticode.Assinado" /> é <see langword="false"/>.</summary>
    ResultadoDoAuthenticode Conferir(string arquivo);
}

/// <summary>
///     O que o instalador tem de dizer sobre quem o fez para ser aceito.
/// </summary>
public sealed record EditorEsperado(string Editor, string Emissor, string ImpressaoDigital);

/// <summary>
///     O que decide se o instalador baixado é o que o Valvotra publicou, e por que não é quando não é.
/// </summary>
public static class PoliticaDeAutenticidade
{
    /// <summary>
    ///     O veredicto da conferência: <see langword="null"/> aceita, texto explica por que é recusado — e o texto é o que vira
    ///     relato, então ele aponta a causa.
    /// </summary>
    public static string? Avaliar(
        string canal, EditorEsperado? esperado, ResultadoDoAuthenticode r,
        bool assinaturaJaExigida = false)
    {
        // With no expected editor, a machine that already demands a signature refuses whatever r
        // says. Otherwise an unsigned installer passes, but one whose signature is present and
        // invalid does not.
        if (esperado is null)
        {
            // Sem editor esperado: vale a exigência já anunciada, e a conferência da assinatura quando há uma.
            if (assinaturaJaExigida)
            {
                return
                    "Este computador já exige instalador com assinatura de código; esta publicação não tem e não foi " +
                    "aceita.";
            }

            return r.Assinado && !r.Valido
                ? $"A assinatura de código do instalador não é válida ({r.Detalhe})."
                : null;
        }

        // The checks run in this order and the first failure is the reason returned. An unsigned
        // file is reported as unsigned, never as signed by the wrong editor.
        if (!r.Assinado)
        {
            return "O instalador não tem assinatura de código.";
        }

        if (!r.Valido)
        {
            return $"A assinatura de código do instalador não é válida ({r.Detalhe}).";
        }

        // Sensível a caixa, de propósito.
        if (!string.Equals(r.Editor, esperado.Editor, StringComparison.Ordinal))
        {
            return $"O instalador foi assinado por \"{r.Editor}\", e não por \"{esperado.Editor}\".";
        }

        if (!string.Equals(r.Emissor, esperado.Emissor, StringComparison.Ordinal))
        {
            return $"O certificado do instalador foi emitido por \"{r.Emissor}\", e não por \"{esperado.Emissor}\".";
        }

        // The thumbprint is hex and is compared ignoring case, so "ab12" and "AB12" match. Editor
        // and issuer must match exactly.
        if (!string.Equals(r.ImpressaoDigital, esperado.ImpressaoDigital, StringComparison.OrdinalIgnoreCase))
        {
            return $"O certificado do instalador tem a impressão digital \"{r.ImpressaoDigital}\", e não \"{esperado.ImpressaoDigital}\".";
        }

        return null;
    }
}

/// <summary>
///     Lê a assinatura Authenticode pelo <c>WinVerifyTrust</c>, na ação
///     <c>WINTRUST_ACTION_GENERIC_VERIFY_V2</c>.
/// </summary>
public sealed class AuthenticodeDoWindows : IConferenciaDeAuthenticode
{
    /// <summary>O valor do retorno para "arquivo sem assinatura": diferencia um instalador sem Authenticode de um com assinatura que não confere.</summary>
    private const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);

    /// <summary>
    /// The GUID of WINTRUST_ACTION_GENERIC_VERIFY_V2, the action that WinVerifyTrust is asked to
    /// run.
    /// </summary>
    private static readonly Guid AcaoGenericaV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    // Layout do WINTRUST_DATA da API do Windows.
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        /// <summary>
        /// Field order and sizes must match the native structure. nint keeps the pointer fields at
        /// the process's pointer width, 4 or 8 bytes.
        /// </summary>
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;        // WTD_UI_NONE
        public uint fdwRevocationChecks; // WTD_REVOKE_WHOLECHAIN: CRL/OCSP de toda a corrente
        public uint dwUnionChoice;     // WTD_CHOICE_FILE
        public nint pFile;
        public uint dwStateAction;     // WTD_STATEACTION_VERIFY
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    /// <summary>
    /// With Unicode and LPWStr, StructureToPtr copies the path into a native wide string, which
    /// DestroyStructure must later free.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid acao, ref WINTRUST_DATA dados);

    /// <inheritdoc />
    public ResultadoDoAuthenticode Conferir(string arquivo)
    {
        // Outside Windows the result is unsigned and invalid, so Avaliar with an expected editor
        // refuses it.
        if (!OperatingSystem.IsWindows())
        {
            return new ResultadoDoAuthenticode(false, false, "", "", "conferência de assinatura de código só existe no Windows");
        }

        // Negative HRESULTs are printed as unsigned hex: TRUST_E_NOSIGNATURE gives Detalhe
        // "0x800B0100", and zero gives "ok".
        var retorno = Verificar(arquivo);
        // Only "no signature" counts as unsigned. Any other nonzero return means signed but not
        // valid.
        var assinado = retorno != TRUST_E_NOSIGNATURE;

        var editor = "";
        var emissor = "";
        var impressao = "";
        if (assinado)
        {
            try
            {
                // Reads the signer certificate embedded in the file. The chain was already judged
                // by WinVerifyTrust above.
                using var certificado = new X509Certificate2(X509Certificate.CreateFromSignedFile(arquivo));
                // O campo O= é o editor; sem O=, cai no nome comum.
                editor = Organizacao(certificado.SubjectName) ?? certificado.GetNameInfo(X509NameType.SimpleName, forIssuer: false) ?? "";
                // Nome comum do emissor.
                emissor = certificado.GetNameInfo(X509NameType.SimpleName, forIssuer: true) ?? "";
                impressao = certificado.Thumbprint ?? "";
            }
            // A leitura do certificado falhou: vai ao resultado só o tipo da exceção.
            catch (Exception excecao) when (excecao is CryptographicException or IOException)
            {
                // A signed file whose certificate cannot be read is reported as invalid, so
                // Avaliar refuses it even when WinVerifyTrust returned 0.
                return new ResultadoDoAuthenticode(
                    true, false, "", "", "certificado ilegível: " + excecao.GetType().Name);
            }
        }

        // Só o texto de diagnóstico carrega o código nativo.
        return new ResultadoDoAuthenticode(assinado, retorno == 0, editor, emissor, retorno == 0 ? "ok" : $"0x{retorno:X8}")
        {
            ImpressaoDigital = impressao
        };
    }

    /// <remarks>
    ///     OID 2.5.4.10, a organização (<c>O=</c>) — o campo que
    ///     <see cref="EditorEsperado.Editor" /> compara.
    /// </remarks>
    private static string? Organizacao(X500DistinguishedName nome)
    {
        foreach (var rdn in nome.EnumerateRelativeDistinguishedNames())
        {
            // Returns the first O= found. Without one, the caller falls back to the subject's
            // simple name.
            if (rdn.GetSingleElementType().Value == "2.5.4.10")
            {
                return rdn.GetSingleElementValue();
            }
        }

        return null;
    }

    private static int Verificar(string arquivo)
    {
        var info = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = arquivo
        };
        // Sized with the same Marshal.SizeOf as cbStruct, so the native block and the declared
        // size agree.
        var ptrInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            // false because the block is fresh from AllocHGlobal and holds no old content to free.
            Marshal.StructureToPtr(info, ptrInfo, false);

            // No UI keeps the check silent. Revocation is checked over the whole chain except the
            // root (flag 0x80).
            var dados = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,       // WTD_UI_NONE
                fdwRevocationChecks = 1, // WTD_REVOKE_WHOLECHAIN
                dwUnionChoice = 1,    // WTD_CHOICE_FILE
                pFile = ptrInfo,
                dwStateAction = 1,    // WTD_STATEACTION_VERIFY
                dwProvFlags = 0x80,   // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            };

            var acao = AcaoGenericaV2;
            var retorno = WinVerifyTrust(IntPtr.Zero, ref acao, ref dados);

            // Todo VERIFY tem de fechar com WTD_STATEACTION_CLOSE, inclusive o que falhou.
            dados.dwStateAction = 2;  // WTD_STATEACTION_CLOSE
            // The CLOSE result is ignored; the caller receives the VERIFY result.
            WinVerifyTrust(IntPtr.Zero, ref acao, ref dados);

            return retorno;
        }
        finally
        {
            // DestroyStructure first frees the path string owned by the native copy, then
            // FreeHGlobal frees the block. Skipping the first step leaks the string.
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(ptrInfo);
            Marshal.FreeHGlobal(ptrInfo);
        }
    }
}
