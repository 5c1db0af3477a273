/*
 * Records which of four workspace tool sections are expanded, and saves them as a YAML mapping
 * with one fixed kebab-case key per flag.
 */
using WELROREL.User.Desktop.Model.Data;

using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Data;

public record DataWorkspaceToolState( bool ParametersExpanded, bool ConvenienceFunctionsExpanded, bool LikelihoodsExpanded, bool EstimatesExpanded )
    : DataBase
{
    private const string ParametersExpandedKey = "parameters-expanded";

    private const string ConvenienceFunctionsExpandedKey = "convenience-functions-expanded";

    private const string LikelihoodsExpandedKey = "likelihoods-expanded";

    private const string EstimatesExpandedKey = "estimates-expanded";

    /// <summary>
    /// A missing or unreadable flag reads back as expanded.
    /// </summary>
    public static new DataWorkspaceToolState FromYaml( YamlNode node )
    {
        var map = node.AsMappingDictionary( );

        // Through the ?. chain, a missing key passes null to ParseBoolOrDefault, and a null result
        // from it becomes true.
        bool Read( string key ) => ParseBoolOrDefault( map.GetValueOrDefault( key )?.AsScalarValue( ) ) ?? true;

        // All four arguments are bool and must follow the record's positional order, since a
        // swapped pair would still compile.
        return new DataWorkspaceToolState( Read( ParametersExpandedKey ), Read( ConvenienceFunctionsExpandedKey ),
                                           Read( LikelihoodsExpandedKey ), Read( EstimatesExpandedKey ) );
    }

    public override YamlNode ToYaml( )
    {
        // The arguments alternate key and value. bool.ToString writes True or False, and FromYaml
        // has to read that text back.
        return new YamlMappingNode(
            ParametersExpandedKey,           ParametersExpanded.ToString( ),
            ConvenienceFunctionsExpandedKey, ConvenienceFunctionsExpanded.ToString( ),
            LikelihoodsExpandedKey,          LikelihoodsExpanded.ToString( ),
            EstimatesExpandedKey,            EstimatesExpanded.ToString( )
        );
    }
}
