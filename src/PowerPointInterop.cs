/*
 * Drives PowerPoint through COM. "open" shows a presentation and reports its later save and close
 * events back through Program. "export" converts a file to PDF or XPS with a short-lived instance.
 * The opened Application is stored in the command's entry, and commandId tells the event handlers
 * which entry to report to. Exceptions, including the one for an unknown command, leave
 * HandleMessage for the caller to turn into an error reply.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

namespace Office.interop.console
{
    class PowerPointInterop
    {
        [DllImport("user32.dll")]
        static extern int GetWindowThreadProcessId(int hWnd, out int lpdwProcessId);

        /// <summary>
        /// Overwritten on each new open. When the handler is shared through UseAppHandler, events
        /// from the shared PowerPoint therefore go to the latest command.
        /// </summary>
        private string commandId = null;

        /// <summary>
        /// "open" shows the presentation in a new PowerPoint, or in the target command's
        /// PowerPoint, and listens to its events; a repeated request of the same command opens
        /// nothing again. "export" writes a PDF or XPS copy through a hidden PowerPoint of its own.
        /// </summary>
        public void HandleMessage(ConsoleData data)
        {
            MessageOptions options = data.options;
            if (options.command == "open")
            {
                if (commandId != data.commandId)
                {
                    // Non-null when the command reuses a target's application. Event handlers are
                    // attached only to a newly created Application, so a shared instance keeps the
                    // ones attached by its first handler.
                    Application pptApp = data.officeApp as Application;
                    if (pptApp == null)
                    {
                        pptApp = new Application();
                        pptApp.PresentationBeforeSave += PowerPoint_PresentationBeforeSave;
                        pptApp.PresentationBeforeClose += PowerPoint_PresentationBeforeClose;
                    }
                    pptApp.Presentations.Open(options.sourcePath);
                    InteropHelper.SetWindowToTopmost(pptApp.HWND);
                    commandId = data.commandId;
                    Program.SetOfficeApp(pptApp, commandId);
                }
                // A listening command gets no reply here, so its request stays open for the next
                // event. Otherwise a keepUntilClose of false makes this OK remove the entry.
                if (options.listenEvent == null)
                {
                    Program.SendMessageToAppAsync(Program.OK_MESSAGE, data.commandId, !options.keepUntilClose);
                }
            }
            else if (options.command == "export")
            {
                Application pptApp = new Application();
                try
                {
                    Presentation presentation = pptApp.Presentations.Open(options.sourcePath, WithWindow: MsoTriState.msoFalse);
                    // Only the exact text "xps" selects XPS. Anything else, "XPS" included, gives
                    // PDF.
                    presentation.ExportAsFixedFormat(options.exportToPath, options.exportTo == "xps" ? PpFixedFormatType.ppFixedFormatTypeXPS : PpFixedFormatType.ppFixedFormatTypePDF);
                    presentation.Close();
                    InteropHelper.Release(presentation);
                }
                finally
                {
                    // Runs even when opening or exporting throws, and the exception still reaches
                    // the caller.
                    pptApp.Quit();
                    InteropHelper.Release(pptApp);
                }
                Program.SendMessageToAppAsync(Program.OK_MESSAGE, data.commandId, true);
            }
            else
            {
                throw new System.Exception("Not supported PowerPoint call");
            }
        }

        private Process GetPptProcess(Application pptApp)
        {
            int id;
            GetWindowThreadProcessId(pptApp.HWND, out id);
            return Process.GetProcessById(id);
        }

        /* Presentation Event Handlers */
        private void PowerPoint_PresentationBeforeSave(Presentation Pres, ref bool Cancel)
        {
            string originalDocument = Program.GetData(commandId).options.sourcePath;
            // The comparison is ordinal. A case difference, or any path other than the source,
            // cancels the save and sends an error event instead.
            if (originalDocument != Pres.FullName)
            {
                Cancel = true;
                Program.SendEventToAppAsync(Pres.Application, commandId, "error", null, Program.DOCUMENT_PATH_CHANGED_ERROR);
            }
            else
            {
                // A save event with no waiting request is dropped, since SendEventToAppAsync holds
                // back only close and error events.
                Program.SendEventToAppAsync(Pres.Application, commandId, "save", Pres.FullName, null);
            }
        }

        private void PowerPoint_PresentationBeforeClose(Presentation Pres, ref bool Cancel)
        {
            // Cancel stays false, so the close proceeds. The close event removes the command's
            // entry when it is sent, or it is held until the next request.
            Program.SendEventToAppAsync(Pres.Application, commandId, "close", Pres.FullName, null);
        }


    }
}
