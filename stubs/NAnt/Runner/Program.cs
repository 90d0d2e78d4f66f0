// Stand-in for the NAnt console runner, which no package registry serves here: runs one build
// file through NAnt.Core's Project and reports the outcome.
//   mono NAnt.exe [-buildfile:]FILE
namespace NAnt.Console
{
    using System;
    using NAnt.Core;

    public static class ConsoleStub
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: NAnt.exe [-buildfile:]FILE");
                return 2;
            }
            try
            {
                new Project(args[0].Replace("-buildfile:", "")).Run();
            }
            catch (Exception e)
            {
                Console.WriteLine();
                Console.WriteLine("BUILD FAILED");
                Console.WriteLine(e.Message);
                return 1;
            }
            Console.WriteLine();
            Console.WriteLine("BUILD SUCCEEDED");
            return 0;
        }
    }
}
