/*
 * Reads and writes an estimation result as a YAML mapping, one key per record member, with nested
 * values delegated to their own FromYaml and ToYaml methods. Both directions share the key
 * constants and the invariant-culture number format, so a saved mapping reads back into the same
 * values. The two matrices and the completion flag are optional in the mapping: an absent matrix
 * reads as null and an absent flag as completed. ToYaml writes the flag only when it is false, and
 * routes the matrices through AddIfValueNotEmpty. ToString and PrintMembers give the record a text
 * form in the usual record layout.
 */
using System.Text;
using System.Collections.ObjectModel;
using System.Globalization;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Model.Data;

/// <summary>
/// Serializable representation of an estimation project.
/// </summary>
public record DataEstimate(
    string Name,
    double AkaikeInformationCriterion,
    double OverallLogLikelihood,
    ReadOnlyDictionary<string, double> LogLikelihoods,
    int MinimumSufficientStatistic,
    ReadOnlyCollection<DataEstimateValue> Estimates,
    double[,] CovarianceMatrix,
    double[,] CorrelationMatrix,
    ReadOnlyCollection<DataResidual> Residuals,
    string Log,
    DataModel ModelSnapshot,
    ReadOnlyCollection<DataSourceSnapshot> DataSources,
    bool Completed
) : DataBase
{
    /// <summary>
    /// Mapping keys used by both FromYaml and ToYaml; renaming one leaves files written before the
    /// change unreadable, because FromYaml would no longer find the key.
    /// </summary>
    private const string NameKey = "name";
    private const string AkaikeInformationCriterionKey = "aic";
    private const string OverallLogLikelihoodKey = "overall-log-likelihood";
    private const string LogLikelihoodsKey = "log-likelihoods";
    private const string MinimumSufficientStatisticKey = "min-sufficient-statistic";
    private const string EstimatesKey = "estimates";
    private const string CovarianceMatrixKey = "covariance";
    private const string CorrelationMatrixKey = "correlation";
    private const string ResidualsKey = "residuals";
    private const string LogKey = "log";
    private const string ModelSnapshotKey = "model";
    private const string DataSourcesKey = "data-sources";
    private const string CompletedKey = "completed";

    /// <summary>
    /// Deserializes an estimation project.
    /// </summary>
    /// <param name="node">YAML node</param>
    public static DataEstimate FromYaml(YamlNode node)
    {
        // Required keys are read with the indexer, so a missing one fails here. Only covariance,
        // correlation and completed are looked up with GetValueOrDefault and may be absent.
        IDictionary<YamlNode, YamlNode> map = node.AsMappingDictionary();
        string name = map[NameKey].AsScalarValue();
        // Numbers are parsed in the invariant culture, just as ToYaml formats them, so a file reads
        // the same on a machine with a decimal comma as on one with a decimal point.
        double aic = double.Parse(map[AkaikeInformationCriterionKey].AsScalarValue(), CultureInfo.InvariantCulture);
        double oll = double.Parse(map[OverallLogLikelihoodKey].AsScalarValue(), CultureInfo.InvariantCulture);
        ReadOnlyDictionary<string, double> lls = map[LogLikelihoodsKey].ToDictionary(v => double.Parse(v, CultureInfo.InvariantCulture));
        int min = int.Parse(map[MinimumSufficientStatisticKey].AsScalarValue(), CultureInfo.InvariantCulture);
        ReadOnlyCollection<DataEstimateValue> estimates = [.. map[EstimatesKey].AsSequence().Children.Select(DataEstimateValue.FromYaml)];
        // An absent matrix key gives null, which the null-forgiving operators in the constructor
        // call carry into the record unchanged; WriteMatrix accepts that null later.
        double[,]? covar = ReadMatrix(map.GetValueOrDefault(CovarianceMatrixKey));
        double[,]? corr = ReadMatrix(map.GetValueOrDefault(CorrelationMatrixKey));
        ReadOnlyCollection<DataResidual> residuals = [.. map[ResidualsKey].AsSequence().Children.Select(DataResidual.FromYaml)];
        string log = map[LogKey].AsScalarValue();
        DataModel model = DataModel.FromYaml(map[ModelSnapshotKey]);
        ReadOnlyCollection<DataSourceSnapshot> sources = [.. map[DataSourcesKey].AsSequence().Children.Select(DataSourceSnapshot.FromYaml)];
        // ToYaml writes this key only for an unfinished run, as the text False. When the key is
        // absent, or the parse gives no value, the estimate counts as completed.
        bool completed = ParseBoolOrDefault(map.GetValueOrDefault(CompletedKey)?.AsScalarValue()) ?? true;
        return new(name, aic, oll, lls, min, estimates, covar!, corr!, residuals, log, model, sources, completed);
    }

    /// <summary>
    /// Serializes an estimation project.
    /// </summary>
    public override YamlNode ToYaml()
    {
        // Keys and values alternate in this list, and YamlMappingNode pairs them two by two, so
        // every key must be followed directly by its value. The log uses literal style so its line
        // breaks survive as a block scalar.
        List<YamlNode> children = [
            NameKey, Name,
            AkaikeInformationCriterionKey, AkaikeInformationCriterion.ToString(CultureInfo.InvariantCulture),
            OverallLogLikelihoodKey, OverallLogLikelihood.ToString(CultureInfo.InvariantCulture),
            LogLikelihoodsKey, LogLikelihoods.ToYaml(),
            MinimumSufficientStatisticKey, MinimumSufficientStatistic.ToString(CultureInfo.InvariantCulture),
            EstimatesKey, new YamlSequenceNode(Estimates.Select(e => e.ToYaml())),
            ResidualsKey, new YamlSequenceNode(Residuals.Select(r => r.ToYaml())),
            LogKey, new YamlScalarNode(Log) { Style = ScalarStyle.Literal },
            ModelSnapshotKey, ModelSnapshot.ToYaml(),
            DataSourcesKey, new YamlSequenceNode(DataSources.Select(d => d.ToYaml())),
        ];

        if (!Completed)
        {
            children.Add(CompletedKey);
            children.Add(false.ToString());
        }

        // WriteMatrix returns an empty scalar for a null matrix, and that is the value handed on
        // here; FromYaml maps an absent key back to null.
        AddIfValueNotEmpty(children, CovarianceMatrixKey, WriteMatrix(CovarianceMatrix));
        AddIfValueNotEmpty(children, CorrelationMatrixKey, WriteMatrix(CorrelationMatrix));

        return new YamlMappingNode(children);
    }

    /// <summary>
    /// Parses a YAML matrix.
    /// </summary>
    /// <param name="node">YAML node, which may be <c>null</c></param>
    private static double[,]? ReadMatrix(YamlNode? node)
    {
        if (node == null)
        {
            return null;
        }

        // The outer sequence length alone sets the size: n items give an n by n matrix, and an
        // empty sequence gives 0 by 0. Each inner sequence needs at least n entries; extra ones
        // are ignored.
        YamlSequenceNode rowsNode = node.AsSequence();
        int n = rowsNode.Children.Count;

        double[,] matrix = new double[n, n];

        for (int j = 0; j < n; j++)
        {
            YamlSequenceNode entryNode = rowsNode[j].AsSequence();

            for (int i = 0; i < n; i++)
            {
                // Item j fills the second index, so each inner sequence is the slice
                // matrix[0..n-1, j], matching WriteMatrix. Example: writing {{1, 2}, {3, 4}} gives
                // [[1, 3], [2, 4]], and reading that back puts 2 at matrix[0, 1] again.
                matrix[i, j] = double.Parse(entryNode[i].AsScalar().Value!, CultureInfo.InvariantCulture);
            }
        }

        return matrix;
    }

    /// <summary>
    /// Serializes a matrix, or returns an empty scalar if the given <paramref name="matrix"/> is <c>null</c>.
    /// </summary>
    private static YamlNode WriteMatrix(double[,]? matrix)
    {
        if (matrix == null)
        {
            return string.Empty; // Used to indicate that matrix is null
        }

        List<YamlNode> rowsNode = [];

        // The outer loop runs over the second dimension, giving one sequence item per index j, in
        // the order ReadMatrix reads them back.
        for (int j = 0; j < matrix.GetLength(1); j++)
        {
            List<YamlNode> entriesNode = [];

            for (int i = 0; i < matrix.GetLength(0); i++)
            {
                entriesNode.Add(matrix[i, j].ToString(CultureInfo.InvariantCulture));
            }

            rowsNode.Add(new YamlSequenceNode(entriesNode));
        }

        return new YamlSequenceNode(rowsNode);
    }

    /// <summary>
    /// Builds the same layout as a record's default text form: the type name, then the members from
    /// PrintMembers inside braces. A space goes before the closing brace when PrintMembers reports
    /// it wrote anything, which here it always does.
    /// </summary>
    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append(nameof(DataEstimate));
        builder.Append(" { ");

        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');

        return builder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        // The comma is added only when the base wrote members, so the list never starts with a
        // separator.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append($"{nameof(Name)} = ");
        builder.Append(Name);
        builder.Append($", {nameof(AkaikeInformationCriterion)} = ");
        builder.Append(AkaikeInformationCriterion);
        builder.Append($", {nameof(OverallLogLikelihood)} = ");
        builder.Append(OverallLogLikelihood);
        builder.Append($", {nameof(LogLikelihoods)} = ");
        builder.Append(LogLikelihoods);
        builder.Append($", {nameof(MinimumSufficientStatistic)} = ");
        builder.Append(MinimumSufficientStatistic);
        builder.Append($", {nameof(Estimates)} = ");
        builder.Append(Estimates);
        builder.Append($", {nameof(CovarianceMatrix)} = ");
        // Append(object) writes the array's ToString, which for a double[,] is its type name
        // rather than its elements. The collections likewise print whatever their ToString
        // returns, and doubles here use the current culture, unlike ToYaml.
        builder.Append(CovarianceMatrix);
        builder.Append($", {nameof(CorrelationMatrix)} = ");
        builder.Append(CorrelationMatrix);
        builder.Append($", {nameof(Residuals)} = ");
        builder.Append(Residuals);
        builder.Append($", {nameof(Log)} = ");
        builder.Append(Log);
        builder.Append($", {nameof(ModelSnapshot)} = ");
        builder.Append(ModelSnapshot);
        builder.Append($", {nameof(DataSources)} = ");
        builder.Append(DataSources);
        builder.Append($", {nameof(Completed)} = ");
        builder.Append(Completed);

        return true;
    }
}
