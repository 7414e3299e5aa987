/*
 * Runs program initialization at launch, before base WPF startup handling.
 */
using System.Windows;
using System.Windows.Controls;

namespace IxveVik
{
	public partial class App : Application
	{
		protected override void OnStartup( StartupEventArgs e )
		{
			// Called first, so setup finishes before the Startup event fires.
			Program.Initialize();
			base.OnStartup( e );
		}
	}
}
