/*
 * Sends diagnostics log output to the Revit journal as journal comments through the
 * ControlledApplication it was given. Debug output is switched off and every other level is on.
 * WriteInternal turns a LogItem into JSON of its CompleteProperties, writes a string message as it
 * is and drops any other message type; an exception's message is then written as a separate
 * comment.
 */
using Autodesk.Bcg.Diagnostics;
using Autodesk.Revit.ApplicationServices;
using Newtonsoft.Json;
using System;

namespace Diagnostics
{
    class JournalLogger : AbstractLog
    {
        private ControlledApplication application;
        public JournalLogger(string name, ControlledApplication application)
            : base(name, null)
        {
            this.application = application;
        }

        public override bool IsDebugEnabled
        {
            get { return false; }
        }

        public override bool IsErrorEnabled
        {
            get { return true; } // Always log errors
        }

        public override bool IsFatalEnabled
        {
            get { return true; } // Always log fatal
        }

        public override bool IsInfoEnabled
        {
            get { return true; } // Always log info
        }

        public override bool IsWarnEnabled
        {
            get { return true; } // Always log warnings
        }

        protected override void WriteInternal(Autodesk.Bcg.Diagnostics.LogLevel level, object message, Exception exception)
        {
            string resolvedMessage = null;

            var logItem = message as LogItem;
            if (logItem != null) // Special handling for LogItem objects. This type is typically used with http responses.
            {
                resolvedMessage = JsonConvert.SerializeObject(logItem.CompleteProperties);
            }
            else // Fallback to a plain string message
            {
                // Messages that are neither LogItem nor string become null here and are not
                // written, though an accompanying exception still is.
                resolvedMessage = message as string;
            }

            if (resolvedMessage != null)
            {
                application.WriteJournalComment(resolvedMessage, true);
            }

            if (exception != null)
            {
                application.WriteJournalComment(exception.Message, true);
            }
        }
    }
}
