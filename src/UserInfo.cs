/*
 * Builds a user record from typed values or from strings, turns null names into empty strings and
 * splits the full name into first and last parts. It then answers admin and password questions
 * about one user or a list of users. All three constructors pass through Initialize, which also
 * resets Password and Email to empty; UserName, Password and Email can be changed afterwards. The
 * static helpers filter a list for admins, pick the first admin, or report whether any admin has a
 * password.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObsaVio.QuickViewPlugin
{
    /// <summary>
    /// Represents users on a drive
    /// </summary>
    public class UserInfo
    {
        private int _UserId;
        private string _UserName;
        private string _FullName;
        private string _FirstName;
        private string _LastName;
        private bool _IsAdmin;
        private bool _HasPassword;
        private string _Password;
        private string _Email;

        public UserInfo(int userId, string username, string fullname, bool isAdmin, bool hasPassword)
        {
            Initialize(userId, username, fullname, isAdmin, hasPassword);
        }

        public UserInfo(string user_id, string username, string fullname, bool isAdmin, bool hasPassword)
        {
            // When user_id is null or not a number, int.TryParse writes 0 to id, so such input
            // yields UserId 0 rather than the initial 1.
            int id = 1;
            int.TryParse(user_id, out id);
            Initialize(id, username, fullname, isAdmin, hasPassword);
        }

        public UserInfo(string user_id, string username, string fullname, string is_admin, string is_password)
        {
            int id = 1;
            int.TryParse(user_id, out id);

            bool admin = false;
            // bool.TryParse accepts only "true" or "false" in any letter case; any other text,
            // including "1" or null, leaves the flag false.
            bool.TryParse(is_admin, out admin);

            bool hasPassword = false;
            bool.TryParse(is_password, out hasPassword);

            Initialize(id, username, fullname, admin, hasPassword);
        }

        protected void Initialize(int userId, string username, string fullname, bool isAdmin, bool hasPassword)
        {
            _UserId = userId;

            _UserName = string.IsNullOrEmpty(username) ? "" : username;
            _FullName = string.IsNullOrEmpty(fullname) ? "" : fullname;

            // _FullName must be assigned before this call, because the parser splits the FullName
            // property rather than its argument.
            ParseFullNameToFirstAndLast(fullname);

            _IsAdmin = isAdmin;
            _HasPassword = hasPassword;

            _Password = "";
            _Email = "";
        }

        public int UserId
        {
            get { return _UserId; }
        }

        public string UserName
        {
            get { return _UserName; }
            set { _UserName = value; }
        }

        public string FirstName
        {
            get { return _FirstName; }
        }

        public string LastName
        {
            get { return _LastName; }
        }

        public string FullName
        {
            get { return _FullName; }
        }

        public string Email
        {
            get { return _Email; }
            set { _Email = value; }
        }

        public bool IsAdmin
        {
            get { return _IsAdmin; }
        }

        public bool HasPassword
        {
            get { return _HasPassword; }
        }

        public string Password
        {
            get { return _Password; }
            set { _Password = value; }
        }

        /// <summary>
        /// Both icons are resource paths inside the Onboarder assembly, and IsAdmin alone decides
        /// which one is used.
        /// </summary>
        public string IconPath
        {
            get
            {
                if (this.IsAdmin == false)
                {
                    return "/Onboarder;component/Resources/Images/UserBlack.png";
                }
                return "/Onboarder;component/Resources/Images/Crown.png";
            }
        }

        public string IconTooltip
        {
            get
            {
                if (this.IsAdmin == false)
                {
                    return "USER";
                }
                return "ADMIN";
            }
        }

        private void ParseFullNameToFirstAndLast(string fullName)
        {
            _FirstName = "";
            _LastName = "";

            if (string.IsNullOrEmpty(fullName))
            {
                return;
            }

            // Splits on spaces and plus signs and keeps only the first two pieces. "Ann Marie Lee"
            // gives Ann and Marie, and "Ann+Lee" gives Ann and Lee. A double space leaves LastName
            // empty, because the second piece is an empty string.
            string[] names = FullName.Split(new char[] { ' ', '+' });
            if (names != null)
            {
                if (names.Length > 0 && names[0] != null)
                {
                    _FirstName = names[0];
                }
                if (names.Length > 1 && names[1] != null)
                {
                    _LastName = names[1];
                }
            }
        }

        /// <summary>
        /// Returns this object details
        /// </summary>
        public override string ToString()
        {
            return string.Format("UserId={0} UserName={1} FullName={2} IsAdmin={3} HasPassword={4}",
                _UserId.ToString(),
                _UserName,
                _FullName,
                _IsAdmin.ToString(),
                _HasPassword.ToString());
        }

        public static List<UserInfo> GetAdminUsers(List<UserInfo> userInfoList, bool IsMBL = false)
        {
            List<UserInfo> list = new List<UserInfo>();
            // With IsMBL set, the admin is the user whose UserId is 1, whatever its IsAdmin flag;
            // otherwise every user flagged IsAdmin is returned, in list order.
            if (IsMBL == true)
            {
                list = userInfoList.Where(aui => (aui.UserId == 1)).ToList();
            }
            else
            {
                list = userInfoList.Where(aui => (aui.IsAdmin)).ToList();
            }
            return list;
        }

        public static UserInfo GetAdminUser(List<UserInfo> userInfoList, bool IsMBL = false)
        {
            // Returns the first match in list order and throws when there is none, so callers must
            // expect an exception for an empty list or a list without admins.
            List<UserInfo> userList = GetAdminUsers(userInfoList, IsMBL);
            if (userList == null || userList.Count == 0)
            {
                throw new Exception("No admin users found.");
            }
            return userList[0];
        }

        public static bool IsDeviceLocked(List<UserInfo> userInfoList)
        {
            // Returns true as soon as one admin with a password is found; an empty list gives
            // false.
            foreach (UserInfo info in userInfoList)
            {
                if (info.IsAdminUserHasPassword)
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsAdminUserHasPassword
        {
            get { return (IsAdmin && HasPassword); }
        }

        public bool IsAdminUserHasDefaultUsername
        {
            // The comparison ignores case, so "Admin" or "ADMIN" also counts, but only for a user
            // flagged IsAdmin.
            get { return (IsAdmin && (String.Compare(this.UserName, "admin", true) == 0)); }
        }
    }
}
