using System.Globalization;
using System.Text;

namespace LorsaNex.Index;

// Escolhe, em um documento que já casou na consulta, o trecho que aparece de fato, em vez de
// se limitar aos caracteres iniciais.
//
// Pontua cada posição por quantas frases distintas casam naquela janela, não pelo total de
// ocorrências: um termo repetido trinta vezes não pode apagar do trecho o único que foi pedido.
// Guarda só a posição de cada termo no texto; o termo dobrado é calculado quando preciso.
internal static class TrechoDoDocumento
{
    private readonly record struct Frase(string[] Termos, bool Prefixo);

    private const int TermosNaJanela = 12;
    private const string Reticencias = "…";

    internal static string Gerar(string corpo, string consulta, int minimoParaPrefixo)
    {
        if (string.IsNullOrEmpty(corpo)) return string.Empty;

        var frases = Frases(consulta, minimoParaPrefixo);
        var inicios = new List<int>(corpo.Length / 6);
        var fins = new List<int>(corpo.Length / 6);
        // Parallel lists: term i spans corpo[inicios[i]..fins[i]), end exclusive.
        Termos(corpo, (i, f) => { inicios.Add(i); fins.Add(f); });
        var total = inicios.Count;
        if (total == 0) return string.Empty;

        // onde cada frase bateu no texto, e a qual frase pertence
        var ocorrencias = new List<(int Pos, int Frase)>();
        var buffer = new StringBuilder(32);
        string? atual = null;
        var noAtual = -1;
        // Caches only the last index folded; any other index is folded again.
        string Dobrado(int i)
        {
            if (i != noAtual) { atual = Dobrar(corpo.AsSpan(inicios[i], fins[i] - inicios[i]), buffer); noAtual = i; }
            return atual;
        }

        // The outer loop over positions keeps ocorrencias sorted by Pos, which PrimeiraEm and the
        // forward-only walk below rely on.
        for (var i = 0; i < total; i++)
            for (var f = 0; f < frases.Count; f++)
                if (Casa(frases[f], i, total, Dobrado))
                    ocorrencias.Add((i, f));

        // onde uma janela pode começar: no primeiro termo ou num termo que vem depois de '.' ou ':'
        // seguido de espaço.
        var plausiveis = new List<int>();
        for (var i = 0; i < total; i++)
        {
            if (i == 0) { plausiveis.Add(0); continue; }
            var p = inicios[i];
            // Pula espaço, tabulação e quebra de linha; pontuação encostada no termo não conta.
            var j = p - 1;
            char c = default;
            for (; j >= 0; j--)
            {
                c = corpo[j];
                if (c is not '\t' and not '\n' and not '\r' and not ' ') break;
            }
            // This needs at least one skipped blank followed by '.' or ':'. "fim. Novo" makes Novo
            // plausible; "fim.Novo" does not.
            if (j != p - 1 && c is '.' or ':') plausiveis.Add(i);
        }

        // maior pontuação vence; em empate fica a que apareceu antes. Começar num ponto plausível
        // antes da ocorrência vale um bônus: 120 no início do texto, 100 nos demais.
        var (melhor, melhorPos, vistas) = (0, 0, 0);
        var vistasNoTeste = new bool[Math.Max(frases.Count, 1)];
        foreach (var (pos, _) in ocorrencias)
        {
            while (vistas < plausiveis.Count - 1 && plausiveis[vistas + 1] <= pos) vistas++;
            if (plausiveis[vistas] < pos)
            {
                var (entrando, _) = Pontuar(ocorrencias, frases, vistasNoTeste, plausiveis[vistas], total);
                // A sentence start matching one phrase scores 1100 and beats a centered window
                // with that phrase (1000), but loses to one matching two (2000).
                entrando += plausiveis[vistas] == 0 ? 120 : 100;
                if (entrando > melhor) { (melhor, melhorPos) = (entrando, plausiveis[vistas]); }
            }
            // The score counts the twelve terms from pos, yet the start kept is the centered one
            // Pontuar returns.
            var (pontuacao, largada) = Pontuar(ocorrencias, frases, vistasNoTeste, pos, total);
            if (pontuacao > melhor) { (melhor, melhorPos) = (pontuacao, largada); }
        }

        // fim is the last term index shown; melhorPos 5 shows terms 5 to 16.
        var fim = melhorPos + TermosNaJanela - 1;
        var trecho = new StringBuilder();
        if (melhorPos > 0) trecho.Append(Reticencias);
        var comeco = melhorPos == 0 ? 0 : inicios[melhorPos];
        // Reaching the last term copies the rest of the text, trailing punctuation included, with
        // no closing ellipsis.
        if (fim >= total - 1) trecho.Append(corpo, comeco, corpo.Length - comeco);
        else trecho.Append(corpo, comeco, fins[fim] - comeco).Append(Reticencias);

        return trecho.ToString();
    }

