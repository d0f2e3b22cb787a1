/*
 * Lists a workbook's worksheets in declared order, each as a display name paired with its ZIP
 * entry path. The sheet elements of workbook.xml give names and r:id values. Each id is looked up
 * in the workbook relationships, and the target is resolved to an entry path. When no sheet can be
 * resolved this way, 64 guessed paths, sheet1.xml through sheet64.xml, are returned instead, and
 * the caller skips those that do not exist.
 */
using System.IO.Compression;
using System.Xml;

namespace LorsaNex.Extraction;

internal static class XlsxWorkbookIndex
{
    private const string WorkbookPath = "xl/workbook.xml";
    private const string WorkbookRelationshipsPath = "xl/_rels/workbook.xml.rels";
    private const string WorkbookBaseDirectory = "xl/";

    /// <summary>
    /// The sheet's r:id attribute is matched by this namespace URI, so any prefix works.
    /// </summary>
    private const string RelationshipsNamespace =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    private const int MaxProbedSheets = 64;

    internal static IReadOnlyList<XlsxSheet> Sheets(ZipArchive archive)
    {
        var declared = DeclaredSheets(archive);
        // An empty result, whether from missing parts, unreadable XML or unresolvable ids,
        // switches to the guessed paths.
        return declared.Count > 0 ? declared : ProbedSheetCandidates();
    }

    private static IReadOnlyList<XlsxSheet> DeclaredSheets(ZipArchive archive)
    {
        if (archive.GetEntry(WorkbookPath) is not { } workbookPart
            || archive.GetEntry(WorkbookRelationshipsPath) is not { } workbookRels)
        {
            return [];
        }

        List<(string Name, string? RelationshipId)> declaredSheets;
        Dictionary<string, string> relationships;

        // A parse error in either part discards all declarations, which leads to the fallback.
        try
        {
            declaredSheets = ReadDeclaredSheets(workbookPart);
            relationships = ReadRelationshipTargets(workbookRels);
        }
        catch (Exception problem) when (problem is InvalidDataException or XmlException)
        {
            return [];
        }

        var result = new List<XlsxSheet>(declaredSheets.Count);

        // A sheet is dropped if it has no id, if its id has no relationship, or if its target is
        // empty. The order of the rest is kept.
        foreach (var (name, relationshipId) in declaredSheets)
        {
            if (relationshipId is not null && relationships.TryGetValue(relationshipId, out var target)
                && Resolve(target) is { } entryPath)
            {
                result.Add(new XlsxSheet(name, entryPath));
            }
        }

        return result;
    }

    private static List<(string Name, string? RelationshipId)> ReadDeclaredSheets(ZipArchiveEntry entry)
    {
        var declaredSheets = new List<(string Name, string? RelationshipId)>();
        // Only sheet elements found while inside a non-empty sheets element are counted.
        var insideGroup = false;

        using var part = entry.Open();
        using var reader = XmlReader.Create(part, OoxmlXml.ReaderSettings);

        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "sheets")
            {
                insideGroup = !reader.IsEmptyElement;
                continue;
            }

            if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "sheets")
            {
                insideGroup = false;
                continue;
            }

            if (insideGroup
                && reader.NodeType == XmlNodeType.Element
                && reader.LocalName == "sheet"
                && reader.GetAttribute("name") is { } name)
            {
                declaredSheets.Add((name, reader.GetAttribute("id", RelationshipsNamespace)));
            }
        }

        return declaredSheets;
    }

    private static Dictionary<string, string> ReadRelationshipTargets(ZipArchiveEntry entry)
    {
        var targets = new Dictionary<string, string>(StringComparer.Ordinal);

        using var part = entry.Open();
        using var reader = XmlReader.Create(part, OoxmlXml.ReaderSettings);

        while (reader.Read())
        {
            // Relationships marked External are not kept, so every target resolved later names a
            // part in the package.
            if (reader.NodeType != XmlNodeType.Element
                || reader.LocalName != "Relationship"
                || reader.GetAttribute("TargetMode") == "External")
            {
                continue;
            }

            if (reader.GetAttribute("Id") is not { } id
                || reader.GetAttribute("Target") is not { } target)
            {
                continue;
            }

            // If an Id appears twice, the later Target wins.
            targets[id] = target;
        }

        return targets;
    }

    private static List<XlsxSheet> ProbedSheetCandidates()
    {
        var candidates = new List<XlsxSheet>(MaxProbedSheets);

        for (var index = 1; index <= MaxProbedSheets; index++)
        {
            // Guessed sheets are named "Planilha 1", "Planilha 2" and so on.
            candidates.Add(new XlsxSheet($"Planilha {index}", $"{WorkbookBaseDirectory}worksheets/sheet{index}.xml"));
        }

        return candidates;
    }

    /// <summary>
    /// Alvo iniciado por barra é relativo à raiz do pacote; os demais, à pasta <c>xl/</c>.
    /// </summary>
    private static string? Resolve(string target)
    {
        if (target == "")
        {
            return null;
        }

        // For example, "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml", and
        // "/xl/worksheets/sheet2.xml" becomes "xl/worksheets/sheet2.xml".
        return target[0] == '/' ? target[1..] : WorkbookBaseDirectory + target;
    }
}

/// <summary>
/// Name is written as the heading line before the sheet's text; EntryPath is the ZIP entry looked
/// up with GetEntry.
/// </summary>
internal readonly record struct XlsxSheet(string Name, string EntryPath);
