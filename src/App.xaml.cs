using System.Windows;

namespace Housing;

public partial class App : Application
{
}
