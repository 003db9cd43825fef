// Stand-in for a running Autodesk Inventor (a CAD program, not rebuilt): the application object
// that late-bound callers reach through the running object table, with only its active document.
using System.Runtime.InteropServices;

namespace Inventor;

public class InventorApplication
{
    private const int RPC_E_SERVERCALL_RETRYLATER = unchecked((int)0x8001010A);
    private InventorDocument activeDocument;

    /// <summary>While busy, every call answers "retry later", as a busy COM server does.</summary>
    public bool IsBusy { get; set; }

    public InventorDocument ActiveDocument
    {
        get => IsBusy ? throw new COMException("Call was rejected by callee.", RPC_E_SERVERCALL_RETRYLATER) : activeDocument;
        set => activeDocument = value;
    }
}

public class InventorDocument(string fullFileName)
{
    public string FullFileName { get; } = fullFileName;
}
