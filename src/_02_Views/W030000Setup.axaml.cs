using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace QuaroDor._02_Views
{
    public partial class W030000Setup : Window
    {
        public W030000Setup()
        {
            InitializeComponent(true);
            AttachHosts();
            ShowOnly(UserSetupView);
        }

        // Give each step a reference back to this host so it can switch steps.
        private void AttachHosts()
        {
            UserSetupView.SetHost(this);
            CreateIdView.SetHost(this);
            SecurityView.SetHost(this);
            BrokerView.SetHost(this);
            AnoBrokerView.SetHost(this);
        }

        // Show exactly one step, hide the rest, and move keyboard focus onto
        // the step that just appeared so it becomes the active surface.
        public void ShowOnly(Control toShow)
        {
            UserSetupView.IsVisible = false;
            CreateIdView.IsVisible = false;
            SecurityView.IsVisible = false;
            BrokerView.IsVisible = false;
            AnoBrokerView.IsVisible = false;

            toShow.IsVisible = true;

            // Deferred so the new step is fully attached to the visual tree
            // before it tries to take focus.
            Dispatcher.UIThread.Post(() =>
            {
                if (toShow.Focusable)
                {
                    toShow.Focus();
                }
            }, DispatcherPriority.Background);
        }
    }
}
