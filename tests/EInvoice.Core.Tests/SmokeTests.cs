using System.Linq;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using FX.Core;
using Xunit;

namespace EInvoice.Core.Tests
{
    [Collection("db")]
    public class SmokeTests
    {
        [Fact]
        public void CompanyIsStoredAndReadBack()
        {
            var svc = IoC.Resolve<ICompanyService>();
            var c = new Company { Name = "Smoke Co", TaxCode = "0100000001" };
            svc.CreateNew(c);
            svc.CommitChanges();
            Assert.NotNull(svc.Query.FirstOrDefault(x => x.TaxCode == "0100000001"));
        }
    }
}
