/*
 * Turns a UIElement into an undo scope with its own UndoManager, which descendants inherit, and
 * feeds that manager from three sources: adds, deletes and item edits on a CollectionViewSource's
 * list; changes to one chosen dependency property of a FrameworkElement; and text box typing read
 * from WPF's internal per-textbox undo manager through reflection. IsUndoScope must be on before
 * the other properties record anything, since each of them resolves its manager from the scope.
 * Each recorded change is its own step, a ParentUndoUnit opened and closed around one child unit.
 * The scope's Undo and Redo bindings move one step at a time. Text boxes marked with
 * UseParentUndoManager have their pending typing copied into the shared manager on focus loss and
 * before Undo.
 */
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using WELROREL.User.Desktop.Adapters;
using WELROREL.User.Desktop.Helpers.Undo;

namespace WELROREL.User.Desktop.Helpers
{
	public static class UndoService
	{
		/// <summary>
		/// Set on a CollectionViewSource to the element whose inherited UndoManager receives its
		/// list changes; a non-null value creates a watcher, and null disposes it.
		/// </summary>
		public static readonly DependencyProperty UndoScopeProperty =
			DependencyProperty.RegisterAttached("UndoScope", typeof(DependencyObject), typeof(UndoService),
				new PropertyMetadata(null, UndoScopePropertyChanged));

		/// <summary>
		/// Holds the single watcher per CollectionViewSource so that a change of scope does not
		/// hook the list twice.
		/// </summary>
		private static readonly DependencyProperty WatcherProperty =
			DependencyProperty.RegisterAttached("Watcher", typeof(CollectionViewSourceWatcher), typeof(UndoService),
				new PropertyMetadata(null));

		public static DependencyObject GetUndoScope(CollectionViewSource target)
		{
			return (DependencyObject)target.GetValue(UndoScopeProperty);
		}

		public static void SetUndoScope(CollectionViewSource target, DependencyObject? value)
		{
			target.SetValue(UndoScopeProperty, value);
		}

