/*
 * Lets markup attach an ICommand to an element so that dragging over it and dropping on it go to
 * that command, with the drag data as the parameter. Setting the command the first time hooks the
 * element's Loaded and Unloaded events. Loading adds the drag-enter, drag-over and drop handlers,
 * and unloading removes them. Each handler reads the attached command when it fires. So a command
 * replaced after loading takes effect without re-hooking.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;

namespace SolraBex.Markup
{
    /// <summary>
    /// Attached property that routes drag-enter, drag-over and drop on an element to an ICommand,
    /// passing the drag data as the parameter.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class DropRelay
    {
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.RegisterAttached(
                "Command",
                typeof(ICommand),
                typeof(DropRelay),
                new FrameworkPropertyMetadata(OnChanged));

        public static ICommand GetCommand(DependencyObject element)
        {
            return (ICommand)element.GetValue(CommandProperty);
        }

        public static void OnChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            // Only the change from no command to a command subscribes. Swapping one command for
            // another therefore adds no second Loaded handler.
            if (args.NewValue != null && args.OldValue == null)
            {
                // The cast needs a FrameworkElement; any other DependencyObject throws
                // InvalidCastException here.
                var control = (FrameworkElement)obj;

                // Drag handlers are added on each load and removed on each unload, so they stay in
                // pairs across repeated load cycles.
                control.Loaded += OnLoaded;
                control.Unloaded += OnUnloaded;
            }
        }

        public static void SetCommand(DependencyObject element, ICommand value)
        {
            element.SetValue(CommandProperty, value);
        }

        static void OnDragEnter(object sender, DragEventArgs e)
        {
            ICommand command = GetCommand((DependencyObject)sender);
            // Copy is offered only when the command accepts the data; otherwise the cursor shows
            // no drop. A cleared command accepts nothing.
            e.Effects = command != null && command.CanExecute(e.Data) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        static void OnDrop(object sender, DragEventArgs e)
        {
            ICommand command = GetCommand((DependencyObject)sender);
            // CanExecute is checked again at drop time, since the data or the command's state may
            // have changed after the last drag-over.
            if (command != null && command.CanExecute(e.Data))
            {
                command.Execute(e.Data);
            }
        }

        static void OnLoaded(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = (FrameworkElement)sender;
            element.DragEnter += OnDragEnter;
            // Drag-over reuses the drag-enter handler, so the effect is worked out again on every
            // pointer move.
            element.DragOver += OnDragEnter;
            element.Drop += OnDrop;
        }

        static void OnUnloaded(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = (FrameworkElement)sender;
            element.DragEnter -= OnDragEnter;
            element.DragOver -= OnDragEnter;
            element.Drop -= OnDrop;
        }
    }
}
