/*
 * Turns each parameter request's unfilled parameters into forms and writes the answers back. The
 * constructor walks the requests in order and skips the system and environment groups. It makes
 * one form per remaining package group, each bound through a DictionaryAdapter to a dictionary
 * pre-filled with the defaults. Those dictionaries sit in _values under request and package id, so
 * the objects the forms save into are the ones the command later hands to SetParameters.
 * GetViewModelIfNecessary applies the same group filter, so it returns null exactly when the
 * constructor would build no form.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Wizard.InstallOverviewView;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.Modules.Forms;
using MelriVik.Modules.Forms.Adapters;
using MelriVik.Modules.Forms.Wpf.Views;
using MelriVik.Modules.Forms.Wpf.Widgets;

namespace MelriVik.GoCurrent.Client.Wizard.ArgumentsView
{
    /// <summary>
    /// Asks for the package parameters that nothing has filled, one form per package, and hands
    /// them to the parameter requests before the install overview.
    /// </summary>
    public partial class ArgumentsPage : Page
    {
        private readonly ArgumentsViewModel _viewModel;
        private readonly View<Grid> _view = new GridLayoutView();
        /// <summary>
        /// The values of each request's forms, keyed by package id.
        /// </summary>
        private readonly Dictionary<ParameterRequest, Dictionary<string, Dictionary<string, object>>> _values = new();
        private readonly ButtonCustomization _buttonCustomization = new ButtonCustomization();

        public ArgumentsPage(ArgumentsViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;

            foreach (var request in viewModel.InstallInstruction.Cache.ParameterRequests)
            {
                // Every request gets an entry before the filter runs, so a request whose groups
                // are all system or environment still has SetParameters called with an empty map
                // and is finalized.
                var values = _values[request] = new Dictionary<string, Dictionary<string, object>>();
                foreach (var unfilled in request.UnfilledParameters.Where(IsPackageParameters))
                {
                    // Falls back to the package id as the title when the request has no name for
                    // it.
                    var form = new Form { Title = request.PackageIdToNameMap.TryGetValue(unfilled.Key, out var name) ? name : unfilled.Key };
                    var data = values[unfilled.Key] = new Dictionary<string, object>();
                    foreach (var parameter in unfilled.Value)
                    {
                        // Seeds the default so an untouched field saves its default; every field
                        // is typed as string.
                        data[parameter.Key] = parameter.DefaultValue;
                        // Description wins over Hint; only SelectOne fields get the allowed Values
                        // as their drop-down source.
                        form.AddField(new Field(parameter.Key, parameter.Key, parameter.Description ?? parameter.Hint, typeof(string), GetWidgetType(parameter.Widget),
                            dataSource: parameter.Widget == WidgetEnum.SelectOne ? parameter.Values : null, required: parameter.Required));
                    }
                    form.SetDataSource(data);
                    form.SetDataSourceAdapter(new DictionaryAdapter());
                    _view.AddForm(form);
                }
            }

            // Loaded and rendered once, after all forms are added, so the single grid holds every
            // form.
            _view.LoadData();
            _view.Render();
            Forms.Children.Add(_view.Panel);

            ButtonService.Instance.RegisterButtons(this, _buttonCustomization);
            DataContext = viewModel;
        }

        /// <summary>
        /// The system and environment groups are not asked for, as Get-PackageFile leaves them out.
        /// </summary>
        private static bool IsPackageParameters(KeyValuePair<string, List<ParameterDto>> unfilled) =>
            unfilled.Key != "system" && unfilled.Key != "environment";

        /// <summary>
        /// Maps each widget kind to its control; three file kinds share the file picker and any
        /// other kind gets a text box.
        /// </summary>
        private static System.Type GetWidgetType(WidgetEnum widget)
        {
            switch (widget)
            {
                case WidgetEnum.Password:
                    return typeof(PasswordWidget);
                case WidgetEnum.SelectOne:
                    return typeof(DropDownWidget);
                case WidgetEnum.FolderPicker:
                    return typeof(OpenFolderWidget);
                case WidgetEnum.FilePicker:
                case WidgetEnum.LicenseFile:
                case WidgetEnum.CertificateSelectFile:
                    return typeof(OpenFileWidget);
                default:
                    return typeof(TextWidget);
            }
        }

        /// <summary>
        /// Returns null when every parameter of the instruction already has a value.
        /// </summary>
        public static ArgumentsViewModel GetViewModelIfNecessary(InstallInstruction installInstruction, string genericMessage)
        {
            if (!installInstruction.Cache.ParameterRequests.Any(r => r.UnfilledParameters.Any(IsPackageParameters)))
            {
                return null;
            }

            return new ArgumentsViewModel { InstallInstruction = installInstruction, GenericMessage = genericMessage };
        }

        private void CommandBinding_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // An invalid form leaves the page as it is, with nothing saved or sent.
            if (!_view.IsValid())
            {
                return;
            }

            // Copies the widget values into the data dictionaries held in _values.
            _view.SaveData();
            PageHelpers.Navigate<IViewModel>(NavigationService, () =>
            {
                foreach (var request in _values)
                {
                    // The as cast turns any value that is not a string into null.
                    request.Key.SetParameters(request.Value.ToDictionary(p => p.Key,
                        p => p.Value.ToDictionary(v => v.Key, v => v.Value as string)));
                    request.Key.FinalizeParameters();
                }
                // Built only after every request has been finalized.
                return InstallOverviewPage.GetViewModel(_viewModel.InstallInstruction, _viewModel.GenericMessage);
            });
        }
    }

    public class ArgumentsViewModel : IViewModel
    {
        public InstallInstruction InstallInstruction { get; set; }
        public string GenericMessage { get; set; }
    }
}
