using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorsaNex.E2EE;

/// <summary>
///     A identidade LOCAL do aparelho para o E2EE. A chave privada mora no cofre do SO e é só deste aparelho;
///     o ficheiro de estado guarda a época da identidade e as chaves fixadas dos parceiros, protegidas por um MAC.
/// </summary>
public sealed class IdentidadeDoValvotra
{
    private readonly Func<string, IChavePrivadaDoAparelho?> _abrirChave;
    private readonly Func<string, IChavePrivadaDoAparelho?> _abrirChaveSomenteLeitura;
    private readonly string _caminho;

    public IdentidadeDoValvotra(string? caminho = null,
        Func<string, IChavePrivadaDoAparelho?>? abrirChave = null,
        Func<string, IChavePrivadaDoAparelho?>? abrirChaveSomenteLeitura = null)
    {
        // Without a path, state goes to the file for the user id "desconhecido", which every
        // instance built without a path shares.
        _caminho = caminho ?? CaminhoPadrao("desconhecido");
        _abrirChave = abrirChave ?? GuardaDeProducao;
        _abrirChaveSomenteLeitura = abrirChaveSomenteLeitura ?? GuardaSomenteLeitura;
    }

    /// <summary>
    ///     Onde mora o ficheiro de estado, POR USUÁRIO — um ficheiro só, no LocalAppData deste utilizador.
    ///     A chave de acordo não mora aqui: mora no cofre do SO.
    /// </summary>
    public static string CaminhoPadrao(string userId)
    {
        var pasta = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(pasta, "Valvotra", $"e2ee-{userId}.json");
    }

    /// <summary>
    ///     O abridor de produção: abre ou cria a chave no CNG (fora do Windows, no substituto dele). Uma chave cuja
    ///     parte privada seja exportável é recusada.
    /// </summary>
    public static IChavePrivadaDoAparelho? GuardaDeProducao(string nome)
    {
        IChavePrivadaDoAparelho? chave = OperatingSystem.IsWindows()
            ? ChaveCng.AbrirOuCriar(nome, false)
            : ChaveEmArquivo.AbrirOuCriar(nome);
        if (chave is null) return null;
        // The open key is disposed before the refusal, so no handle to it outlives this call.
        if (chave.PrivadaExportavel is not null)
        {
            chave.Dispose();
            return null;
        }

        return chave;
    }

    /// <summary>
    ///     O nome da chave desta identidade no cofre: POR USUÁRIO e por Valvotra.
    ///     O GUID sai em minúsculas (formato <c>D</c>).
    /// </summary>
    public static string NomeDaChave(string userId, Guid valvotraId)
    {
        // For example, user "u1" gives "Valvotra-E2EE-u1-" followed by the 36-character lowercase,
        // hyphenated GUID.
        return $"Valvotra-E2EE-{userId}-{valvotraId:D}";
    }

    /// <summary>
    ///     A época a publicar: a maior entre a publicada e a fixada no livro, ou a que houver; nula quando não há nenhuma.
    /// </summary>
    public static uint? EpocaAPublicar(uint? publicada, uint? fixadaNoLivro)
    {
        // Examples: published 3 and pinned 5 give 5, null and 2 give 2, and null and null give
        // null.
        return (publicada, fixadaNoLivro) switch
        {
            (null, null)       => null,
            (var p, null)      => (uint?)p,
            (null, var g)      => (uint?)g,
            (var p, var g)     => (uint?)Math.Max(p!.Value, g!.Value)
        };
    }

