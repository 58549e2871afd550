// Stand-in for WPF-UI: the controls the client's windows and pages use, built on plain WPF. Not the
// real library: no themes, no animations, no Fluent styles.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Controls;

/// <summary>The main window; here a plain WPF Window.</summary>
public class FluentWindow : Window
{
}

/// <summary>Text in the library's typography; here a plain WPF TextBlock.</summary>
public class TextBlock : System.Windows.Controls.TextBlock
{
}

/// <summary>The glyphs the client names.</summary>
public enum SymbolRegular
{
    Empty,
    Trophy24,
}

/// <summary>A symbol drawn as text.</summary>
public class SymbolIcon : System.Windows.Controls.TextBlock
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new PropertyMetadata(SymbolRegular.Empty, (d, _) => ((SymbolIcon)d).Text = ((SymbolIcon)d).Symbol switch
        {
            SymbolRegular.Trophy24 => "\U0001F3C6",
            _ => string.Empty,
        }));

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }
}

/// <summary>One entry of the navigation menu: clicking it shows <see cref="TargetPageType"/>.</summary>
public class NavigationViewItem : Button
{
    public Type? TargetPageType { get; set; }
}

/// <summary>
/// A menu down the left and a Frame beside it. Pages come from the service provider, so they get
/// their view models; a WPF Page has to sit in a Frame.
/// </summary>
public class NavigationView : DockPanel
{
    private readonly StackPanel menu = new() { Margin = new Thickness(8) };
    private readonly Frame frame = new() { NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden };
    private IServiceProvider? services;

    public NavigationView()
    {
        SetDock(menu, Dock.Left);
        Children.Add(menu);
        Children.Add(frame);
        MenuItems.CollectionChanged += OnMenuItemsChanged;
    }

    public ObservableCollection<NavigationViewItem> MenuItems { get; } = [];

    public void SetServiceProvider(IServiceProvider serviceProvider) => services = serviceProvider;

    /// <summary>
    /// Shows the page of <paramref name="pageType"/>, with <paramref name="dataContext"/> as its data
    /// context when one is given; false when it could not be made.
    /// </summary>
    public bool Navigate(Type pageType, object? dataContext = null)
    {
        var page = services?.GetService(pageType) ?? Activator.CreateInstance(pageType);
        if (dataContext is not null && page is FrameworkElement element) element.DataContext = dataContext;
        return page is not null && frame.Navigate(page);
    }

    private void OnMenuItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (NavigationViewItem item in e.NewItems ?? Array.Empty<NavigationViewItem>())
        {
            item.Margin = new Thickness(0, 0, 0, 4);
            item.Click += (_, _) =>
            {
                if (item.TargetPageType is { } type) Navigate(type, null);
            };
            menu.Children.Add(item);
        }
    }
}