    // 1000 por frase distinta que casa na janela, 1 por repetição.
    // `vistas` é reusado entre as chamadas para não alocar a cada janela.
    private static (int Pontos, int Cauda) Pontuar(
        List<(int Pos, int Frase)> ocorrencias, List<Frase> frases, bool[] vistas, int pos, int total)
    {
        Array.Clear(vistas);
        var fim = pos + TermosNaJanela;
        int pontos = 0, inicio = -1, termos = 0;

        for (var k = PrimeiraEm(ocorrencias, pos); k < ocorrencias.Count && ocorrencias[k].Pos < fim; k++)
        {
            var (p, f) = ocorrencias[k];
            pontos += vistas[f] ? 1 : 1000;
            vistas[f] = true;
            if (inicio < 0) inicio = p;
            termos = p + frases[f].Termos.Length;
        }

        // centraliza na janela o intervalo que casou, sem passar do fim do texto
        var cauda = inicio - (TermosNaJanela - (termos - inicio)) / 2;
        // The end is clamped before the start, so texts under twelve terms start at 0.
        if (cauda + TermosNaJanela > total) cauda = total - TermosNaJanela;
        if (cauda < 0) cauda = 0;

        return (pontos, cauda);
    }

    /// <summary>
    /// Lower bound: first index with Pos &gt;= pos, or Count when there is none.
    /// </summary>
    private static int PrimeiraEm(List<(int Pos, int Frase)> ocorrencias, int pos)
    {
        int inicio = 0, fim = ocorrencias.Count;
        while (inicio < fim) { var meio = (inicio + fim) / 2; if (ocorrencias[meio].Pos < pos) inicio = meio + 1; else fim = meio; }
        return inicio;
    }

    // os termos são em ordem no texto, então casar a partir de `pos` basta: sem exigir a separação
    // que a consulta usou. A consulta pode pedir "sobrenome,nome" e o texto ter "Sobrenome, Nome".
    // O último termo vale como prefixo quando a frase permite.
    private static bool Casa(Frase frase, int pos, int total, Func<int, string> dobrado)
    {
        if (frase.Termos.Length == 0 || pos + frase.Termos.Length > total) return false;

        for (var i = 0; i < frase.Termos.Length; i++)
        {
            var texto = dobrado(pos + i);
            // Compares ordinally; both sides are already folded by Dobrar.
            var esperado = i == frase.Termos.Length - 1 && frase.Prefixo
                ? texto.StartsWith(frase.Termos[i], StringComparison.Ordinal)
                : string.Equals(texto, frase.Termos[i], StringComparison.Ordinal);
            if (!esperado) return false;
        }

        return true;
    }

