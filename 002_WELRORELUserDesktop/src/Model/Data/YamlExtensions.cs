using System.Collections.ObjectModel;
using System.Globalization;
using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Model.Data;

/// <summary>
/// Provides extension methods for interacting with YAML nodes.
/// </summary>
public static class YamlExtensions
{
	/// <summary>
	/// Gets the scalar value of the specified YAML node.
	/// </summary>
	/// <param name="self">
	/// A YAML node.
	/// </param>
	public static YamlScalarNode AsScalar(this YamlNode self)
		=> (self.NodeType is YamlNodeType.Scalar) ? (YamlScalarNode)self : throw new ArgumentException("Expected a scalar node.", nameof(self));

	/// <summary>
	/// Gets the scalar value of the specified YAML node.
	/// </summary>
	/// <param name="self">
	/// A YAML node.
	/// </param>
	public static string AsScalarValue(this YamlNode self)
		=> self.AsScalar().Value;

	/// <summary>
	/// Gets the sequence value of the specified YAML node.
	/// </summary>
	/// <param name="self">
	/// A YAML node.
	/// </param>
	public static YamlSequenceNode AsSequence(this YamlNode self)
		=> (self.NodeType is YamlNodeType.Sequence) ? (YamlSequenceNode)self : throw new ArgumentException("Expected a sequence node.", nameof(self));

	/// <summary>
	/// Gets the mapping value of the specified YAML node.
	/// </summary>
	/// <param name="self">
	/// A YAML node.
	/// </param>
	public static YamlMappingNode AsMapping(this YamlNode self)
		=> (self.NodeType is YamlNodeType.Mapping) ? (YamlMappingNode)self : throw new ArgumentException("Expected a mapping node.", nameof(self));

	/// <summary>
	/// Gets the mapping value of the specified YAML node.
	/// </summary>
	/// <param name="self">
	/// A YAML node.
	/// </param>
	public static IDictionary<YamlNode, YamlNode> AsMappingDictionary(this YamlNode self)
		=> self.AsMapping().Children;

	/// <summary>
	/// Gets the value associated with the specified key, or <see langword="null"/> if the key is not present.
	/// </summary>
	/// <param name="self">
	/// The dictionary containing the key-value pairs.
	/// </param>
	/// <param name="key">
	/// The key whose value to retrieve.
	/// </param>
	public static YamlNode? GetValueOrDefault(this IDictionary<YamlNode, YamlNode> self, YamlNode key) {
		// Return the value if the key exists.
		if (self.TryGetValue(key, out var value)) {
			return value;
		}

		// There is no key.
		return default;
	}

	/// <summary>
	/// Converts an assumed-YAML object into a dictionary.
	/// </summary>
	/// <param name="self">
	/// A YAML object.
	/// </param>
	public static ReadOnlyDictionary<string, string> ToDictionary(this YamlNode self) {
		var dictionary = new Dictionary<string, string>();

		// A null node gives an empty dictionary instead of throwing. This lets a GetValueOrDefault
		// result for an absent key be passed straight in.
		if (self is null) {
			return new ReadOnlyDictionary<string, string>(dictionary);
		}

		if (self.NodeType is not YamlNodeType.Mapping) {
			throw new ArgumentException("Expected a mapping node.", nameof(self));
		}

		// Recorre las entradas del nodo
		foreach (var entry in ((YamlMappingNode)self).Children) {
			// Only flat mappings are accepted. A nested mapping or sequence throws rather than
			// being flattened.
			if (entry.Key.NodeType is not YamlNodeType.Scalar) {
				throw new ArgumentException($"Key '{entry.Key}' in mapping must be a scalar.", nameof(self));
			}

			if (entry.Value.NodeType is not YamlNodeType.Scalar) {
				throw new ArgumentException($"Value '{entry.Value}' in mapping must be a scalar.", nameof(self));
			}

			// A null scalar value is stored as an empty string. Add throws ArgumentException if
			// two keys produce the same string.
			dictionary.Add(entry.Key.ToString(), entry.Value.AsScalarValue() ?? string.Empty);
		}

		return new ReadOnlyDictionary<string, string>(dictionary);
	}

	/// <summary>
	/// Converts an assumed-YAML object into a dictionary.
	/// </summary>
	/// <param name="self">
	/// A YAML object.
	/// </param>
	/// <param name="selector">
	/// A selector.
	/// </param>
	public static ReadOnlyDictionary<string, T> ToDictionary<T>(this YamlNode self, Func<string, T> selector) {
		var dictionary = new Dictionary<string, T>();

		// A null node gives an empty dictionary instead of throwing, as in the non-generic
		// overload.
		if (self is null) {
			return new ReadOnlyDictionary<string, T>(dictionary);
		}

		if (self.NodeType is not YamlNodeType.Mapping) {
			throw new ArgumentException("Expected a mapping node.", nameof(self));
		}

		// Recorre las entradas del nodo
		foreach (var entry in ((YamlMappingNode)self).Children) {
			// Only flat mappings are accepted. A nested mapping or sequence throws rather than
			// being flattened.
			if (entry.Key.NodeType is not YamlNodeType.Scalar) {
				throw new ArgumentException($"Key '{entry.Key}' in mapping must be a scalar.", nameof(self));
			}

			if (entry.Value.NodeType is not YamlNodeType.Scalar) {
				throw new ArgumentException($"Value '{entry.Value}' in mapping must be a scalar.", nameof(self));
			}

			// Unlike the non-generic overload, a null scalar value reaches the selector unchanged,
			// so the selector must accept null.
			dictionary.Add(entry.Key.ToString(), selector(entry.Value.AsScalarValue()));
		}

		return new ReadOnlyDictionary<string, T>(dictionary);
	}

	/// <summary>
	/// Converts a dictionary into an assumed-YAML mapping node. Numbers are written in the invariant
	/// culture, so the file reads the same whatever the machine's.
	/// </summary>
	/// <param name="self">
	/// A YAML object.
	/// </param>
	public static YamlNode ToYaml<T>(this ReadOnlyDictionary<string, T> self)
		=> new YamlMappingNode(self.Select(p => new KeyValuePair<YamlNode, YamlNode>(p.Key, Convert.ToString(p.Value, CultureInfo.InvariantCulture)!)));

	/// <summary>
	/// Converts a readonly collection into an assumed-YAML sequence node.
	/// </summary>
	/// <param name="self">
	/// A YAML object.
	/// </param>
	public static YamlNode ToYaml<T>(this ReadOnlyCollection<T> self) where T : DataBase
		=> new YamlSequenceNode(self.Select(d => d.ToYaml()));
}