    /// <summary>
    ///     Abre a identidade do aparelho, criando-a se preciso. <c>epocaPublicada</c> é o que o servidor diz sobre a
    ///     chave desta identidade; sem ela vale 1. Com estado gravado desta identidade fica a maior das duas épocas;
    ///     sem ele, uma chave já publicada faz a época avançar uma. O estado é gravado quando muda.
    /// </summary>
    public AberturaDaIdentidade AbrirOuCriar(string userId, Guid valvotraId, uint? epocaPublicada, bool temChavePublicada)
    {
        // The id is compared as an exact string with the one in the state file, so it must keep
        // this same lowercase "d" form.
        var id = valvotraId.ToString("d");
        var epoca = epocaPublicada ?? 1u;

        var chave = _abrirChave(NomeDaChave(userId, valvotraId));
        if (chave is null) return new AberturaDaIdentidade(null, MotivoSemE2EE.CngIndisponivel, "nenhum");

        // This is repeated here because the opener can be injected and need not enforce the same
        // rule as GuardaDeProducao.
        if (chave.PrivadaExportavel is not null)
        {
            chave.Dispose();
            return new AberturaDaIdentidade(null, MotivoSemE2EE.ChaveExportavel, "nenhum");
        }

        var gravada = Ler();

        // With state for this identity, the epoch never goes backward: stored 5 and published 3
        // give 5. Without state, but with a key already on the server, the epoch moves past it:
        // published 4 gives 5.
        var epocaEscolhida = gravada is not null && gravada.Id == id ? Math.Max(gravada.Epoca, epoca)
                              : temChavePublicada ? epoca + 1
                              : epoca;

        var identidade = new Identidade(id, epocaEscolhida, chave);

        // The file is written only when the id or the epoch changed, so an unchanged open touches
        // nothing on disk.
        if (gravada is null || gravada.Id != id || gravada.Epoca != epocaEscolhida)
        {
            // Pins are read with the stored epoch, because the MAC covers the epoch. Reading them
            // with the new one would fail the MAC and drop every pin.
            var fixacao = gravada is not null && gravada.Id == id
                ? LerFixacao(new Identidade(id, gravada.Epoca, chave))
                : new Fixacao();
            // If the write fails, the key is disposed and no identity is handed out.
            if (!Gravar(identidade, fixacao))
            {
                chave.Dispose();
                return new AberturaDaIdentidade(null, MotivoSemE2EE.DiscoRecusou, "nenhum");
            }
        }

        return new AberturaDaIdentidade(identidade, MotivoSemE2EE.Nenhum, chave.OndeMora);
    }

    /// <summary>
    ///     Só abre, nunca cria (fora do Windows, no substituto do CNG). Uma chave cuja parte privada seja exportável
    ///     é recusada.
    /// </summary>
    public static IChavePrivadaDoAparelho? GuardaSomenteLeitura(string nome)
    {
        IChavePrivadaDoAparelho? chave = OperatingSystem.IsWindows()
            ? ChaveCng.Abrir(nome)
            : ChaveEmArquivo.Abrir(nome);
        if (chave is null) return null;
        if (chave.PrivadaExportavel is not null)
        {
            chave.Dispose();
            return null;
        }

        return chave;
    }

    /// <summary>
    ///     Abre a identidade sem criar nem gravar nada: sem estado gravado para este Valvotra, não há identidade.
    /// </summary>
    public AberturaDaIdentidade AbrirSomenteLeitura(string userId, Guid valvotraId)
    {
        var id = valvotraId.ToString("d");
        var chave = _abrirChaveSomenteLeitura(NomeDaChave(userId, valvotraId));
        if (chave is null) return new AberturaDaIdentidade(null, MotivoSemE2EE.CngIndisponivel, "nenhum");

        var gravada = Ler();
        // State written for another Valvotra counts as no identity here, with the same reason as a
        // missing key.
        if (gravada is null || gravada.Id != id)
        {
            chave.Dispose();
            return new AberturaDaIdentidade(null, MotivoSemE2EE.CngIndisponivel, "nenhum");
        }

        return new AberturaDaIdentidade(new Identidade(id, gravada.Epoca, chave), MotivoSemE2EE.Nenhum, chave.OndeMora);
    }

    /// <summary>
    ///     A época gravada para este Valvotra, ou nula quando o estado gravado não é dele.
    /// </summary>
    public uint? EpocaGravada(Guid valvotraId)
    {
        var gravada = Ler();
        return gravada is null || gravada.Id != valvotraId.ToString("d") ? null : gravada.Epoca;
    }

