using System.Threading.Tasks;
using Avalonia.Controls;

namespace QuaroDor._02_Views;

public partial class W050800Gurukul : UserControl
{
    private W050000Main? _host;

    public W050800Gurukul()
    {
        InitializeComponent();
    }

    public void SetHost(W050000Main host) => _host = host;

    public Task TriggerDataLoadAsync() => Task.CompletedTask;
}
