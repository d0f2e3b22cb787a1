using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Valvotra.Core.Apresentacao;

/// <summary>Contas que a janela faz sobre o filtro de pastas.</summary>
internal static class FiltroDePastas
{
    /// <summary>
    /// Joins the parts of a key (device, root identity, folder path) with a control character that
    /// is unlikely to appear in a name, so two different splits cannot produce the same key.
    /// </summary>
    internal const char Separador = '\u001F';

    internal const string TextoSemRaiz = "Pasta autorizada";
    internal const string TextoFotos = "Fotos";
    /* Quem nunca viu a biblioteca inteira não tem o que conferir — diz isso, em linguagem de gente. */
    internal const string TextoParcial = "O filtro considera os resultados carregados. Pode haver outros arquivos.";
    internal const string TextoAmbigua = "Algumas pastas podem reunir mais de uma pasta autorizada com o mesmo nome.";
    internal const string TextoGrupoVazio = "Nada nas pastas escolhidas.";
    internal const string TituloDaEscolha = "Filtrar por pasta";
    internal const string TextoLimpar = "Limpar";
    internal const string TextoConcluido = "Concluído";
    internal const string RotuloDoBotao = "Pastas";
    internal const string DicaDaBusca = "Buscar pasta";
    internal const string TextoNenhuma = "Nenhuma pasta encontrada.";

    /// <summary>O botão aparece com alguma pasta escolhida ou com pelo menos duas pastas diferentes.</summary>
    internal static bool MostraBotao(IReadOnlyList<ItemDoFiltroDePastas> itens, IReadOnlyList<PastaDoFiltro> escolhidas) =>
        MostraBotaoDasPastas(PastasDe(itens), escolhidas);

    /// <summary>
    /// Take(2) stops scanning after the second distinct key.
    /// </summary>
    internal static bool MostraBotaoDasPastas(IReadOnlyList<PastaDoFiltro> pastas, IReadOnlyList<PastaDoFiltro> escolhidas) =>
        escolhidas.Count > 0 || pastas.Select(p => p.Chave).Distinct(StringComparer.Ordinal).Take(2).Count() >= 2;

    /// <summary>A linha da tela diz a escolha, em número ou nome.</summary>
    internal static string TextoDaLinha(IReadOnlyList<PastaDoFiltro> escolhidas) => escolhidas.Count switch
    {
        0 => RotuloDoBotao,
        1 => "Pastas: " + escolhidas[0].Nome,
        _ => "Pastas: " + escolhidas.Count.ToString(CultureInfo.InvariantCulture) + " escolhidas",
    };

