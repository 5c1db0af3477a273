using WELROREL.User.Desktop.Model.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Adapters
{
    /// <summary>
    /// An adapter for editing all the convenience functions of a <see cref="WorkspaceModel"/> as a document.
    /// </summary>
    public partial class AllConvenienceFunctions : ObservableObject, IDocumentSource, INotifyPropertyChanged, IValidateChild
    {
        private readonly WorkspaceModel model;
        [ObservableProperty()]
        public partial WrapperBindingList<ModelConvenienceFunction, AllConvenienceFunctionsRow> ConvenienceFunctions {get; private set;}

        /// <summary>
        /// Initializes a new instance of the <see cref="AllConvenienceFunctions"/> class.
        /// </summary>
        /// <param name="model">The <see cref="WorkspaceModel"/> to edit.</param>
        public AllConvenienceFunctions(WorkspaceModel model)
        {
            this.model = model;
            this.ConvenienceFunctions = new WrapperBindingList<ModelConvenienceFunction, AllConvenienceFunctionsRow>(model.ConvenienceFunctions, () => new(model));
            this.ConvenienceFunctions.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(WrapperBindingList<ModelConvenienceFunction, AllConvenienceFunctionsRow>.IsEditing))
                {
                    OnPropertyChanged(nameof(CanClose));
                }
            };
        }

        /// <inheritdoc />
        public string Type => "AllConvenienceFunctions";

        /// <inheritdoc />
        public string Identifier => string.Empty;

        /// <inheritdoc />
        public bool CanClose => !this.ConvenienceFunctions.IsEditing;

        /// <inheritdoc />
        public DocumentFragment CurrentFragment => new(this);

        /// <summary>
        /// Cuts all the convenience functions.
        /// </summary>
        /// <param name="data">The data object that stores the convenience functions.</param>
        [RelayCommand()]
        public void Cut(DataObject data)
        {
            this.Copy(data);
            while (this.model.ConvenienceFunctions.Count > 0)
            {
                this.model.ConvenienceFunctions.RemoveAt(0);
            }
        }

        /// <summary>
        /// Copies all the convenience functions.
        /// </summary>
        /// <param name="data">The data object that stores the convenience functions.</param>
        [RelayCommand()]
        public void Copy(DataObject data)
        {
            DataModel model = new
            (
                [],
                [.. this.model.ConvenienceFunctions.Select(f => f.ToData())],
                []
            );

            MemoryStream stream = new();
            using (StreamWriter writer = new(stream, leaveOpen: true))
            {
                YamlStream yaml = new(new YamlDocument(model.ToYaml()));
                yaml.Save(writer, assignAnchors: true);
            }
            stream.Position = 0;
            data.SetData(UserApplication.PartialModelClipboardFormat, stream);
        }

        /// <inheritdoc />
        public void OnClose()
        {
            this.ConvenienceFunctions.CancelEditsAndNew();
        }

        /// <inheritdoc />
        public void Validate(object child)
        {
            if (child is AllConvenienceFunctionsRow row)
            {
                string? originalName = row.HasItem ? row.Item!.Name : null;
                if (row.Name != originalName)
                {
                    this.model.EnsureNewConvenienceFunctionNameValid(originalName, row.Name);
                }
            }
        }
    }
}
