/*
 * Implements the message logger with methods that discard every message and every progress report.
 */
namespace UserLib
{
    public class NullMessageLogger : IMessageLogger
    {
        public void LogMessage(string message)
        {

        }

        public void ReportProgress(double progress)
        {

        }
    }
}
