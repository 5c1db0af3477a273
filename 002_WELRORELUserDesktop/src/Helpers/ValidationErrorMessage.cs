/*
 * Holds a dialog title and a list of keyed ErrorMessage entries; the list is the XAML content, so
 * messages can be declared inline. Show picks the message whose Key matches the exception's
 * MessageKey, formats it with FormatData and displays it in a Windows Forms task dialog owned by
 * the given WPF window.
 */
using System.Windows;
using System.Windows.Markup;
using WELROREL.User.Desktop.Adapters;

namespace WELROREL.User.Desktop.Helpers
{
	[ContentProperty(nameof(ErrorMessages))]
	public class ValidationErrorMessage : Freezable
	{
		public ValidationErrorMessage()
		{
			// Each instance gets its own collection, because the metadata default is null.
			this.ErrorMessages = [];
		}

		public static readonly DependencyProperty TitleProperty =
			DependencyProperty.Register("Title", typeof(string), typeof(ValidationErrorMessage));

		public static readonly DependencyProperty ErrorMessagesProperty =
			DependencyProperty.Register("ErrorMessages", typeof(FreezableCollection<ErrorMessage>),
				typeof(ValidationErrorMessage), new PropertyMetadata(null));

		public string? Title
		{
			get => (string?)this.GetValue(TitleProperty);
			set => this.SetValue(TitleProperty, value);
		}

		public FreezableCollection<ErrorMessage> ErrorMessages
		{
			get => (FreezableCollection<ErrorMessage>)this.GetValue(ErrorMessagesProperty);
			set => this.SetValue(ErrorMessagesProperty, value);
		}

		public void Show(Window owner, object parameter, ValidationException ex)
		{
			// First throws InvalidOperationException when no message has the exception's key.
			var error = this.ErrorMessages.First(m => m.Key == ex.MessageKey);
			var hWnd = new System.Windows.Interop.WindowInteropHelper(owner).Handle;
			var page = new System.Windows.Forms.TaskDialogPage
			{
				Caption = this.Title!,
				Text = string.Format(error.Message!, ex.FormatData),
				Icon = System.Windows.Forms.TaskDialogIcon.Error,
			};
			page.Buttons.Add(System.Windows.Forms.TaskDialogButton.OK);
			System.Windows.Forms.TaskDialog.ShowDialog(hWnd, page);
		}

		/// <summary>
		/// Required by Freezable for cloning and freezing.
		/// </summary>
		protected override Freezable CreateInstanceCore()
		{
			return new ValidationErrorMessage();
		}
	}
}
