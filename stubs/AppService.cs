// Stand-in for the Windows app service API (Windows.ApplicationModel.AppService, Windows.Foundation,
// Windows.Foundation.Collections, Windows.ApplicationModel.Package), with only the members that the
// program calls. The app's end of the connection is standard input and output: each input line is
// one request, a JSON object whose members become the request's ValueSet (values as strings); each
// reply is written as one JSON line. End of input means the app closed the connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Foundation.Collections
{
    public class ValueSet : Dictionary<string, object>
    {
    }
}

namespace Windows.ApplicationModel
{
    public class Package
    {
        public static Package Current { get; } = new Package();
        public PackageId Id { get; } = new PackageId();
    }

    public class PackageId
    {
        /// <summary>
        /// The real PackageId.FamilyName is the package's family name; this stub gives the friendly
        /// name of the running app domain.
        /// </summary>
        public string FamilyName => AppDomain.CurrentDomain.FriendlyName;
    }
}

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus
    {
        Success
    }

    public class AppServiceConnection
    {
        public string AppServiceName { get; set; }
        public string PackageFamilyName { get; set; }
        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;
        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        /// <summary>
        /// The real OpenAsync uses AppServiceName and PackageFamilyName to find the service and can
        /// report a failed status; this stub ignores both and always succeeds.
        /// </summary>
        public Task<AppServiceConnectionStatus> OpenAsync()
        {
            TextReader input = Console.In;
            new Thread(() => ReadRequests(input)) { IsBackground = true }.Start();
            return Task.FromResult(AppServiceConnectionStatus.Success);
        }

        private void ReadRequests(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                ValueSet message = new ValueSet();
                try
                {
                    using JsonDocument request = JsonDocument.Parse(line);
                    foreach (JsonProperty member in request.RootElement.EnumerateObject())
                    {
                        JsonElement value = member.Value;
                        message[member.Name] = value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
                    }
                }
                catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException)
                {
                    Console.Error.WriteLine("Not a request (a JSON object on one line): " + line);
                    continue;
                }
                RequestReceived?.Invoke(this, new AppServiceRequestReceivedEventArgs(new AppServiceRequest(message)));
            }
            ServiceClosed?.Invoke(this, new AppServiceClosedEventArgs());
        }
    }

    public class AppServiceRequest
    {
        public ValueSet Message { get; }

        public AppServiceRequest(ValueSet message)
        {
            Message = message;
        }

        public Task SendResponseAsync(ValueSet response)
        {
            Dictionary<string, string> reply = new Dictionary<string, string>();
            foreach (KeyValuePair<string, object> pair in response) reply[pair.Key] = pair.Value?.ToString();
            Console.Out.WriteLine(JsonSerializer.Serialize(reply));
            return Task.CompletedTask;
        }
    }

    public class AppServiceRequestReceivedEventArgs : EventArgs
    {
        public AppServiceRequest Request { get; }

        public AppServiceRequestReceivedEventArgs(AppServiceRequest request)
        {
            Request = request;
        }

        public AppServiceDeferral GetDeferral()
        {
            return new AppServiceDeferral();
        }
    }

    public class AppServiceDeferral
    {
        /// <summary>
        /// Complete does nothing here; the real deferral tells the system that the request's
        /// handling is finished.
        /// </summary>
        public void Complete()
        {
        }
    }

    public class AppServiceClosedEventArgs : EventArgs
    {
    }
}
