// Stand-in for the outside IdentityManagement library, which cannot be had: how passwords are stored.
// EInvoice.Core reads and writes the stored form itself (CustomerService.CreateCus writes it,
// EInvoiceAuthentication.Authenticate compares it in its query): the MD5 hash in upper-case hex,
// PasswordSalt "MD5", PasswordFormat 1. The provider keeps to that form so its users can sign in.
using System.Web.Security;

namespace IdentityManagement
{
    public static class PasswordHash
    {
        public const int HashedFormat = 1;
        public const string Algorithm = "MD5";

        public static string Hash(string password)
        {
            return FormsAuthentication.HashPasswordForStoringInConfigFile(password, Algorithm);
        }
    }
}
