/*
 * Edits a server instance model through a generated grid form. The constructor builds a
 * ServerInstanceForm from the servers cache, links it to the model through a reflection adapter,
 * loads the model's values into the widgets, renders, and puts the resulting panel into the page's
 * Form container. When the bound command runs and the form is valid, values are written back to
 * the model. The page then returns, and MyReturnValue is raised with that same model.
 */
namespace MelriVik.GoCurrent.Client.Wizard.UpdateInstanceView
{
    using System;
    using System.Windows.Input;
    using System.Windows.Navigation;
    using MelriVik.Modules.Forms;
    using MelriVik.Modules.Forms.Wpf.Views;
    using MelriVik.Modules.Forms.Adapters;
    using MelriVik.GoCurrent.Common.Servers.Models;
    using MelriVik.Modules.Forms.Wpf.Widgets;
    using MelriVik.GoCurrent.Client.Common.Servers;

    /// <summary>
    /// Interaction logic for ServerInstancePage.xaml.
    /// </summary>
    public partial class ServerInstancePage
    {
        // ReSharper disable once InconsistentNaming
        private readonly View<System.Windows.Controls.Grid> _view = new GridLayoutView();
        private readonly ButtonCustomization _buttonCustomization = new ButtonCustomization
                                                                        {
                                                                            ButtonAction = ButtonActionEnum.Action,
                                                                            Text = Languages.English.Save,
                                                                            BackText = Languages.English.Cancel
                                                                        };

        public ServerInstancePage(ServerInstanceModel viewModel, ServersCache serversCache)
        {
            InitializeComponent();
            _view.AddForm(new ServerInstanceForm(serversCache));
            // The adapter is set before the model is attached, values are loaded, and Render then
            // produces the panel added below.
            _view.SetDataSourceAdapter(new ReflectionAdapter());
            _view.SetDataSource(viewModel);
            _view.LoadData();
            _view.Render();

            Form.Children.Add(_view.Panel);

            ButtonService.Instance.RegisterButtons(this, _buttonCustomization);

            DataContext = viewModel;
        }

        public event EventHandler<ServerInstanceModel> MyReturnValue;

        private void CommandBinding_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // If validation fails, nothing is saved and the page stays open.
            if (_view.IsValid())
            {
                // SaveData writes into the viewModel object, which is also the DataContext, so the
                // cast below hands listeners the updated instance.
                _view.SaveData();
                OnReturn(new ReturnEventArgs<string>("aksdjfkadjsf"));
                MyReturnValue?.Invoke(this, (ServerInstanceModel)DataContext);
            }
        }

        private void CommandBinding_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The command is always enabled; validity is checked only when it executes.
            e.CanExecute = true;
        }
    }
}
