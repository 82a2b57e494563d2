/*
 * Pairs a vendor name with an optional adapter factory; ToString yields the name.
 */
using Cytetec.Can;

namespace Cytetec.Monitor.ViewModels;

public sealed record VendorChoice(string Name, ICanAdapterFactory? Factory = null)
{
    public bool IsReserved { get; init; }
    public override string ToString() => Name;
}
