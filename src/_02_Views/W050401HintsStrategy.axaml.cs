using Avalonia.Controls;

namespace QuaroDor._02_Views;

public partial class W050401HintsStrategy : UserControl
{
    private W050000Main? _host;

    public W050401HintsStrategy()
    {
        InitializeComponent();
    }

    public void SetHost(W050000Main host) => _host = host;
}
