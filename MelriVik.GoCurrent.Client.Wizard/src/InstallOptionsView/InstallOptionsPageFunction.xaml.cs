/*
 * Lets the user pick an update strategy in a generated form and hands the edited view model back
 * to the page that opened it. The constructor builds the form view, fills it from the view model
 * and inserts it into the UpdateStrategy panel. The save command validates the form, writes it
 * back to the view model, completes the page function and then raises MyReturnValue.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using MelriVik.GoCurrent.Client.Wizard.Languages;
using MelriVik.Libraries.Logger;
using MelriVik.Modules.Forms;
using MelriVik.Modules.Forms.Adapters;
using MelriVik.Modules.Forms.Wpf.Views;

namespace MelriVik.GoCurrent.Client.Wizard.InstallOptionsView
{
    public partial class InstallOptionsPageFunction : PageFunction<string>
    {
        /// <summary>
        /// Carries the edited view model back to the caller; the string passed to OnReturn holds
        /// none of the chosen options.
        /// </summary>
        public event EventHandler<InstallOptionsViewModel> MyReturnValue;
        
        private readonly View<System.Windows.Controls.Grid> _view = new GridLayoutView();
        private readonly ButtonCustomization _buttonCustomization  = new()
        {
            ButtonAction = ButtonActionEnum.Action,
            Text = English.Save,
            BackText = English.Cancel
        };
        
        public InstallOptionsPageFunction(InstallOptionsViewModel viewModel)
        {
            InitializeComponent();
            
            _view.AddForm(new UpdateStrategyForm());
            _view.SetDataSourceAdapter(new ReflectionAdapter());
            _view.SetDataSource(viewModel);
            _view.LoadData();
            _view.Render();
            UpdateStrategy.Children.Add(_view.Panel);
            
            ButtonService.Instance.RegisterButtons(this, _buttonCustomization);
            this.DataContext = viewModel; 
        }

        private void CommandBinding_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Invalid input keeps the user on the page, with nothing saved and no event raised.
            if (_view.IsValid())
            {
                _view.SaveData();
                OnReturn(new ReturnEventArgs<string>("aksdjfkadjsf"));
                MyReturnValue?.Invoke(this, ((InstallOptionsViewModel)DataContext));
            }
        }
        
        private void CommandBinding_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
    }
}