    /// <summary>
    /// Pares letra acentuada → letra base: a busca de pasta ignora caixa e acento — "fotos de ferias"
    /// acha "Fotos de Férias".
    /// </summary>
    private const string DecomposicaoLatina =
        "ÀaÁaÂaÃaÄaÅaÇcÈeÉeÊeËeÌiÍiÎiÏiÑnÒoÓoÔoÕoÖoÙuÚuÛuÜuÝyàaáaâaãaäaåaçcèeéeêeëeìiíiîiïiñnòoóoôoõoöoùuúuûuüuýyÿy" +
        "ĀaāaĂaăaĄaąaĆcćcĈcĉcĊcċcČcčcĎdďdĒeēeĔeĕeĖeėeĘeęeĚeěeĜgĝgĞgğgĠgġgĢgģgĤhĥhĨiĩiĪiīiĬiĭiĮiįiİiĴjĵjĶkķkĹlĺlĻlļlĽlľlŃnńnŅnņnŇnňnŌoōoŎoŏoŐoőoŔrŕrŖrŗrŘrřrŚsśsŜsŝsŞsşsŠsšsŢtţtŤtťtŨuũuŪuūuŬuŭuŮuůuŰuűuŲuųuŴwŵwŶyŷyŸyŹzźzŻzżzŽzžzƠoơoƯuưuǍaǎaǏiǐiǑoǒoǓuǔuǕuǖuǗuǘuǙuǚuǛuǜuǞaǟaǠaǡaǢæǣæǦgǧgǨkǩkǪoǫoǬoǭoǮʒǯʒǰjǴgǵgǸnǹnǺaǻaǼæǽæǾøǿøȀaȁaȂaȃaȄeȅeȆeȇeȈiȉiȊiȋiȌoȍoȎoȏoȐrȑrȒrȓrȔuȕuȖuȗuȘsșsȚtțtȞhȟhȦaȧaȨeȩeȪoȫoȬoȭoȮoȯoȰoȱoȲyȳyḀaḁaḂbḃbḄbḅbḆbḇbḈcḉcḊdḋdḌdḍdḎdḏdḐdḑdḒdḓdḔeḕeḖeḗeḘeḙeḚeḛeḜeḝeḞfḟfḠgḡgḢhḣhḤhḥhḦhḧhḨhḩhḪhḫhḬiḭiḮiḯiḰkḱkḲkḳkḴkḵkḶlḷlḸlḹlḺlḻlḼlḽlḾmḿmṀmṁmṂmṃmṄnṅnṆnṇnṈnṉnṊnṋnṌoṍoṎoṏoṐoṑoṒoṓoṔpṕpṖpṗpṘrṙrṚrṛrṜrṝrṞrṟrṠsṡsṢsṣsṤsṥsṦsṧsṨsṩsṪtṫtṬtṭtṮtṯtṰtṱtṲuṳuṴuṵuṶuṷuṸuṹuṺuṻuṼvṽvṾvṿvẀwẁwẂwẃwẄwẅwẆwẇwẈwẉwẊxẋxẌxẍxẎyẏyẐzẑzẒzẓzẔzẕzẖhẗtẘwẙyẛſẠaạaẢaảaẤaấaẦaầaẨaẩaẪaẫaẬaậaẮaắaẰaằaẲaẳaẴaẵaẶaặaẸeẹeẺeẻeẼeẽeẾeếeỀeềeỂeểeỄeễeỆeệeỈiỉiỊiịiỌoọoỎoỏoỐoốoỒoồoỔoổoỖoỗoỘoộoỚoớoỜoờoỞoởoỠoỡoỢoợoỤuụuỦuủuỨuứuỪuừuỬuửuỮuữuỰuựuỲyỳyỴyỵyỶyỷyỸyỹy";

    private static readonly Dictionary<char, char> BaseLatina = MontarBaseLatina();

    private static Dictionary<char, char> MontarBaseLatina()
    {
        var mapa = new Dictionary<char, char>(DecomposicaoLatina.Length / 2);
        // The loop walks the table in pairs. An odd trailing character is ignored, and a repeated
        // letter keeps its last base.
        for (var i = 0; i + 1 < DecomposicaoLatina.Length; i += 2) mapa[DecomposicaoLatina[i]] = DecomposicaoLatina[i + 1];
        return mapa;
    }

    internal static string Dobrar(string texto)
    {
        var baixo = texto.Trim().ToLowerInvariant();
        var sb = new StringBuilder(baixo.Length);
        foreach (var c in baixo)
        {
            // Combining marks are dropped, so a decomposed "e" followed by an acute accent folds
            // to "e", just like the precomposed letter.
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(BaseLatina.TryGetValue(c, out var basica) ? basica : c);
        }
        return sb.ToString();
    }

    /// <summary>Corta o que não casa, preservando a ORDEM das seções — cópia, nunca edição.</summary>
    internal static IReadOnlyList<SecaoDoFiltroDePastas> BuscarNaFolha(
        IReadOnlyList<SecaoDoFiltroDePastas> secoes, string texto)
    {
        var termo = Dobrar(texto);
        // An empty or blank term returns the input list itself, not a copy.
        if (termo.Length == 0) return secoes;
        var resultado = new List<SecaoDoFiltroDePastas>();
        foreach (var secao in secoes)
        {
            var casam = secao.Pastas.Where(o => Dobrar(o.Pasta.Nome).Contains(termo, StringComparison.Ordinal)
                || Dobrar(o.Pasta.OndeFica ?? "").Contains(termo, StringComparison.Ordinal)).ToList();
            if (casam.Count > 0) resultado.Add(secao with { Pastas = casam });
        }
        return resultado;
    }

