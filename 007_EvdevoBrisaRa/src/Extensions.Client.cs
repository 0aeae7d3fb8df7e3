using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  /// <summary>
  /// Helpers of the Windows Forms client: sequences (named apart from System.Linq), the control
  /// tree (ancestors, services, visible children, user-interface updates) and dialog building.
  /// </summary>
  public static partial class Extensions
  {
    /// <summary>
    /// Static form, sender first: raises the event when it has handlers.
    /// </summary>
    public static void RaiseEvent<T>(object sender, EventHandler<T> handler, T eventArgs) where T : EventArgs
    {
      if (handler != null)
        handler(sender, eventArgs);
    }

    /// <summary>
    /// Copies the rest of the stream into the other one.
    /// </summary>
    public static void WriteTo(this Stream stream, Stream destination)
    {
      byte[] buffer = new byte[81920];
      for (int read; (read = stream.Read(buffer, 0, buffer.Length)) > 0;)
        destination.Write(buffer, 0, read);
    }

    /// <summary>
    /// Splits at the first separator: "12 name" gives ("12", "name"); with none, the value is null.
    /// </summary>
    public static KeyValuePair<string, string> SplitFirst(this string value, char separator)
    {
      int index = value.IndexOf(separator);
      return index < 0 ? new KeyValuePair<string, string>(value, null) : new KeyValuePair<string, string>(value.Substring(0, index), value.Substring(index + 1));
    }

    /// <summary>
    /// Reads exactly count bytes.
    /// </summary>
    public static byte[] ReadBytes(this Stream stream, int count)
    {
      byte[] bytes = new byte[count];
      stream.ReadFully(bytes, 0, count);
      return bytes;
    }

    public static IEnumerable<string> ReadLines(this TextReader reader)
    {
      for (string line; (line = reader.ReadLine()) != null;)
        yield return line;
    }

    public static Dictionary<TKey, TValue> ToDictionary<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> pairs)
    {
      Dictionary<TKey, TValue> dictionary = new Dictionary<TKey, TValue>();
      foreach (KeyValuePair<TKey, TValue> pair in pairs)
        dictionary[pair.Key] = pair.Value;
      return dictionary;
    }

    public static IEnumerable<T> SafeEnumerate<T>(this IEnumerable<T> items)
    {
      return items ?? new T[0];
    }

    public static IEnumerable<TResult> Select2<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector)
    {
      foreach (T item in items)
        yield return selector(item);
    }

    public static IEnumerable<T> Where2<T>(this IEnumerable<T> items, Func<T, bool> predicate)
    {
      foreach (T item in items)
        if (predicate(item))
          yield return item;
    }

    public static IEnumerable<T> OrderBy2<T, TKey>(this IEnumerable<T> items, Func<T, TKey> keySelector)
    {
      List<T> list = new List<T>(items);
      List<TKey> keys = list.ConvertAll(i => keySelector(i));
      int[] indexes = new int[list.Count];
      for (int i = 0; i < indexes.Length; i++)
        indexes[i] = i;
      // Sorts indexes, not items, so equal keys keep their order.
      Array.Sort(indexes, (a, b) => { int c = Comparer<TKey>.Default.Compare(keys[a], keys[b]); return c != 0 ? c : a.CompareTo(b); });
      foreach (int index in indexes)
        yield return list[index];
    }

    /// <summary>
    /// The first item that matches (any item when predicate is null), else defaultValue.
    /// </summary>
    public static T FirstOrDefault2<T>(this IEnumerable<T> items, Func<T, bool> predicate, T defaultValue)
    {
      foreach (T item in items)
        if (predicate == null || predicate(item))
          return item;
      return defaultValue;
    }

    public static IEnumerable<T> OfType2<T>(this IEnumerable items)
    {
      foreach (object item in items)
        if (item is T)
          yield return (T)item;
    }

    public static IEnumerable<T> Cast2<T>(this IEnumerable items)
    {
      foreach (object item in items)
        yield return (T)item;
    }

    public static bool Any2<T>(this IEnumerable<T> items)
    {
      using (IEnumerator<T> enumerator = items.GetEnumerator())
        return enumerator.MoveNext();
    }

    public static T[] ToArray2<T>(this IEnumerable<T> items)
    {
      return new List<T>(items).ToArray();
    }

    public static void ForEach<T>(this IEnumerable<T> items, Proc<T> proc)
    {
      foreach (T item in items)
        proc(item);
    }

    public static Tuple<T1, T2, T3> With<T1, T2, T3>(this Tuple<T1, T2> tuple, T3 item3)
    {
      return Tuple.Create(tuple.Item1, tuple.Item2, item3);
    }

    /// <summary>
    /// Sets value and tells whether it changed.
    /// </summary>
    public static bool SetValue<T>(ref T field, T value)
    {
      if (EqualityComparer<T>.Default.Equals(field, value))
        return false;
      field = value;
      return true;
    }

    /// <summary>
    /// Reads exactly count bytes, or throws EndOfStreamException.
    /// </summary>
    public static void ReadFully(this Stream stream, byte[] buffer, int offset, int count)
    {
      while (count > 0)
      {
        int read = stream.Read(buffer, offset, count);
        if (read <= 0)
          throw new EndOfStreamException();
        offset += read;
        count -= read;
      }
    }

    public static T TryGet<T>(Func<T> func)
    {
      try
      {
        return func();
      }
      catch (Exception e)
      {
        TypeTrace<T>.TraceException(e);
        return default(T);
      }
    }

    public static CoreRect ToCoreRect(this Rectangle rectangle)
    {
      return new CoreRect(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
    }

    public static TResult Select<T, TResult>(this IDictionary<Type, object> services, Func<T, TResult> selector)
    {
      object service;
      return services != null && services.TryGetValue(typeof(T), out service) && service is T ? selector((T)service) : default(TResult);
    }

    /// <summary>
    /// The short status line (true) or its detail line (false) for the EndPointStatus held in the
    /// services, with its value: the time of the next try (the DateTime held) or the session's kind.
    /// </summary>
    public static string GetEndPointStatusString(this IDictionary<Type, object> services, bool titleOrDescription)
    {
      object status;
      if (services == null || !services.TryGetValue(typeof(EndPointStatus), out status))
        return null;
      return ClientResources.TryFormatString((titleOrDescription ? "EndPointStatus." : "EndPointStatusDescription.") + status, EndPointStatus.SleepingForRetry.Equals(status) ? (object)services.Select<DateTime, DateTime>(t => t) : services.Select<EndPointConfigurationMessage, string>(m => ((ClientLaunchParameters)m).SessionType.ToString().ToLower()));
    }

    public static string TryFormatString(this ClientResourceManager resourceManager, string name, params object[] parameters)
    {
      return ClientResources.TryFormatString(name, parameters);
    }

    public static T WithChildren<T>(this T control, params Control[] children) where T : Control
    {
      control.Controls.AddRange(children);
      return control;
    }

    public static T WithChildren<T>(this T control, IEnumerable<Control> children) where T : Control
    {
      return control.WithChildren(children.ToArray2());
    }

    public static IEnumerable<Control> GetAllControls(this Control control)
    {
      return control.GetAllControls(false);
    }

    public static IEnumerable<Control> GetAllControls(this Control control, bool includeSelf)
    {
      if (includeSelf)
        yield return control;
      foreach (Control child in control.GetChildControls())
        foreach (Control descendant in child.GetAllControls(true))
          yield return descendant;
    }

    /// <summary>
    /// The children a control reports through IParentControl, else its Controls.
    /// </summary>
    public static IEnumerable<Control> GetChildControls(this Control control)
    {
      IParentControl parentControl = control as IParentControl;
      return parentControl != null ? parentControl.GetChildControls() : control.Controls.Cast2<Control>();
    }

    /// <summary>
    /// Parent first, up to the top; a control that is IChildControl names its own parent.
    /// </summary>
    public static IEnumerable<Control> GetAncestors(this Control control)
    {
      for (Control ancestor = GetParentControl(control); ancestor != null; ancestor = GetParentControl(ancestor))
        yield return ancestor;
    }

    static Control GetParentControl(Control control)
    {
      IChildControl childControl = control as IChildControl;
      return childControl != null ? childControl.GetParentControl() : control.Parent;
    }

    public static T GetServiceFromAncestors<T>(this Control control) where T : class
    {
      foreach (IServiceProvider serviceProvider in control.GetAncestors().OfType2<IServiceProvider>())
      {
        T service = serviceProvider.GetService(typeof(T)) as T;
        if (service != null)
          return service;
      }
      return null;
    }

    public static T DemandServiceFromAncestors<T>(this Control control) where T : class
    {
      T service = control.GetServiceFromAncestors<T>();
      if (service == null)
        throw new InvalidOperationException("No ancestor offers " + typeof(T).Name + ".");
      return service;
    }

    /// <summary>
    /// The container kind the nearest ancestor offers as a service, else None.
    /// </summary>
    public static LayoutedControlContainerType GetAncestorsLayoutType(this Control control)
    {
      foreach (IServiceProvider serviceProvider in control.GetAncestors().OfType2<IServiceProvider>())
      {
        object service = serviceProvider.GetService(typeof(LayoutedControlContainerType));
        if (service is LayoutedControlContainerType)
          return (LayoutedControlContainerType)service;
      }
      return LayoutedControlContainerType.None;
    }

    static LayoutType GetAncestorsLayoutTypeValue(Control control)
    {
      ILayoutTypeControl layoutTypeControl = control.GetAncestors().OfType2<ILayoutTypeControl>().FirstOrDefault2(null, null);
      return layoutTypeControl == null ? LayoutType.Normal : layoutTypeControl.LayoutType;
    }

    /// <summary>
    /// Applies the nearest ILayoutTypeControl ancestor's layout type when it differs from the
    /// current one.
    /// </summary>
    public static void SyncLayoutTypeWithAncestors(this Control control, LayoutType currentLayoutType, Proc<LayoutType> applyLayoutType)
    {
      LayoutType layoutType = GetAncestorsLayoutTypeValue(control);
      if (layoutType != currentLayoutType)
        applyLayoutType(layoutType);
    }

    /// <summary>
    /// Runs func under the ancestors' layout type and puts the current one back afterwards.
    /// </summary>
    public static T InvokeWithTemporaryAncestorsLayoutType<T>(this Control control, LayoutType currentLayoutType, Func<T> func, Proc<LayoutType> applyLayoutType)
    {
      LayoutType layoutType = GetAncestorsLayoutTypeValue(control);
      if (layoutType == currentLayoutType)
        return func();
      applyLayoutType(layoutType);
      try
      {
        return func();
      }
      finally
      {
        applyLayoutType(currentLayoutType);
      }
    }

    static readonly FieldInfo monoVisibleField = typeof(Control).GetField("is_visible", BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly MethodInfo getStateMethod = typeof(Control).GetMethod("GetState", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int) }, null);

    /// <summary>
    /// The control's own Visible setting, whether or not its parents are shown.
    /// </summary>
    public static bool GetVisible(this Control control)
    {
      if (monoVisibleField != null)
        return (bool)monoVisibleField.GetValue(control);
      if (getStateMethod != null)
        return (bool)getStateMethod.Invoke(control, new object[] { 0x2 });
      return control.Visible;
    }

    public static IEnumerable<Control> GetVisibleChildren(this Control control)
    {
      return control.Controls.Cast2<Control>().Where2(c => c.GetVisible());
    }

    /// <summary>
    /// Lays out at once the descendant panels that deferred their layout to this one.
    /// </summary>
    public static void PerformLayoutOnScheduledDescendents(this Control control)
    {
      foreach (Control child in control.Controls.Cast2<Control>().ToArray2())
      {
        LayoutPanel layoutPanel = child as LayoutPanel;
        if (layoutPanel != null && layoutPanel.IsDeferredLayoutScheduled)
          layoutPanel.PerformLayout(null, "Immediate");
        else
          child.PerformLayoutOnScheduledDescendents();
      }
    }

    public static void UpdateVisibleControlsUserInterfaces(this Control control)
    {
      control.UpdateVisibleControlsUserInterfaces(false);
    }

    /// <summary>
    /// Calls UpdateUserInterface on every shown IUpdateUserInterface control of the tree, parents
    /// before children.
    /// </summary>
    public static void UpdateVisibleControlsUserInterfaces(this Control control, bool includeSelf)
    {
      IUpdateUserInterface updateUserInterface = control as IUpdateUserInterface;
      if (includeSelf && updateUserInterface != null)
        updateUserInterface.UpdateUserInterface();
      foreach (Control child in control.GetChildControls().ToArray2())
        if (child.GetVisible())
          child.UpdateVisibleControlsUserInterfaces(true);
    }

    /// <summary>
    /// The accept button answers OK and the cancel button Cancel, both closing the form.
    /// </summary>
    public static void AddStandardButtonHandlers(this Form form)
    {
      Button acceptButton = form.AcceptButton as Button;
      Button cancelButton = form.CancelButton as Button;
      if (acceptButton != null)
        acceptButton.DialogResult = DialogResult.OK;
      if (cancelButton != null)
        cancelButton.DialogResult = DialogResult.Cancel;
    }

    /// <summary>
    /// One row per control array, stacked top to bottom inside the given padding; a form of the
    /// given client width and the rows' height.
    /// </summary>
    public static void AddStackPanelsAndSizeForm(this Form form, int width, int padding, Control[][] rows)
    {
      int y = padding;
      int innerWidth = width - 2 * padding;
      foreach (Control[] row in rows)
      {
        FlowLayoutPanel rowPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Location = new Point(padding, y), Width = innerWidth };
        int rowHeight = 0;
        foreach (Control control in row)
        {
          control.Dock = DockStyle.None;
          control.Margin = Padding.Empty;
          // A lone control takes the whole row; its height follows its text.
          if (row.Length == 1)
          {
            control.Width = innerWidth;
            control.Height = Math.Max(control.Height, control.GetPreferredSize(new Size(innerWidth, 0)).Height);
          }
          rowHeight = Math.Max(rowHeight, control.Height);
          rowPanel.Controls.Add(control);
        }
        rowPanel.Height = rowHeight;
        form.Controls.Add(rowPanel);
        y += rowHeight + padding;
      }
      form.ClientSize = new Size(width, y);
    }
  }
}
