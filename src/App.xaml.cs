/*
 * WPF application class adding nothing to the Application base it derives from.
 */
using System.Windows;

namespace ObvaRo.Scheduler {

    public class App : Application {
    }
}