		private static void UndoScopePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is CollectionViewSource source)
			{
				if (e.NewValue != null)
				{
					// A change from one scope to another keeps the existing watcher, which looks
					// the scope up again on every event.
					if (source.GetValue(WatcherProperty) == null)
						source.SetValue(WatcherProperty, new CollectionViewSourceWatcher(source));
				}
				else if (source.GetValue(WatcherProperty) != null)
				{
					((CollectionViewSourceWatcher)source.GetValue(WatcherProperty)).Dispose();
					source.SetValue(WatcherProperty, null);
				}
			}
		}

		public static bool GetIsUndoScope(UIElement target)
		{
			return (bool)target.GetValue(IsUndoScopeProperty);
		}

		public static void SetIsUndoScope(UIElement target, bool value)
		{
			target.SetValue(IsUndoScopeProperty, value);
		}

		/// <summary>
		/// Keeps oldList in the same order as the source list, because ListChanged reports a
		/// deletion only by index and the removed item is needed to unhook it and to store it in
		/// the undo unit.
		/// </summary>
		private class CollectionViewSourceWatcher : IDisposable
		{
			private readonly CollectionViewSource collectionViewSource;

			// the current undo unit.
			private ListItemEditParentUndoUnit? undoUnit;

			/// <summary>
			/// Reports replacement of Source, so the watcher rebuilds its hooks for the new list.
			/// </summary>
			private static readonly DependencyPropertyDescriptor SourcePropertyDescriptor = DependencyPropertyDescriptor
				.FromProperty(CollectionViewSource.SourceProperty, typeof(CollectionViewSource));

			private List<IUndoEdits> oldList = new();

			// the index of the new item added when IsAddingNew is set to true.
			// no undo unit is added for it, and its removal while adding is ignored as well.
			private int addedIndex = -1;

			public CollectionViewSourceWatcher(CollectionViewSource collectionViewSource)
			{
				this.collectionViewSource = collectionViewSource;
				this.AttachToCollectionSource();
				// Hooked after the first attach; Dispose removes it before unhooking the list and
				// items.
				SourcePropertyDescriptor.AddValueChanged(collectionViewSource, this.SourcePropertyChangedCallback);
			}

			private bool IsAddingNew
			{
				get
				{
					// A null View counts as not adding.
					return ((IEditableCollectionView?)collectionViewSource.View)?.IsAddingNew ?? false;
				}
			}


			public void Dispose()
			{
				SourcePropertyDescriptor.RemoveValueChanged(this.collectionViewSource, this.SourcePropertyChangedCallback);
				this.DetachFromCollectionSource();
				foreach (var item in this.oldList)
				{
					this.DetachFromCollectionItem(item);
				}
				this.oldList.Clear();
			}

			private void SourcePropertyChangedCallback(object? sender, EventArgs e)
			{
				this.AttachToCollectionSource();
			}

			/// <summary>
			/// Full rebuild of tracking. ListChanged is hooked only when Source is an IBindingList,
			/// and items are tracked only when Source is an IList whose elements cast to
			/// IUndoEdits.
			/// </summary>
			private void AttachToCollectionSource()
			{
				this.DetachFromCollectionSource();
				foreach (var item in this.oldList)
				{
					this.DetachFromCollectionItem(item);
				}
				this.oldList.Clear();
				if (this.collectionViewSource.Source is IBindingList source)
					source.ListChanged += this.SourceListChanged;
				var enumerable = (this.collectionViewSource.Source as System.Collections.IList)?.Cast<IUndoEdits>()
					?? Enumerable.Empty<IUndoEdits>();
				foreach (var item in enumerable)
				{
					if (item == null) continue;
					this.AttachToCollectionItem(item);
					this.oldList.Add(item);
				}
			}

			private void DetachFromCollectionSource()
			{
				if (this.collectionViewSource.Source is not IBindingList source) return;
				source.ListChanged -= this.SourceListChanged;
			}

			private void AttachToCollectionItem(IUndoEdits item)
			{
				item.PropertyChanged += this.ItemPropertyChanged;
				item.StartedEditing += this.ItemStartedEditing;
				item.CancelledEditing += this.ItemCancelledEditing;
				item.EndedEditing += this.ItemEndedEditing;
			}

			private void DetachFromCollectionItem(IUndoEdits item)
			{
				item.PropertyChanged -= this.ItemPropertyChanged;
				item.StartedEditing -= this.ItemStartedEditing;
				item.CancelledEditing -= this.ItemCancelledEditing;
				item.EndedEditing -= this.ItemEndedEditing;
			}

			/// <summary>
			/// Each committed add or delete becomes one undo step holding the list and index, plus
			/// the removed item for deletes. Reset drops all history and rebuilds tracking, and
			/// other change types are ignored. Example: with three items, AddNew raises ItemAdded
			/// at 3 and addedIndex becomes 3; committing raises ItemAdded at 3 again, which is
			/// recorded.
			/// </summary>
			private void SourceListChanged(object? sender, ListChangedEventArgs e)
			{
				var undoManager = GetUndoManager(GetUndoScope(this.collectionViewSource));
				var list = (IBindingList)sender!;
				var undoUnit = new ParentUndoUnit();
				switch (e.ListChangedType)
				{
					case ListChangedType.ItemAdded:
						// see the comment of addedIndex
						if (this.IsAddingNew && e.NewIndex != this.addedIndex)
						{
							// Items created through AddNew are not attached or recorded. If an
							// item is then deleted at this index, the add was cancelled, and that
							// deletion is not recorded either. A second ItemAdded at this index
							// commits the item, which is then attached and recorded below.
							this.addedIndex = e.NewIndex;
							break;
						}
						// Reset so that a later add at the same index is not taken for a pending
						// AddNew item.
						this.addedIndex = -1;
						var addedItem = (IUndoEdits)list[e.NewIndex]!;
						this.AttachToCollectionItem(addedItem);

						// Wrapping the single child in a ParentUndoUnit and closing it with true
						// makes it one step in the manager.
						undoManager.Open(undoUnit);
						undoManager.Add(new ListAddUndoUnit(list, e.NewIndex));
						undoManager.Close(undoUnit, true);

						// Inserted at the reported index so oldList lines up with the list again.
						this.oldList.Insert(e.NewIndex, addedItem);
						break;
					case ListChangedType.ItemDeleted:
						// see the comment of addedIndex
						if (e.NewIndex == this.addedIndex)
						{
							this.addedIndex = -1;
							break;
						}
						// Read before RemoveAt, because the list has already dropped the item and
						// only oldList still holds it.
						var removedItem = this.oldList[e.NewIndex];
						this.DetachFromCollectionItem(removedItem);

						undoManager.Open(undoUnit);
						undoManager.Add(new ListRemoveUndoUnit(list, e.NewIndex, removedItem));
						undoManager.Close(undoUnit, true);

						this.oldList.RemoveAt(e.NewIndex);
						break;
					case ListChangedType.Reset:
						// Earlier steps refer to indexes in a list that has been rebuilt, so
						// history is discarded.
						undoManager.Clear();
						this.AttachToCollectionSource();
						break;
				}
			}

			/// <summary>
			/// A property change made outside a started edit and outside AddNew has no matching
			/// undo unit, so the whole history is cleared.
			/// </summary>
			private void ItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
			{
				if (this.undoUnit == null && !this.IsAddingNew)
					GetUndoManager(GetUndoScope(this.collectionViewSource)).Clear();
			}

			/// <summary>
			/// Opens a ListItemEditParentUndoUnit holding the list, the item's index and its
			/// CurrentState. It stays open until the edit ends or is cancelled, so property changes
			/// in between do not clear history. A second start while a unit is open clears history
			/// instead.
			/// </summary>
			private void ItemStartedEditing(object? sender, EventArgs e)
			{
				if (this.undoUnit == null)
				{
					var source = (System.Collections.IList)this.collectionViewSource.Source;
					var item = (IUndoEdits)sender!;
					this.undoUnit = new ListItemEditParentUndoUnit(source,
						source.IndexOf(item), item.CurrentState);
					GetUndoManager(GetUndoScope(this.collectionViewSource))
						.Open(this.undoUnit);
				}
				else
					GetUndoManager(GetUndoScope(this.collectionViewSource)).Clear();
			}

			private void ItemCancelledEditing(object? sender, EventArgs e)
			{
				// Closes the open unit with false, unlike the true used when editing ends, and
				// clears undoUnit so the next edit opens a new one.
				if (this.undoUnit != null)
				{
					GetUndoManager(GetUndoScope(this.collectionViewSource))
						.Close(this.undoUnit, false);
					this.undoUnit = null;
				}
				else
					GetUndoManager(GetUndoScope(this.collectionViewSource)).Clear();
			}

			private void ItemEndedEditing(object? sender, EventArgs e)
			{
				// An end without an open unit clears history, except during AddNew, whose item is
				// not tracked yet.
				if (this.undoUnit != null)
				{
					GetUndoManager(GetUndoScope(this.collectionViewSource))
						.Close(this.undoUnit, true);
					this.undoUnit = null;
				}
				else if (!this.IsAddingNew)
					GetUndoManager(GetUndoScope(this.collectionViewSource)).Clear();
			}

		}

		/// <summary>
		/// Binds its own Target one way to the watched property of source. Each later change
		/// records the previous value as a PropertyChangeUndoUnit in the manager that source
		/// inherits.
		/// </summary>
		private class PropertyWatcher : DependencyObject
		{
			private readonly FrameworkElement source;

			public static readonly DependencyProperty TargetProperty =
				DependencyProperty.Register("Target", typeof(object), typeof(PropertyWatcher), new PropertyMetadata(null, TargetPropertyChanged));

			public PropertyWatcher(FrameworkElement source)
			{
				this.source = source;
			}

			public void Bind(DependencyProperty property)
			{
				this.Unbind();
				BindingOperations.SetBinding(this, TargetProperty, new Binding
				{
					Source = this.source,
					Path = new PropertyPath(property),
					Mode = BindingMode.OneWay,
				});
			}

			public void Unbind()
			{
				BindingOperations.ClearBinding(this, TargetProperty);
			}

			private static void TargetPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
			{
				var watcher = d as PropertyWatcher;
				if (watcher != null)
				{
					// A null old value records nothing, which covers the first transfer when the
					// binding is set. Example: "a" to "ab" records "a", while null to "x" records
					// nothing.
					if (e.OldValue != null)
					{
						var property = GetUndoChangesTo(watcher.source);
						var undoManager = GetUndoManager(watcher.source);
						var undoUnit = new ParentUndoUnit();
						undoManager.Open(undoUnit);
						undoManager.Add(new PropertyChangeUndoUnit(property, watcher.source, e.OldValue));
						undoManager.Close(undoUnit, true);
					}
				}
			}
		}

		/// <summary>
		/// Turning this on installs focus and preview-command hooks, Undo and Redo bindings, and a
		/// new UndoManager inherited by descendants.
		/// </summary>
		public static readonly DependencyProperty IsUndoScopeProperty =
			DependencyProperty.RegisterAttached("IsUndoScope", typeof(bool), typeof(UndoService),
				new PropertyMetadata(false,
					IsUndoScopePropertyChanged));

		/// <summary>
		/// Inherits, so GetUndoManager on any descendant finds the nearest scope's manager.
		/// </summary>
		private static readonly DependencyProperty UndoManagerProperty =
			DependencyProperty.RegisterAttached("UndoManagerProperty", typeof(UndoManager), typeof(UndoService),
				new FrameworkPropertyMetadata(null,
					FrameworkPropertyMetadataOptions.Inherits));

		/// <summary>
		/// Keeps the exact CommandBinding instances so the same ones can be removed when the scope
		/// is turned off.
		/// </summary>
		private static readonly DependencyProperty UndoScopeCommandBindingsProperty =
			DependencyProperty.RegisterAttached("UndoScopeCommandBinding", typeof(CommandBinding[]), typeof(UndoService),
				new FrameworkPropertyMetadata(null));

		public static UndoManager GetUndoManager(DependencyObject target)
		{
			return (UndoManager)target.GetValue(UndoManagerProperty);
		}

		private static void IsUndoScopePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is UIElement uiElement)
			{
				if (e.NewValue is true && e.OldValue is false)
				{
					uiElement.PreviewGotKeyboardFocus += UndoScopeOnPreviewGotKeyboardFocus;
					uiElement.PreviewLostKeyboardFocus += UndoScopeOnPreviewLostKeyboardFocus;
					uiElement.AddHandler(CommandManager.PreviewExecutedEvent, new ExecutedRoutedEventHandler(UndoScopeOnPreviewExecuted));
					var commandBindings = new[]
					{
						new CommandBinding(ApplicationCommands.Undo, UndoScopeOnExecuted, UndoScopeOnCanExecute),
						new CommandBinding(ApplicationCommands.Redo, UndoScopeOnExecuted, UndoScopeOnCanExecute)
					};
					uiElement.CommandBindings.AddRange(commandBindings);
					uiElement.SetValue(UndoScopeCommandBindingsProperty, commandBindings);
					uiElement.SetValue(UndoManagerProperty, new UndoManager());
				}
				else if (e.NewValue is false && e.OldValue is true)
				{
					uiElement.PreviewGotKeyboardFocus -= UndoScopeOnPreviewGotKeyboardFocus;
					uiElement.PreviewLostKeyboardFocus -= UndoScopeOnPreviewLostKeyboardFocus;
					uiElement.RemoveHandler(CommandManager.PreviewExecutedEvent, new ExecutedRoutedEventHandler(UndoScopeOnPreviewExecuted));
					foreach (var commandBinding in (CommandBinding[])uiElement.GetValue(UndoScopeCommandBindingsProperty))
						uiElement.CommandBindings.Remove(commandBinding);
					// Clearing the local value lets descendants inherit an outer scope's manager
					// again, if there is one.
					uiElement.SetValue(UndoManagerProperty, null);
				}
			}
		}

		/// <summary>
		/// The result is ORed in, so this handler never disables a command that another handler
		/// enabled.
		/// </summary>
		private static void UndoScopeOnCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			if (sender is UIElement uiElement)
			{
				if (e.Command == ApplicationCommands.Undo)
					e.CanExecute |= GetUndoManager(uiElement).CanUndo;
				else if (e.Command == ApplicationCommands.Redo)
					e.CanExecute |= GetUndoManager(uiElement).CanRedo;
			}
		}

		/// <summary>
		/// Moves one step. When nothing can be undone or redone, the event is left unhandled.
		/// </summary>
		private static void UndoScopeOnExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			if (sender is UIElement uiElement)
			{
				var undoManager = GetUndoManager(uiElement);
				if (e.Command == ApplicationCommands.Undo && undoManager.CanUndo)
				{
					GetUndoManager(uiElement).Undo(1);
					e.Handled = true;
				}
				else if (e.Command == ApplicationCommands.Redo && undoManager.CanRedo)
				{
					GetUndoManager(uiElement).Redo(1);
					e.Handled = true;
				}
			}
		}

		/// <summary>
		/// Names a dependency property on the element whose changes are recorded. Null unbinds the
		/// watcher but keeps it stored for reuse.
		/// </summary>
		public static readonly DependencyProperty UndoChangesToProperty =
			DependencyProperty.RegisterAttached("UndoChangesTo", typeof(DependencyProperty), typeof(UndoService),
				new PropertyMetadata(null, UndoChangesToPropertyChanged));

		private static readonly DependencyProperty UndoPropertyWatcherProperty =
			DependencyProperty.RegisterAttached("UndoPropertyWatcher", typeof(PropertyWatcher), typeof(UndoService),
				new PropertyMetadata(null));

		public static DependencyProperty? GetUndoChangesTo(FrameworkElement target)
		{
			return (DependencyProperty)target.GetValue(UndoChangesToProperty);
		}

		public static void SetUndoChangesTo(FrameworkElement target, DependencyProperty value)
		{
			target.SetValue(UndoChangesToProperty, value);
		}

		private static void UndoChangesToPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is FrameworkElement element)
			{
				if (e.NewValue == null)
				{
					if (element.GetValue(UndoPropertyWatcherProperty) is PropertyWatcher watcher)
						watcher.Unbind();
				}
				else
				{
					var watcher = (PropertyWatcher?)element.GetValue(UndoPropertyWatcherProperty);
					if (watcher == null)
					{
						watcher = new PropertyWatcher(element);
						element.SetValue(UndoPropertyWatcherProperty, watcher);
					}
					watcher.Bind((DependencyProperty)e.NewValue);
				}
			}
		}

		/// <summary>
		/// On a TextBoxBase inside a scope, copies its typing steps into the scope's manager as
		/// TextBoxUndoUnits.
		/// </summary>
		public static bool GetUseParentUndoManager(TextBoxBase target)
		{
			return (bool)target.GetValue(UseParentUndoManagerProperty);
		}

		public static void SetUseParentUndoManager(TextBoxBase target, bool value)
		{
			target.SetValue(UseParentUndoManagerProperty, value);
		}

		public static readonly DependencyProperty UseParentUndoManagerProperty =
			DependencyProperty.RegisterAttached("UseParentUndoManager", typeof(bool), typeof(UndoService),
				new PropertyMetadata(false));

		/// <summary>
		/// The text box's internal undo count when its steps were last copied; steps above it are
		/// still pending.
		/// </summary>
		private static readonly DependencyProperty ScopedTextBoxUndoCountProperty =
			DependencyProperty.RegisterAttached("ScopedTextBoxUndoCount", typeof(int), typeof(UndoService),
				new PropertyMetadata(0));

		/// <summary>
		/// These reflection lookups run when UndoService is first used. GetType with true throws if
		/// the internal type is missing, so the whole class fails to initialize.
		/// </summary>
		private static readonly Type InternalUndoManagerType =
			typeof(Application).Assembly.GetType("MS.Internal.Documents.UndoManager", true)!;

		private static readonly MethodInfo InternalGetUndoManager =
			InternalUndoManagerType.GetMethod("GetUndoManager", BindingFlags.Static | BindingFlags.NonPublic)!;

		private static readonly PropertyInfo InternalUndoCount =
			InternalUndoManagerType.GetProperty("UndoCount", BindingFlags.Instance | BindingFlags.NonPublic)!;

		private static readonly PropertyInfo InternalRedoStack =
			InternalUndoManagerType.GetProperty("RedoStack", BindingFlags.Instance | BindingFlags.NonPublic)!;

		/// <summary>
		/// GetUndoManager here resolves to the private TextBoxBase overload, so this clears the
		/// text box's internal redo stack, not the scope's.
		/// </summary>
		public static void ClearRedoStack(TextBoxBase textBox)
		{
			((System.Collections.Stack)InternalRedoStack.GetValue(GetUndoManager(textBox))!)
				.Clear();
		}

		/// <summary>
		/// Snapshot on focus entry, so only steps typed during this focus are copied later.
		/// </summary>
		private static void UndoScopeOnPreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (e.NewFocus is TextBoxBase textBox && GetUseParentUndoManager(textBox))
			{
				textBox.SetValue(ScopedTextBoxUndoCountProperty, GetUndoCount(textBox));
			}
		}

		private static void UndoScopeOnPreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (sender is UIElement uiElement)
			{
				if (e.OldFocus is TextBoxBase textBox && GetUseParentUndoManager(textBox))
				{
					var undoManager = GetUndoManager(uiElement);
					var from = (int)textBox.GetValue(ScopedTextBoxUndoCountProperty);
					var to = GetUndoCount(textBox);
					// Copies one unit for each pending internal step. Example: snapshot 2 and
					// count 5 give three units, for counts 5, 4 and 3.
					while (to-- > from)
					{
						var undoUnit = new ParentUndoUnit();
						undoManager.Open(undoUnit);
						undoManager.Add(new TextBoxUndoUnit(textBox, true));
						undoManager.Close(undoUnit, true);
					}
				}
			}
		}

		/// <summary>
		/// Runs before the text box handles Undo or Redo itself, so the shared manager performs the
		/// step and marking it handled keeps the text box's own undo from also running.
		/// </summary>
		private static void UndoScopeOnPreviewExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			if (sender is UIElement uiElement)
			{
				if (e.Source is TextBoxBase textBox && GetUseParentUndoManager(textBox))
				{
					var undoManager = GetUndoManager(uiElement);
					var from = (int)textBox.GetValue(ScopedTextBoxUndoCountProperty);
					var to = GetUndoCount(textBox);
					if (e.Command == ApplicationCommands.Undo)
					{
						while (to-- > from)
						{
							var undoUnit = new ParentUndoUnit();
							undoManager.Open(undoUnit);
							undoManager.Add(new TextBoxUndoUnit(textBox, true));
							undoManager.Close(undoUnit, true);
						}

						// When the first UndoStack entry is a text step owned by this box, the
						// snapshot is lowered by one. Example: count 5 gives a snapshot of 4, and
						// after the undo the internal count is also 4, so nothing is copied again.
						if (undoManager.UndoStack.FirstOrDefault() is TextBoxUndoUnit textBoxUnit && textBoxUnit.Owner == textBox)
							textBox.SetValue(ScopedTextBoxUndoCountProperty, GetUndoCount(textBox) - 1);

						// As with Redo, the command is marked handled even when there is nothing
						// to undo.
						if (undoManager.CanUndo)
							undoManager.Undo(1);
						e.Handled = true;
					}
					else if (e.Command == ApplicationCommands.Redo)
					{
						// Raising the snapshot by one keeps the redone text step from being
						// flushed again as new typing, so it is raised only when something is
						// redone. The command is marked handled even when there is nothing to redo.
						if (undoManager.CanRedo)
						{
							textBox.SetValue(ScopedTextBoxUndoCountProperty, GetUndoCount(textBox) + 1);
							undoManager.Redo(1);
						}
						e.Handled = true;
					}
				}
			}
		}

		/// <summary>
		/// Calls WPF's internal static GetUndoManager through reflection. For TextBoxBase arguments
		/// this overload is chosen over the public DependencyObject one.
		/// </summary>
		private static object GetUndoManager(TextBoxBase textBox)
		{
			return InternalGetUndoManager.Invoke(null, [textBox])!;
		}

		private static int GetUndoCount(TextBoxBase textBox)
		{
			return (int)InternalUndoCount.GetValue(GetUndoManager(textBox))!;
		}
	}
}
