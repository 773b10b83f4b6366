using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

namespace Office.interop.console
{
    class ExcelInterop
    {
        [DllImport("user32.dll")]
        static extern int GetWindowThreadProcessId(int hWnd, out int lpdwProcessId);

        private string commandId = null;

        /// <summary>
        /// "open" shows the workbook in a new Excel, or in the target command's Excel, and listens
        /// to its events; a repeated request of the same command opens nothing again. "export"
        /// writes a PDF or XPS copy through a hidden Excel of its own.
        /// </summary>
        public void HandleMessage(ConsoleData data)
        {
            MessageOptions options = data.options;
            if (options.command == "open")
            {
                if (commandId != data.commandId)
                {
                    Application excelApp = data.officeApp as Application;
                    if (excelApp == null)
                    {
                        excelApp = new Application();
                        excelApp.WorkbookBeforeSave += ExcelApp_WorkbookBeforeSave;
                        excelApp.WorkbookBeforeClose += ExcelApp_WorkbookBeforeClose;
                    }
                    excelApp.Workbooks.Open(options.sourcePath);
                    excelApp.Visible = true;
                    InteropHelper.SetWindowToTopmost(excelApp.Hwnd);
                    commandId = data.commandId;
                    Program.SetOfficeApp(excelApp, commandId);
                }
                if (options.listenEvent == null)
                {
                    Program.SendMessageToAppAsync(Program.OK_MESSAGE, data.commandId, !options.keepUntilClose);
                }
            }
            else if (options.command == "export")
            {
                Application excelApp = new Application();
                try
                {
                    Workbook workbook = excelApp.Workbooks.Open(options.sourcePath);
                    workbook.ExportAsFixedFormat(options.exportTo == "xps" ? XlFixedFormatType.xlTypeXPS : XlFixedFormatType.xlTypePDF, options.exportToPath);
                    workbook.Close(false);
                    InteropHelper.Release(workbook);
                }
                finally
                {
                    excelApp.Quit();
                    InteropHelper.Release(excelApp);
                }
                Program.SendMessageToAppAsync(Program.OK_MESSAGE, data.commandId, true);
            }
            else
            {
                throw new System.Exception("Not supported Excel call");
            }
        }

        /// <summary>
        /// Resolves the process owning the Excel main window, so the process can be addressed by
        /// id.
        /// </summary>
        private Process GetExcelProcess(Application excel)
        {
            int id;
            GetWindowThreadProcessId(excel.Hwnd, out id);
            return Process.GetProcessById(id);
        }

        /// <summary>
        /// A Save As (its dialog picks the path after this event) or a save to any path other than
        /// the opened source path is cancelled and reported as an error, so the caller only ever
        /// receives saves of the document it sent.
        /// </summary>
        private void ExcelApp_WorkbookBeforeSave(Workbook Wb, bool SaveAsUI, ref bool Cancel)
        {
            string originalDocument = Program.GetData(commandId).options.sourcePath;
            if (SaveAsUI || originalDocument != Wb.FullName)
            {
                Cancel = true;
                Program.SendEventToAppAsync(Wb.Application, commandId, "error", null, Program.DOCUMENT_PATH_CHANGED_ERROR);
            }
            else
            {
                Program.SendEventToAppAsync(Wb.Application, commandId, "save", Wb.FullName, null);
            }
        }

        /// <summary>
        /// Reports close without cancelling; if no request is waiting, SendEventToAppAsync parks
        /// this as pendingCloseResponse.
        /// </summary>
        private void ExcelApp_WorkbookBeforeClose(Workbook Wb, ref bool Cancel)
        {
            Program.SendEventToAppAsync(Wb.Application, commandId, "close", Wb.FullName, null);
        }
    }
}