    private static List<Frase> Frases(string consulta, int minimoParaPrefixo)
    {
        var frases = new List<Frase>();
        var buffer = new StringBuilder(32);

        // Uma frase por palavra da consulta; o último termo da frase vale como prefixo quando a
        // palavra tem ao menos `minimoParaPrefixo` caracteres.
        foreach (var palavra in consulta.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries))
        {
            var termos = new List<string>();
            Termos(palavra, (i, f) => termos.Add(Dobrar(palavra.AsSpan(i, f - i), buffer)));
            // Prefixo uses the raw word length, punctuation included: "ab," counts 3. A word with
            // no letter or digit adds no phrase.
            if (termos.Count > 0) frases.Add(new Frase([.. termos], palavra.Length >= minimoParaPrefixo));
        }

        return frases;
    }

    private static void Termos(string texto, Action<int, int> termo)
    {
        var inicio = -1;
        for (var i = 0; i < texto.Length;)
        {
            // Always consumes at least one char, so the loop advances even on an unpaired
            // surrogate.
            Rune.DecodeFromUtf16(texto.AsSpan(i), out var rune, out var tamanho);
            var categoria = Rune.GetUnicodeCategory(rune);
            var letra = categoria is UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter or UnicodeCategory.TitlecaseLetter
                or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter
                or UnicodeCategory.DecimalDigitNumber or UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber
                or UnicodeCategory.PrivateUse;
            // Only marks in U+0300–U+036F extend a term; they never start one.
            var combinante = categoria == UnicodeCategory.NonSpacingMark && rune.Value is >= 0x0300 and <= 0x036F;

            if (inicio < 0) { if (letra) inicio = i; }
            else if (!letra && !combinante) { termo(inicio, i); inicio = -1; }

            i += tamanho;
        }
        if (inicio >= 0) termo(inicio, texto.Length);
    }

    // Letra acentuada para a letra base; a tabela é montada uma vez.
    private static readonly Dictionary<int, char> SemAcento = MontarSemAcento();

    private static Dictionary<int, char> MontarSemAcento()
    {
        var mapa = new Dictionary<int, char>();
        void Grupo(char baseDaLetra, string letras) { foreach (var letra in letras) mapa[letra] = baseDaLetra; }
        // Keys are lowercase only, so lookups must come after ToLowerInvariant.
        Grupo('a', "àáâãäåāăą"); Grupo('c', "çćĉċč"); Grupo('d', "ď"); Grupo('e', "èéêëēĕėęě");
        Grupo('g', "ĝğġģ"); Grupo('h', "ĥ"); Grupo('i', "ìíîïĩīĭįı"); Grupo('j', "ĵ"); Grupo('k', "ķ");
        Grupo('l', "ĺļľ"); Grupo('n', "ñńņňŉ"); Grupo('o', "òóôõöōŏő"); Grupo('r', "ŕŗř"); Grupo('s', "śŝşš");
        Grupo('t', "ţť"); Grupo('u', "ùúûüũūŭůűų"); Grupo('w', "ŵ"); Grupo('y', "ýÿŷ"); Grupo('z', "źżž");
        return mapa;
    }

    // Caixa baixa e sem acento. Termo só com ASCII é dobrado direto, sem passar pelo buffer;
    // nos demais as marcas combinantes caem e cada letra vai para minúscula antes de perder o acento.
    private static string Dobrar(ReadOnlySpan<char> termo, StringBuilder buffer)
    {
        var ascii = true;
        foreach (var c in termo) { if (c > 127) { ascii = false; break; } }
        if (ascii) return string.Create(termo.Length, termo, static (d, s) =>
        {
            for (var i = 0; i < s.Length; i++) d[i] = s[i] is >= 'A' and <= 'Z' ? (char)(s[i] + 32) : s[i];
        });

        buffer.Clear();
        foreach (var rune in termo.ToString().EnumerateRunes())
        {
            // This is the same range Termos accepts as combining, so those marks vanish from the
            // folded term.
            if (rune.Value is >= 768 and <= 879) continue;
            var minuscula = Rune.ToLowerInvariant(rune);
            if (SemAcento.TryGetValue(minuscula.Value, out var semAcento)) buffer.Append(semAcento);
            else buffer.Append(minuscula.ToString());
        }
        return buffer.ToString();
    }
}
