// Stand-in for DevExpress (namespace DevExpress.Mvvm.UI), which NuGet does not serve: the behaviours
// and services that the XAML of Welnevel.Ted.Installer declares.
using System;
using System.Collections.Specialized;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace DevExpress.Mvvm.UI
{
    public static class Interaction
    {
        // Registered under another name, so that XAML goes through GetBehaviors and adds to the
        // collection it returns.
        private static readonly DependencyProperty BehaviorsProperty =
            DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(FreezableCollection<Behavior>), typeof(Interaction));

        public static FreezableCollection<Behavior> GetBehaviors(DependencyObject obj)
        {
            var behaviors = (FreezableCollection<Behavior>)obj.GetValue(BehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new FreezableCollection<Behavior>();
                ((INotifyCollectionChanged)behaviors).CollectionChanged += (sender, e) =>
                {
                    foreach (Behavior behavior in e.NewItems ?? new Behavior[0])
                    {
                        behavior.Attach(obj);
                    }
                };
                obj.SetValue(BehaviorsProperty, behaviors);
            }
            return behaviors;
        }
    }

    /// <summary>
    /// A Freezable, so that bindings inside Interaction.Behaviors find the DataContext and the
    /// named elements of the element it is attached to.
    /// </summary>
    public abstract class Behavior : Freezable
    {
        public DependencyObject AssociatedObject { get; private set; }

        internal void Attach(DependencyObject associatedObject)
        {
            AssociatedObject = associatedObject;
            OnAttached();
        }

        protected virtual void OnAttached()
        {
        }

        protected override Freezable CreateInstanceCore()
        {
            return (Freezable)Activator.CreateInstance(GetType());
        }
    }

    /// <summary>Registers itself with the view model in its element's DataContext.</summary>
    public abstract class ServiceBase : Behavior
    {
        protected override void OnAttached()
        {
            var element = AssociatedObject as FrameworkElement;
            if (element == null)
            {
                return;
            }
            element.DataContextChanged += (sender, e) => (e.NewValue as ViewModelBase)?.RegisterService(this);
            (element.DataContext as ViewModelBase)?.RegisterService(this);
        }
    }

    public class CurrentWindowService : ServiceBase, ICurrentWindowService
    {
        public void Close()
        {
            (AssociatedObject as Window ?? Window.GetWindow(AssociatedObject))?.Close();
        }
    }

    public class FolderBrowserDialogService : ServiceBase, IFolderBrowserDialogService
    {
        public string ResultPath { get; private set; }

        public bool ShowDialog()
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return false;
                }
                ResultPath = dialog.SelectedPath;
                return true;
            }
        }
    }

    /// <summary>Runs Command when the element raises the event named EventName.</summary>
    public class EventToCommand : Behavior
    {
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(EventToCommand));

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public string EventName { get; set; }

        /// <summary>When set, the event args are the command's parameter.</summary>
        public bool PassEventArgsToCommand { get; set; }

        protected override void OnAttached()
        {
            var eventInfo = AssociatedObject.GetType().GetEvent(EventName);
            var handler = typeof(EventToCommand).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance);
            eventInfo.AddEventHandler(AssociatedObject, Delegate.CreateDelegate(eventInfo.EventHandlerType, this, handler));
        }

        private void OnEvent(object sender, EventArgs e)
        {
            var parameter = PassEventArgsToCommand ? e : null;
            if (Command != null && Command.CanExecute(parameter))
            {
                Command.Execute(parameter);
            }
        }
    }
}