    /* Raízes que só embrulham o caminho do Android: com um só componente, não são pasta do usuário. */
    private static readonly string[] SemCaminho = ["Fotos do Android", "Pastas do Android"];
    private static readonly Regex Fotokit = new(@"^[0-9A-Fa-f-]{36}/L0/\d+$", RegexOptions.Compiled);
    private static readonly Regex Galeria = new(@"^\d+/[^/]+$", RegexOptions.Compiled);

    /// <summary>Solta o caminho na barra, ignorando componentes vazios.</summary>
    internal static string[] Componentes(string caminho) =>
        caminho.Replace('\\', '/').Split('/', StringSplitOptions.None).Where(c => c.Length > 0).ToArray();

    /// <summary>Ponta dupla e barra dupla por dentro não mudam a pasta — igualdade é depois desta forma.</summary>
    internal static string Normal(string texto) =>
        string.Join('/', Componentes(texto));

    internal static bool EhTecnico(string raizNome, string caminho)
    {
        // Any path containing a URI scheme separator is treated as technical.
        if (caminho.Contains("://", StringComparison.Ordinal)) return true;
        if (Fotokit.IsMatch(caminho)) return true;
        /* Um só componente com nome de embrulho de caminho android não é pasta de usuário. */
        if (Array.Exists(SemCaminho, x => string.Equals(raizNome, x, StringComparison.Ordinal))
            && Normal(caminho).IndexOf('/', StringComparison.Ordinal) < 0) return true;
        // This pattern is applied only when the root is named exactly "Galeria".
        return string.Equals(raizNome, "Galeria", StringComparison.Ordinal) && Galeria.IsMatch(caminho);
    }

    /* Uma linha do catálogo vira uma pasta do filtro: a raiz autorizada que a contém e o que cai depois dela.
       Nome do arquivo não entra na chave. */
    internal static PastaDoFiltro PastaDe(ItemDoFiltroDePastas item)
    {
        var aparelho = item.Aparelho;
        var raiz = item.RaizNome.Trim();
        var caminho = item.Caminho;
        var raizId = item.RaizId;
        /* A chave é escopada por aparelho e identifica a raiz pelo id; sem id, pelo nome. */
        var ident = !string.IsNullOrEmpty(raizId) ? "id:" + raizId : "nome:" + raiz;

        /* Origem própria ou caminho técnico ganha um só nome humano e uma chave própria — não
           divide a conta com quem é uma pasta de verdade. */
        if (item.OrigemPropria || EhTecnico(raiz, caminho))
        {
            // An empty root name falls back to the generic photos label.
            var nome = raiz.Length > 0 ? raiz : TextoFotos;
            return new PastaDoFiltro(aparelho + Separador + "propria:" + ident, aparelho, nome, null, true, false, null);
        }

        var comp = Componentes(caminho);
        // The last component is the file name and is dropped. "DCIM/Camera/a.jpg" gives
        // "DCIM/Camera". A lone "a.jpg" gives an empty folder path.
        var caminhoDaPasta = comp.Length > 1 ? string.Join('/', comp[..^1]) : "";
        var raizNorm = Normal(raiz);
        // The root is treated as the whole folder only when there is no root id and its name is
        // empty or equals the folder path. In that case the root is not repeated in "onde".
        var iguais = raizId == null && (raizNorm.Length == 0 || string.Equals(raizNorm, caminhoDaPasta, StringComparison.Ordinal));
        var dentro = iguais ? "" : raiz;

        string ultima, onde;
        string? ondeCurto;
        if (caminhoDaPasta.Length > 0)
        {
            ultima = comp[^2];
            /* "Onde fica" diz em que lugar mora a pasta, com a raiz citada uma vez só quando não é
               a pasta inteira. */
            onde = dentro.Length > 0 ? dentro + " › " + caminhoDaPasta : caminhoDaPasta;
            // For "DCIM/Camera/a.jpg" this is "DCIM", so ondeCurto is "DCIM" or "root › DCIM".
            // Only "ultima" ("Camera") is left out.
            var doisUlt = comp.Length > 2 ? string.Join('/', comp[..^2]) : "";
            if (doisUlt.Length > 0) ondeCurto = dentro.Length > 0 ? dentro + " › " + doisUlt : doisUlt; else ondeCurto = dentro.Length > 0 ? dentro : null;
        }
        else
        {
            ultima = dentro.Length > 0 ? dentro : TextoSemRaiz;
            onde = dentro.Length > 0 ? dentro : null;
            ondeCurto = null;
        }

        // For example, device "d1", root id "7" and path "DCIM/Camera" give the key
        // "d1␟id:7␟DCIM/Camera". Files in the same folder share one key.
        return new PastaDoFiltro(aparelho + Separador + ident + Separador + caminhoDaPasta,
            aparelho, ultima, onde, false, iguais, ondeCurto);
    }

