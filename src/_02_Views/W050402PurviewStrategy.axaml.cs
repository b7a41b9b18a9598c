using Avalonia.Controls;

namespace QuaroDor._02_Views;

public partial class W050402PurviewStrategy : UserControl
{
    private W050000Main? _host;

    public W050402PurviewStrategy()
    {
        InitializeComponent();
    }

    public void SetHost(W050000Main host) => _host = host;
}
