/*
 * Tests the company account service and the example's Accounts helper against the shared test
 * database. NewCompanyWithAccount makes a fresh company through Setup and gives it one approved
 * user with the create roles. Each test then reads that user back through the membership provider,
 * or authenticates it. The helper first ensures that every role in both the create and the update
 * lists exists, so the update test can assign the update roles. User names differ between tests
 * because all tests of the db collection share one database.
 */
using System.Linq;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using EInvoice.Example;
using FX.Core;
using IdentityManagement.Domain;
using IdentityManagement.WebProviders;
using Xunit;

namespace EInvoice.Core.Tests
{
    [Collection("db")]
    public class AccountTests
    {
        private static Company NewCompanyWithAccount(string username, string password)
        {
            var com = Setup.CreateCompany();
            Accounts.EnsureRoles(Accounts.CreateRoles.Union(Accounts.UpdateRoles).ToArray());
            string err;
            var u = new user { username = username, password = password, email = "a@b.example", IsApproved = true };
            // The error text is passed as the assertion message, so a failed creation shows why it
            // failed.
            Assert.True(IoC.Resolve<ICompanyService>().CreateAccCom(u, Accounts.CreateRoles, com.id, out err), err);
            return com;
        }

        [Fact]
        public void CreateAccComStoresHashedUserWithRolesAndNamesTheAccount()
        {
            var com = NewCompanyWithAccount("acc-create", "s3cret");
            var u = IoC.Resolve<IRBACMembershipProvider>().GetUser("acc-create", false);
            // The account is tied to its company by GroupName, which holds the company id as text.
            Assert.Equal(com.id.ToString(), u.GroupName);
            // This only shows that the stored password is not the plain one given at creation.
            Assert.NotEqual("s3cret", u.password);
            Assert.Equal(Accounts.CreateRoles.OrderBy(r => r), u.Roles.Select(r => r.name).OrderBy(r => r));
            Assert.Equal("acc-create", IoC.Resolve<ICompanyService>().Getbykey(com.id).AccountName);
        }

        [Fact]
        public void CreateAccComRefusesAnAccountWithoutAdminAndATakenName()
        {
            var com = NewCompanyWithAccount("acc-taken", "pw");
            var svc = IoC.Resolve<ICompanyService>();
            string err;
            // A role list of only Accountant is refused with a non-empty error, and no user of
            // that name is stored.
            Assert.False(svc.CreateAccCom(new user { username = "acc-noadmin", password = "pw" }, new[] { "Accountant" }, com.id, out err));
            Assert.NotEmpty(err);
            Assert.Null(IoC.Resolve<IRBACMembershipProvider>().GetUser("acc-noadmin", false));
            // Creating a second account under a name already taken fails, with the membership
            // error code put in err.
            Assert.False(svc.CreateAccCom(new user { username = "acc-taken", password = "pw" }, Accounts.CreateRoles, com.id, out err));
            Assert.Equal("DuplicateUserName", err);
        }

        [Fact]
        public void UpdateAccComChangesEmailAndRoles()
        {
            var com = NewCompanyWithAccount("acc-update", "pw");
            var acp = IoC.Resolve<IRBACMembershipProvider>();
            var u = acp.GetUser("acc-update", false);
            u.email = "new@company.example";
            string err;
            Assert.True(IoC.Resolve<ICompanyService>().UpdateAccCom(u, Accounts.UpdateRoles, com.id, out err), err);
            var stored = acp.GetUser("acc-update", false);
            Assert.Equal("new@company.example", stored.email);
            Assert.Equal(Accounts.UpdateRoles.OrderBy(r => r), stored.Roles.Select(r => r.name).OrderBy(r => r));
        }

        [Fact]
        public void AuthenticateGivesIdentityOnlyForTheRightPasswordOfTheCurrentCompany()
        {
            var com = NewCompanyWithAccount("acc-auth", "right");
            var id = Accounts.Authenticate("acc-auth", "right");
            Assert.Equal("acc-auth", id.Name);
            Assert.Equal(Accounts.CreateRoles.OrderBy(r => r), id.Roles.OrderBy(r => r));
            // Authenticate gives null for a wrong password and for an unknown user. It also gives
            // null for the right password of the first company's user once Setup.CreateCompany has
            // made another company.
            Assert.Null(Accounts.Authenticate("acc-auth", "wrong"));
            Assert.Null(Accounts.Authenticate("acc-nobody", "right"));
            Setup.CreateCompany();
            Assert.Null(Accounts.Authenticate("acc-auth", "right"));
        }

        [Fact]
        public void CurrentCompanyIsNoneForAUserWhoseGroupIsNoCompany()
        {
            // A GroupName that is not a company id gives a null CurrentCompany rather than
            // throwing.
            Assert.Null(new EInvoiceContext { CurrentUser = new user { username = "acc-nogroup", GroupName = "Admins" } }.CurrentCompany);
        }
    }
}
