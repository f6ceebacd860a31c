using System.Windows;

namespace Peldevik.Timing;

public partial class App : System.Windows.Application
{
}
