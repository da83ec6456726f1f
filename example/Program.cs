using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using FM.Update.Common.Framework.Logging;
using FM.Update.Extensions;

namespace Example
{
    /// <summary>
    /// The update host's part: finds the extensions exported in the folder given as the argument
    /// and runs each one.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            var container = new CompositionContainer(new DirectoryCatalog(Path.GetFullPath(args[0])));
            var allSucceeded = true;
            foreach (var extension in container.GetExportedValues<IUpdateExtension>())
            {
                Console.WriteLine("{0} (RunOnce {1})", extension.Name, extension.RunOnce);
                var result = extension.Run(new ConsoleLogger());
                Console.WriteLine("Run returned {0}", result);
                allSucceeded &= result;
            }
            return allSucceeded ? 0 : 1;
        }
    }

    class ConsoleLogger : IExtensionsLogger
    {
        public void LogStart()
        {
            Console.WriteLine("LogStart");
        }

        public void LogProgress(string message)
        {
            Console.WriteLine("LogProgress: " + message);
        }

        public void LogEnd(string message)
        {
            Console.WriteLine("LogEnd: " + message);
        }
    }
}
