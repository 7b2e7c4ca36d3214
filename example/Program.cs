using System;

namespace EInvoice.Example
{
    /// <summary>
    /// Plays the web app's part: registers the services, opens the database, then runs one job.
    /// </summary>
    public static class Program
    {
        public const string Config = "hibernate.cfg.xml";

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: EInvoice.Example.exe setup | publish FILE...");
                return 2;
            }
            Bootstrap.Register(Config);
            try
            {
                switch (args[0])
                {
                    case "setup":
                        Bootstrap.CreateSchema(Config);
                        Console.WriteLine("schema created");
                        return 0;
                    case "report":
                        return Reports.Run(args, true);
                    case "report-month":
                        return Reports.Run(args, false);
                    default:
                        Console.WriteLine("unknown command " + args[0]);
                        return 2;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: " + ex.Message);
                return 1;
            }
        }
    }
}
