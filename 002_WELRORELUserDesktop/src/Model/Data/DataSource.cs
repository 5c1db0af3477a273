/*
 * Describes where a data source's file lives and how its CSV should be read, and converts that
 * description to and from YAML. FromYaml accepts either a mapping with a path entry plus optional
 * flags, or just the path on its own, which ParsePaths splits into absolute and relative parts by
 * whether each is rooted. ToYaml writes the short path-only form whenever every option still holds
 * its default, so both forms read back to the same record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Model.Data;

/// <summary>
/// Either path may be an empty string when it was not given, and both column indexes use -1 to mean
/// that no column was set.
/// </summary>
public record DataSource(
    string AbsolutePath,
    string RelativePath,
    bool IsAutoImport,
    bool CsvHasQuotes,
    bool CsvHasHeaders,
    int CsvLabelsColumn,
    int CsvCountsColumn) : DataBase
{
    private const string PathKey = "path";

    /// <summary>
    /// Option keys for the mapping form. Each one is optional when reading.
    /// </summary>
    private const string AutoImportKey = "auto-import";
    private const string CsvHasQuotesKey = "has-quotes";
    private const string CsvHasHeadersKey = "has-headers";
    private const string CsvLabelsColumnKey = "labels-column";
    private const string CsvCountsColumnKey = "counts-column";

    public static DataSource FromYaml(YamlNode node)
    {
        switch (node.NodeType)
        {
            case YamlNodeType.Mapping:
                var dict = node.AsMappingDictionary();

                // In mapping form the path entry is required and may itself be a scalar or a
                // sequence.
                ParsePaths(dict[PathKey], out var absPath, out var relPath);

                // Absent flags fall back to false and absent column keys to -1, the same defaults
                // the path-only branch below uses.
                var autoImp = ParseBoolOrDefault(dict.GetValueOrDefault(AutoImportKey)?.AsScalarValue()) ?? false;
                var csvHasQuotes = ParseBoolOrDefault(dict.GetValueOrDefault(CsvHasQuotesKey)?.AsScalarValue()) ?? false;
                var csvHasHeaders = ParseBoolOrDefault(dict.GetValueOrDefault(CsvHasHeadersKey)?.AsScalarValue()) ?? false;
                var csvLabelsCol = ParseIntOrDefault(dict.GetValueOrDefault(CsvLabelsColumnKey)?.AsScalarValue()) ?? -1;
                var csvCountsCol = ParseIntOrDefault(dict.GetValueOrDefault(CsvCountsColumnKey)?.AsScalarValue()) ?? -1;

                return new(absPath, relPath, autoImp, csvHasQuotes, csvHasHeaders, csvLabelsCol, csvCountsCol);
            // A bare path or path list carries no options, so every flag is false and both columns
            // are -1.
            case YamlNodeType.Scalar:
            case YamlNodeType.Sequence:
                ParsePaths(node, out var _absPath, out var _relPath);

                return new(_absPath, _relPath, false, false, false, -1, -1);
            default:
                throw new ArgumentException("Invalid data source.");
        }
    }

    public override YamlNode ToYaml()
    {
        // The short form is written only when every option matches the defaults FromYaml gives a
        // path-only node; with any other value, those options would be lost on the next read.
        if (!IsAutoImport && !CsvHasQuotes && !CsvHasHeaders && CsvCountsColumn == -1 && CsvLabelsColumn == -1)
        {
            // Simple, no need for boilerplate stuff

            return new YamlSequenceNode
            (
                AbsolutePath,
                RelativePath
            );
        }

        // The mapping is built as a flat key, value, key, value list, and the path stays a
        // two-item sequence with the absolute path first.
        var nodes = new List<YamlNode>
        {
            PathKey,
            new YamlSequenceNode
            (
                AbsolutePath,
                RelativePath
            ),
        };

        // Each option is written only when it differs from its default, so reading it back hits
        // the same fallback values in FromYaml.
        if (IsAutoImport)
        {
            nodes.Add(AutoImportKey);
            nodes.Add(true.ToString());
        }

        if (CsvHasQuotes)
        {
            nodes.Add(CsvHasQuotesKey);
            nodes.Add(true.ToString());
        }

        if (CsvHasHeaders)
        {
            nodes.Add(CsvHasHeadersKey);
            nodes.Add(true.ToString());
        }

        if (CsvLabelsColumn != -1)
        {
            nodes.Add(CsvLabelsColumnKey);
            nodes.Add(CsvLabelsColumn.ToString());
        }

        if (CsvCountsColumn != -1)
        {
            nodes.Add(CsvCountsColumnKey);
            nodes.Add(CsvCountsColumn.ToString());
        }

        return new YamlMappingNode(nodes);
    }

    /// <summary>
    /// Rootedness decides the slot: a scalar such as /data/a.csv becomes the absolute path and
    /// data/a.csv the relative one, with the other left empty.
    /// </summary>
    private static void ParsePaths(YamlNode node, out string absolutePath, out string relativePath)
    {
        switch (node.NodeType)
        {
            case YamlNodeType.Scalar:
                var str = node.AsScalarValue();
                if (Path.IsPathRooted(str))
                {
                    absolutePath = str;
                    relativePath = string.Empty;
                }
                else
                {
                    absolutePath = string.Empty;
                    relativePath = str;
                }

                break;
            case YamlNodeType.Sequence:
                absolutePath = string.Empty;
                relativePath = string.Empty;

                // Order does not matter: [b.csv, /data/a.csv] yields absolute /data/a.csv and
                // relative b.csv, while a second entry of the same kind throws.
                foreach (var item in node
                    .AsSequence()
                    .Children
                    .Select(n => n.AsScalarValue()))
                {
                    if (Path.IsPathRooted(item))
                    {
                        if (absolutePath != string.Empty)
                        {
                            throw new ArgumentException("Cannot have more than one absolute path for a data source.");
                        }
                        absolutePath = item;
                    }
                    else
                    {
                        if (relativePath != string.Empty)
                        {
                            throw new ArgumentException("Cannot have more than one relative path for a data source.");
                        }
                        relativePath = item;
                    }
                }

                // A sequence that fills neither slot is rejected, whereas a scalar is taken as it
                // is.
                if (absolutePath == string.Empty && relativePath == string.Empty)
                {
                    throw new ArgumentException("At least one path must be specified.");
                }
                break;
            default:
                throw new ArgumentException("Expected scalar or sequence for path.");
        }
    }
}
