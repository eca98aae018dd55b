// Stand-in for DevExpress (namespaces DevExpress.Xpf.Core and DevExpress.Xpf.WindowsUI), which
// NuGet does not serve: the window, theme setting and frame navigation that Welnevel.Ted.Installer
// uses. No themes are applied.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using DevExpress.Mvvm;
using DevExpress.Mvvm.UI;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/core", "DevExpress.Xpf.Core")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/windowsui", "DevExpress.Xpf.WindowsUI")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/mvvm", "DevExpress.Mvvm.UI")]

namespace DevExpress.Xpf.Core
{
    public class DXWindow : Window
    {
    }

    public static class ThemeManager
    {
        public static string ApplicationThemeName { get; set; }
    }
}

namespace DevExpress.Xpf.WindowsUI
{
    /// <summary>Shows one view and keeps the views it left, for going back.</summary>
    public class NavigationFrame : ContentControl
    {
        private readonly Stack<object> _backStack = new Stack<object>();

        public void Navigate(object view)
        {
            if (Content != null)
            {
                _backStack.Push(Content);
            }
            Content = view;
        }

        public void GoBack()
        {
            if (_backStack.Count > 0)
            {
                Content = _backStack.Pop();
            }
        }
    }

    /// <summary>Shows the views of the program's assembly, found by class name, in Frame.</summary>
    public class FrameNavigationService : ServiceBase, INavigationService
    {
        public static readonly DependencyProperty FrameProperty =
            DependencyProperty.Register(nameof(Frame), typeof(NavigationFrame), typeof(FrameNavigationService));

        public NavigationFrame Frame
        {
            get { return (NavigationFrame)GetValue(FrameProperty); }
            set { SetValue(FrameProperty, value); }
        }

        public object Current => Frame.Content;

        public void Navigate(string viewName, object parameter, object parentViewModel)
        {
            var viewType = Application.Current.GetType().Assembly.GetTypes().First(type => type.Name == viewName);
            var view = (FrameworkElement)System.Activator.CreateInstance(viewType);
            var viewModel = view.DataContext;
            if (viewModel is ISupportParameter)
            {
                ((ISupportParameter)viewModel).Parameter = parameter;
            }
            if (viewModel is ISupportParentViewModel)
            {
                ((ISupportParentViewModel)viewModel).ParentViewModel = parentViewModel;
            }
            Frame.Navigate(view);
            (viewModel as ISupportNavigation)?.OnNavigatedTo();
        }

        /// <summary>Shows the previous view again, the same instance, and tells its view model.</summary>
        public void GoBack()
        {
            Frame.GoBack();
            ((Frame.Content as FrameworkElement)?.DataContext as ISupportNavigation)?.OnNavigatedTo();
        }
    }
}
