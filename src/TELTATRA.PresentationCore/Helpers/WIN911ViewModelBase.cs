using System;
using System.ComponentModel;
using System.Windows;

namespace TELTATRA.PresentationCore.Helpers
{
    /// <summary>
    /// Base of the view models: change notification, a busy flag, an error flag, the logger and
    /// access to the UI thread.
    /// </summary>
    public abstract class WIN911ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        private bool _isBusy;
        private bool _hasErrors;

        public event PropertyChangedEventHandler PropertyChanged;

        protected ViewModelLogger Logger { get; } = new ViewModelLogger();

        /// <summary>
        /// Whether the view model is working; a change is notified and passed to OnIsBusyChanged.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy == value)
                {
                    return;
                }

                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
                OnIsBusyChanged(value);
            }
        }

        public bool HasErrors
        {
            get => _hasErrors;
            protected set
            {
                if (_hasErrors == value)
                {
                    return;
                }

                _hasErrors = value;
                OnPropertyChanged(nameof(HasErrors));
            }
        }

        public virtual void OnIsBusyChanged(bool newValue)
        {
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Runs the action on the application's UI thread and waits for it; without an application
        /// it runs on the calling thread.
        /// </summary>
        protected void InvokeOnUIThread(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
