using System.Windows;

namespace Rectalog;

public partial class App : Application
{
}
