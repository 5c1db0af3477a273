/*
 * Describes a task dialog as a WPF Freezable, so it can be declared in XAML, and shows it as a
 * modal Windows Forms task dialog. Show and ShowFormat both copy the properties into a new
 * TaskDialogPage and convert each entry in Buttons through its ToButton method. If no buttons were
 * given, they add an OK button. The Tag of the clicked button is returned as the DialogResult.
 */
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Forms;

namespace WELROREL.User.Desktop.Helpers;

/// <summary>
/// Child elements written inside a TaskDialog in XAML are added to Buttons.
/// </summary>
[ContentProperty(nameof(Buttons))]
public class TaskDialog : Freezable
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(TaskDialog));

    public static readonly DependencyProperty MainInstructionProperty =
        DependencyProperty.Register(nameof(MainInstruction), typeof(string), typeof(TaskDialog));

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(TaskDialog));

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(TaskDialogIcon),
            typeof(TaskDialog),
            new PropertyMetadata(TaskDialogIcon.None));

    /// <summary>
    /// The registered default value is null, so the constructor supplies the collection.
    /// </summary>
    public static readonly DependencyProperty ButtonsProperty =
        DependencyProperty.Register(nameof(Buttons), typeof(FreezableCollection<TaskDialogButtonBase>), typeof(TaskDialog),
            new PropertyMetadata());

    public TaskDialog()
    {
        // Gives each instance its own empty collection for XAML children to be added to.
        Buttons = [];
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string MainInstruction
    {
        get => (string)GetValue(MainInstructionProperty);
        set => SetValue(MainInstructionProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public TaskDialogIcon Icon
    {
        get => (TaskDialogIcon)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public FreezableCollection<TaskDialogButtonBase> Buttons
    {
        get => (FreezableCollection<TaskDialogButtonBase>)GetValue(ButtonsProperty);
        set => SetValue(ButtonsProperty, value);
    }

    /// <summary>
    /// Shows the dialog centred on the owner's window handle and blocks until it closes. The texts
    /// are used as they are.
    /// </summary>
    public DialogResult Show(Window owner)
    {
        TaskDialogPage page;
        TaskDialogButtonCollection buttonCollection;
        {
            page = new TaskDialogPage
            {
                Caption = Title,
                Heading = MainInstruction,
                Text = Text,
                AllowCancel = true,
                Icon = Icon,
                Buttons = buttonCollection = [],
            };
        }

        // Each ToButton call builds a fresh button, so repeated calls to Show never reuse buttons
        // from an earlier page.
        foreach (TaskDialogButton button in Buttons.Select(b => b.ToButton()))
            buttonCollection.Add(button);

        // A page with no buttons still needs a way to close. The added OK button carries
        // DialogResult.OK as its Tag, so the mapping below returns OK.
        if (page.Buttons.Count == 0)
        {
            var okButton = TaskDialogButton.OK;
            okButton.Tag = DialogResult.OK;
            page.Buttons.Add(okButton);
        }

        var rawResult = System.Windows.Forms.TaskDialog.ShowDialog(new WindowInteropHelper(owner).Handle, page, TaskDialogStartupLocation.CenterOwner);
        // Any clicked button whose Tag is not a DialogResult maps to Cancel.
        return rawResult.Tag is DialogResult result ? result : DialogResult.Cancel;
    }

    /// <summary>
    /// Runs the same steps as Show, but passes MainInstruction and Text through string.Format
    /// first. For example, "Delete {0}?" with data ["a.txt"] becomes "Delete a.txt?". Title is
    /// never formatted.
    /// </summary>
    public DialogResult ShowFormat(Window? owner, IEnumerable<object> data)
    {
        // The sequence is read once here, so both format calls see the same arguments.
        var formattingArguments = data.ToArray();

        TaskDialogPage page;
        TaskDialogButtonCollection buttonCollection;
        {
            page = new TaskDialogPage
            {
                Caption = Title,
                Heading = MainInstruction is null ? null : string.Format(MainInstruction, formattingArguments),
                Text = Text is null ? null : string.Format(Text, formattingArguments),
                AllowCancel = true,
                Icon = Icon,
                Buttons = buttonCollection = [],
            };
        }

        foreach (TaskDialogButton button in Buttons.Select(b => b.ToButton()))
            buttonCollection.Add(button);

        if (page.Buttons.Count == 0)
        {
            var okButton = TaskDialogButton.OK;
            okButton.Tag = DialogResult.OK;
            page.Buttons.Add(okButton);
        }

        // A null owner is passed as a zero handle, so the dialog is shown without an owner window.
        var rawResult = System.Windows.Forms.TaskDialog.ShowDialog(owner is not null ? new WindowInteropHelper(owner).Handle : nint.Zero, page, TaskDialogStartupLocation.CenterOwner);
        return rawResult.Tag is DialogResult result ? result : DialogResult.Cancel;
    }

    /// <summary>
    /// Freezable needs this factory to create instances when it clones or freezes.
    /// </summary>
    protected override Freezable CreateInstanceCore()
    {
        return new TaskDialog();
    }
}
