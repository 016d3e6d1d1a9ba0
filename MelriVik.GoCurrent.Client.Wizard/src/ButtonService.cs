/*
 * Drives the wizard's shared buttons from whichever page is showing. SetButtons stores the four
 * buttons, the view model and four styles once; RegisterButtons then hooks a page's Loaded and
 * Unloaded events. On load the page's ButtonCustomization goes into the next button's Tag and its
 * captions, enabled states, alternate visibility, wizard mode and styles are applied. On unload
 * everything returns to defaults, but only if the Tag still holds that page's customization.
 * SetButtons must run before any registered page loads, since both handlers use the stored fields.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelriVik.GoCurrent.Client.Wizard.Languages;

namespace MelriVik.GoCurrent.Client.Wizard
{
    /// <summary>
    /// Each value picks one of the four styles in SetButtonColor; Default is what an unset action
    /// property holds.
    /// </summary>
    public enum ButtonActionEnum { Default, Action, Remove, Warning }

    public class ButtonService
    {
        private Button _backButton;
        private Button _altButton;
        private Button _nextButton;
        private Button _closeButton;
        private MainWindowViewModel _viewModel;
        private Style _actionStyle;
        private Style _defaultStyle;
        private Style _removeStyle;
        private Style _warningStyle;
        
        /// <summary>
        /// One settable static instance holds the buttons for all pages that register.
        /// </summary>
        public static ButtonService Instance { get; set; } = new ButtonService();

        public void SetButtons(Button backButton, Button altButton, Button nextButton, Button closeButton, MainWindowViewModel viewModel, 
            Style defaultButtonStyle,
            Style actionButtonStyle,
            Style removeButtonStyle,
            Style warningButtonStyle)
        {
            // Only the styles are checked; the buttons and view model are stored as given.
            if (defaultButtonStyle == null || actionButtonStyle == null || removeButtonStyle == null || warningButtonStyle == null)
                throw new ArgumentException("Button style is null.");

            _backButton = backButton;
            _altButton = altButton;
            _nextButton = nextButton;
            _closeButton = closeButton;
            _viewModel = viewModel;
            _actionStyle = actionButtonStyle;
            _defaultStyle = defaultButtonStyle;
            _removeStyle = removeButtonStyle;
            _warningStyle = warningButtonStyle;
        }

        public void RegisterButtons(Page page, ButtonCustomization buttonCustomization)
        {
            page.Loaded += (sender, args) =>
            {
                // The Tag marks which page currently owns the buttons; the Unloaded handler
                // compares against it by reference.
                _nextButton.Tag = buttonCustomization;
                SetCustomization(buttonCustomization);

                // Asks WPF to re-query CanExecute of its commands now that the buttons' states and
                // Tag have changed.
                CommandManager.InvalidateRequerySuggested();
            };

            page.Unloaded += (sender, args) =>
            {
                // When the next page loads before this one unloads, the Tag already holds the new
                // page's customization, so the reset is skipped and the new settings stay in
                // place.
                if (_nextButton.Tag == buttonCustomization)
                {
                    _nextButton.Tag = null;
                    RemoveCustomization();

                    CommandManager.InvalidateRequerySuggested();
                }
            };
        }

        private void SetCustomization(ButtonCustomization buttonCustomization)
        {
            // Empty text gives the default caption, as RemoveCustomization sets it, since the
            // previous page may not have unloaded yet.
            _nextButton.Content = string.IsNullOrEmpty(buttonCustomization.Text) ? English.Next : buttonCustomization.Text;
            _altButton.Content = string.IsNullOrEmpty(buttonCustomization.AltText) ? English.Next : buttonCustomization.AltText;
            _backButton.Content = string.IsNullOrEmpty(buttonCustomization.BackText) ? English.Back : buttonCustomization.BackText;

            _backButton.IsEnabled = buttonCustomization.CanBack;
            _closeButton.IsEnabled = buttonCustomization.CanClose;
            // Collapsed, unlike Hidden, also frees the button's space in the layout.
            _altButton.Visibility = buttonCustomization.CanAlt ? Visibility.Visible : Visibility.Collapsed;

            if (_viewModel.WizardMode != buttonCustomization.WizardMode)
            {
                _viewModel.WizardMode = buttonCustomization.WizardMode;
            }

            SetButtonColor(_nextButton, buttonCustomization.ButtonAction);
            SetButtonColor(_altButton, buttonCustomization.AltAction);
        }

        /// <summary>
        /// Restores the same state an all-default ButtonCustomization would give: default captions
        /// and styles, back and close enabled, alternate hidden, wizard mode on.
        /// </summary>
        private void RemoveCustomization()
        {
            _altButton.Visibility = Visibility.Collapsed;
            _altButton.Content = English.Next;
            _nextButton.Content = English.Next;
            _backButton.Content = English.Back;
            _backButton.IsEnabled = true;
            _closeButton.IsEnabled = true;
            _closeButton.IsEnabled = true;

            SetButtonColor(_nextButton, ButtonActionEnum.Default);
            SetButtonColor(_altButton, ButtonActionEnum.Default);

            if (!_viewModel.WizardMode)
            {
                _viewModel.WizardMode = true;
            }
        }

        /// <summary>
        /// An enum value outside the four named ones, such as a cast integer, leaves the button's
        /// style unchanged.
        /// </summary>
        private void SetButtonColor(Button button, ButtonActionEnum actionEnum)
        {
            switch (actionEnum)
            {
                case ButtonActionEnum.Default : button.Style = _defaultStyle; break;
                case ButtonActionEnum.Action : button.Style = _actionStyle; break;
                case ButtonActionEnum.Remove : button.Style = _removeStyle; break;
                case ButtonActionEnum.Warning : button.Style = _warningStyle; break;
                default:
                    return;
            }
        }
    }
}
