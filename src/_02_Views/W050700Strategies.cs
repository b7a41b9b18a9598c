using Avalonia.Controls;

namespace QuaroDor._02_Views;

public partial class W050700Strategies : UserControl
{
    public W050700Strategies()
    {
        InitializeComponent();
    }
}
