using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.PowerPoint;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

namespace Office.interop.console
{
    class PowerPointInterop
    {
        [DllImport("user32.dll")]
        static extern int GetWindowThreadProcessId(int hWnd, out int lpdwProcessId);

        private string commandId = null;

        /// <summary>
        /// Maps the PowerPoint main window handle to its owning process id.
        /// </summary>
        private Process GetPptProcess(Microsoft.Office.Interop.PowerPoint.Application pptApp)
        {
            int id;
            GetWindowThreadProcessId(pptApp.HWND, out id);
            return Process.GetProcessById(id);
        }

        /* Presentation Event Handlers */
        private void PowerPoint_PresentationBeforeSave(Presentation Pres, ref bool Cancel)
        {
            // Same rule as Excel: a save under a different path is cancelled and reported as
            // DOCUMENT_PATH_CHANGED_ERROR.
            string originalDocument = Program.GetData(commandId).options.sourcePath;
            if (originalDocument != Pres.FullName)
            {
                Cancel = true;
                Program.SendEventToAppAsync(Pres.Application, commandId, "error", null, Program.DOCUMENT_PATH_CHANGED_ERROR);
            }
            else
            {
                Program.SendEventToAppAsync(Pres.Application, commandId, "save", Pres.FullName, null);
            }
        }

        /// <summary>
        /// A close with no waiting request is stored as pendingCloseResponse and delivered on the
        /// command's next request.
        /// </summary>
        private void PowerPoint_PresentationBeforeClose(Presentation Pres, ref bool Cancel)
        {
            Program.SendEventToAppAsync(Pres.Application, commandId, "close", Pres.FullName, null);
        }


    }
}
