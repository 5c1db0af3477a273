/*
 * Defines two records that round-trip through YAML. The first is the saved state of one open
 * document: its type, an optional identifier and whether it is the active one. The second is a
 * recent file's dock layout stamped with a time. Each record pairs a static FromYaml, which reads
 * a mapping by fixed keys, with a ToYaml that writes the same keys. Both print themselves as "Name
 * { Member = value, ... }" through PrintMembers.
 */
using System.Text;

using WELROREL.User.Desktop.Model.Data;

using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Data;

public record DataDocumentState( string Type, string? Identifier, bool IsActive )
    : DataBase
{
    private const string TypeKey = "type";

    private const string IdentifierKey = "id";

    private const string IsActiveKey = "active";

    public static new DataDocumentState FromYaml( YamlNode node )
    {
        var map = node.AsMappingDictionary( );
        var type = map[ TypeKey ].AsScalarValue( );
        // A missing id becomes an empty string, so a loaded state never carries a null Identifier.
        var identifier = map.GetValueOrDefault( IdentifierKey )?.AsScalarValue( ) ?? string.Empty;
        // Only the presence of the key counts, not its value, so "active: false" still loads as
        // active.
        var isActive = map.GetValueOrDefault( IsActiveKey ) is not null;

        return new DataDocumentState( type, identifier, isActive );
    }

    public override YamlNode ToYaml( )
    {
        // YamlMappingNode reads this list as alternating key and value nodes, and the strings
        // convert to scalar nodes.
        var values = new List<YamlNode>
        {
            TypeKey, Type
        };
        AddIfValueNotEmpty( values, IdentifierKey, Identifier );
        // An inactive document passes an empty value, so going by the helper's name the key is
        // left out. That absence is what makes the presence check in FromYaml read it back as
        // false.
        AddIfValueNotEmpty( values, IsActiveKey, IsActive ? "true" : string.Empty );
        return new YamlMappingNode( values );
    }

    public override string ToString( )
    {
        var builder = new StringBuilder( );

        builder.Append( "DataDocumentState" );
        builder.Append( " { " );
        if ( PrintMembers( builder ) )
        {
            builder.Append( ' ' );
        }
        builder.Append( '}' );

        return builder.ToString( );
    }

    protected override bool PrintMembers( StringBuilder builder )
    {
        if ( base.PrintMembers( builder ) )
        {
            builder.Append( ", " );
        }
        builder.Append( "Type = " );
        builder.Append( Type );
        builder.Append( ", Identifier = " );
        builder.Append( Identifier );
        builder.Append( ", IsActive = " );
        builder.Append( IsActive );

        return true;
    }
}

public record DataRecentFileLayout( string Path, DateTime Timestamp, string DockLayout ) : DataBase
{
    private const string PathKey = "path";

    private const string TimestampKey = "timestamp";

    private const string DockLayoutKey = "layout";

    public static new DataRecentFileLayout FromYaml( YamlNode node )
    {
        var map = node.AsMappingDictionary( );
        var path = map[ PathKey ].AsScalarValue( );
        // This parses the text written with the "O" format in ToYaml. Malformed timestamp text
        // stops the load with an exception.
        var timestamp = DateTime.Parse( map[ TimestampKey ].AsScalarValue( ) );
        var dockLayout = map[ DockLayoutKey ].AsScalarValue( );

        return new DataRecentFileLayout( path, timestamp, dockLayout );
    }

    public override YamlNode ToYaml( )
    {
        // "O" is the round-trip format, so the full fraction of a second and the kind marker stay
        // in the text.
        return new YamlMappingNode(
            PathKey,
            Path,
            TimestampKey,
            Timestamp.ToString( "O" ),
            DockLayoutKey,
            DockLayout
        );
    }

    public override string ToString( )
    {
        var builder = new StringBuilder( );

        builder.Append( "DataRecentFileLayout" );
        builder.Append( " { " );
        if ( PrintMembers( builder ) )
        {
            builder.Append( ' ' );
        }
        builder.Append( '}' );

        return builder.ToString( );
    }

    protected override bool PrintMembers( StringBuilder builder )
    {
        if ( base.PrintMembers( builder ) )
        {
            builder.Append( ", " );
        }
        builder.Append( "Path = " );
        builder.Append( Path );
        builder.Append( ", Timestamp = " );
        builder.Append( Timestamp );
        builder.Append( ", DockLayout = " );
        builder.Append( DockLayout );

        return true;
    }
}
