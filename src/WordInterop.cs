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

    /// <summary>
    /// "open" shows the document in a new Word, or in the target command's Word, and listens to
    /// its events; a repeated request of the same command opens nothing again. "export" writes a
    /// PDF or XPS copy through a hidden Word of its own.
    /// </summary>
    public void HandleMessage(ConsoleData data) {
      MessageOptions options = data.options;
      if (options.command == "open") {
        if (commandId != data.commandId) {
          Word.Application wordApp = data.officeApp as Word.Application;
          if (wordApp == null) {
            wordApp = new Word.Application();
            wordApp.DocumentBeforeSave += WordApp_DocumentBeforeSave;
            wordApp.DocumentBeforeClose += WordApp_DocumentBeforeClose;
          }
          wordApp.Documents.Open(options.sourcePath);
          wordApp.Visible = true;
          InteropHelper.SetWindowToTopmost(wordApp.ActiveWindow.Hwnd);
          commandId = data.commandId;
          Program.SetOfficeApp(wordApp, commandId);
        }
        if (options.listenEvent == null) {
          Program.SendMessageToAppAsync(Program.OK_MESSAGE, data.commandId, !options.keepUntilClose);
        }
      } else if (options.command == "export") {
        Word.Application wordApp = new Word.Application();
        try {
          Word.Document doc = wordApp.Documents.Open(options.sourcePath);
          doc.ExportAsFixedFormat(options.exportToPath, options.exportTo == "xps" ? Word.WdExportFormat.wdExportFormatXPS : Word.WdExportFormat.wdExportFormatPDF);
          doc.Close(Word.WdSaveOptions.wdDoNotSaveChanges);
          InteropHelper.Release(doc);
        } finally {
          wordApp.Quit();
          InteropHelper.Release(wordApp);
        }
        Program.SendMessageToAppAsync(Program.OK_MESSAGE, data.commandId, true);
      } else {
        throw new System.Exception("Not supported Word call");
      }
    }

    void WordApp_DocumentBeforeSave(Word.Document Doc, ref bool SaveAsUI, ref bool Cancel) {
      // A Save As (its dialog picks the target after this event, while FullName is still the old
      // name) or a save whose target differs from the original source path is cancelled, so it
      // never writes; the host gets a path-changed error instead of a save event.
      if (SaveAsUI || Program.GetData(commandId).options.sourcePath != Doc.FullName) {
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
