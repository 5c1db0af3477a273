/*
 * Stretches one GridView column of a ListView to fill the width the other columns leave. Setting
 * StretchIndex fits the column at once if the list is loaded, otherwise on its Loaded event, and
 * from then on refits on each SizeChanged. Clearing the index to null stops the refitting.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace WELROREL.User.Desktop.Helpers;

public static class Column
{
	public static readonly DependencyProperty StretchIndexProperty = DependencyProperty.RegisterAttached(
		"StretchIndex",
		typeof(int?),
		typeof(Column),
		new UIPropertyMetadata(null, StretchIndexPropertyChanged));

	public static int? GetStretchIndex(ListView obj) => (int?)obj.GetValue(StretchIndexProperty);

	public static void SetStretchIndex(ListView obj, int? value) => obj.SetValue(StretchIndexProperty, value);

	private static void StretchIndexPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is ListView listView)
		{
			if (listView.IsLoaded)
				StretchListViewLoaded(listView, new RoutedEventArgs());
			else
				listView.Loaded += StretchListViewLoaded;
		}
	}

	private static void StretchListViewLoaded(object sender, RoutedEventArgs e)
	{
		if (sender is ListView listView)
		{
			if (listView.View is GridView gridView)
			{
				if (GetStretchIndex(listView) is int stretchIndex)
				{
					listView.SizeChanged += ListViewSizeChanged;
					ResizeStretchColumnToFit(listView, gridView, stretchIndex);
				}
				else
				{
					listView.SizeChanged -= ListViewSizeChanged;
				}

				// The Loaded handler removes itself after one run, because later changes arrive
				// through the property callback.
				listView.Loaded -= StretchListViewLoaded;
			}
		}
	}

	private static void ResizeStretchColumnToFit(ListView listView, GridView gridView, int column)
	{
		// Example: a 500-wide list with a 17-wide scrollbar and other columns of 100 and 150 gives
		// the stretch column 233; if the other columns take more than the space, the width is
		// clamped at 0.
		var width = listView.ActualWidth - SystemParameters.VerticalScrollBarWidth;

		for (int i = 0; i < gridView.Columns.Count; i++)
			if (i != column)
				width -= gridView.Columns[i].ActualWidth;

		gridView.Columns[column].Width = Math.Max(0, width);
	}

	private static void ListViewSizeChanged(object sender, SizeChangedEventArgs e)
	{
		if (sender is ListView listView)
		{
			if (listView.View is GridView gridView)
			{
				if (GetStretchIndex(listView) is int stretchIndex)
					ResizeStretchColumnToFit(listView, gridView, stretchIndex);
			}
		}
	}
}
