/*
 * Backs a dialog over the application's open documents, keeping one selected document and enabling
 * Activate and Close only while a selection exists. Activate only sets ShouldActivate. Close
 * closes the selected document and moves the selection to a neighbor. Validation, acceptance and
 * rejection are delegated to the base class through the supplied callbacks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace WELROREL.User.Desktop.Adapters
{
    // View class associated with the selection of open documents
    public partial class WindowsOperation : OperationBase<WindowsOperation>
    {
        private readonly UserApplication application;

        public WindowsOperation(UserApplication application, Func<WindowsOperation, Task> validate, Action<WindowsOperation> accept, Action<WindowsOperation> reject) : base(validate, accept, reject)
        {
            this.application = application;
            // Null when no documents are open, which leaves both commands disabled.
            SelectedWindow = Windows.FirstOrDefault();
        }

        public ObservableCollection<UserDocument> Windows
        {
            get
            {
                return application.Documents;
            }
        }

        public bool ShouldConfirmClose { get; private set; } = false;


        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
        [NotifyCanExecuteChangedFor(nameof(CloseCommand))]
        private UserDocument? selectedWindow;

        partial void OnSelectedWindowChanged(UserDocument? value)
        {
            if (value != null)
            {
                // Inverts the document's CanClose and raises change notification by hand because
                // this property is not generated; a null selection leaves the previous value in
                // place.
                ShouldConfirmClose = !value.Source.CanClose;
                OnPropertyChanged(nameof(ShouldConfirmClose));
            }
        }


        public bool ShouldActivate { get; private set; } = false;

        [RelayCommand(CanExecute = nameof(HasSelectedWindow))]
        public void Activate()
        {
            this.ShouldActivate = true;
        }

        [RelayCommand(CanExecute = nameof(HasSelectedWindow))]
        public void Close()
        {
            // The index is taken before closing, because closing may change the collection.
            var oldIndex = this.Windows.IndexOf(this.SelectedWindow!);
            this.SelectedWindow!.Close();
            if (this.Windows.Count == 0)
            {
                this.SelectedWindow = null;
            }
            else
            {
                // Keeps the same position, clamped to the last item: closing index 2 of 3 leaves 2
                // items, so index 1 is selected.
                this.SelectedWindow = this.Windows[Math.Min(oldIndex, this.Windows.Count - 1)];
            }
        }

        private bool HasSelectedWindow()
        {
            return this.SelectedWindow != null;
        }
    }
}
