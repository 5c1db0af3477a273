/*
 * Keeps a list of command binding helpers in step with each UIElement the collection is attached
 * to. Attach and Detach record the element and add or remove every binding's CommandBinding there.
 * Later Add, Replace and Remove changes to the collection are pushed to all recorded elements.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;

namespace WELROREL.User.Desktop.Helpers;

public class CommandBindingCollection : FreezableCollection<CommandBindingBase>
{
	private List<UIElement> elements = [];

	public CommandBindingCollection()
	{
		((INotifyCollectionChanged)this).CollectionChanged += (_, e) =>
		{
			if (elements.Count > 0)
			{
				// ReadPreamble and WritePreamble are Freezable's access checks: they require the
				// owning thread, and WritePreamble also fails on a frozen collection.
				ReadPreamble();

				foreach (UIElement element in elements)
				{
					if (e.Action == NotifyCollectionChangedAction.Add ||
						e.Action == NotifyCollectionChangedAction.Replace)
						foreach (CommandBindingBase newItem in e.NewItems)
							newItem.Attach(element);

					if (e.Action == NotifyCollectionChangedAction.Remove ||
						e.Action == NotifyCollectionChangedAction.Replace)
						foreach (CommandBindingBase oldItem in e.OldItems)
							oldItem.Detach(element);
				}
			}
		};
	}

	public void Attach(UIElement element)
	{
		WritePreamble();

		elements.Add(element);

		foreach (CommandBindingBase binding in this)
			binding.Attach(element);
	}

	public void Detach(UIElement element)
	{
		WritePreamble();

		elements.Remove(element);

		foreach (CommandBindingBase binding in this)
			binding.Detach(element);
	}

	protected override Freezable CreateInstanceCore() => new CommandBindingCollection();
}
