/*
 * Holds the per-command state kept in Program's dictionary: the parsed options, the pending
 * request with its deferral, and the Office application and interop handler the command uses. The
 * constructor takes the deferral at once, so the request stays open until a reply completes it.
 * Handlers are created lazily, one per application. UseAppHandler lets a new command share an
 * earlier command's handler and running application.
 */
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

namespace Office.interop.console
{
    class ConsoleData
    {
        // Messaging variables
        public MessageOptions options;
        public AppServiceRequestReceivedEventArgs requestArgs = null;
        public AppServiceDeferral messageDeferral = null;
        // Office handlings
        private WordInterop wordInterop = null;
        private PowerPointInterop pptInterop = null;
        private ExcelInterop excelInterop = null;
        public object officeApp = null;
        public string officeAppName = null;
        // Command handling
        public string commandId = null;
        public string eventName = null;
        public ValueSet pendingCloseResponse = null;

        /// <summary>
        /// Later requests for the same id replace options, requestArgs and messageDeferral
        /// directly, not through this constructor.
        /// </summary>
        public ConsoleData(MessageOptions options, AppServiceRequestReceivedEventArgs requestArgs)
        {
            this.options = options;
            this.commandId = options.commandId;
            this.eventName = options.listenEvent;
            this.officeAppName = options.officeApp;
            this.requestArgs = requestArgs;
            this.messageDeferral = requestArgs.GetDeferral();
        }

        /*
         * It uses the event handler of the first command that established connection
         * with the application (Word, PowerPoint or Excel)
         */
        public void UseAppHandler(ConsoleData data)
        {
            // Only the handler that matches the target's application name is copied. For a name
            // such as "Console" none is copied, yet officeApp still is.
            if (data.officeAppName == "Word") wordInterop = data.wordInterop;
            else if (data.officeAppName == "PowerPoint") pptInterop = data.pptInterop;
            else if (data.officeAppName == "Excel") excelInterop = data.excelInterop;
            officeApp = data.officeApp;
            officeAppName = data.officeAppName;
        }

        /// <summary>
        /// Returns the same instance on every call for this entry, so the handler's remembered
        /// command id carries over between repeated requests.
        /// </summary>
        public WordInterop GetWordHandler()
        {
            if(wordInterop == null)
            {
                wordInterop = new WordInterop();
            }
            return wordInterop;
        }

        public PowerPointInterop GetPowerPointHandler()
        {
            if (pptInterop == null)
            {
                pptInterop = new PowerPointInterop();
            }
            return pptInterop;
        }

        public ExcelInterop GetExcelHandler()
        {
            if (excelInterop == null)
            {
                excelInterop = new ExcelInterop();
            }
            return excelInterop;
        }

    }
}
