/*
 * Presents one convenience function of a model as a workspace item, with Name reading and writing
 * the function's own name. Delete removes it from the owning model, Copy puts it on the clipboard
 * as a partial-model YAML stream, and Cut does Copy then Delete.
 */
using System.IO;
using System.Windows;

using WELROREL.User.Desktop.Model.Data;

using CommunityToolkit.Mvvm.Input;

using YamlDotNet.RepresentationModel;


namespace WELROREL.User.Desktop.Adapters;

public partial class WorkspaceConvenienceFunction : WorkspaceItem<ModelConvenienceFunction>
{
    /// <summary>
    /// Owner of the function list that Delete removes the item from.
    /// </summary>
    private WorkspaceModel Model;

    public WorkspaceConvenienceFunction(ModelConvenienceFunction convenienceFunction, WorkspaceModel model) : base(convenienceFunction, convenienceFunction.Name)
    {
        Model = model;
    }

    public override string ItemType => "ConvenienceFunction";

    public override string Name
    {
        get => Item.Name;
        set
        {
            Item.Name = value;
            OnPropertyChanged();
        }
    }

    [RelayCommand]
    public void Delete() => Model.ConvenienceFunctions.Remove(Item);

    [RelayCommand]
    public void Cut(DataObject data)
    {
        Copy(data);
        Delete();
    }

    [RelayCommand]
    public void Copy(DataObject data)
    {
        // A model holding only this function, with the other two lists empty.
        DataModel model = new([], [Item.ToData()], []);

        // leaveOpen keeps the stream usable after the writer is disposed and flushed, and the
        // rewind lets clipboard readers start at the beginning.
        MemoryStream stream = new();

        using (StreamWriter writer = new(stream, leaveOpen: true))
        {
            YamlStream yaml = new(new YamlDocument(model.ToYaml()));
            yaml.Save(writer, true);
        }

        stream.Position = 0;
        data.SetData(UserApplication.PartialModelClipboardFormat, stream);
    }

    public override bool Match(string search) => Item.Match(search);

    /// <summary>
    /// Reapplies the item's name through the setter so a change notice is raised.
    /// </summary>
    protected override void UpdateName() => Name = Item.Name;
}
