using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WELROREL.User.Desktop.Model;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WELROREL.User.Desktop.Adapters
{
    /// <summary>
    /// Adapter for efficiently editing all convenience functions in a workspace.
    /// </summary>
    /// <param name="model">The workspace model.</param>
    public partial class AllConvenienceFunctionsRow(WorkspaceModel model) : RowBase<ModelConvenienceFunction>
    {
        /// <summary>
        /// Each generated setter below runs its OnXChanging hook only when the new value differs
        /// from the current one, and before the field is stored.
        /// </summary>
        [ObservableProperty]
        public partial string Name { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string Definition { get; set; } = string.Empty;
        
        [ObservableProperty()]
        public partial UserExpression DefinitionExpression { get; private set; }

        [ObservableProperty]
        public partial bool CalculateConfidence01 {get; set;}

        [ObservableProperty]
        public partial bool CalculateConfidence05 {get; set;}

        [ObservableProperty]
        public partial bool CalculateConfidence10 {get; set;}

        [ObservableProperty]
        public partial string Documentation {get; set;} = string.Empty;

        /// <inheritdoc />
        public override object CurrentState
        {
            // Takes a snapshot as a record, so two snapshots with equal field values compare
            // equal.
            get => new State(Name, Definition, CalculateConfidence01, CalculateConfidence05, CalculateConfidence10, Documentation);
            // The value must be a State from the getter: any other type fails the cast, and null
            // fails when deconstructed. Each assignment goes through its generated setter, so its
            // changing hook still fires.
            set => (Name, Definition, CalculateConfidence01, CalculateConfidence05, CalculateConfidence10, Documentation) = (State)value;
        }

        /// <inheritdoc />
        protected override ModelConvenienceFunction CreateItem() => new(model, Name)
        {
            Definition = Definition,
            CalculateConfidence01 = CalculateConfidence01,
            CalculateConfidence05 = CalculateConfidence05,
            CalculateConfidence10 = CalculateConfidence10,
            Documentation = Documentation,
        };

        /// <inheritdoc />
        protected override void ResetFromItem(ModelConvenienceFunction item)
        {
            // These assignments use the generated setters, so any field that differs also runs its
            // changing hook against the model.
            Name = item.Name;
            Definition = item.Definition;
            CalculateConfidence01 = item.CalculateConfidence01;
            CalculateConfidence05 = item.CalculateConfidence05;
            CalculateConfidence10 = item.CalculateConfidence10;
            Documentation = item.Documentation;
            DefinitionExpression = item.DefinitionExpression;
        }

        /// <inheritdoc />
        protected override void UpdateItem(ModelConvenienceFunction item)
        {
            // Copies every field to the item, whether or not the row's copy changed.
            item.Name = Name;
            item.Definition = Definition;
            item.CalculateConfidence01 = CalculateConfidence01;
            item.CalculateConfidence05 = CalculateConfidence05;
            item.CalculateConfidence10 = CalculateConfidence10;
            item.Documentation = Documentation;
        }

        /// <inheritdoc />
        protected override void UpdatePropertyFromItem(string propertyName, ModelConvenienceFunction item)
        {
            // Names without a case are ignored and leave the row unchanged. The parsed definition
            // follows the item's, so the grid can underline its errors.
            switch (propertyName)
            {
                case nameof(Name):
                    Name = item.Name;
                    break;
                case nameof(Definition):
                    Definition = item.Definition;
                    break;
                case nameof(CalculateConfidence01):
                    CalculateConfidence01 = item.CalculateConfidence01;
                    break;
                case nameof(CalculateConfidence05):
                    CalculateConfidence05 = item.CalculateConfidence05;
                    break;
                case nameof(CalculateConfidence10):
                    CalculateConfidence10 = item.CalculateConfidence10;
                    break;
                case nameof(Documentation):
                    Documentation = item.Documentation;
                    break;
                case nameof(DefinitionExpression):
                    DefinitionExpression = item.DefinitionExpression;
                    break;
            }
        }

        /// <summary>
        /// Updates the name in the underlying model.
        /// </summary>
        /// <param name="value">The new value for the name.</param>
        partial void OnNameChanging(string value)
        {
            // Runs before the field is stored, so the model gets the value first. If this throws,
            // the row keeps its old name and raises no PropertyChanged.
            UpdateItemProperty(item => item.Name = value);
        }

        /// <summary>
        /// Updates the definition in the underlying model.
        /// </summary>
        /// <param name="value">The new value for the definition.</param>
        partial void OnDefinitionChanging(string value)
        {
            UpdateItemProperty(item => item.Definition = value);
        }

        /// <summary>
        /// Updates the first confidence calculation flag in the underlying model.
        /// </summary>
        /// <param name="value">The new value for the confidence calculation flag.</param>
        partial void OnCalculateConfidence01Changing(bool value)
        {
            UpdateItemProperty(item => item.CalculateConfidence01 = value);
        }

        /// <summary>
        /// Updates the second confidence calculation flag in the underlying model.
        /// </summary>
        /// <param name="value">The new value for the confidence calculation flag.</param>
        partial void OnCalculateConfidence05Changing(bool value)
        {
            UpdateItemProperty(item => item.CalculateConfidence05 = value);
        }

        /// <summary>
        /// Updates the third confidence calculation flag in the underlying model.
        /// </summary>
        /// <param name="value">The new value for the confidence calculation flag.</param>
        partial void OnCalculateConfidence10Changing(bool value)
        {
            UpdateItemProperty(item => item.CalculateConfidence10 = value);
        }

        /// <summary>
        /// Updates the documentation in the underlying model.
        /// </summary>
        /// <param name="value">The new value for the documentation.</param>
        partial void OnDocumentationChanging(string value)
        {
            UpdateItemProperty(item => item.Documentation = value);
        }

        /// <summary>
        /// The immutable state of a convenience function.
        /// </summary>
        /// <param name="Name">The function name.</param>
        /// <param name="Definition">The expression that defines the convenience function.</param>
        /// <param name="CalculateConfidence01">Whether to calculate the confidence at 1% significance level.</param>
        /// <param name="CalculateConfidence05">Whether to calculate the confidence at 5% significance level.</param>
        /// <param name="CalculateConfidence10">Whether to calculate the confidence at 10% significance level.</param>
        /// <param name="Documentation">Any additional documentation provided by the user.</param>
        private record State(string Name, string Definition, bool CalculateConfidence01, bool CalculateConfidence05, bool CalculateConfidence10, string Documentation);
    }
}
