using System.Threading.Tasks;

namespace QuaroDor._01_Classes;

/// <summary>
/// One data source that <see cref="OptionChainScheduler"/> refreshes each cycle.
/// </summary>
public interface IOptionChainLoader
{
    string Symbol { get; }

    Task LoadDataAsync();
}
