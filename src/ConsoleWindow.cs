using System;
using System.Runtime.InteropServices;

namespace Updater
{
    class ConsoleWindow
    {
        bool MustFreeConsole = false;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern Boolean AttachConsole(Int32 dwProcessId);

        [DllImport("Kernel32")]
        public static extern UInt32 AllocConsole();

        [DllImport("Kernel32", SetLastError = true)]
        public static extern void FreeConsole();

        protected static ConsoleWindow _instance;

        public static void Create()
        {
            if (_instance == null)
                _instance = new ConsoleWindow();
        }

        protected ConsoleWindow()
        {
            if (AttachConsole(-1))
            {
                Console.Clear();
                Console.WriteLine();
            }
            else
            {
                Console.WriteLine(Convert.ToString(AllocConsole()));
            }
            MustFreeConsole = true;
        }

        ~ConsoleWindow()
        {
            Console.WriteLine("Press enter to continue...");
            if (MustFreeConsole)
                FreeConsole();
        }
    }
}
