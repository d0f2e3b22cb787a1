using System;
using System.Collections.Generic;
using System.Linq;
using LorsaNex.Catalogo;
using LorsaNex.Index;
using LorsaNex.Relay;

namespace Valvotra.Core.Apresentacao
{
    // O que a Busca Visual mostra, recortado pelas pastas escolhidas. Uma composição
    // pura por vez: recebe o conjunto inteiro de grupos — ainda crescendo ou já
    // terminado — e responde com o inteiro. Os grupos chegam acumulados, na ordem em
    // que chegaram: isto apenas os recorta.
    internal static class ComposicaoDoFiltroDePastas
    {
        // O recorte, com as opções de pasta disponíveis calculadas do resultado
        // INTEIRO (o recorte dita a lista, não o filtro): uma pasta só aparece como
        // escolha se existe resultado dela.
        internal static ResultadoDoFiltroDePastas Aplicar(IReadOnlyList<GrupoDoFiltro> grupos, IReadOnlyList<PastaDoFiltro> escolhidas, IEnumerable<SinalDeParcial> sinais)
        {
            // O resultado inteiro, na ordem dos grupos, com o índice de cada um
            // (arquivos antes das fotos, em cada grupo): é nele que as pastas são
            // calculadas.
            var todos = new List<ItemDoFiltroDePastas>();
            foreach (GrupoDoFiltro grupo in grupos) {
                todos.AddRange(grupo.Arquivos.Select(l => l.Item));
                todos.AddRange(grupo.Fotos.Select(l => l.Item));
            }

            var pastasDoResultado = FiltroDePastas.PastasDe(todos);
            // The marked positions go into a set so each row's membership check is a single
            // lookup.
            var indicesMarcados = new HashSet<int>(FiltroDePastas.AplicarAsPastas(pastasDoResultado, escolhidas));
            // The filter counts as active only when at least one folder is chosen.
            bool filtroAtivo = escolhidas.Count > 0;

            var filtrados = new List<GrupoFiltrado>(grupos.Count);
            int indice = 0;
            foreach (GrupoDoFiltro g in grupos) {
                var arquivos = new List<object>();
                foreach (LinhaFiltravel linha in g.Arquivos) {
                    if (indicesMarcados.Contains(indice)) arquivos.Add(linha.Linha);
                    indice++;
                }
                var fotos = new List<object>();
                foreach (LinhaFiltravel linha in g.Fotos) {
                    if (indicesMarcados.Contains(indice)) fotos.Add(linha.Linha);
                    indice++;
                }
                // The counts are taken from the unfiltered lists, so a group keeps its full totals
                // next to the rows that survived the cut.
                filtrados.Add(new GrupoFiltrado(g.Aparelho, arquivos, fotos, g.Arquivos.Count, g.Fotos.Count, filtroAtivo));
            }

            return new ResultadoDoFiltroDePastas(
                filtrados,
                FiltroDePastas.OpcoesDasPastas(grupos.Select(g => new AparelhoDoFiltro(g.Aparelho, g.Nome)).ToList(), pastasDoResultado, escolhidas),
                FiltroDePastas.MostraBotaoDasPastas(pastasDoResultado, escolhidas),
                FiltroDePastas.TextoDaLinha(escolhidas),
                filtroAtivo,
                FiltroDePastas.Parcial(sinais));
        }

        // O grupo de um aparelho REMOTO, aviado para a camada genérica: os retornos
        // ao vivo se separam em arquivos e fotos; os acertos do catálogo daquele
        // mesmo aparelho que a composição aproveita vêm depois dos arquivos.
        // `respondeuAoVivo` diz à composição se o aparelho respondeu ao vivo.
        internal static GrupoDoFiltro GrupoRemoto(
            string aparelho, string nome,
            IReadOnlyList<ResultadoRemoto> vivos,
            IReadOnlyList<AcertoDoCatalogo> doCatalogo,
            bool respondeuAoVivo)
        {
            // The composition receives every live result, files and photos alike, before they are
            // split.
            var composto = ComposicaoDaBusca.Compor(vivos.Select(r => new AcertoAoVivo(r.Titulo, r.Caminho)).ToList(), doCatalogo, respondeuAoVivo);
            var (arqVivos, fotosVivas) = RegraDaBuscaVisual.Separar(vivos);
            return new GrupoDoFiltro(
                aparelho,
                nome,
                arqVivos.Select(r => new LinhaFiltravel(r, DoRemoto(aparelho, r)))
                    .Concat(composto.DoCatalogo.Select(c => new LinhaFiltravel(c, DoCatalogo(aparelho, c))))
                    .ToList(),
                fotosVivas.Select(r => new LinhaFiltravel(r, DoRemoto(aparelho, r))).ToList());
        }

        // Um acerto do índice local: a identidade da raiz dele sai do caminho
        // absoluto contra o relativo; a pasta, do nome da pasta do acerto.
        internal static ItemDoFiltroDePastas DoLocal(string aparelho, SearchHit hit) =>
            new(aparelho, hit.FolderName, hit.RelativePath, IdentidadeDaRaizLocal.DoResultado(hit.AbsolutePath, hit.RelativePath), null, false);

        // Com a pasta ainda no índice, a identidade da raiz sai do caminho dela e o
        // nome, do nome de exibição; se a pasta sumiu do índice, a identidade sai do
        // caminho absoluto do resultado, quando houver.
        internal static ItemDoFiltroDePastas DoVisualLocal(string aparelho, string folderId, string caminhoRelativo, string? caminhoAbsoluto, IReadOnlyList<IndexedFolder> pastas)
        {
            // Folder ids are compared ordinally, and the first match wins.
            foreach (IndexedFolder pasta in pastas) {
                if (string.Equals(pasta.Id, folderId, StringComparison.Ordinal))
                    return new ItemDoFiltroDePastas(aparelho, pasta.DisplayName, caminhoRelativo, IdentidadeDaRaizLocal.DoCaminhoDaPasta(pasta.AbsolutePath), null, false);
            }

            // If the folder is gone from the index and there is no absolute path, the item has no
            // root identity.
            string? identidade = caminhoAbsoluto != null ? IdentidadeDaRaizLocal.DoResultado(caminhoAbsoluto, caminhoRelativo) : null;
            return new ItemDoFiltroDePastas(aparelho, "", caminhoRelativo, identidade, null, false);
        }

        // Item a partir de um acerto do RELAY: a pasta e o caminho vieram do agente,
        // sem identidade de raiz.
        internal static ItemDoFiltroDePastas DoRemoto(string aparelho, ResultadoRemoto r) =>
            new(aparelho, r.Pasta ?? "", r.Caminho ?? "", null, null, false);

        internal static string? OndeFicaDoRemoto(ResultadoRemoto r)
        {
            // The device is passed empty, and only `Propria` and `OndeFica` of the folder are
            // read. A folder marked `Propria` yields null.
            var pasta = FiltroDePastas.PastaDe(DoRemoto("", r));
            return pasta.Propria ? null : pasta.OndeFica;
        }

        /// <summary>
        /// Catalog items carry the location id and no root identity. A null name or path becomes
        /// empty.
        /// </summary>
        internal static ItemDoFiltroDePastas DoCatalogo(string aparelho, AcertoDoCatalogo c) =>
            new(aparelho, c.LocalizacaoNome ?? "", c.CaminhoRelativo ?? "", null, c.LocalizacaoId, false);
    }
}
