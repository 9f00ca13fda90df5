/*
 * Writes info, warning and error messages and exposes the log directory; errors may carry an
 * optional exception.
 */
namespace SolviTia.Core.Services
{
    public interface ILogFileWriter
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message, System.Exception? ex = null);
        string LogDirectory { get; }
    }
}