    private static byte[] ChaveDoMac(Identidade identidade)
    {
        // The MAC key comes from an agreement of the device key with its own public key. It can
        // only be computed where that private key lives, so the file alone cannot be re-signed.
        var segredo = identidade.Chave.Acordo(identidade.Chave.Publica);
        try
        {
            // The id in the HKDF info separates the MAC keys of different Valvotras that use the
            // same device key.
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, segredo, 32,
                Encoding.UTF8.GetBytes("valvotra-e2ee-mac-fixacao-v1"),
                Encoding.UTF8.GetBytes(identidade.Id));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(segredo);
        }
    }

    private static string Mac(Identidade identidade, MaterialGravado[] fixados)
    {
        var chave = ChaveDoMac(identidade);
        try
        {
            var conteudo = new StringBuilder();
            // The epoch is inside the MAC, so changing it invalidates the pins. The pins are
            // sorted ordinally, so their order in the file does not matter. Example:
            // "valvotra-fixacao|v1|<id>|3|<pin id>:<base64 key>:2".
            conteudo.Append("valvotra-fixacao|v1|").Append(identidade.Id).Append('|').Append(identidade.Epoca);
            foreach (var m in fixados.OrderBy(m => m.Id, StringComparer.Ordinal))
                conteudo.Append('|').Append(m.Id).Append(':').Append(m.Chave).Append(':').Append(m.Epoca);
            return Convert.ToBase64String(HMACSHA256.HashData(chave, Encoding.UTF8.GetBytes(conteudo.ToString())));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(chave);
        }
    }

    /// <summary>
    ///     O que está fixado para ESTA identidade. Se o MAC gravado não confere, nada do que está gravado vale;
    ///     materiais que não parecem válidos ficam de fora.
    /// </summary>
    public Fixacao LerFixacao(Identidade identidade)
    {
        var gravada = Ler();
        if (gravada is null || gravada.Id != identidade.Id) return new Fixacao();
        // Alterado pela mão errada — do malware, do sistema ou de alguém no aparelho — o que está aqui DEIXA de valer.
        var esperado = Mac(identidade, gravada.Fixados);
        // FixedTimeEquals returns false when the lengths differ, so a truncated or empty Mac in
        // the file simply fails.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(esperado),
                Encoding.UTF8.GetBytes(gravada.Mac)))
            return new Fixacao();

        var f = new Fixacao();
        f.Restaurar(gravada.Fixados.Select(m => new MaterialPublico(m.Id, Convert.FromBase64String(m.Chave), m.Epoca))
            .Where(m => m.PareceValida));
        return f;
    }

    /// <summary>
    ///     Se as fixações gravadas conferem com o MAC; nulo quando não há estado gravado desta identidade.
    /// </summary>
    public bool? FixacaoIntegra(Identidade identidade)
    {
        var gravada = Ler();
        if (gravada is null || gravada.Id != identidade.Id) return null;
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Mac(identidade, gravada.Fixados)),
            Encoding.UTF8.GetBytes(gravada.Mac));
    }

    /// <summary>
    ///     O ficheiro temporário de uma gravação, único a cada chamada.
    /// </summary>
    internal static string CaminhoTemporario(string caminho)
    {
        // A fresh name per call keeps two concurrent writes from sharing one temporary file.
        return $"{caminho}.{Guid.NewGuid():N}.novo";
    }
    
    public bool Gravar(Identidade identidade, Fixacao fixacao)
    {
        var fixados = fixacao.Tudo.Values
            .Select(m => new MaterialGravado(m.Id, Convert.ToBase64String(m.Chave), m.Epoca))
            .OrderBy(m => m.Id, StringComparer.Ordinal).ToArray();
        var gravado = new EstadoGravado(identidade.Id, identidade.Epoca, fixados, Mac(identidade, fixados));
        // Nunca o próprio ficheiro ao meio: escreve-se fora e troca-se de uma vez.
        var temporario = CaminhoTemporario(_caminho);
        try
        {
            var pasta = Path.GetDirectoryName(_caminho);
            if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
            File.WriteAllText(temporario, JsonSerializer.Serialize(gravado, E2EEJson.Default.EstadoGravado));
            // The overwrite replaces the target in one step. A failure before this line leaves the
            // previous file untouched.
            File.Move(temporario, _caminho, true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Descartar(temporario);
            return false;
        }
    }

    /// <summary>
    ///     Apaga o temporário de uma gravação que falhou; se nem isso der, segue sem erro.
    /// </summary>
    private static void Descartar(string temporario)
    {
        try
        {
            if (File.Exists(temporario)) File.Delete(temporario);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    private EstadoGravado? Ler()
    {
        if (!File.Exists(_caminho)) return null;
        try
        {
            return JsonSerializer.Deserialize(File.ReadAllText(_caminho), E2EEJson.Default.EstadoGravado);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable file is treated as if it were not there, not as an error — the next Gravar regenerates it.
            return null;
        }
    }
}
