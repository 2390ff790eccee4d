using System.Windows;

namespace Orchestratus;

public partial class App : Application
{
}
