using System;
using System.Collections.Generic;
using System.Linq;

namespace Valvotra.Core.Apresentacao
{
    // A escolha do FILTRO de pastas. Persiste enquanto a busca for a mesma: "saio da
    // busca e volto" traz o recorte de volta; outra consulta ou outro escopo de
    // buscar zera tudo — quem vira a chave da queda avisa pela volta.
    internal sealed class SelecaoDoFiltroDePastas
    {
        private string? _consulta;   // a última consulta da busca
        private string? _escopo;     // o último escopo de buscar
        private List<PastaDoFiltro> _escolhidas = new List<PastaDoFiltro>();

        internal IReadOnlyList<PastaDoFiltro> Escolhidas => _escolhidas;
        internal bool Ativa => _escolhidas.Count > 0;

        // A chave da queda: consulta ou escopo diferentes do último guardado — e some
        // o que houver, que o resultado mudou. O retorno diz se a queda limpou algo.
        internal bool NovaBusca(string consulta, string escopo)
        {
            string c = consulta.Trim();
            bool mudou = _consulta != null &&
                (!string.Equals(_consulta, c, StringComparison.Ordinal) ||
                 !string.Equals(_escopo, escopo, StringComparison.Ordinal));
            _consulta = c;
            _escopo = escopo;
            if (mudou && _escolhidas.Count > 0) {
                _escolhidas = new List<PastaDoFiltro>();
                return true;
            }
            return false;
        }

        internal void Alternar(PastaDoFiltro pasta)
        {
            int ja = _escolhidas.FindIndex(e => string.Equals(e.Chave, pasta.Chave, StringComparison.Ordinal));
            if (ja >= 0) _escolhidas.RemoveAt(ja);
            else _escolhidas.Add(pasta);
        }

        internal void Limpar() => _escolhidas = new List<PastaDoFiltro>();

        // O escopo de buscar entra na chave da queda: buscar aqui ou não, e os
        // aparelhos remotos, em ordem.
        internal static string Escopo(bool buscaAqui, IEnumerable<string> remotos) =>
            (buscaAqui ? "aqui" : "fora") + '\u001F' + string.Join('\u001F', remotos.Order(StringComparer.Ordinal));
    }
}
