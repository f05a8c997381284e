namespace Scheduler;
using System.Windows;

public partial class App : Application
{
}
