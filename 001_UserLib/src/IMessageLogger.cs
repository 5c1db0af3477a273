/*
 * Declares a sink for text messages and numeric progress reports.
 */
namespace UserLib
{
    public interface IMessageLogger
    {
        void LogMessage(string message);

        void ReportProgress(double progress);
    }
}
