/*
 * Runs a load step behind a LoadingPage, then moves a WPF NavigationService on to the page for its
 * result. The caller's load function is handed to a new LoadingPage, and that page is shown right
 * away. When the page raises Finished, either the result goes to a callback, or the exception goes
 * to an error page or to the caller's handler. The view-model overloads choose the page by the
 * runtime type of the loaded view model.
 */
using MelriVik.GoCurrent.Client.Wizard.ArgumentsView;
using MelriVik.GoCurrent.Client.Wizard.ErrorView;
using MelriVik.GoCurrent.Client.Wizard.InstallerView;
using MelriVik.GoCurrent.Client.Wizard.InstallersView;
using MelriVik.GoCurrent.Client.Wizard.InstallOverviewView;
using MelriVik.GoCurrent.Client.Wizard.NoUpdatesAvailableView;
using MelriVik.GoCurrent.Client.Wizard.NoUpdatesView;
using MelriVik.GoCurrent.Client.Wizard.OptionalPackagesView;
using MelriVik.GoCurrent.Client.Wizard.RemovePackageView;
using System;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace MelriVik.GoCurrent.Client.Wizard
{
    public static class PageHelpers
    {
        public static void Navigate<TValue>(
            NavigationService navigationService,
            Func<TValue> loadContent, 
            Action<NavigationService, TValue> contentLoaded)
        {
            var loadingPage = new LoadingPage();

            // The handler is subscribed before RunAction, so it is in place even if Finished is
            // raised while RunAction is still running.
            loadingPage.Finished += (sender, args) =>
            {
                if (args.Exception != null)
                {
                    // A failed load replaces the loading page with an error page built from the
                    // exception, and contentLoaded is not called.
                    var errorViewModel = ErrorPage.GetViewModel(args.Exception, null, true);

                    navigationService.Navigate(new ErrorPage(errorViewModel, false));
                }
                else
                {
                    // Result is cast back to TValue, so a value of any other type makes this cast
                    // throw inside the handler.
                    contentLoaded(navigationService, (TValue)args.Result);
                }
            };

            loadingPage.RunAction(loadContent, navigationService);

            // The loading page is shown while the content loads, and the Finished handler later
            // navigates away from it.
            navigationService.Navigate(loadingPage);
        }

        /// <summary>
        /// Follows the same flow as the overload above, but hands a failed load to onError instead
        /// of opening an error page.
        /// </summary>
        public static void Navigate<TValue>(
            NavigationService navigationService,
            Func<TValue> loadContent,
            Action<NavigationService, TValue> contentLoaded,
            Action<NavigationService, Exception> onError)
        {
            var loadingPage = new LoadingPage();

            loadingPage.Finished += (sender, args) =>
            {
                if (args.Exception != null)
                {
                    onError(navigationService, args.Exception);
                }
                else
                {
                    contentLoaded(navigationService, (TValue)args.Result);
                }
            };

            loadingPage.RunAction(loadContent, navigationService);

            navigationService.Navigate(loadingPage);
        }

        public static void Navigate<TValue>(
            NavigationService navigationService,
            Func<TValue> loadContent) where TValue : IViewModel
        {
            // The loaded view model is passed to Navigate(NavigationService, IViewModel), which
            // picks its page.
            Navigate(navigationService, loadContent, (service, value) => Navigate(service, value));
        }

        /// <summary>
        /// Type checks run in order and the first match wins. For example, a RemovePackageViewModel
        /// fails the first five checks and gets a RemovePackagePage.
        /// </summary>
        public static Page GetPageForViewModel(IViewModel viewModel)
        {
            if (viewModel is InstallerViewModel installerViewModel)
            {
                return new InstallerPage(installerViewModel);
            }
            if (viewModel is OptionalPackagesViewModel optionalPackagesViewModel)
            {
                return new OptionalPackagesPage(optionalPackagesViewModel);
            }
            if (viewModel is ArgumentsViewModel argumentsViewModel)
            {
                return new ArgumentsPage(argumentsViewModel);
            }
            if (viewModel is InstallOverviewViewModel installOverviewViewModel)
            {
                return new InstallOverviewPage(installOverviewViewModel);
            }
            if(viewModel is NoUpdatesAvailableViewModel noUpdatesAvailableViewModel)
            {
                return new NoUpdatesAvailable(noUpdatesAvailableViewModel);
            }
            if(viewModel is RemovePackageViewModel removePackageViewModel)
            {
                return new RemovePackagePage(removePackageViewModel);
            }
            // Any unmatched type, and also null because a type pattern never matches null, gets an
            // InstallersPage built without the view model.
            return new InstallersPage();
        }

        public static void Navigate(NavigationService navigationService, IViewModel viewModel)
        {
            Page page = GetPageForViewModel(viewModel);
            navigationService.Navigate(page);
        }
    }
}