    internal static IReadOnlyList<PastaDoFiltro> PastasDe(IReadOnlyList<ItemDoFiltroDePastas> itens)
    {
        var pastas = itens.Select(PastaDe).ToList();
        /* Sem id, a chave usa o nome; se duas raízes diferentes se escondem atrás do mesmo nome,
           a pasta é marcada como ambígua. */
        var raizIds = new Dictionary<(string Aparelho, string Nome), HashSet<string>>();
        for (var i = 0; i < itens.Count; i++)
        {
            var item = itens[i];
            // Only items with no RaizId but with a catalog root id count here. Distinct catalog
            // ids are gathered per device and trimmed root name.
            if (string.IsNullOrEmpty(item.RaizIdDoCatalogo) || pastas[i].Propria || !string.IsNullOrEmpty(item.RaizId)) continue;
            var chaveNome = (pastas[i].Aparelho, item.RaizNome.Trim());
            if (!raizIds.TryGetValue(chaveNome, out var ids)) raizIds[chaveNome] = ids = new HashSet<string>(StringComparer.Ordinal);
            ids.Add(item.RaizIdDoCatalogo);
        }
        for (var i = 0; i < itens.Count; i++)
        {
            var item = itens[i];
            // An item is marked ambiguous only when more than one distinct catalog id hides behind
            // the same device and name.
            if (pastas[i].Propria || !string.IsNullOrEmpty(item.RaizId) || !raizIds.TryGetValue((pastas[i].Aparelho, item.RaizNome.Trim()), out var ids) || ids.Count <= 1) continue;
            pastas[i] = pastas[i] with { Ambigua = true };
        }
        return pastas;
    }

    /// <summary>As opções do filtro: as pastas presentes na página e as escolhidas que não apareceram (não somem da tela), numa seção por aparelho.</summary>
    internal static IReadOnlyList<SecaoDoFiltroDePastas> Opcoes(
        IReadOnlyList<AparelhoDoFiltro> aparelhos, IReadOnlyList<ItemDoFiltroDePastas> itens, IReadOnlyList<PastaDoFiltro> escolhidas) =>
        OpcoesDasPastas(aparelhos, PastasDe(itens), escolhidas);

