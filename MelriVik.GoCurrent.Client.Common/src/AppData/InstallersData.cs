/*
 * Holds the list of installers, starting empty rather than null.
 */
using MelriVik.GoCurrent.Client.Common.Models;

namespace MelriVik.GoCurrent.Client.Common.AppData;

public class InstallersData
{
	public List<Models.Installer> Installers { get; set; } = new();
}
