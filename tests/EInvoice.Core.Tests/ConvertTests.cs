/*
 * Publishes one xades sample through the example and converts it to its HTML paper form. It then
 * checks the factory's viewer lookup for when its template state is not yet initialised.
 */
using System.IO;
using System.Reflection;
using EInvoice.Core.Domain;
using EInvoice.Example;
using FX.Core;
using Xunit;

namespace EInvoice.Core.Tests
{
    /// <summary>Converting a published invoice to its paper form, as the example's convert command does.</summary>
    [Collection("db")]
    public class ConvertTests
    {
        [Fact]
        public void ConvertForVerify_RendersTheInvoiceWithTheConverter_OnceOnly()
        {
            var com = Setup.CreateCompany();
            Assert.Equal(0, Program.CreateAndLaunch(com, Program.Parse(com, LauncherTests.Sample(1, Setup.XadesPattern, Setup.XadesSerial))));
            // Convert gives the path of the HTML it wrote, which shows the padded number and the
            // converting user's name.
            var html = File.ReadAllText(Paper.Convert(DatabaseFixture.Config, com, Setup.XadesPattern, Setup.XadesSerial, 1, false));
            Assert.Contains("Số: 0000001", html);
            Assert.Contains("Người chuyển đổi: " + ((IdentityManagement.Domain.user)FXContext.Current.CurrentUser).username, html);
            // A second conversion of the same invoice gives null, so each invoice is converted
            // only once.
            Assert.Null(Paper.Convert(DatabaseFixture.Config, com, Setup.XadesPattern, Setup.XadesSerial, 1, false));
        }

        [Fact]
        public void GetViewer_BeforeTheTemplatesAreLoaded_GivesTheViewerOfThePatternsTemplate()
        {
            var com = Setup.CreateCompany();
            // The template name is read first, while the factory is initialised, to compare
            // against after the reset.
            var tempName = InvServiceFactory.GetTempName(Setup.XadesPattern, com.id);
            // as in a new process: Initial has not run yet
            typeof(InvServiceFactory).GetField("isInitial", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Assert.Equal(tempName, InvServiceFactory.GetViewer(Setup.XadesPattern, com.id).TempName);
        }
    }
}
