namespace Clip;

/// <summary>The program's start: argument dispatch, then the tray program.</summary>
public partial class App : System.Windows.Application
{
    [STAThread]
    public static int Main(string[] args) => 0;
}
