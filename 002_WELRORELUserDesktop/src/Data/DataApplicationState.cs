/*
 * Reads and writes the saved application session as a single YAML mapping: window geometry, the
 * workspace path and its unsaved-changes flag, dock layout text and workspace tool state. The
 * workspace's own keys and the keys here share that one mapping. FromYaml passes the whole node to
 * DataWorkspace.FromYaml, and ToYaml starts from Workspace.ToYaml and adds its keys to it.
 * ToString and PrintMembers print the record as "DataApplicationState { Name = value, ... }".
 */
using System.Text;

using WELROREL.User.Desktop.Model.Data;

using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Data;

public record DataApplicationState( DataWindowState? WindowState, string? WorkspacePath, bool NeedsSaving, DataWorkspace Workspace, string DockLayout, DataWorkspaceToolState WorkspaceToolState )
    : DataBase( )
{
    private const string WindowStateKey = "window-state";

    private const string WorkspacePathKey = "path";

    private const string NeedsSavingKey = "needs-saving";

    private const string DockLayoutKey = "layout";

    private const string WorkspaceToolStateKey = "workspace-tool";

    public static new DataApplicationState FromYaml( YamlNode node )
    {
        var map = node.AsMappingDictionary( );

        var windowState = DataWindowState.FromYaml( map[ WindowStateKey ] );
        var workspacePath = map.GetValueOrDefault( WorkspacePathKey )?.AsScalarValue( );
        // A missing or unparsed needs-saving value defaults to true. ToYaml writes this key only
        // when a path is present, so a state with no WorkspacePath and NeedsSaving false reads
        // back with NeedsSaving true.
        var needsSaving = ParseBoolOrDefault( map.GetValueOrDefault( NeedsSavingKey )?.AsScalarValue( ) ) ?? true;
        var workspace = DataWorkspace.FromYaml( node );
        var dockLayout = map[ DockLayoutKey ].AsScalarValue( );
        var workspaceToolState = DataWorkspaceToolState.FromYaml( map[ WorkspaceToolStateKey ] );

        return new DataApplicationState( windowState, workspacePath, needsSaving, workspace, dockLayout, workspaceToolState );
    }

    public override YamlNode ToYaml( )
    {
        // The keys added below must not repeat any key the workspace mapping already holds,
        // because both sets end up in one mapping.
        var map = Workspace.ToYaml( ).AsMapping( );
        map.Add( WindowStateKey, WindowState!.ToYaml( ) );
        // Literal block style keeps the line breaks in the layout text when it is written out.
        map.Add( DockLayoutKey, new YamlScalarNode( DockLayout ) { Style = YamlDotNet.Core.ScalarStyle.Literal } );
        map.Add( WorkspaceToolStateKey, WorkspaceToolState.ToYaml( ) );

        if ( WorkspacePath is not null )
        {
            map.Add( WorkspacePathKey, WorkspacePath );
            map.Add( NeedsSavingKey, NeedsSaving.ToString( ) );
        }

        return map;
    }

    public override string ToString( )
    {
        var builder = new StringBuilder( );

        builder.Append( "DataApplicationState" );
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
        // This appends ", " only when the base printed something. It returns true so that ToString
        // adds the space before the closing brace.
        if ( base.PrintMembers( builder ) )
        {
            builder.Append( ", " );
        }
        builder.Append( "WindowState = " );
        builder.Append( WindowState );
        builder.Append( ", WorkspacePath = " );
        builder.Append( WorkspacePath );
        builder.Append( ", NeedsSaving = " );
        builder.Append( NeedsSaving );
        builder.Append( ", Workspace = " );
        builder.Append( Workspace );
        builder.Append( ", DockLayout = " );
        builder.Append( DockLayout );
        builder.Append( ", WorkspaceToolState = " );
        builder.Append( WorkspaceToolState );

        return true;
    }
}
