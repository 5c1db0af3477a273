/*
 * Read-only list that exposes every value of the enum type held in EnumType, for use as an
 * ItemsSource. Nothing is cached: each count, index, lookup and enumeration calls Enum.GetValues
 * again. With no EnumType, the list behaves as empty. Changing EnumType raises a Reset
 * notification so bound controls reload, and the IList members that would modify the list throw
 * NotSupportedException.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Windows;

namespace WELROREL.User.Desktop.Helpers;

/// <summary>
/// A list of values that can be assigned to an enum type.
/// Given an enum type, this list generates the collection of all possible
/// values which, combined with DataTemplate, can be used as an ItemsSource.
/// </summary>
public class EnumItemsSource : Freezable, INotifyCollectionChanged, IList, ICollection
{
  public static readonly DependencyProperty EnumTypeProperty =
    DependencyProperty.Register("EnumType", typeof(Type),
    typeof(EnumItemsSource),
      new PropertyMetadata(null, EnumTypePropertyChanged));

  public Type EnumType
  {
    get => (Type)GetValue(EnumTypeProperty);
    set => SetValue(EnumTypeProperty, value);
  }

  bool IList.IsFixedSize => true;
  bool IList.IsReadOnly => true;

  /// <summary>
  /// For example, an enum with three members gives 3, and a null EnumType gives 0.
  /// </summary>
  int ICollection.Count =>
    EnumType == null ? 0 : Enum.GetValues(EnumType).Length;

  bool ICollection.IsSynchronized => true;
  object ICollection.SyncRoot => new object();

  object IList.this[int index]
  {
    // Elements follow the order of the array from Enum.GetValues. An out-of-range index throws
    // from Array.GetValue.
    get => EnumType == null ? null : Enum.GetValues(EnumType).GetValue(index);
    set => throw new NotSupportedException();
  }

  int IList.Add(object value) => throw new NotSupportedException();
  void IList.Clear() => throw new NotSupportedException();
  
  bool IList.Contains(object value) =>
    EnumType != null && Enum.GetValues(EnumType).Cast<object>().Contains(value);
  
  /// <summary>
  /// Compares boxed values with object equality, so an integer or a value of another enum type is
  /// not found and yields -1.
  /// </summary>
  int IList.IndexOf(object value) => EnumType == null ? -1 :
    Enum.GetValues(EnumType).Cast<object>().ToList().IndexOf(value);
  
  void IList.Insert(int index, object value) => throw new NotSupportedException();
  void IList.Remove(object value) => throw new NotSupportedException();
  void IList.RemoveAt(int index) => throw new NotSupportedException();

  void ICollection.CopyTo(Array array, int index)
  {
    if (EnumType != null)
      Enum.GetValues(EnumType).CopyTo(array, index);
  }

  IEnumerator IEnumerable.GetEnumerator()
  {
    if (EnumType != null)
      return Enum.GetValues(EnumType).GetEnumerator();
    // With no EnumType, enumeration yields nothing rather than throwing.
    return Enumerable.Empty<object>().GetEnumerator();
  }

  protected override Freezable CreateInstanceCore()
  {
    return new EnumItemsSource();
  }

  private static void EnumTypePropertyChanged(DependencyObject d,
                                              DependencyPropertyChangedEventArgs e)
  {
    if (d is EnumItemsSource list)
    {
      // Reset tells listeners to re-read the whole list, because every element may differ once the
      // type changes.
      list.CollectionChanged?.Invoke(list, new NotifyCollectionChangedEventArgs(
                                             NotifyCollectionChangedAction.Reset));
    }
  }

  public event NotifyCollectionChangedEventHandler CollectionChanged;
}
