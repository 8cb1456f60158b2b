// Stand-in for MaterialDesignThemes.Wpf (the Material Design control library), written for CalvaRex:
// a dialog host, a card, an icon, a hint and the transitions switch, with only the members CalvaRex uses.
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf.Transitions")]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>Closes the dialog it is raised in; with no target it closes the dialog opened last.</summary>
    public class DialogCloseCommand : RoutedCommand
    {
        /// <summary>
        /// With no target, this closes the dialog opened last. WPF's RoutedCommand would instead
        /// route from the element that has keyboard focus.
        /// </summary>
        public new void Execute(object parameter, IInputElement target)
        {
            if (target == null) DialogHost.CloseLast(parameter);
            else base.Execute(parameter, target);
        }
    }

    /// <summary>Shows a dialog over its content; Show(content, identifier) completes with the CloseDialogCommand parameter.</summary>
    public class DialogHost : ContentControl
    {
        public static readonly DialogCloseCommand CloseDialogCommand = new DialogCloseCommand();
        private static readonly List<DialogHost> loaded = new List<DialogHost>();
        private static readonly List<DialogHost> open = new List<DialogHost>();

        public static readonly DependencyProperty IdentifierProperty = DependencyProperty.Register(nameof(Identifier), typeof(object), typeof(DialogHost));
        public static readonly DependencyProperty DialogContentTemplateProperty = DependencyProperty.Register(nameof(DialogContentTemplate), typeof(DataTemplate), typeof(DialogHost));
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(DialogHost), new PropertyMetadata(false, (d, e) => ((DialogHost)d).openChanged()));

        public object Identifier { get => GetValue(IdentifierProperty); set => SetValue(IdentifierProperty, value); }
        public DataTemplate DialogContentTemplate { get => (DataTemplate)GetValue(DialogContentTemplateProperty); set => SetValue(DialogContentTemplateProperty, value); }
        public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }

        private readonly ContentPresenter dialogPresenter = new ContentPresenter { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        private readonly Border overlay;
        private TaskCompletionSource<object> pending;

        public DialogHost()
        {
            overlay = new Border { Background = new SolidColorBrush(Color.FromArgb(128, 0, 0, 0)), Visibility = Visibility.Collapsed,
                Child = new Border { Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = dialogPresenter } };
            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            Template = new ControlTemplate(typeof(DialogHost)) { VisualTree = grid };
            CommandBindings.Add(new CommandBinding(CloseDialogCommand, (s, e) => { close(e.Parameter); e.Handled = true; }));
            Loaded += (s, e) => { if (!loaded.Contains(this)) loaded.Add(this); };
            Unloaded += (s, e) => loaded.Remove(this);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (VisualTreeHelper.GetChildrenCount(this) > 0 && VisualTreeHelper.GetChild(this, 0) is Grid grid && overlay.Parent == null)
                grid.Children.Add(overlay);
        }

        public static Task<object> Show(object content) => Show(content, null);

        public static Task<object> Show(object content, object dialogIdentifier)
        {
            // With no identifier, this takes the first loaded host. The library instead throws
            // when more than one host could match.
            DialogHost host = loaded.Find(h => dialogIdentifier == null || Equals(h.Identifier, dialogIdentifier));
            if (host == null) throw new System.InvalidOperationException("No loaded DialogHost has the Identifier '" + dialogIdentifier + "'.");
            // A host that is already open just gets new content, and its earlier task never
            // completes; the library instead throws that the DialogHost is already open.
            host.pending = new TaskCompletionSource<object>();
            host.dialogPresenter.Content = content;
            host.dialogPresenter.ContentTemplate = host.DialogContentTemplate;
            host.IsOpen = true;
            return host.pending.Task;
        }

        internal static void CloseLast(object parameter)
        {
            if (open.Count > 0) open[open.Count - 1].close(parameter);
        }

        private void close(object parameter)
        {
            var done = pending;
            pending = null;
            IsOpen = false;
            done?.TrySetResult(parameter);
        }

        private void openChanged()
        {
            overlay.Visibility = IsOpen ? Visibility.Visible : Visibility.Collapsed;
            open.Remove(this);
            if (IsOpen) open.Add(this);
            else dialogPresenter.Content = null;
        }
    }

    /// <summary>A panel with a raised background.</summary>
    public class Card : ContentControl
    {
        /// <summary>
        /// This draws only a white, padded border, while the library's card also has rounded
        /// corners and a shadow.
        /// </summary>
        public Card()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, Brushes.White);
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
            border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            Template = new ControlTemplate(typeof(Card)) { VisualTree = border };
        }
    }

    /// <summary>
    /// Only the kinds used here are listed, so their numbers differ from those in the library's far
    /// larger enum.
    /// </summary>
    public enum PackIconKind { ArrowDown, ArrowUp, ChevronDown, Close, ContentCopy, Delete, Folder, FolderOpen, Pencil, Play, Plus, Power, Refresh }

    /// <summary>An icon: the art is not here, so it shows the kind's name.</summary>
    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon));
        public PackIconKind Kind { get => (PackIconKind)GetValue(KindProperty); set => SetValue(KindProperty, value); }

        public PackIcon()
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Kind)) { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            Template = new ControlTemplate(typeof(PackIcon)) { VisualTree = text };
        }
    }

    /// <summary>A hint text kept on a control as an attached property.</summary>
    public static class HintAssist
    {
        public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached("Hint", typeof(object), typeof(HintAssist));
        public static void SetHint(DependencyObject element, object value) => element.SetValue(HintProperty, value);
        public static object GetHint(DependencyObject element) => element.GetValue(HintProperty);
    }
}

namespace MaterialDesignThemes.Wpf.Transitions
{
    /// <summary>Switches the library's transitions off; the stand-in has none, so it only keeps the value.</summary>
    public static class TransitionAssist
    {
        public static readonly DependencyProperty DisableTransitionsProperty = DependencyProperty.RegisterAttached("DisableTransitions", typeof(bool), typeof(TransitionAssist));
        public static void SetDisableTransitions(DependencyObject element, bool value) => element.SetValue(DisableTransitionsProperty, value);
        public static bool GetDisableTransitions(DependencyObject element) => (bool)element.GetValue(DisableTransitionsProperty);
    }
}
