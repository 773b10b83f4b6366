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
        /// A save to any path other than the opened source path is cancelled and reported as an
        /// error, so the caller only ever receives saves of the document it sent.
        /// </summary>
        private void ExcelApp_WorkbookBeforeSave(Microsoft.Office.Interop.Excel.Workbook Wb, bool SaveAsUI, ref bool Cancel)
        {
            string originalDocument = Program.GetData(commandId).options.sourcePath;
            if (originalDocument != Wb.FullName)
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
