// Stand-in for the vendor's installer, the ESPOnlineSetup.exe that the downloaded zip holds:
// it only says that the setup started.
using System;

namespace EspOnlineSetup
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("ESPOnline setup started");
        }
    }
}
