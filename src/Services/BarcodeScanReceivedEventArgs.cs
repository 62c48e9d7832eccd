/*
 * Carries one barcode read as event data: the source port name, the scanned text and the
 * confirmed-port flag, all fixed at construction.
 */
namespace Housing.Services;

public sealed class BarcodeScanReceivedEventArgs : EventArgs
{
    public BarcodeScanReceivedEventArgs(string portName, string text, bool isConfirmedPort)
    {
        PortName = portName;
        Text = text;
        IsConfirmedPort = isConfirmedPort;
    }

    public string PortName { get; }
    public string Text { get; }
    public bool IsConfirmedPort { get; }
}
