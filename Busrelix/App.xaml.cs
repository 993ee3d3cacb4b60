/*
 * Builds the main window, prepares its capture and updater, then shows it.
 */
using System.Windows;

namespace Busrelix;

public partial class App: Application
{
	void OnStartup(object sender, StartupEventArgs e)
	{
		MainWindow window = new();
		window.InitializeCapture();
		window.InitializeUpdater();
		window.Show();
	}
}
