/*
 * WPF application class whose startup override just runs the base startup handling.
 */
using System.Windows;

namespace CSharpMedic;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
    }
}
