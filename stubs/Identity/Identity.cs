// Stand-in for Microsoft.AspNet.Identity, which is not served here: user creation with a
// validator and a salted PBKDF2 password hash, the password check of the sign-in, and roles,
// all read from and written to the database through the stores' context.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.AspNet.Identity.EntityFramework;

namespace Microsoft.AspNet.Identity
{
    public class IdentityResult
    {
        public IdentityResult(params string[] errors)
        {
            Errors = errors;
        }

        public bool Succeeded => !Errors.Any();
        public IEnumerable<string> Errors { get; }
        public static IdentityResult Success => new IdentityResult();
    }

    public class UserValidator<TUser> where TUser : IdentityUser
    {
        private readonly UserManager<TUser> _manager;

        public UserValidator(UserManager<TUser> manager)
        {
            _manager = manager;
        }

        public bool AllowOnlyAlphanumericUserNames { get; set; } = true;
        public bool RequireUniqueEmail { get; set; }

        public IdentityResult Validate(TUser user)
        {
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(user.UserName))
                errors.Add("User name cannot be empty.");
            else if (AllowOnlyAlphanumericUserNames && !Regex.IsMatch(user.UserName, @"^[A-Za-z0-9@_.]+$"))
                errors.Add($"User name {user.UserName} may hold only letters and digits.");
            else if (_manager.FindByName(user.UserName) is TUser other && other.Id != user.Id)
                errors.Add($"Name {user.UserName} is already taken.");

            if (RequireUniqueEmail)
            {
                if (string.IsNullOrWhiteSpace(user.Email))
                    errors.Add("Email cannot be empty.");
                else if (_manager.Users.Any(u => u.Email == user.Email && u.Id != user.Id))
                    errors.Add($"Email '{user.Email}' is already taken.");
            }
            return new IdentityResult(errors.ToArray());
        }
    }

    public class UserManager<TUser> where TUser : IdentityUser
    {
        private const int SaltSize = 16, KeySize = 32, Iterations = 10000;
        private readonly UserStore<TUser> _store;

        public UserManager(UserStore<TUser> store)
        {
            _store = store;
            UserValidator = new UserValidator<TUser>(this);
        }

        public UserValidator<TUser> UserValidator { get; set; }
        public IQueryable<TUser> Users => _store.Context.Set<TUser>();

        public TUser FindByName(string userName)
        {
            return Users.FirstOrDefault(u => u.UserName == userName);
        }

        public IdentityResult Create(TUser user, string password)
        {
            var result = UserValidator.Validate(user);
            if (!result.Succeeded)
                return result;

            user.PasswordHash = HashPassword(password);
            _store.Context.Set<TUser>().Add(user);
            _store.Context.SaveChanges();
            return IdentityResult.Success;
        }

        /// <summary>The user with this name and password, or null.</summary>
        public TUser Find(string userName, string password)
        {
            var user = FindByName(userName);
            return user != null && VerifyPassword(user.PasswordHash, password) ? user : null;
        }

        /// <summary>
        /// Unlike the library, a missing role gives a failed result here instead of an exception,
        /// and adding a role the user already has is not checked for.
        /// </summary>
        public IdentityResult AddToRole(string userId, string roleName)
        {
            var role = _store.Context.Set<IdentityRole>().FirstOrDefault(r => r.Name == roleName);
            if (role == null)
                return new IdentityResult($"Role {roleName} does not exist.");

            _store.Context.Set<IdentityUserRole>().Add(new IdentityUserRole { UserId = userId, RoleId = role.Id });
            _store.Context.SaveChanges();
            return IdentityResult.Success;
        }

        public IList<string> GetRoles(string userId)
        {
            var roles = _store.Context.Set<IdentityRole>();
            return _store.Context.Set<IdentityUserRole>()
                .Where(ur => ur.UserId == userId)
                .Join(roles, ur => ur.RoleId, r => r.Id, (ur, r) => r.Name)
                .ToList();
        }

        private static string HashPassword(string password)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, SaltSize, Iterations))
                return Convert.ToBase64String(pbkdf2.Salt.Concat(pbkdf2.GetBytes(KeySize)).ToArray());
        }

        /// <summary>
        /// Only a hash of exactly 48 bytes, 16 of salt and 32 of key, is accepted. The library
        /// stores an extra leading format byte, so its hashes would fail this check.
        /// </summary>
        private static bool VerifyPassword(string hash, string password)
        {
            if (string.IsNullOrEmpty(hash) || password == null)
                return false;
            var bytes = Convert.FromBase64String(hash);
            if (bytes.Length != SaltSize + KeySize)
                return false;
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, bytes.Take(SaltSize).ToArray(), Iterations))
                return pbkdf2.GetBytes(KeySize).SequenceEqual(bytes.Skip(SaltSize));
        }
    }

    public class RoleManager<TRole> where TRole : IdentityRole
    {
        private readonly RoleStore<TRole> _store;

        public RoleManager(RoleStore<TRole> store)
        {
            _store = store;
        }

        public bool RoleExists(string roleName)
        {
            return _store.Context.Set<TRole>().Any(r => r.Name == roleName);
        }

        /// <summary>
        /// Unlike the library's RoleManager, no role validator runs here: an empty or duplicate
        /// name still gives Success.
        /// </summary>
        public IdentityResult Create(TRole role)
        {
            _store.Context.Set<TRole>().Add(role);
            _store.Context.SaveChanges();
            return IdentityResult.Success;
        }
    }
}
