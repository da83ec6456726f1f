// Stand-in for the update host's contract: the logger that the host hands to an extension's Run.
namespace FM.Update.Common.Framework.Logging
{
    public interface IExtensionsLogger
    {
        void LogStart();

        void LogProgress(string message);

        void LogEnd(string message);
    }
}
