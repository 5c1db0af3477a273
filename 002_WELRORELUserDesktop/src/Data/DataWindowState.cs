/*
 * Holds a window's state name, position and size, and converts them to and from a flat YAML
 * mapping of five scalar keys. FromYaml treats a null node as no saved state. ToYaml always writes
 * every key that FromYaml reads, so its output loads back.
 */
using System.Text;

using WELROREL.User.Desktop.Model.Data;

using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Data;

public record DataWindowState( string WindowState, int X, int Y, int Width, int Height )
    : DataBase
{
    public const string NormalState = "normal";

    public const string MinimizedState = "minimized";

    public const string MaximizedState = "maximized";

    private const string StateKey = "state";

    private const string XKey = "x";

    private const string YKey = "y";

    private const string WidthKey = "width";

    private const string HeightKey = "height";

    public static new DataWindowState? FromYaml( YamlNode? node )
    {
        // A null node yields null rather than an error, so an absent entry can be handed in
        // directly.
        if ( node is null )
        {
            return null;
        }

        var map = node.AsMappingDictionary( );

        // The state text is kept as written and is not checked against the three constants above.
        var windowState = map[ StateKey ].AsScalarValue( );
        // Each number must be integer text. A value such as "12.5", or a blank value, throws
        // FormatException, and a value outside int's range throws OverflowException.
        var x = int.Parse( map[ XKey ].AsScalarValue( ) );
        var y = int.Parse( map[ YKey ].AsScalarValue( ) );
        var width = int.Parse( map[ WidthKey ].AsScalarValue( ) );
        var height = int.Parse( map[ HeightKey ].AsScalarValue( ) );

        return new DataWindowState( windowState, x, y, width, height );
    }

    public override YamlNode ToYaml( )
    {
        return new YamlMappingNode(
            StateKey,    WindowState,
            XKey,        X.ToString( ),
            YKey,        Y.ToString( ),
            WidthKey,    Width.ToString( ),
            HeightKey, Height.ToString( )
        );
    }

    public override string ToString( )
    {
        var builder = new StringBuilder( );

        builder.Append( "DataWindowState" );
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
        builder.Append( "WindowState = " );
        builder.Append( WindowState );
        builder.Append( ", X = " );
        builder.Append( X );
        builder.Append( ", Y = " );
        builder.Append( Y );
        builder.Append( ", Width = " );
        builder.Append( Width );
        builder.Append( ", Height = " );
        builder.Append( Height );

        return true;
    }
}
