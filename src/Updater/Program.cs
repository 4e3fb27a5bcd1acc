/*
 * Entry point that runs the update synchronously by blocking on the task's Result, discarding the
 * success flag.
 */
using Updater.Library;

namespace Updater
{
    class Program
    {
        static void Main(string[] args)
        {
            _ = AutoUpdaterMain.Update(typeof(Program), "Updater.Config.json").Result;
        }
    }
}
