/*
 * Turns an exception into an ErrorViewModel and shows it as a WPF error page. GetViewModel logs
 * the exception once and records the server involved. It then matches on the exception type,
 * recursing into the inner exception for wrapper types so that the page describes the underlying
 * cause. The page constructor binds that model and fills its panels with bulleted text built in
 * code. A details link reveals the details panel, and a copy command puts the message and stack
 * trace on the clipboard.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MelriVik.GoCurrent.Client.Common.Exceptions;
using MelriVik.GoCurrent.Client.Common.Utils;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using MelriVik.Libraries.Logger;
using MelriVik.UpdateService.Common.Rest;

namespace MelriVik.GoCurrent.Client.Wizard.ErrorView
{
    /// <summary>
    /// Interaction logic for ErrorPage.xaml
    /// </summary>
    public partial class ErrorPage : Page
    {
        private readonly ErrorViewModel _viewModel;
        private const string ServerConnectionErrorTitle = "Server Connection Error";
        /// <summary>
        /// One shared list instance is assigned to every connection-error view model, so changing
        /// it through any one model changes it for all of them.
        /// </summary>
        private static List<string> ServerConnectionErrorSolutions { get; } = new List<string>
        {
            "Check your network status.",
            "Check your VPN connection.",
            "Check the server status in the Servers page."
        };

        public ErrorPage(ErrorViewModel viewModel, bool removeBackEntry = false)
        {
            _viewModel = viewModel;
            // DataContext is set before InitializeComponent so the XAML bindings find the model
            // when they are created; the panel fills come after it because the named panels exist
            // only once InitializeComponent has run.
            DataContext = viewModel;
            InitializeComponent();
            DisplayAdditionalPanel();
            DisplaySolutionPanel();
            DisplayInnerMessagesPanel();

            CreateAndAddBulletList(viewModel.Server, ServerPanel);

            if (removeBackEntry)
            {
                // NavigationService is not available until the page is hosted, so removing the
                // most recent back entry waits for Loaded; Back then skips the page shown before
                // this one.
                Loaded += (sender, args) => NavigationService?.RemoveBackEntry();
            }
        }

        public static ErrorViewModel GetViewModel(Exception e, IServerInstance serverInstance = null, bool logError = true)
        {
            var viewModel = new ErrorViewModel();

            // Recursive calls pass logError false, so a chain of wrapped exceptions is logged
            // once, by the outermost call.
            if (logError)
            {
                Log.Instance.Error(e, null);
            }

            // Wrapper exceptions are excluded because their cases below replace this model with
            // the result of a recursive call, which records the server itself.
            if (serverInstance != null && !(e is ServerInstanceException) && !(e is AggregateException))
            {
                Log.Instance.Error($"Server: {serverInstance.Url ?? serverInstance.Host} - {serverInstance.Guid}");
                viewModel.Server = new List<string>
                {
                    serverInstance.Name,
                    serverInstance.Url ?? serverInstance.Host,
                    serverInstance.Guid.ToString()
                };
                // Drops blank entries; for example, a server with a null Name yields a two-item
                // list holding only the address and the Guid.
                viewModel.Server = viewModel.Server.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            }

            switch (e)
            {
                case AggregateException aggregateException:
                    // Only the single InnerException is followed; the model built so far is
                    // discarded and replaced by the one built for the inner exception.
                    viewModel = GetViewModel(aggregateException.InnerException, serverInstance, logError: false);
                    break;
                case ApiException<ProblemDetails> apiEx:
                    // A 404 shows the server-supplied title in the regular style, a 500 gets a
                    // fixed title, and any other status keeps the red default "Error Occurred".
                    switch (apiEx.Result.Status)
                    {
                        case 404:
                            viewModel.TitleRed = false;
                            viewModel.Title = apiEx.Result.Title;
                            break;
                        case 500:
                            viewModel.Title = "Unexpected Server Error";
                            break;
                    }
                    // Falls back from Detail to Title to the exception's own message, so a problem
                    // body with neither field still yields text.
                    viewModel.Message = apiEx.Result.Detail ?? apiEx.Result.Title ?? apiEx.Message;
                    Log.Instance.Error($"{apiEx.Result.Status}: {viewModel.Message}");
                    foreach (var key in apiEx.Result?.AdditionalProperties?.Keys ?? new List<string>())
                    {
                        Log.Instance.Error($"  -> {key}: {apiEx.Result?.AdditionalProperties?[key]}");
                    }
                    break;
                case RestProblemDetailsException restException:
                    // The server is looked up by the exception's ServerId in the wizard's server
                    // cache before recursing into the inner exception.
                    viewModel = GetViewModel(restException.InnerException, WizardService.Instance.ServersCache.ServersDataService.GetServerInstance(restException.ServerId), logError: false);
                    break;
                // The three connection-failure cases fill the model the same way: the connection
                // title, the fixed solution list, and the messages of the inner exception chain as
                // additional messages.
                case WebException webException:
                    viewModel.Title = ServerConnectionErrorTitle;
                    viewModel.Message = webException.Message;
                    viewModel.AdditionalMessages = webException.InnerException.EnumerateAll().Select(ex => ex.Message).ToArray();
                    viewModel.StackTrace = webException.StackTrace;
                    viewModel.Solutions = ServerConnectionErrorSolutions;
                    break;
                case SocketException socketException:
                    viewModel.Title = ServerConnectionErrorTitle;
                    viewModel.Message = socketException.Message;
                    viewModel.AdditionalMessages = socketException.InnerException.EnumerateAll().Select(ex => ex.Message).ToArray();
                    viewModel.StackTrace = socketException.StackTrace;
                    viewModel.Solutions = ServerConnectionErrorSolutions;
                    break;
                case HttpRequestException httpRequestException:
                    viewModel.Title = ServerConnectionErrorTitle;
                    viewModel.Message = httpRequestException.Message;
                    viewModel.AdditionalMessages = httpRequestException.InnerException.EnumerateAll().Select(ex => ex.Message).ToArray();
                    viewModel.StackTrace = httpRequestException.StackTrace;
                    viewModel.Solutions = ServerConnectionErrorSolutions;
                    break;
                case ServerInstanceException serverInstanceException:
                    // The server object carried by the exception takes precedence; the cache
                    // lookup by ServerId is used only when that object is null.
                    serverInstance = (IServerInstance)serverInstanceException.ServerInstance ?? WizardService.Instance.ServersCache.ServersDataService.GetServerInstance(serverInstanceException.ServerId);
                    viewModel = GetViewModel(serverInstanceException.InnerException, serverInstance, logError: false);
                    break;
                // Shown with a regular-style title, and its inner chain goes to InnerMessages
                // rather than AdditionalMessages.
                case GoCurrentException goCurrentException:
                    viewModel.TitleRed = false;
                    viewModel.Message = goCurrentException.Message;
                    viewModel.StackTrace = e.StackTrace;
                    viewModel.InnerMessages = e.InnerException.EnumerateAll().Select(ex => ex.Message).ToArray();
                    break;
                default:
                    viewModel.Message = e.Message;
                    viewModel.StackTrace = e.StackTrace;
                    viewModel.InnerMessages = e.InnerException.EnumerateAll().Select(ex => ex.Message).ToArray();
                    break;
            }
            return viewModel;
        }

        /// <summary>
        /// The reveal is one-way: nothing collapses the details again, so the button is disabled
        /// after the first click.
        /// </summary>
        private void DetailsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                button.IsEnabled = false;
            }
            DetailsLink.Visibility = Visibility.Collapsed;
            DetailsPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Runs as a command handler; the copied text is the message, followed by a blank line and
        /// the stack trace when one exists.
        /// </summary>
        private void btnCopy_Click(object sender, ExecutedRoutedEventArgs e)
        {
            var copyText = _viewModel.Message;
            if (!string.IsNullOrWhiteSpace(_viewModel.StackTrace))
            {
                copyText += Environment.NewLine + Environment.NewLine + _viewModel.StackTrace;
            }
            Clipboard.SetText(copyText);
        }

        public void DisplayAdditionalPanel()
        {
            if (_viewModel.AdditionalMessages == null || _viewModel.AdditionalMessages.Length == 0)
            {
                return;
            }
            CreateAndAddBulletList(_viewModel.AdditionalMessages.ToArray(), AdditionalPanel);
        }

        public void DisplaySolutionPanel()
        {
            if (_viewModel.Solutions == null || _viewModel.Solutions.Count == 0)
            {
                return;
            }
            CreateAndAddBulletList(_viewModel.Solutions.ToArray(), SolutionPanel);
        }

        public void DisplayInnerMessagesPanel()
        {
            CreateAndAddBulletList(_viewModel.InnerMessages, MessagesPanel);
        }

        /// <summary>
        /// Takes a non-generic IList so that string arrays and List&lt;string&gt; both fit, and the
        /// foreach casts each item to string; on a null or empty list the panel is left untouched.
        /// </summary>
        private static void CreateAndAddBulletList(IList items, Panel panel)
        {
            if (items == null || items.Count == 0)
            {
                return;
            }
            foreach (string message in items)
            {
                var text = new TextBlock
                {
                    Margin = new Thickness(15, 0, 0, 0),
                    Text = message
                };
                // Each entry is a 5x5 black dot indented 10 units, with its text indented a
                // further 15, docked to the top so items stack when the panel is a DockPanel.
                var bullet = new BulletDecorator();
                DockPanel.SetDock(bullet, Dock.Top);
                bullet.Child = text;
                bullet.Bullet = new Ellipse { Width = 5, Height = 5, Fill = Brushes.Black, Margin = new Thickness(10, 0, 0, 0) };
                panel.Children.Add(bullet);
                panel.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// GetViewModel sets only the properties that suit the exception type, so the other properties
    /// stay null.
    /// </summary>
    public class ErrorViewModel : IViewModel
    {
        public string Title { get; set; } = "Error Occurred";
        public bool TitleRed { get; set; } = true;
        public bool TitleRegular => !TitleRed;
        public string Message { get; set; }
        public List<string> Server { get; set; }
        public string[] AdditionalMessages { get; set; }
        public string[] InnerMessages { get; set; }
        public string StackTrace { get; set; }
        public bool HasStackTrace => !string.IsNullOrWhiteSpace(StackTrace);
        /// <summary>
        /// True when a stack trace, inner messages or server entries are present; for example, a
        /// model with only Server set to one name gives true, while AdditionalMessages and
        /// Solutions are not counted.
        /// </summary>
        public bool HasDetails => !(string.IsNullOrWhiteSpace(StackTrace) && (InnerMessages == null || InnerMessages.Length == 0) && (Server == null || Server.Count == 0));
        public List<string> Solutions { get; set; }
    }
}
