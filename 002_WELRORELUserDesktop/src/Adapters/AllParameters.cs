using WELROREL.User.Desktop.Adapters;
using WELROREL.User.Desktop.Model;
using WELROREL.User.Desktop.Model.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Adapters
{
    /// <summary>
    /// An adapter for using the <see cref="WorkspaceModel"/> as a document.
    /// </summary>
    public partial class AllParameters : ObservableObject, IDocumentSource, INotifyPropertyChanged, IValidateChild
    {
        private readonly WorkspaceModel model;
        [ObservableProperty()]
        public partial WrapperBindingList<ModelParameter, AllParametersRow> Parameters {get; private set;}

        /// <summary>
        /// Initializes a new instance of the <see cref="AllParameters"/> class.
        /// </summary>
        /// <param name="model">The <see cref="WorkspaceModel"/> to edit.</param>
        public AllParameters(WorkspaceModel model)
        {
            this.model = model;
            this.Parameters = new WrapperBindingList<ModelParameter, AllParametersRow>(model.Parameters, () => new(model.Messenger));
            // CanClose is computed from IsEditing, so bindings only learn it changed when this
            // handler raises CanClose.
            this.Parameters.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(WrapperBindingList<ModelParameter, AllParametersRow>.IsEditing))
                {
                    OnPropertyChanged(nameof(CanClose));
                }
            };
        }

        /// <inheritdoc />
        public string Type => "AllParameters";

        /// <inheritdoc />
        public string Identifier => string.Empty;

        /// <inheritdoc />
        /// <returns>
        /// <see langword="false"/> if there is an edit or new item row in progress; <see langword="true"/> otherwise.
        /// </returns>
        public bool CanClose => !this.Parameters.IsEditing;

        /// <inheritdoc />
        public DocumentFragment CurrentFragment => new(this);

        /// <summary>
        /// Cuts all the parameters.
        /// </summary>
        /// <param name="data">The data object that stores the parameters.</param>
        [RelayCommand()]
        public void Cut(DataObject data)
        {
            // Copies first, so the clipboard data is built before the list is emptied.
            this.Copy(data);
            // Removes one item at a time from the front, so the loop stops only when the list is
            // empty. An empty list skips it.
            while (this.model.Parameters.Count > 0)
            {
                this.model.Parameters.RemoveAt(0);
            }
        }

        /// <summary>
        /// Copies all the parameters.
        /// </summary>
        /// <param name="data">The data object that stores the parameters.</param>
        [RelayCommand()]
        public void Copy(DataObject data)
        {
            // Only parameters are exported, and the other two collections stay empty.
            DataModel model = new
            (
                [.. this.model.Parameters.Select(p => p.ToData())],
                [],
                []
            );
            
            MemoryStream stream = new();
            // leaveOpen lets disposing the writer flush it without closing the stream that the
            // data object keeps.
            using (StreamWriter writer = new(stream, leaveOpen: true))
            {
                YamlStream yaml = new(new YamlDocument(model.ToYaml()));
                yaml.Save(writer, assignAnchors: true);
            }
            // Rewinds the stream so a reader starts at the YAML's first byte.
            stream.Position = 0;
            data.SetData(UserApplication.PartialModelClipboardFormat, stream);
        }
        
        /// <inheritdoc />
        public void OnClose()
        {
            this.Parameters.CancelEditsAndNew();
        }

        /// <inheritdoc />
        public void Validate(object child)
        {
            if (child is AllParametersRow row)
            {
                // A row with no item has a null original name, so any name it has is checked as
                // new.
                string? originalName = row.HasItem ? row.Item!.Name : null;
                // An unchanged name skips the check.
                if (row.Name != originalName)
                {
                    this.model.EnsureNewParameterNameValid(originalName, row.Name);
                }
            }
        }
    }
}
