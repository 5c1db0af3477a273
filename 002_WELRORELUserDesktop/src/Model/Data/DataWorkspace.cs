using System.Collections.ObjectModel;
using System.Text;
using YamlDotNet.RepresentationModel;
using static System.Linq.Enumerable;

namespace WELROREL.User.Desktop.Model.Data;

/// <summary>
/// A holder workspace data.
/// </summary>
/// <param name="Version">
/// A workspace version.
/// </param>
/// <param name="Model">
/// A model condition.
/// </param>
/// <param name="DataSources">
/// A list of data sources.
/// </param>
/// <param name="OptimizerSettings">
/// An optimizer settings.
/// </param>
/// <param name="Estimates">
/// A list of estimated parameters.
/// </param>
public record DataWorkspace(int Version, DataModel Model, ReadOnlyCollection<DataSource> DataSources, DataOptimizerSettings OptimizerSettings
	                                            , ReadOnlyCollection<DataEstimate> Estimates) : DataBase
{
	/// <summary>
	/// An empty workspace.
	/// </summary>
	public static readonly DataWorkspace EmptyWorkspace =
		new(CurrentVersion, DataModel.EmptyModel, ReadOnlyCollection.CreateCollection<DataSource>([]), default!, ReadOnlyCollection.CreateCollection<DataEstimate>([]));

	/// <summary>
	/// A current version.
	/// </summary>
	public const int CurrentVersion = 1;

	/// <summary>
	/// These are the key names used in saved files, so renaming one stops existing files from
	/// reading that entry.
	/// </summary>
	private const string WorkspaceKey = "workspace";
	private const string VersionKey = "version";
	private const string ModelKey = "model";
	private const string DataSourcesKey = "data-sources";
	private const string OptimizerKey = "optimizer";
	private const string EstimatesKey = "estimates";

	/// <summary>
	/// Returns the data of a workspace created from YAML data.
	/// </summary>
	/// <param name="node">
	/// A YAML node.
	/// </param>
	public static DataWorkspace FromYaml(YamlNode node) {
		// The document root must be a mapping holding a "workspace" key whose value is itself a
		// mapping. A missing key throws KeyNotFoundException, and a node of another kind throws
		// ArgumentException.
		var rootMapping = node.AsMappingDictionary()[WorkspaceKey].AsMappingDictionary();
		// The version is required. A missing key or a non-integer value throws instead of falling
		// back to CurrentVersion.
		var version = int.Parse(rootMapping[VersionKey].AsScalarValue());
		// When the key is absent, null is passed on to DataModel.FromYaml.
		var model = DataModel.FromYaml(rootMapping.GetValueOrDefault(ModelKey));
		// An absent key yields an empty list, but a key that is present with a non-sequence value
		// throws.
		var dataSources = (rootMapping.GetValueOrDefault(DataSourcesKey)?.AsSequence()?.Children?.Select(DataSource.FromYaml).ToList()) ?? [];
		var dataSourcesReadOnly = new ReadOnlyCollection<DataSource>(dataSources);
		// When the key is absent, null is passed on to DataOptimizerSettings.FromYaml.
		var optimizerSettings = DataOptimizerSettings.FromYaml(rootMapping.GetValueOrDefault(OptimizerKey));
		var estimates = (rootMapping.GetValueOrDefault(EstimatesKey)?.AsSequence()?.Children?.Select(DataEstimate.FromYaml).ToList()) ?? [];
		var estimatesReadOnly = new ReadOnlyCollection<DataEstimate>(estimates);
		return new DataWorkspace(version, model, dataSourcesReadOnly, optimizerSettings, estimatesReadOnly);
	}

	/// <summary>
	/// Returns the YAML node.
	/// </summary>
	public override YamlNode ToYaml() {
		// The mapping is built from alternating key and value nodes, so each Add below must append
		// exactly one key and one value. Version always comes first.
		var childNodes = new List<YamlNode> { VersionKey, Version.ToString() };
		var model = Model.ToYaml();
		var dataSources = DataSources.ToYaml();
		// EmptyWorkspace holds a null OptimizerSettings, hence the null-conditional call here and
		// the empty-string substitute below.
		var optimizerSettings = OptimizerSettings?.ToYaml();
		var estimates = Estimates.ToYaml();
		AddIfValueNotEmpty(childNodes, ModelKey, model);
		AddIfValueNotEmpty(childNodes, DataSourcesKey, dataSources);
		AddIfValueNotEmpty(childNodes, OptimizerKey, optimizerSettings ?? string.Empty);
		AddIfValueNotEmpty(childNodes, EstimatesKey, estimates);
		// This wraps the mapping under "workspace", which is the shape FromYaml expects at its
		// root.
		return new YamlMappingNode(WorkspaceKey, new YamlMappingNode(childNodes));
	}

	/// <summary>
	/// Returns a string representation of this instance.
	/// </summary>
	public override string ToString() {
		var builder = new StringBuilder();
		builder.Append(nameof(DataWorkspace));
		builder.Append(" { ");

		// This keeps the default record format, for example "DataWorkspace { Version = 1, ... }".
		if (this.PrintMembers(builder)) {
			builder.Append(' ');
		}

		builder.Append('}');

		return builder.ToString();
	}

	/// <summary>
	/// Returns a string representation of this instance.
	/// </summary>
	/// <param name="builder">
	/// A string builder.
	/// </param>
	protected override bool PrintMembers(StringBuilder builder) {
		if (base.PrintMembers(builder)) {
			builder.Append(", ");
		}

		builder.Append($"{nameof(Version)} = ");
		builder.Append(Version.ToString());
		builder.Append($", {nameof(Model)} = ");
		builder.Append(Model);
		builder.Append($", {nameof(DataSources)} = ");
		// Appending a collection writes its ToString result, which is the type name rather than
		// the elements.
		builder.Append(DataSources);
		builder.Append($", {nameof(OptimizerSettings)} = ");
		builder.Append(OptimizerSettings);
		builder.Append($", {nameof(Estimates)} = ");
		builder.Append(Estimates);

		return true;
	}
}
