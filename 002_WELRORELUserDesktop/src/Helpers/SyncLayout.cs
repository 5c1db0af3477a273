/*
 * Keeps a docking manager's layout in step with an ILayoutSynchronizer attached through the To
 * property. A static map links each synchronizer to its manager so that the shared static handlers
 * can find it. A layout request is answered with the manager's layout as XML, and an update or the
 * initial layout is read back into the manager.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using AvalonDock;
using AvalonDock.Layout.Serialization;

namespace WELROREL.User.Desktop.Helpers;

public static class SyncLayout
{
	public static readonly DependencyProperty ToProperty = DependencyProperty.RegisterAttached(
		"To",
		typeof(ILayoutSynchronizer),
		typeof(SyncLayout),
		new PropertyMetadata(null, ToPropertyChanged));

	private static readonly Dictionary<ILayoutSynchronizer, DockingManager> SynchronizedManagers = [];

	public static ILayoutSynchronizer GetTo(DockingManager target)
	{
		return (ILayoutSynchronizer)target.GetValue(ToProperty);
	}

	public static void SetTo(DockingManager target, ILayoutSynchronizer value)
	{
		target.SetValue(ToProperty, value);
	}

	private static void ToPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if(d is not DockingManager dock)
		{
			return;
		}

		// The old synchronizer is detached, also when another replaces it: handlers are removed and
		// the entry is dropped so the static map no longer holds the manager.
		if(e.OldValue is not null)
		{
			ILayoutSynchronizer oldSynchronizer = (ILayoutSynchronizer)e.OldValue;
			oldSynchronizer.DockStateRequested -= SerializeLayout;
			oldSynchronizer.DockStateUpdated -= DeserializeLayout;
			SynchronizedManagers.Remove(oldSynchronizer);
		}
		if(e.NewValue is not null)
		{
			ILayoutSynchronizer newSynchronizer = (ILayoutSynchronizer)e.NewValue;
			newSynchronizer.DockStateRequested += SerializeLayout;
			newSynchronizer.DockStateUpdated += DeserializeLayout;
			// Dictionary.Add throws if this synchronizer is already attached to another manager,
			// so each synchronizer serves one manager at a time.
			SynchronizedManagers.Add(newSynchronizer, dock);
			if(newSynchronizer.InitialDockLayout is not null)
			{
				// Any initial layout is applied at once on attach.
				DeserializeLayout(newSynchronizer, new(newSynchronizer.InitialDockLayout));
			}
		}
	}

	private static void SerializeLayout(object sender, DockStateRequestedEventArgs e)
	{
		if(sender is ILayoutSynchronizer synchronizer)
		{
			XmlLayoutSerializer xmlLayoutSerializer = new(SynchronizedManagers[synchronizer]);
			using StringWriter stringWriter = new();
			xmlLayoutSerializer.Serialize(stringWriter);
			e.SerializedDockState = stringWriter.ToString();
		}
	}

	private static void DeserializeLayout(object sender, DockStateUpdatedEventArgs e)
	{
		if(sender is ILayoutSynchronizer synchronizer)
		{
			DockingManager dock = SynchronizedManagers[synchronizer];
			// An empty or null layout leaves the current layout untouched.
			if(!string.IsNullOrEmpty(e.DockLayout))
			{
				XmlLayoutSerializer xmlLayoutSerializer = new(dock);
				using StringReader stringReader = new(e.DockLayout);
				xmlLayoutSerializer.LayoutSerializationCallback += (_, e) =>
				{
					// Each serialized pane is matched to content by its ContentId. An id the
					// synchronizer cannot resolve is cancelled, so that pane is not restored.
					object content = GetTo(dock).ResolveContentId(e.Model.ContentId);
					if(content is not null)
					{
						e.Content = content;
					}
					else
					{
						e.Cancel = true;
					}
				};
				xmlLayoutSerializer.Deserialize(stringReader);
			}
		}
	}
}
