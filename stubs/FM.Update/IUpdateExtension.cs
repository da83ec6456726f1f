// Stand-in for the update host's contract: the extension interface that the host loads through MEF.
using FM.Update.Common.Framework.Logging;

namespace FM.Update.Extensions
{
    public interface IUpdateExtension
    {
        string Name { get; }

        bool RunOnce { get; }

        bool Run(IExtensionsLogger logger);
    }
}
