/*
 * Lists the connection states a connected widget can report.
 */
namespace MelriVik.Modules.Forms.Wpf.Contrib.Sql
{
	public enum ConnectedWidgetState
	{
		None,
		Connected,
		Disconnected,
		Connecting,
		Error
	}
}
