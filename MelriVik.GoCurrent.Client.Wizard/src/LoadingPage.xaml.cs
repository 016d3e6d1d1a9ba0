/*
 * A page shown while work runs off the UI thread. LoadAsync navigates to the page and awaits a
 * Task.Run; RunAction runs the work on a BackgroundWorker and raises Finished on the page's
 * dispatcher with the result or the exception, then drops every Finished handler so each
 * subscription fires once. When the page loads it subscribes to its NavigationService's Navigated
 * event, and on the first navigation to other content removes the latest journal entry, the
 * loading page, so Back skips it, and then unsubscribes.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace MelriVik.GoCurrent.Client.Wizard
{
    /// <summary>
    /// RunAction sets either Exception or Result, never both; Result stays null after an error.
    /// </summary>
    public class LoadingPageFinishedArgs
    {
        public Exception Exception { get; set; }
        public object Result { get; set; }
    }

    public partial class LoadingPage : Page
    {
        private NavigationService _navigationService;
        private BackgroundWorker _backgroundWorker;
        /// <summary>
        /// Guards against a second Navigated subscription when the page loads again before
        /// navigating away.
        /// </summary>
        private bool _removeBackRegistered;
        /// <summary>
        /// Set on each load and cleared after the first navigation away, so at most one back entry
        /// is removed per showing.
        /// </summary>
        private bool _removeNext;

        public event EventHandler<LoadingPageFinishedArgs> Finished;

        public LoadingPage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        public async Task<TValue> LoadAsync<TValue>(Func<TValue> loadContent, NavigationService navigationService)
        {
            // A new loading page has no NavigationService of its own until it is shown.
            navigationService.Navigate(this);
            // Exceptions from loadContent are rethrown to the awaiting caller, and the await
            // resumes on the caller's context.
            return await Task.Run(() => loadContent());
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs routedEventArgs)
        {
            _navigationService = NavigationService;
            if (!_removeBackRegistered)
            {
                _removeBackRegistered = true;
                NavigationService.Navigated += NavigationServiceOnNavigated;
            }

            _removeNext = true;
        }

        private void NavigationServiceOnNavigated(object sender, NavigationEventArgs navigationEventArgs)
        {
            // Navigated also fires for the loading page itself; ignoring it leaves the removal for
            // the page that follows.
            if (navigationEventArgs.Content == this)
            {
                return;
            }

            if (_removeNext && _navigationService != null)
            {
                // After navigating away, the latest back entry is the loading page, so Back
                // returns to the page shown before it.
                _navigationService.RemoveBackEntry();
            }
            _removeNext = false;

            // Once navigated away the page lets go of the shared service; a later load subscribes
            // again.
            if (_navigationService != null)
            {
                _navigationService.Navigated -= NavigationServiceOnNavigated;
            }
            _removeBackRegistered = false;
        }

        private void ClearFinishedSubscriptions()
        {
            if (Finished != null)
            {
                var invocationList = Finished.GetInvocationList();
                foreach (var @delegate in invocationList)
                {
                    Finished -= (EventHandler<LoadingPageFinishedArgs>) @delegate;
                }
            }
        }

        public void RunAction<TValue>(Func<TValue> action, NavigationService navigationService)
        {
            // RunAction does not navigate; this service is used only until OnLoaded replaces it
            // with the page's own.
            _navigationService = navigationService;

            _backgroundWorker = new BackgroundWorker();
            _backgroundWorker.DoWork += (sender, args) =>
            {
                // An exception thrown by the action is caught by the BackgroundWorker and arrives
                // as args.Error.
                args.Result = action();
            };
            _backgroundWorker.RunWorkerCompleted += (sender, args) =>
            {
                // BeginInvoke queues the work on the page's dispatcher, so Finished handlers run
                // on the UI thread whichever thread completes the worker.
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    var eventArgs = new LoadingPageFinishedArgs();
                    if (args.Error == null)
                    {
                        eventArgs.Result = args.Result;
                    }
                    else
                    {
                        eventArgs.Exception = args.Error;
                    }
                    Finished?.Invoke(this, eventArgs);
                    // Runs after the handlers, so handlers added during the invocation are removed
                    // as well.
                    ClearFinishedSubscriptions();
                }));
            };
            _backgroundWorker.RunWorkerAsync();
        }
    }
}
