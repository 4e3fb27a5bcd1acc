// Stand-in for the MagoWeb product that the updater installs and launches: it only says that it started.
using System;

namespace MagoWeb
{
    class Program
    {
        static void Main()
        {
            Console.WriteLine("MagoWeb started in " + AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
