// Stand-in for the outside IdentityManagement library, which cannot be had: the membership provider
// of one application, whose users live in the application's database (table users).
using System;
using System.Configuration.Provider;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Security;
using IdentityManagement.Domain;
using IdentityManagement.Service;

namespace IdentityManagement.WebProviders
{
    public interface IRBACMembershipProvider
    {
        Applications Application { get; }
        user CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer,
            bool isApproved, object providerUserKey, string groupName, out string status);
        user GetUser(string username, bool userIsOnline);
        void UpdateUser(user user);
        bool DeleteUser(string username, bool deleteAllRelatedData);
    }

    public class RBACMembershipProvider : IRBACMembershipProvider
    {
        private const string PasswordChars = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private readonly string applicationName;
        private readonly userService users;
        private readonly ApplicationsService applications;

        public RBACMembershipProvider(string applicationName, string sessionFactoryConfigPath)
        {
            if (string.IsNullOrEmpty(applicationName)) throw new ArgumentException("applicationName may not be empty");
            this.applicationName = applicationName;
            users = new userService(sessionFactoryConfigPath);
            applications = new ApplicationsService(sessionFactoryConfigPath);
        }

        /// <summary>The application this provider serves, stored on first use.</summary>
        public Applications Application
        {
            get { return applications.GetOrCreate(applicationName); }
        }

        /// <summary>
        /// Stores a new user of this application; status is a MembershipCreateStatus name ("Success" when stored).
        /// The key is made by the database, so providerUserKey is not used.
        /// </summary>
        public user CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer,
            bool isApproved, object providerUserKey, string groupName, out string status)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                status = MembershipCreateStatus.InvalidUserName.ToString();
                return null;
            }
            if (string.IsNullOrEmpty(password))
            {
                status = MembershipCreateStatus.InvalidPassword.ToString();
                return null;
            }
            Applications app = Application;
            if (FindUser(username, app.AppID) != null)
            {
                status = MembershipCreateStatus.DuplicateUserName.ToString();
                return null;
            }
            user u = new user
            {
                username = username,
                password = PasswordHash.Hash(password),
                PasswordSalt = PasswordHash.Algorithm,
                PasswordFormat = PasswordHash.HashedFormat,
                email = email,
                PasswordQuestion = passwordQuestion,
                PasswordAnswer = passwordAnswer,
                IsApproved = isApproved,
                IsLockedOut = false,
                GroupName = groupName
            };
            u.ApplicationList.Add(app);
            users.CreateNew(u);
            users.CommitChanges();
            status = MembershipCreateStatus.Success.ToString();
            return u;
        }

        /// <summary>The user of this application with that name, or null.</summary>
        public user GetUser(string username, bool userIsOnline)
        {
            return FindUser(username, Application.AppID);
        }

        /// <summary>Stores the e-mail and approval of the user (found by userid, else by name); the password is not changed here.</summary>
        public void UpdateUser(user user)
        {
            if (user == null) throw new ArgumentNullException("user");
            user stored = user.userid > 0 ? users.Getbykey(user.userid) : FindUser(user.username, Application.AppID);
            if (stored == null) throw new ProviderException("User '" + user.username + "' was not found");
            if (!ReferenceEquals(stored, user))
            {
                stored.email = user.email;
                stored.IsApproved = user.IsApproved;
            }
            users.Update(stored);
            users.CommitChanges();
        }

        /// <summary>Deletes the user of this application with that name, with its role and application links; false when there is none.</summary>
        public bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            user u = FindUser(username, Application.AppID);
            if (u == null) return false;
            users.Delete(u);
            users.CommitChanges();
            return true;
        }

        /// <summary>A password of that many characters drawn with a cryptographic random generator.</summary>
        public static string CreateRandomPassword(int length)
        {
            char[] result = new char[length];
            byte[] one = new byte[1];
            int limit = 256 - 256 % PasswordChars.Length;
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                for (int i = 0; i < length; )
                {
                    rng.GetBytes(one);
                    if (one[0] >= limit) continue;
                    result[i++] = PasswordChars[one[0] % PasswordChars.Length];
                }
            }
            return new string(result);
        }

        private user FindUser(string username, int appId)
        {
            return users.Query.Where(u => u.username == username && u.ApplicationList.Any(a => a.AppID == appId)).FirstOrDefault();
        }
    }
}
