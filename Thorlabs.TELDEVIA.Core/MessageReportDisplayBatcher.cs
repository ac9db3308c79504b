/*
 * Wraps another message reporter so that reports hinted as multiple errors are held back and later
 * sent as one combined report, while every other report passes straight through. Callers report
 * through the batcher and then dispose it. Disposal does the single combined send and releases
 * both the wrapped reporter and the held list.
 */
using System;
using System.Collections.Generic;
namespace Thorlabs.TELDEVIA.Core
{
    public class MessageReportDisplayBatcher : Thorlabs.TELDEVIA.CoreInterfaces.IMessageReporter, IDisposable
    {
        public MessageReportDisplayBatcher(Thorlabs.TELDEVIA.CoreInterfaces.IMessageReporter messageReporter)
        {
            MessageReporter = messageReporter;
        }



        public void Dispose()
        {
            // Held reports are sent only when a wrapped reporter exists and at least one report
            // was collected; otherwise nothing is sent.
            if (MessageReporter != null)
            {
                if (messageReports.Count > 0)
                {
                    string allMessages = string.Empty;
                    string allExpertMessages = string.Empty;
                    for (int index = 0; index < messageReports.Count; index++)
                    {
                        var messageReport = messageReports[index];
                        // Numbering starts at 1, so held reports "A" and "B" give "1: A\n2: B\n".
                        allMessages += (index + 1) + ": " + messageReport.PublicMessage + "\n";
                        // A null expert message adds nothing between its header and the dashed
                        // separator.
                        allExpertMessages += "Message #" + (index + 1) + ":\n" + messageReport.ExpertMessageOrNull + "\n" + "----------\n";
                    }

                    MessageReporter.ReportMessage(allMessages, allExpertMessages, CoreInterfaces.MessageTypeHint.MultipleErrors);
                }
            }

            // With the reporter cleared, a second Dispose skips the send and never touches the
            // cleared list.
            MessageReporter = null;
            messageReports = null;
        }

        private List<MessageReport> messageReports = new List<MessageReport>();
        public void ReportMessage(string publicMessage, string expertMessageOrNull, CoreInterfaces.MessageTypeHint messageTypeHint)
        {
            // Only reports hinted as multiple errors are batched; the combined send on dispose
            // uses that same hint.
            if (messageTypeHint != CoreInterfaces.MessageTypeHint.MultipleErrors)
            {
                MessageReporter.ReportMessage(publicMessage, expertMessageOrNull, messageTypeHint);
                return;
            }

            messageReports.Add(new MessageReport(publicMessage, expertMessageOrNull));
        }

        public CoreInterfaces.IMessageReporter MessageReporter { get; private set; }
        public class MessageReport
        {
            public MessageReport(string publicMessage, string expertMessageOrNull)
            {
                PublicMessage = publicMessage;
                ExpertMessageOrNull = expertMessageOrNull;
            }
            public string ExpertMessageOrNull { get; }
            public string PublicMessage { get; }
        }
    }
}
