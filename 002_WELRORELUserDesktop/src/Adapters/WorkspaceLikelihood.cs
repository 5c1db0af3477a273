/*
 * Adapts a model likelihood for the workspace, with delete, cut and copy commands that remove it
 * from the model's likelihood list or put it on a clipboard data object as YAML.
 */
using System.IO;
using System.Windows;
using WELROREL.User.Desktop.Model.Data;
using CommunityToolkit.Mvvm.Input;
using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Adapters;

public partial class WorkspaceLikelihood(ModelLikelihood likelihood, WorkspaceModel model)
    : WorkspaceItem<ModelLikelihood>(likelihood, likelihood.Name)
{
    public override string ItemType => "Likelihood";

    public override string Name
    {
        get => Item.Name;
        set
        {
            Item.Name = value;
            // Raises Name on this wrapper so bindings to it refresh.
            OnPropertyChanged();
        }
    }

    [RelayCommand]
    public void Delete() => model.Likelihoods.Remove(Item);

    [RelayCommand]
    public void Cut(DataObject data)
    {
        // Copying first puts the data on the clipboard object before the item leaves the model.
        Copy(data);
        Delete();
    }

    [RelayCommand]
    public void Copy(DataObject data)
    {
        // The likelihood goes in the third collection; the other two stay empty.
        var modelData = new DataModel([], [], [Item.ToData()]);

        var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the writer is disposed and flushed; Position is
        // then reset so readers start at the beginning.
        using (var writer = new StreamWriter(stream, leaveOpen: true))
            new YamlStream([new YamlDocument(modelData.ToYaml())]).Save(writer, true);
        stream.Position = 0;

        data.SetData(UserApplication.PartialModelClipboardFormat, stream);
    }

    public override bool Match(string search) => Item.Match(search);

    protected override void UpdateName() => Name = Item.Name;
}
