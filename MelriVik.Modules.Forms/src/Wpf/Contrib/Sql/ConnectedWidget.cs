/*
 * Extends the WPF auto-complete combo with a status image whose style shows a connection state,
 * plus an optional wrapping tooltip for details. The five styles are looked up once from
 * application resources at construction, which needs Application.Current. SetConnection only swaps
 * among them, so a missing resource leaves the image unstyled for that state.
 */
using System.Windows;
using System.Windows.Controls;
using MelriVik.Modules.Forms.Wpf.Widgets;

namespace MelriVik.Modules.Forms.Wpf.Contrib.Sql
{
    public class ConnectedWidget : AutoCompleteWidget
    {
        private readonly Image _image;

        private readonly Style _connectedImageStyle = Application.Current.TryFindResource("FormsSqlConnected") as Style;
        private readonly Style _disconnectedImageStyle = Application.Current.TryFindResource("FormsSqlDisconnected") as Style;
        private readonly Style _connectingImageStyle = Application.Current.TryFindResource("FormsSqlConnecting") as Style;
        private readonly Style _errorImageStyle = Application.Current.TryFindResource("FormsSqlError") as Style;
        private readonly Style _noneImageStyle = Application.Current.TryFindResource("FormsSqlNone") as Style;

        public ConnectedWidget()
        {
            _image = new Image { Style = _disconnectedImageStyle };
            // Inserted first in child order, so in a DockPanel the image is docked to the right
            // edge before the combo box is placed.
            base.Panel.Children.Insert(0, _image);
            _image.MaxHeight = 150;

            ComboBox.VerticalAlignment = VerticalAlignment.Center;
            ComboBox.HorizontalAlignment = HorizontalAlignment.Stretch;

            _image.HorizontalAlignment = HorizontalAlignment.Right;

            DockPanel.SetDock(_image, Dock.Right);
            DockPanel.SetDock(ComboBox, Dock.Top);
        }

        public void SetConnection(ConnectedWidgetState state, string tooltip = null)
        {
            if (tooltip == null)
            {
                _image.ToolTip = null;
            }
            else
            {
                // The string Content is replaced by a wrapping TextBlock, so long messages break
                // within the 500-pixel width.
                var toolTip = new ToolTip { Content = tooltip, MaxWidth = 500, StaysOpen = true };
                var toolTipContent = new TextBlock { Text = tooltip, TextWrapping = TextWrapping.Wrap };
                toolTip.Content = toolTipContent;
                _image.ToolTip = toolTip;

                // int.MaxValue milliseconds keeps the tooltip shown for as long as the pointer
                // rests on the image.
                ToolTipService.SetShowDuration(_image, int.MaxValue);
            }
            // The tooltip is updated before the style, so a state outside these cases changes only
            // the tooltip.
            switch (state)
            {
                case ConnectedWidgetState.None:
                    _image.Style = _noneImageStyle;
                    break;
                case ConnectedWidgetState.Connected:
                    _image.Style = _connectedImageStyle;
                    break;
                case ConnectedWidgetState.Disconnected:
                    _image.Style = _disconnectedImageStyle;
                    break;
                case ConnectedWidgetState.Connecting:
                    _image.Style = _connectingImageStyle;
                    break;
                case ConnectedWidgetState.Error:
                    _image.Style = _errorImageStyle;
                    break;
                default:
                    break;
            }
        }
    }
}
