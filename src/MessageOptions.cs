/*
 * Parses one app-service request message into named fields and keeps the raw ValueSet for other
 * keys. Absent keys leave a field at null or false. A present value is converted through ToString,
 * so a stored null throws NullReferenceException from the constructor, and a KeepUntilClose that
 * is not boolean text throws FormatException. The getters read further keys on demand with the
 * same conversions.
 */
using System;
using Windows.Foundation.Collections;

namespace Office.interop.console
{
    class MessageOptions
    {
        // OFFICE PARAMETERS
        public string officeApp = null;
        public string command = null;
        public string commandId = null;
        public string targetCommandId = null;
        public string sourcePath = null;
        public string exportTo = null;
        public string exportToPath = null;
        public string listenEvent = null;
        /// <summary>
        /// When true, the handlers' OK for "open" does not remove the command's entry, so its later
        /// save and close events can still reach it.
        /// </summary>
        public bool keepUntilClose = false;
        // CONSOLE PARAMETERS
        public ValueSet values = null;

        /// <summary>
        /// Each key is looked up independently of the others, and a null values set makes the first
        /// TryGetValue throw.
        /// </summary>
        public MessageOptions(ValueSet values)
        {
            this.values = values;
            object parameterBuffer = null;
            if (values.TryGetValue("OfficeApp", out parameterBuffer))
            {
                officeApp = parameterBuffer.ToString();
            }
            if (values.TryGetValue("CommandId", out parameterBuffer))
            {
                commandId = parameterBuffer.ToString();
            }
            if (values.TryGetValue("TargetCommandId", out parameterBuffer))
            {
                targetCommandId = parameterBuffer.ToString();
            }
            if (values.TryGetValue("Command", out parameterBuffer))
            {
                command = parameterBuffer.ToString();
            }
            if (values.TryGetValue("SourcePath", out parameterBuffer))
            {
                sourcePath = parameterBuffer.ToString();
            }
            if (values.TryGetValue("ExportTo", out parameterBuffer))
            {
                exportTo = parameterBuffer.ToString();
            }
            if (values.TryGetValue("ExportToPath", out parameterBuffer))
            {
                exportToPath = parameterBuffer.ToString();
            }
            if (values.TryGetValue("ListenEvent", out parameterBuffer))
            {
                listenEvent = parameterBuffer.ToString();
            }
            if (values.TryGetValue("KeepUntilClose", out parameterBuffer))
            {
                keepUntilClose =  Boolean.Parse(parameterBuffer.ToString());
            }
        }

        /// <summary>
        /// True whenever the key exists, even if its value is null. Errors such as a null values
        /// set give false.
        /// </summary>
        public bool HasOption(string key)
        {
            try
            {
                object parameterBuffer = null;
                if (values.TryGetValue(key, out parameterBuffer))
                {
                    return true;
                }
            } catch (Exception ex)
            {

            }
            return false;
        }

        public string GetOptionAsString(string key)
        {
            object parameterBuffer = null;
            string result = null;
            if (values.TryGetValue(key, out parameterBuffer))
            {
                result = parameterBuffer.ToString();
            }
            return result;
        }

        /// <summary>
        /// A missing key gives false, but present text other than "true" or "false" in any case
        /// throws FormatException.
        /// </summary>
        public bool GetOptionAsBool(string key)
        {
            object parameterBuffer = null;
            bool result = false;
            if (values.TryGetValue(key, out parameterBuffer))
            {
                result = Boolean.Parse(parameterBuffer.ToString());
            }
            return result;
        }

        /// <summary>
        /// A missing key gives 0. "12" gives 12, "abc" throws FormatException, and "3000000000",
        /// past the range of int, throws OverflowException.
        /// </summary>
        public int GetOptionAsInteger(string key)
        {
            object parameterBuffer = null;
            int result = 0;
            if (values.TryGetValue(key, out parameterBuffer))
            {
                result = int.Parse(parameterBuffer.ToString());
            }
            return result;
        }

    }
}