    internal static IReadOnlyList<SecaoDoFiltroDePastas> OpcoesDasPastas(
        IReadOnlyList<AparelhoDoFiltro> aparelhos, IReadOnlyList<PastaDoFiltro> pastas, IReadOnlyList<PastaDoFiltro> escolhidas)
    {
        var contagem = new Dictionary<string, int>(StringComparer.Ordinal);
        var porChave = new Dictionary<string, PastaDoFiltro>(StringComparer.Ordinal);
        var ordem = new List<string>();

        foreach (var pasta in pastas)
        {
            contagem[pasta.Chave] = contagem.GetValueOrDefault(pasta.Chave) + 1;
            if (porChave.TryAdd(pasta.Chave, pasta)) ordem.Add(pasta.Chave);
        }
        foreach (var marcada in escolhidas)
        {
            if (porChave.TryAdd(marcada.Chave, marcada))
            {
                ordem.Add(marcada.Chave);
                // A chosen folder absent from the page keeps its option with a count of zero, so
                // the choice stays visible and can be undone.
                contagem[marcada.Chave] = 0;
            }
        }

        // Sections follow the given device order. Devices seen only in keys are appended in
        // first-seen order, using their id as the name.
        var nomes = aparelhos.Select(a => (Id: a.Id, Nome: a.Nome)).ToList();
        var vistos = new HashSet<string>(nomes.Select(n => n.Id), StringComparer.Ordinal);
        foreach (var chave in ordem)
        {
            var aparelho = porChave[chave].Aparelho;
            if (vistos.Add(aparelho)) nomes.Add((aparelho, aparelho));
        }

        var marcadas = new HashSet<string>(escolhidas.Select(e => e.Chave), StringComparer.Ordinal);
        var secoes = new List<SecaoDoFiltroDePastas>();
        foreach (var (id, nome) in nomes)
        {
            var naSecao = ordem.Select(c => porChave[c]).Where(p => p.Aparelho == id).ToList();
            if (naSecao.Count == 0) continue;
            naSecao.Sort((a, b) => Comparar(a, b, contagem));
            var opcoes = new List<OpcaoDePasta>();
            foreach (var pasta in naSecao) opcoes.Add(new OpcaoDePasta(pasta, contagem[pasta.Chave], marcadas.Contains(pasta.Chave)));
            secoes.Add(new SecaoDoFiltroDePastas(id, nome, opcoes));
        }
        return secoes;
    }

    /// <summary>
    /// The order is real folders before own-origin ones, then more items first, then name and
    /// location ignoring case. The key is the final tie-break, so the order is the same on every
    /// call.
    /// </summary>
    private static int Comparar(PastaDoFiltro a, PastaDoFiltro b, Dictionary<string, int> contagem)
    {
        var avulsa = a.Propria.CompareTo(b.Propria);
        if (avulsa != 0) return avulsa;
        var fotos = contagem[b.Chave].CompareTo(contagem[a.Chave]);
        if (fotos != 0) return fotos;
        var nome = string.CompareOrdinal(a.Nome.ToLowerInvariant(), b.Nome.ToLowerInvariant());
        if (nome != 0) return nome;
        var onde = string.CompareOrdinal((a.OndeFica ?? "").ToLowerInvariant(), (b.OndeFica ?? "").ToLowerInvariant());
        if (onde != 0) return onde;
        return string.CompareOrdinal(a.Chave, b.Chave);
    }

    /// <summary>Os índices que sobram depois do filtro; sem escolha, a página inteira.</summary>
    internal static IReadOnlyList<int> Aplicar(IReadOnlyList<ItemDoFiltroDePastas> itens, IReadOnlyList<PastaDoFiltro> escolhidas) =>
        AplicarAsPastas(escolhidas.Count == 0 ? null : PastasDe(itens), itens.Count, escolhidas);

    private static IReadOnlyList<int> AplicarAsPastas(IReadOnlyList<PastaDoFiltro>? pastas, int total, IReadOnlyList<PastaDoFiltro> escolhidas)
    {
        // With no choice, every index from 0 to total-1 is returned in order.
        if (escolhidas.Count == 0 || pastas == null) return Enumerable.Range(0, total).ToList();
        var marcadas = new HashSet<string>(escolhidas.Select(e => e.Chave), StringComparer.Ordinal);
        // This indexes pastas by item position, so pastas needs at least total entries. Aplicar
        // builds it from the same items, so the lengths match.
        return Enumerable.Range(0, total).Where(i => marcadas.Contains(pastas[i].Chave)).ToList();
    }

    internal static IReadOnlyList<int> AplicarAsPastas(IReadOnlyList<PastaDoFiltro> pastas, IReadOnlyList<PastaDoFiltro> escolhidas) =>
        AplicarAsPastas(pastas, pastas.Count, escolhidas);

    /// <summary>Qualquer uma destas dá falso vazio ao escolher — único critério da parcial, com ou sem pasta.</summary>
    internal static bool Parcial(IEnumerable<SinalDeParcial> sinais) =>
        sinais.Any(s => s.Truncado || s.Buscando || s.HaMais || s.CatalogoNoTeto
            || (s.Limite > 0 && s.Recebidos >= s.Limite));
}
