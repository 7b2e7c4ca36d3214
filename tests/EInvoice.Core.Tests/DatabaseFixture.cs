using System;
using System.IO;
using EInvoice.Example;
using Xunit;

namespace EInvoice.Core.Tests
{
    /// <summary>
    /// Registers the services as the example (the web app's part) does and creates the schema
    /// on the test database that .ci/run starts, once for all tests. EINVOICE_TEST_DB names
    /// another database on the same server.
    /// </summary>
    public class DatabaseFixture
    {
        public static string Config = "hibernate.cfg.xml";

        public DatabaseFixture()
        {
            var db = Environment.GetEnvironmentVariable("EINVOICE_TEST_DB");
            if (!string.IsNullOrEmpty(db))
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                Config = "hibernate." + db + ".cfg.xml";
                File.WriteAllText(Path.Combine(dir, Config), File.ReadAllText(Path.Combine(dir, "hibernate.cfg.xml")).Replace("Database=einvoice_test;", "Database=" + db + ";"));
            }
            // before anything starts System.Web, which on Mono would hide this domain's appSettings (see WebRequest)
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(WebRequest).TypeHandle);
            Bootstrap.Register(Config);
            Bootstrap.CreateSchema(Config);
        }
    }

    [CollectionDefinition("db")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture> { }
}
