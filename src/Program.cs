using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Office.interop.console
{
    class Program
    {

        private static AppServiceConnection connection = null;
        private static AutoResetEvent appServiceExit;
        // Native code keeps only a pointer to the console handler, so the delegate is held here.
        private static HandlerRoutine consoleCtrlHandler = new HandlerRoutine(ConsoleCtrlCheck);

        // Office related
        private static List<string> officeApplications = new List<string>();

        public static String OK_MESSAGE = "OK";
        public static String EVENT_MESSAGE = "EVENT";
        public static String OFFICE_NOT_AVAILABLE_ERROR = "OFFICE_NOT_AVAILABLE_ERROR";
        public static String DOCUMENT_PATH_CHANGED_ERROR = "DOCUMENT_PATH_CHANGED_ERROR";

        /*
         * A ConcurrentDictionary that stores values for every command. Commands are idenfied with
         * unique key. Command key is send from the client application to console application and 
         * back to the client. KeepUntilClose value defines is it done immediately or is it waiting
         * filled variables to complete the sequence. Stored variables
         * -defers the process until queue is in current order
         * -stores the deferral and request objects for sending responses
         * -deferral has to be completed in main thread.
         * -stores pptInterop or other interop objects that are created for the command, so that they
         * can be accessed in different methods like after document is opened and no new client connection
         * is initiated.
         * NOTES: Thread collection has to be used to handle multiple connections initiated from the same client e.g. Htmleditor.
         */
        public static ConcurrentDictionary<string, ConsoleData> messagingData = new ConcurrentDictionary<string, ConsoleData>();

        [DllImport("Kernel32", SetLastError = true)]
        public static extern bool SetConsoleCtrlHandler(HandlerRoutine Handler, bool Add);
        public delegate bool HandlerRoutine(CtrlTypes CtrlType);
        public enum CtrlTypes
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT,
            CTRL_CLOSE_EVENT,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT
        }

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        const int SW_HIDE = 0;
        const int SW_MINIMIZE = 6;
        [DllImport("user32.dll")]
        static extern IntPtr FindWindowA(string lpClassName, string lpWindowName);
        [DllImport("Kernel32")]
        static extern IntPtr GetConsoleWindow();
        [DllImport("Kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern void SetConsoleTitleA(string title);

        /// <summary>
        /// The main thread only blocks on appServiceExit; all work runs on app service callbacks.
        /// </summary>
        static void Main(string[] args)
        {
            // The console window is most of the time unnecessary. It is used when the connection
            // with the other applications is dropped so that user can be informed that the application
            // can no longer give messages.
            try
            {
                IntPtr handle = IntPtr.Zero;

                // Get the handle normally
                handle = GetConsoleWindow();
                // GetConsoleWindow can return zero, so the title is set and the window searched by
                // that title as a fallback.
                if (handle != IntPtr.Zero)
                {
                    ShowWindow(handle, SW_HIDE);
                }
                else
                {
                    // Set console window ablet to find the handle
                    SetConsoleTitleA("Valrelin - Office");

                    // And then find it from desktop can can be found even
                    // if the window is not yet drawn to the monitor
                    handle = FindWindowA(null, "Valrelin - Office");
                    if (handle != IntPtr.Zero)
                    {
                        ShowWindow(handle, SW_HIDE);
                    }
                }
            }
            catch(Exception ex)
            {

            }

            //  Some biolerplate to react to close window event
            SetConsoleCtrlHandler(consoleCtrlHandler, true);
            //  Start a background thread for connecting to UWP app
            AutoResetEvent exitSignal = appServiceExit = new AutoResetEvent(false);
            InitializeAppServiceConnection();
            // Released by Exit, from the "exit" console command or when the service connection
            // closes; Exit clears the field, so the wait holds its own reference.
            exitSignal.WaitOne();

        }

        private static bool ConsoleCtrlCheck(CtrlTypes ctrlType)
        {
            SendConsoleClosed("MS Office communication lost!");
            return true;
        }

        /// <summary>
        /// async void: exceptions from OpenAsync are not observed by Main. If the connection
        /// fails, no close event can come, so the program ends without its banner.
        /// </summary>
        private static async void InitializeAppServiceConnection()
        {
            // Filled before any request can arrive, because AssertOfficeApp reads this list.
            CheckOfficeInstallation();
            connection = new AppServiceConnection();
            connection.AppServiceName = "ValrelinOfficeInteropService";
            connection.PackageFamilyName = Package.Current.Id.FamilyName;
            connection.RequestReceived += Connection_RequestReceived;
            connection.ServiceClosed += Connection_ServiceClosed;
            AppServiceConnectionStatus status = await connection.OpenAsync();
            if (status != AppServiceConnectionStatus.Success)
            {
                Exit();
                return;
            }

            // Start instructions print to console window
            Console.WriteLine("\r\n");
            Console.WriteLine("================================================================\r");
            Console.WriteLine("Connected Valrelin with Microsoft Office.\r");
            Console.WriteLine("The window will close automatically when it is no longer needed.\r");
            Console.WriteLine("Please do not close this window.\r");
            Console.WriteLine("================================================================\r\n");
            // End instruction print
        }

        private static void CheckOfficeInstallation()
        {
            try
            {
                if (Type.GetTypeFromProgID("Word.Application", false) != null)
                    officeApplications.Add("Word");
                if (Type.GetTypeFromProgID("Excel.Application", false) != null)
                    officeApplications.Add("Excel");
                if (Type.GetTypeFromProgID("PowerPoint.Application", false) != null)
                    officeApplications.Add("PowerPoint");
            } catch (Exception ex)
            {
                // A failure part-way leaves no app listed, so every Office command then reports
                // OFFICE_NOT_AVAILABLE_ERROR.
                officeApplications.Clear();
            }
        }

        private static void SendConsoleClosed(String message)
        {
            // appServiceExit is null after Exit, so nothing is sent once the service has already
            // closed.
            if (appServiceExit != null && message != null)
            {
                foreach (ConsoleData data in messagingData.Values)
                {
                    ValueSet response = new ValueSet();
                    response.Add("CommandId", data.commandId);
                    // Listeners get the message as an "error" event; plain commands get it as the
                    // Response text.
                    if (data.options.listenEvent != null)
                    {
                        response.Add("Response", "EVENT");
                        response.Add("Event", "error");
                        response.Add("Error", message);
                    }
                    else
                    {
                        response.Add("Response", message);
                    }
                    SendResponseToAppAsync(response, data.commandId, true);
                }
                // Cleanup is repeated here because sending with cleaning already removes each
                // entry; TryRemove tolerates keys that are already gone.
                foreach(string commandId in messagingData.Keys)
                {
                    ConsoleData removed;
                    messagingData.TryRemove(commandId, out removed);
                }
            }
        }

        private static void Exit()
        {
            if (appServiceExit != null) appServiceExit.Set();
            // Cleared so a second Exit and SendConsoleClosed do nothing.
            appServiceExit = null;
        }

        private static void Connection_ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
            Exit();
        }

        private static async void Connection_RequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            // Every request carries a CommandId; a repeated id continues the existing command
            // instead of starting a new one.
            MessageOptions options = new MessageOptions(args.Request.Message);
            ConsoleData data = GetData(options.commandId);
            bool closeInProgress = false;

            // It is possible that other commands which have data still send requests. Leave these
            // hanging so they get properly closed. 
            bool hasTarget = true;
            if (data == null)
            {
                // The constructor takes the deferral, so a new command keeps its request open
                // until a response is sent.
                data = new ConsoleData(options, args);
                // If "targetCommandId" is given, then initialize handler with reference from
                // the target command.
                if (options.targetCommandId != null)
                {
                    hasTarget = SetTargetOfficeApp(data, options.targetCommandId);
                }
                // TryAdd may lose to a concurrent add with the same id; the local data is still
                // used for this request.
                messagingData.TryAdd(options.commandId, data);
            }
            else
            {
                // Update variables to latest instruction; For every instruction this has to occur
                data.messageDeferral = args.GetDeferral();
                data.requestArgs = args;
                data.options = options;
                if (options.targetCommandId != null)
                {
                    hasTarget = SetTargetOfficeApp(data, options.targetCommandId);
                }
                UpdateData(data);
                // A close or error recorded while no request was waiting is delivered in reply to
                // this request instead of running the command.
                closeInProgress = IsCloseEventPending(data);
            }

            // Assign OK by default; errors from handling replace it
            String response = OK_MESSAGE;
            bool isError = false;
            if (!closeInProgress)
            {
                if (hasTarget)
                {
                    // Routing uses officeAppName, which a target command may have overwritten, not
                    // options.officeApp.
                    switch (data.officeAppName)
                    {
                        case "Console":
                            try
                            {
                                HandleConsoleMessage(options, args);
                            }
                            catch (Exception ex)
                            {
                                response = ex.Message;
                                isError = true;
                            }
                            break;
                        case "Word":
                            try
                            {
                                AssertOfficeApp("Word");
                                data.GetWordHandler().HandleMessage(data);
                            }
                            catch (Exception ex)
                            {
                                response = ex.Message;
                                isError = true;
                            }
                            break;
                        case "PowerPoint":
                            try
                            {
                                AssertOfficeApp("PowerPoint");
                                data.GetPowerPointHandler().HandleMessage(data);
                            }
                            catch (Exception ex)
                            {
                                response = ex.Message;
                                isError = true;
                            }
                            break;
                        case "Excel":
                            try
                            {
                                AssertOfficeApp("Excel");
                                data.GetExcelHandler().HandleMessage(data);
                            }
                            catch (Exception ex)
                            {
                                response = ex.Message;
                                isError = true;
                            }
                            break;
                        default:
                            response = "Unknown application: " + options.officeApp;
                            isError = true;
                            break;
                    }
                }
            }
            

            // Successful Office commands send nothing here; their handlers respond themselves
            // through Send*ToAppAsync.
            if (isError)
            {
                // Return unregonized message
                ValueSet returnMessage = new ValueSet();
                returnMessage.Add("Response", response);
                returnMessage.Add("CommandId", options.commandId);
                // With keepUntilClose true the command's data is dropped after the error reply;
                // otherwise it stays for later requests.
                await SendResponseToAppAsync(returnMessage, options.commandId, options.keepUntilClose);
            } else if (closeInProgress)
            {
                // Close event is special case, which checks does application receive close information.
                // If user chooses not to save or there is other issue then the close event has to be
                // singalled manually / artificially here.
                if (data != null && data.eventName != null)
                {
                    ValueSet closeResponse = data.pendingCloseResponse;
                    data.pendingCloseResponse = null;
                    messagingData[data.commandId] = data;
                    await SendResponseToAppAsync(closeResponse, data.commandId, true);
                }
                return;
            } else if (!hasTarget && options.targetCommandId != null)
            {
                ValueSet returnMessage = new ValueSet();
                returnMessage.Add("Response", response);
                returnMessage.Add("CommandId", options.commandId);
                returnMessage.Add("Info", "No target anymore");
                await SendResponseToAppAsync(returnMessage, options.commandId, true);
            }
        }

        private static void HandleConsoleMessage(MessageOptions options, AppServiceRequestReceivedEventArgs args)
        {
            ValueSet message = args.Request.Message;
            // "isOfficeAvailable" answers OK only if AssertOfficeApp passes; otherwise the
            // exception becomes the error reply in the caller.
            if (options.command == "isOfficeAvailable")
            {
                ValueSet returnMessage = new ValueSet();
                returnMessage.Add("CommandId", options.commandId);
                returnMessage.Add("Response", OK_MESSAGE);
                string application = InteropHelper.GetStringValue("Application", message);
                AssertOfficeApp(application);
                SendResponseToAppAsync(returnMessage, options.commandId, true);
                return;
            } else if (options.command == "exit")
            {
                // No reply is sent for "exit"; the request's deferral is left open as the process
                // ends.
                Exit();
                return;
            }
            throw new Exception("Not supported Office console call");
        }
       
        private static void AssertOfficeApp(String application)
        {
            // Names are compared exactly ("Word", "Excel", "PowerPoint"), as registered in
            // CheckOfficeInstallation.
            if (officeApplications.Count == 0 || !officeApplications.Contains(application))
            {
                throw new Exception(OFFICE_NOT_AVAILABLE_ERROR);
            }
        }

        public static ConsoleData GetData(string commandId)
        {
            ConsoleData result = null;
            // Returns null for an unknown id; a null id makes ConcurrentDictionary throw.
            messagingData.TryGetValue(commandId, out result);
            return result;
        }

        private static bool SetTargetOfficeApp(ConsoleData data, string targetCommandId)
        {
            bool result = false;
            if (targetCommandId != null)
            {
                ConsoleData targetData = GetData(targetCommandId);
                // A target counts only once it has an Office app object set through SetOfficeApp.
                if (targetData != null && targetData.officeApp != null)
                {
                    result = true;
                    data.UseAppHandler(targetData);
                }
            }
            return result;
        }

        public static void SetOfficeApp(object officeApp, string commandId)
        {
            ConsoleData data = GetData(commandId);
            if (data != null)
            {
                data.officeApp = officeApp;
                UpdateData(data);
            }
        }

        /// <summary>
        /// Overwritten in one step, so a concurrent GetData for this id never misses the entry.
        /// </summary>
        public static ConsoleData UpdateData(ConsoleData data)
        {
            messagingData[data.commandId] = data;
            return data;
        }

        public static void RemoveData(string commandId)
        {
            ConsoleData deleted = null;
            messagingData.TryRemove(commandId, out deleted);
        }

        /// <summary>
        /// A request is open exactly while requestArgs is set; SendResponseToAppAsync clears it
        /// after every reply.
        /// </summary>
        public static Boolean IsReadyForResponse(string commandId)
        {
            ConsoleData data = GetData(commandId);
            if (data != null && data.requestArgs != null)
            {
                return true;
            }
            return false;
        }

        public static bool IsCloseEventPending(ConsoleData data)
        {
            if (data != null && data.pendingCloseResponse != null)
            {
                object setObject = null;
                data.pendingCloseResponse.TryGetValue("Event", out setObject);
                // A pending error takes the request only where the command listens, since only
                // listeners are sent what is pending.
                if (setObject != null && (setObject.ToString() == "close" || (setObject.ToString() == "error" && data.eventName != null)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each request can be answered once, so an event goes out only while a request is waiting;
        /// close and error are kept for the next request, save and other events are dropped.
        /// </summary>
        public static async Task SendEventToAppAsync(object officeApp, string commandId, String eventName, String path, String error = null)
        {
            ValueSet eventSet = new ValueSet();
            eventSet.Add("Response", EVENT_MESSAGE);
            eventSet.Add("CommandId", commandId);
            eventSet.Add("Event", eventName);
            if (error != null) eventSet.Add("Error", error);
            if (path != null) eventSet.Add("Path", path);
            if (IsReadyForResponse(commandId))
            {
                // close and error end the command, so its data is removed after sending.
                await SendResponseToAppAsync(eventSet, commandId, (eventName == "close" || eventName == "error"));
            } else if (eventName == "close" || eventName == "error")
            {
                ConsoleData data;
                messagingData.TryGetValue(commandId, out data);
                if (data != null)
                {
                    data.pendingCloseResponse = eventSet;
                    UpdateData(data);
                }
            }
        }

        public static async Task SendMessageToAppAsync(String message, String commandId, Boolean cleaning)
        {
            ValueSet responseSet = new ValueSet();
            responseSet.Add("Response", message);
            responseSet.Add("CommandId", commandId);
            ConsoleData data = GetData(commandId);
            if (data != null && data.options.targetCommandId != null)
            {
                responseSet.Add("TargetCommandId", data.options.targetCommandId);
            }
            await SendResponseToAppAsync(responseSet, commandId, cleaning);
        }

        /// <summary>
        /// The finally block always closes the current request slot, even if sending failed, so the
        /// next request of this command can be answered.
        /// </summary>
        private static async Task SendResponseToAppAsync(ValueSet response, string commandId, bool cleaning)
        {
            ConsoleData data = null;
            try
            {
                data = GetData(commandId);
                if (data != null)
                {
                    // Only one response per request is allowed; requestArgs is cleared below so it
                    // is never reused.
                    await data?.requestArgs?.Request?.SendResponseAsync(response);
                }
            }
            catch (Exception ex)
            {
                // Nothing. The connection has been lost so the console
                // window closes eventually anyway.
            } finally
            {
                if (data != null)
                {
                    data.requestArgs = null;
                    data.messageDeferral?.Complete();
                    data.messageDeferral = null;
                }
                // Clean results if the status is "close" or "save" or "extract" those.
                // Document is closed or saved as a file
                if (cleaning)
                {
                    RemoveData(commandId);
                }
            }
        }

        /// <summary>
        /// Keeps the directory and extension but uses a new GUID name, e.g. C:\d\a.docx -&gt;
        /// C:\d\&lt;guid&gt;.docx, so a copy sits beside the source without overwriting it.
        /// </summary>
        public static string GetTmpPathFromPath(string path)
        {
            var dirPath = Path.GetDirectoryName(path);
            var extension = Path.GetExtension(path);
            var filename = Guid.NewGuid().ToString() + extension;
            return Path.Combine(dirPath, filename);
        }

    }
}
