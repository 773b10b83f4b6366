using System.Runtime.InteropServices;
using Word = Microsoft.Office.Interop.Word;

namespace Office.interop.console {
  class WordInterop {
    string commandId;


    /// <summary>
    /// Gets the Window Process ID
    /// </summary>
    [DllImport("user32.dll")]
    static extern int GetWindowThreadProcessId(int hWnd, out int lpdwProcessId);

    void WordApp_DocumentBeforeSave(Word.Document Doc, ref bool SaveAsUI, ref bool Cancel) {
      // A save whose target differs from the original source path is cancelled, so Save As to
      // another location never writes; the host gets a path-changed error instead of a save event.
      if (Program.GetData(commandId).options.sourcePath != Doc.FullName) {
        Cancel = true;
        Program.SendEventToAppAsync(Doc.Application, commandId, "error", null, Program.DOCUMENT_PATH_CHANGED_ERROR);
      } else {
        Program.SendEventToAppAsync(Doc.Application, commandId, "save", Doc.FullName);
      }
    }


    /// <summary>
    /// Closing is only reported, never cancelled.
    /// </summary>
    void WordApp_DocumentBeforeClose(Word.Document Doc, ref bool Cancel) {
      Program.SendEventToAppAsync(null, commandId, "close", Doc.FullName);
    }
  }
}
