using System.Runtime.InteropServices;

namespace OfficePdfTool.Office;

/// <summary>
/// Holds the COM objects one scope obtains and releases every one of them, last first, when the
/// scope ends; values that are not COM objects are held without effect.
/// </summary>
internal sealed class ComObjects : IDisposable
{
    private readonly Stack<object> held = new();

    public dynamic Hold(object value)
    {
        held.Push(value);
        return value;
    }

    public void Dispose()
    {
        while (held.TryPop(out object? value))
        {
            if (Marshal.IsComObject(value))
            {
                Marshal.ReleaseComObject(value);
            }
        }
    }
}
