/*
 * Writes each message as its own console line; all status and error output goes through here.
 */
using System;

namespace Updater.Library
{
    class Logger
    {
        public static void Log(string message)
        {
            Console.WriteLine(message);
        }
    }
}
