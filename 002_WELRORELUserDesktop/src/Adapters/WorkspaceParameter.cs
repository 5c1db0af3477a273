using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using WELROREL.User.Desktop.Model.Data;
using CommunityToolkit.Mvvm.Input;
using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Adapters;

/// <summary>
/// Adapter of model parameters in the workspace model
/// </summary>
public partial class WorkspaceParameter : WorkspaceItem<ModelParameter>
{
    // Reference to workspace model
    private WorkspaceModel model;

    public WorkspaceParameter(ModelParameter parameter, WorkspaceModel model) : base(parameter, parameter.Name)
    {
        this.model = model;
    }

    /// <inheritdoc />
    public override string ItemType => "Parameter";

    /// <inheritdoc />
    public override string Name
    {
        get => Item.Name;
        set
        {
            Item.Name = value;
            OnPropertyChanged(nameof(Name));
        }
    }

    /// <summary>
    /// The command to delete this parameter
    /// </summary>
    [RelayCommand]
    public void Delete()
    {
        model.Parameters.Remove(Item);
    }
    
    /// <summary>
    /// The command to cut this parameter
    /// </summary>
    [RelayCommand]
    public void Cut(DataObject data)
    {
        // Copy runs first so the clipboard gets the parameter before it leaves model.Parameters.
        Copy(data);
        Delete();
    }
    
    /// <summary>
    /// The command to copy this parameter
    /// </summary>
    [RelayCommand]
    public void Copy(DataObject data)
    {
        // A model holding only this parameter, with the other two collections empty.
        DataModel partialData = new([Item.ToData()], [], []);
        MemoryStream yamlStream = new();
        // leaveOpen lets disposal flush the writer without closing the stream handed to the
        // clipboard.
        using (StreamWriter sw = new(yamlStream, leaveOpen: true))
        {
            new YamlStream(new YamlDocument(partialData.ToYaml())).Save(sw, true);
        }
        // Rewound so readers start at the beginning of the YAML.
        yamlStream.Position = 0;
        // Readers look the data up under this exact format name.
        data.SetData(UserApplication.PartialModelClipboardFormat, yamlStream);
    }

    /// <inheritdoc />
    public override bool Match(string search) => Item.Match(search);
    
    /// <inheritdoc />
    protected override void UpdateName()
    {
        Name = Item.Name;
    }
}
