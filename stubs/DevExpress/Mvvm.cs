// Stand-in for DevExpress (namespace DevExpress.Mvvm), which NuGet does not serve: only the members
// that Welnevel.Ted.Installer calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Input;

namespace DevExpress.Mvvm
{
    public interface ISupportParentViewModel
    {
        object ParentViewModel { get; set; }
    }

    public interface ISupportParameter
    {
        object Parameter { get; set; }
    }

    public interface ISupportNavigation
    {
        void OnNavigatedTo();
    }

    public interface INavigationService
    {
        /// <summary>The view shown now.</summary>
        object Current { get; }
        void Navigate(string viewName, object parameter, object parentViewModel);
        void GoBack();
    }

    public interface ICurrentWindowService
    {
        void Close();
    }

    public interface IFolderBrowserDialogService
    {
        string ResultPath { get; }
        bool ShowDialog();
    }

    public abstract class ViewModelBase : INotifyPropertyChanged, ISupportParentViewModel, ISupportParameter
    {
        private readonly List<object> _services = new List<object>();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Set by navigation.</summary>
        public object Parameter { get; set; }

        object ISupportParentViewModel.ParentViewModel { get; set; }

        /// <summary>
        /// Makes the service available to GetService of this view model and of the view models
        /// whose parent it is. The last one registered for a type wins.
        /// </summary>
        public void RegisterService(object service)
        {
            _services.Remove(service);
            _services.Add(service);
        }

        protected T GetService<T>() where T : class
        {
            var service = _services.OfType<T>().LastOrDefault();
            var parent = ((ISupportParentViewModel)this).ParentViewModel as ViewModelBase;
            return service ?? parent?.GetService<T>();
        }

        protected void RaisePropertyChanged<T>(Expression<Func<T>> property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(((MemberExpression)property.Body).Member.Name));
        }
    }

    public abstract class NavigationViewModelBase : ViewModelBase, ISupportNavigation
    {
        void ISupportNavigation.OnNavigatedTo()
        {
            OnNavigatedTo();
        }

        protected virtual void OnNavigatedTo()
        {
        }
    }

    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public DelegateCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute();
        }

        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                _execute();
            }
        }
    }

    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public DelegateCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// In this stub CanExecute is always true and the constructor takes no can-execute
        /// function. DevExpress's DelegateCommand&lt;T&gt; can also be built with one.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }
    }

    public class Messenger
    {
        private readonly List<Delegate> _actions = new List<Delegate>();

        public static Messenger Default { get; } = new Messenger();

        /// <summary>The action runs for every message of that type sent afterwards.</summary>
        public void Register<TMessage>(object recipient, Action<TMessage> action)
        {
            lock (_actions)
            {
                // The recipient argument is ignored in this stub, so a registration lasts for the
                // life of the Messenger. DevExpress instead ties each registration to its
                // recipient and lets Unregister remove it.
                _actions.Add(action);
            }
        }

        public void Send<TMessage>(TMessage message)
        {
            Action<TMessage>[] actions;
            lock (_actions)
            {
                actions = _actions.OfType<Action<TMessage>>().ToArray();
            }
            foreach (var action in actions)
            {
                action(message);
            }
        }
    }
}
