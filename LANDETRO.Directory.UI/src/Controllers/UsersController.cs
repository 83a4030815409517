/*
 * Serves the user-management pages and the JSON and form-post endpoints behind them, passing each
 * request to a UsersManagement or GroupsManagement instance that is created on first use. Read
 * endpoints return users, groups or group members as JSON and turn any exception into a single
 * string starting with "Failed:". Write endpoints (add, update, delete, unlock and CSV import)
 * first check the anti-forgery cookie against the token sent with the request, and return a
 * failure string when that check throws. Import parses an uploaded CSV, validates each data row,
 * resolves group names to GUIDs and adds users one at a time, collecting failure messages per row
 * instead of stopping. Most caught exceptions are logged through LogError before a message is
 * returned.
 */
using LANDETRO.Directory.UI.Gateway;
using LANDETRO.Directory.UI.Localization;
using LANDETRO.Directory.UI.Models;
using LANDETRO.Directory.UI.Models.Resources;
using LANDETRO.Directory.Utilities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Helpers;
using System.Web.Mvc;

namespace LANDETRO.Directory.UI.Controllers
{
    public class UsersController : BaseController
    {
        #region Data

        private const string CAT = "UsersController";

        /// <summary>
        /// Cached by UsrMgmt, so an action that calls it several times, such as
        /// GetJSONAllUsersWithAssociationInfo, uses one instance.
        /// </summary>
        private UsersManagement _usrmgmt;
        private GroupsManagement _grpmgmt;

        #endregion 

        #region Properties

        /// <summary>
        /// Creates the users gateway on first access and returns the same instance after that. A
        /// constructor failure is logged and rethrown, so the calling action's own catch turns it
        /// into that action's error response.
        /// </summary>
        private UsersManagement UsrMgmt
        {
            get
            {
                try
                {
                    if (_usrmgmt == null)
                    {
                        _usrmgmt = new UsersManagement();
                    }
                    return _usrmgmt;
                }
                catch (Exception ex)
                {
                    LogError("UsrMgmt()", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Works like UsrMgmt, but for the groups gateway.
        /// </summary>
        private GroupsManagement GrpMgmt
        {
            get
            {
                try
                {
                    if (_grpmgmt == null)
                    {
                        _grpmgmt = new GroupsManagement();
                    }
                    return _grpmgmt;
                }
                catch (Exception ex)
                {
                    LogError("GrpMgmt()", ex);
                    throw;
                }
            }
        }

        #endregion 

        #region Methods

        /// <summary>
        /// Renders the full Index view with a fresh UsersIndex model. Unlike the other actions, an
        /// error here is logged and rethrown rather than shown in the Error view.
        /// </summary>
        [Authorize]
        public ActionResult Index()
        {
            try
            {
                return View("Index", new UsersIndex());
            }
            catch (Exception ex)
            {
                LogError("Index()", ex);
                throw;
            }
        }

        /// <summary>
        /// Renders the view named after the action. On failure, the exception message goes to
        /// ViewBag.ErrorDetails for the shared Error view.
        /// </summary>
        [Authorize]
        public ActionResult Bootstrapper()
        {
            try
            {
                return View();
            }
            catch (Exception exp)
            {
                LogError("Bootstrapper()", exp);
                ViewBag.ErrorDetails = exp.Message;
                return View("Error");
            }
        }

        /// <summary>
        /// Returns the same Index view and model as Index, but as a partial view. Output caching is
        /// turned off, so each load is rendered fresh.
        /// </summary>
        [Authorize]
        [OutputCache(NoStore = true, Duration = 0)]
        public ActionResult Users()
        {
            try
            {
                return PartialView("Index", new UsersIndex());
            }
            catch (Exception exp)
            {
                LogError("Users()", exp);
                ViewBag.ErrorDetails = exp.Message;
                return View("Error");
            }
        }

        [Authorize]
        public ActionResult About()
        {
            try
            {
                // Reads the build number from the machine registry. If the key or value is
                // missing, GetValue returns the null default, ToString throws, and the action ends
                // in the Error view.
                var buildNo =
               Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\LANDETRO\Directory", "Build", null).ToString();

                return View(new About
                {
                    libs = ThirdPartyLibraries.Libraries,
                    BuildNo = buildNo,
                    Version = "2015"
                });
            }
            catch (Exception exp)
            {
                LogError("About()", exp);
                ViewBag.ErrorDetails = exp.Message;
                return View("Error");
            }
        }

        [Authorize]
        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0)]
        public ActionResult GetJSONAllUsers()
        {
            try
            {
                // GetAllUsers is the source of the user list; this action only serializes it.
                User[] users = UsrMgmt.GetAllUsers();
                // AllowGet is needed because JsonResult refuses GET requests by default, and this
                // action accepts only GET.
                JsonResult result = Json(users, JsonRequestBehavior.AllowGet);
                // Lifts the serializer's default length limit so that a large user list can still
                // be serialized.
                result.MaxJsonLength = int.MaxValue;
                return result;
            }
            catch (Exception ex)
            {
                LogError("GetJSONAllUsers()", ex);
                // Errors still come back as ordinary JSON: a string starting with "Failed:".
                // Callers must check the payload type, not the HTTP status.
                return Json("Failed:" + ex.Message, JsonRequestBehavior.AllowGet);
            }
        }

        [Authorize]
        [OutputCache(NoStore = true, Duration = 0)]
        public ActionResult GetJSONGroupsForUser(string userGuid)
        {
            try
            {
                // Returns the groups the given user belongs to. Unlike the user lists, there is no
                // MaxJsonLength override here.
                Group[] groups = GrpMgmt.GetAllGroupsForUser(userGuid);
                return Json(groups, JsonRequestBehavior.AllowGet);
            }
            catch (Exception exp)
            {
                LogError("GetJSONGroupsForUser()", exp);
                return Json("Failed:" + exp.Message, JsonRequestBehavior.AllowGet);
            }
        }

        [Authorize]
        [OutputCache(NoStore = true, Duration = 0)]
        public ActionResult GetJSONUsersForGroup(string groupGuid)
        {
            try
            {
                // The result can hold entries of more than one kind. GetJSONGroupsForGroup filters
                // the same call down to Group items.
                LANDETROEntry[] users = UsrMgmt.GetAllItemsInGroup(groupGuid);
                JsonResult result = Json(users, JsonRequestBehavior.AllowGet);
                result.MaxJsonLength = int.MaxValue;
                return result;
            }
            catch (Exception exp)
            {
                LogError("GetJSONUsersForGroup()", exp);
                return Json("Failed:" + exp.Message, JsonRequestBehavior.AllowGet);
            }
        }

        [Authorize]
        [OutputCache(NoStore = true, Duration = 0)]
        public ActionResult GetJSONAllUsersWithAssociationInfo(string groupGuid)
        {
            try
            {
                // Both lists are fetched on the same gateway instance. The group's entries are
                // used only for membership matching.
                User[] users = UsrMgmt.GetAllUsers();
                LANDETROEntry[] groupMembers = UsrMgmt.GetAllItemsInGroup(groupGuid);
                // Nested scan costs users × members comparisons. For example, 500 users and 20
                // members means up to 10,000 checks. Only entries of type User are compared, and
                // the inner loop stops at the first GUID match.
                for (int i = 0; i < users.Length; i++)
                {
                    for (int j = 0; j < groupMembers.Length; j++)
                    {
                        if (groupMembers[j].EntryType == LANDETROEntryType.User)
                        {
                            if (users[i].ObjectGuid == groupMembers[j].ObjectGuid)
                            {
                                // The flag is only ever set to true here. Users with no match keep
                                // the value GetAllUsers gave them.
                                users[i].AssociatedToGroup = true;
                                break;
                            }
                        }
                    }
                }
                JsonResult result = Json(users, JsonRequestBehavior.AllowGet);
                result.MaxJsonLength = int.MaxValue;
                return result;
            }
            catch (Exception exp)
            {
                LogError("GetJSONAllUsersWithAssociationInfo()", exp);
                return Json("Failed:" + exp.Message, JsonRequestBehavior.AllowGet);
            }
        }

        [Authorize]
        [OutputCache(NoStore = true, Duration = 0)]
        public ActionResult GetJSONGroupsForGroup(string groupGuid)
        {
            try
            {
                LANDETROEntry[] items = UsrMgmt.GetAllItemsInGroup(groupGuid);
                List<Group> groups = new List<Group>();
                foreach (LANDETROEntry item in items)
                {
                    // Keeps only entries whose runtime type is Group and drops every other kind of
                    // entry. The List serializes as the same JSON array shape as the other
                    // actions.
                    if (item is Group) groups.Add(item as Group);
                }
                return Json(groups, JsonRequestBehavior.AllowGet);
            }
            catch (Exception exp)
            {
                LogError("GetJSONGroupsForGroup()", exp);
                return Json("Failed:" + exp.Message, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Creates one user from form fields. emails and groupGuids are semicolon-separated lists.
        /// </summary>
        [HttpPost]
        [Authorize]
        public ActionResult AddUser(string fname, string lname, string dname, string uname, string emails, string description,
                                    string address, string department, string phone, string mobile, string fax, string office,
                                    string company, string groupGuids, string password, string confirmpassword, bool pwdNeverExpires, bool usrChngPwdAtLogin)
        {
            try
            { 
                HttpCookie cookie;
                try
                {
                    // The cookie token is paired with the token in the request header. A missing
                    // cookie makes cookie.Value throw, and that, like a token mismatch, returns
                    // the failure string before the gateway is touched.
                    cookie = Request.Cookies[AntiForgeryConfig.CookieName];
                    AntiForgery.Validate(cookie.Value, Request.Headers["__RequestVerificationToken"]);
                }
                catch (Exception)
                {
                    return Json("Failed: XSS action registered");
                }
                
                // Checked before strength, so mismatched entries never reach the complexity check.
                if (password != confirmpassword)
                {
                    return Json("FAILED: " + LocalizableModel.Localize("AddUser_PwdDoNotMatch"));
                }

                // Local strength check first. The gateway can still reject the password with a
                // SecurityException, whose ErrorType is then returned.
                if (AccountsHelpers.IsPasswordStrongEnough(password))
                {
                    string[] emailAddresses = emails.Split(';');
                    try
                    {

                        UsrMgmt.AddUser(new User
                        {
                            FirstName = fname,
                            LastName = lname,
                            Company = company,
                            DisplayName = dname,
                            Username = uname,
                            Password = password,
                            EmailAddress = emailAddresses.Where(e => !string.IsNullOrWhiteSpace(e)).First(),
                            ProxyAddresses = emailAddresses.Where(e => !string.IsNullOrWhiteSpace(e)).Skip(1).ToList(),
                            Description = description,
                            IsLocked = false,
                            PasswordMustBeChanged = usrChngPwdAtLogin,
                            PasswordNeverExpires = pwdNeverExpires,
                            Address = address,
                            Department = department,
                            Phone = phone,
                            Mobile = mobile,
                            Fax = fax,
                            Office = office
                        }, groupGuids.Split(';'));
                        // groupGuids is split the same way without dropping blanks, so an empty
                        // string is passed as one empty element.
                        return Json("OK");
                    }
                    catch (Gateway.Communication.SecurityException se)
                    {
                        LogError("AddUser(R)", se);
                        // Security errors report the ErrorType name rather than the exception
                        // message.
                        return Json("FAILED:" + se.ErrorType);
                    }
                    catch (Exception exp)
                    {
                        LogError("AddUser(R)", exp);
                        return Json("FAILED:" + exp.Message);
                    }
                }
                else
                {
                    // Returns the bare key name, while the mismatch case above returns localized
                    // text.
                    return Json("FAILED: " + "PasswordNotComplexEnough");
                }

            }
            catch (Exception ex)
            {
                // Catches failures outside the inner try. For example, a null emails field throws
                // at the Split, and the error is returned with "FAILED: ".
                LogError("AddUser()", ex);
                return Json("FAILED: " + ex.Message);
            }
        }

        /// <summary>
        /// Treats a parsed row as blank when each of these ten fields is null or whitespace, so
        /// empty CSV rows are skipped without a message. FirstName, LastName, Company and Mobile
        /// are not consulted.
        /// </summary>
        private bool EmptyUser(User user)
        {
            if (!string.IsNullOrWhiteSpace(user.DisplayName)) return false;
            if (!string.IsNullOrWhiteSpace(user.Username)) return false;
            if (!string.IsNullOrWhiteSpace(user.EmailAddress)) return false;
            if (!string.IsNullOrWhiteSpace(user.Description)) return false;
            if (!string.IsNullOrWhiteSpace(user.Address)) return false;
            if (!string.IsNullOrWhiteSpace(user.Department)) return false;
            if (!string.IsNullOrWhiteSpace(user.Phone)) return false;
            if (!string.IsNullOrWhiteSpace(user.Fax)) return false;
            if (!string.IsNullOrWhiteSpace(user.Office)) return false;
            if (!string.IsNullOrWhiteSpace(user.Password)) return false;
            return true;
        }

        /// <summary>
        /// Returns plain strings, not JSON: "success", a localized error message, or the row
        /// failures joined with &lt;br/&gt;.
        /// </summary>
        [HttpPost]
        [Authorize]
        public string ImportUsers(HttpPostedFileBase userImportFile)
        {
            try
            {
                HttpCookie cookie;
                try
                {
                    cookie = Request.Cookies[AntiForgeryConfig.CookieName];
                    // The token can come from the request header or, for a form upload, from the
                    // posted form field.
                    AntiForgery.Validate(cookie.Value, Request.Headers["__RequestVerificationToken"] ?? Request.Form["__RequestVerificationToken"]);
                }
                catch (Exception)
                {
                    return "Failed: XSS action registered";
                }

                // Supplies the localized text used in every row failure below.
                StringsProvider provider = new StringsProvider();
                provider.BeginInit();
                
                // Only the file name's extension decides whether the file is treated as CSV. Any
                // other name returns the invalid-CSV message.
                if (userImportFile.FileName.EndsWith(".csv", StringComparison.InvariantCultureIgnoreCase))
                {
                    StreamReader reader = new StreamReader(userImportFile.InputStream);
                    List<string> lrow = null;
                    string[] parents = null;
                    List<string> parentGuids = null;
                    string[] emails = null;
                    // All groups are fetched once and reused for every row's name-to-GUID lookup.
                    Group[] parentsArray = GrpMgmt.GetAllGroups();
                    string members = "";
                    string emailAddresses = "";
                    List<string> failedAt = new List<string>();
                    User createUser = null;
                    List<List<string>> lines = new List<List<string>>();
                    // The whole file is parsed into rows before any user is created.
                    using (CSVParser parser = new CSVParser(reader))
                    {
                        lines = parser.Parse();
                    }

                    //Skip the header
                    for (int i = 1; i < lines.Count; i++)
                    {
                        // Row 0 is the header, so i matches the 1-based number of the data row
                        // shown in failure messages. For example, the first data row reports [1].
                        lrow = lines[i];
                        // Reset for each row, so a row without group names passes null, not the
                        // previous row's GUIDs.
                        parentGuids = null;
                        // Columns: 0 first name, 1 last name, 2 display name, 3 username, 4
                        // primary email, 5 extra emails, 6 description, 7 group names, 8 address,
                        // 9 company, 10 department, 11 phone, 12 mobile, 13 fax, 14 office, 15
                        // password.
                        if (lrow != null && lrow.Count == 16) //16 (0 - 15 columns) is the expected format
                        {
                            // Imported users always get a non-expiring password that need not be
                            // changed at logon. These flags are not read from the file.
                            createUser = new User
                            {
                                FirstName = lrow[0].Trim(),
                                LastName = lrow[1].Trim(),
                                DisplayName = lrow[2].Trim(),
                                Username = lrow[3].Trim(),
                                EmailAddress = lrow[4].Trim(),
                                ProxyAddresses = new List<string>(),
                                Description = lrow[6].Trim(),
                                Address = lrow[8].Trim(),
                                Company = lrow[9].Trim(),
                                Department = lrow[10].Trim(),
                                Phone = lrow[11].Trim(),
                                Mobile = lrow[12].Trim(),
                                Fax = lrow[13].Trim(),
                                Office = lrow[14].Trim(),
                                Password = lrow[15].Trim(),
                                PasswordNeverExpires = true,
                                PasswordMustBeChanged = false
                            };
                            members = lrow[7].Trim();
                            emailAddresses = lrow[5].Trim();
                            // Blank rows produce neither a user nor a failure line.
                            if (!EmptyUser(createUser))
                            {
                                // Skips the first data row (i == 1) when its display name ends
                                // with '*'. The same marker on any later row is imported as
                                // normal.
                                if (!createUser.DisplayName.EndsWith("*") || i != 1)
                                {
                                    try
                                    {
                                        if (!string.IsNullOrWhiteSpace(members))
                                        {
                                            //Find the guids for this user
                                            parents = members.Split(';');//parent group is a semicolon list the group names for all parents
                                            // Each name is trimmed and matched case-insensitively
                                            // against group display names, and the first match
                                            // wins. Names with no match are dropped without a
                                            // message. For example, "Sales; admins" yields the
                                            // GUIDs of the groups shown as "Sales" and "Admins" if
                                            // both exist.
                                            parentGuids = new List<string>();
                                            for (int j = 0; j < parents.Length; j++)
                                            {
                                                for (int k = 0; k < parentsArray.Length; k++)
                                                {
                                                    if (parentsArray[k].DisplayName.Trim().Equals(parents[j].Trim(), StringComparison.InvariantCultureIgnoreCase))
                                                    {
                                                        parentGuids.Add(parentsArray[k].ObjectGuid);
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception exp)
                                    {
                                        // A lookup error is only logged. The row goes on, possibly
                                        // with a partial or null GUID list.
                                        LogError("Could not identify groups for user", exp);
                                    }

                                    try
                                    {
                                        // Cleared so that a row with no extra addresses does not
                                        // reuse the previous row's split.
                                        emails = null;
                                        if (!string.IsNullOrWhiteSpace(emailAddresses))
                                        {
                                            emails = emailAddresses.Split(';');

                                            //==========proxyAddresses
                                            //check all the addresses provided for formatting
                                            for (int j = 0; j < emails.Length; j++)
                                            {
                                                // Each non-blank extra address is validated on its
                                                // own. An invalid one adds a failure line, valid
                                                // ones still become proxy addresses, and the user
                                                // can still be created below, so one row may give
                                                // several lines.
                                                if (!string.IsNullOrWhiteSpace(emails[j]))
                                                {
                                                    if (!ValidationHelpers.EmailValid(emails[j]))
                                                    {
                                                        failedAt.Add(string.Format("{0} [{1}] - {2}",
                                                            provider.GetString("Import_FailedAtRow"), i.ToString(),
                                                            provider.GetString("Import_EmailInvalid")));
                                                    }
                                                    else
                                                    {
                                                        createUser.ProxyAddresses.Add(emails[j]);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception exp)
                                    {
                                        LogError("Could not set proxy address", exp);
                                    }
                                    try
                                    {
                                        // Checks run in order: display name present, username
                                        // present, username format, primary email. The first
                                        // failing check records one message, and the user is not
                                        // created.
                                        if (string.IsNullOrWhiteSpace(createUser.DisplayName))
                                        {
                                            failedAt.Add(string.Format("{0} [{1}] - {2}",
                                                provider.GetString("Import_FailedAtRow"), i.ToString(),
                                                provider.GetString("Import_DisplayNameMissing")));
                                        }
                                        else
                                        {
                                            if (string.IsNullOrWhiteSpace(createUser.Username))
                                            {
                                                failedAt.Add(string.Format("{0} [{1}] - {2}",
                                                    provider.GetString("Import_FailedAtRow"), i.ToString(),
                                                    provider.GetString("Import_UNameMissing")));
                                            }
                                            else
                                            {
                                                if (!ValidationHelpers.NameValid(createUser.Username))
                                                {
                                                    failedAt.Add(string.Format("{0} [{1}] - {2}",
                                                        provider.GetString("Import_FailedAtRow"), i.ToString(),
                                                        provider.GetString("Import_UNameInvalid")));
                                                }
                                                else
                                                {
                                                    // A blank primary email is allowed; only a non-blank
                                                    // one must be valid.
                                                    if (!string.IsNullOrWhiteSpace(createUser.EmailAddress) &&
                                                        !ValidationHelpers.EmailValid(createUser.EmailAddress))
                                                    {
                                                        failedAt.Add(string.Format("{0} [{1}] - {2}",
                                                           provider.GetString("Import_FailedAtRow"), i.ToString(),
                                                           provider.GetString("Import_EmailInvalid")));
                                                    }
                                                    else
                                                    {
                                                        // Passes null instead of an empty array when the row
                                                        // named no groups.
                                                        UsrMgmt.AddUser(createUser, parentGuids != null ? parentGuids.ToArray() : null);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Gateway.Communication.SecurityException se)
                                    {//Any failture because of password complexity can be wrapped here
                                        LogError(string.Format("Import user failed at LINE:{0}", i.ToString()), se);
                                        // Password rejections map to localized messages, and
                                        // password-history and common-password rejections share
                                        // one message.
                                        switch (se.ErrorType)
                                        {
                                            case Gateway.Communication.SecurityErrorType.PasswordNotComplexEnough:
                                                failedAt.Add(string.Format("{0} [{1}] - {2}",
                                                    provider.GetString("Import_FailedAtRow"), i.ToString(),
                                                    provider.GetString("Import_PasswordNotComplexEnough")));
                                                break;
                                            case Gateway.Communication.SecurityErrorType.PasswordInHistory:
                                            case Gateway.Communication.SecurityErrorType.CommonlyUsedPasswords:
                                                failedAt.Add(string.Format("{0} [{1}] - {2}",
                                                    provider.GetString("Import_FailedAtRow"), i.ToString(),
                                                    provider.GetString("Import_PasswordHistConflict")));
                                                break;
                                            default:
                                                // Other security errors show the enum name itself.
                                                failedAt.Add(string.Format("{0} [{1}] - {2}",
                                                    provider.GetString("Import_FailedAtRow"), i.ToString(),
                                                    se.ErrorType.ToString()));
                                                break;
                                        }
                                    }
                                    catch (Exception exp)
                                    {
                                        // Any other gateway or row error records its raw message,
                                        // and the loop moves on to the next row.
                                        LogError(string.Format("Import user failed at LINE:{0}", i.ToString()), exp);
                                        failedAt.Add(string.Format("{0} [{1}] - {2}",
                                            provider.GetString("Import_FailedAtRow"), i.ToString(), exp.Message));
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A row whose column count is not 16, or a null row, aborts the whole
                            // import with the format message. Failures collected so far are
                            // discarded, and users added from earlier rows stay added.
                            LogError("ImportUsers()", "Import group failed as the template has less than 16 expected columns.");
                            return provider.GetString("Import_InvalidFormat");
                        }
                    }
                    // The import counts as failed if any row produced a message, even when other
                    // rows were added.
                    if (failedAt.Count > 0)
                    {
                        return string.Join("<br/>", failedAt);
                    }
                    return "success";
                }
                else
                {
                    LogError("ImportUsers()", "File passed is not a valid CSV file");
                    return provider.GetString("Import_InvalidCSV");
                }
            }
            catch (Exception exp)
            {
                LogError("ImportUsers()", exp);
                // Returns the raw exception message, for example when no file was posted and
                // userImportFile is null.
                return exp.Message;
            }
        }

        /// <summary>
        /// Loads the existing user, overwrites its editable fields and saves it, then sets its
        /// group membership from groupGuids. The password is not changed here, and IsLocked is
        /// always set to false.
        /// </summary>
        [HttpPost]
        [Authorize]
        public ActionResult UpdateUser(string guid, string fname, string lname, string dname, string uname, string emails, string description,
                                    string address, string department, string phone, string mobile, string fax, string office,
                                    string company, string groupGuids, bool pwdNvrExpires, bool usrChngPwdAtLog)
        {
            try
            {
                HttpCookie cookie;
                try
                {
                    cookie = Request.Cookies[AntiForgeryConfig.CookieName];
                    AntiForgery.Validate(cookie.Value, Request.Headers["__RequestVerificationToken"]);
                }
                catch
                {
                    return Json("Failed: XSS action registered");
                }

                // Same split and first/rest rule as AddUser. All-blank input makes First throw,
                // which returns FAILED.
                string[] emailAddresses = emails.Split(';');
                User toUpdate = UsrMgmt.GetUser(guid);
                toUpdate.FirstName = fname;
                toUpdate.LastName = lname;
                toUpdate.DisplayName = dname;
                toUpdate.Username = uname;
                toUpdate.EmailAddress = emailAddresses.Where(e => !string.IsNullOrWhiteSpace(e)).First();
                toUpdate.ProxyAddresses = emailAddresses.Where(e => !string.IsNullOrWhiteSpace(e)).Skip(1).ToList();
                toUpdate.Description = description;
                toUpdate.IsLocked = false;
                toUpdate.PasswordNeverExpires = pwdNvrExpires;
                toUpdate.PasswordMustBeChanged = usrChngPwdAtLog;
                toUpdate.Company = company;
                toUpdate.Address = address;
                toUpdate.Department = department;
                toUpdate.Phone = phone;
                toUpdate.Mobile = mobile;
                toUpdate.Fax = fax;
                toUpdate.Office = office;

                // Attributes are saved before group membership. If the association call then
                // fails, the attribute update has already been applied, yet the caller sees
                // FAILED.
                UsrMgmt.UpdateUser(toUpdate);
                GrpMgmt.AssociateUserToGroups(toUpdate.ObjectGuid, groupGuids.Split(';'));
                return Json("OK");
            }
            catch (Exception exp)
            {
                LogError("UpdateUser()", exp);
                return Json("FAILED:" + exp.Message);
            }
        }

        [HttpPost]
        [Authorize]
        public ActionResult DeleteUser(string guid)
        {
            try
            {
                HttpCookie cookie;
                try
                {
                    cookie = Request.Cookies[AntiForgeryConfig.CookieName];
                    AntiForgery.Validate(cookie.Value, Request.Headers["__RequestVerificationToken"]);
                }
                catch (Exception)
                {
                    return Json("Failed: XSS action registered");
                }

                // Refuses to delete the only remaining member of an admin group. Because of the
                // break, only the first group flagged IsLANDETROAdmin among the user's groups is
                // checked.
                Group[] groups = GrpMgmt.GetAllGroupsForUser(guid);
                for (int i = 0; i < groups.Length; i++)
                {
                    if (groups[i].IsLANDETROAdmin)
                    {
                        // The user is a member of this group, so a count of 1 means the user is
                        // its sole member. For example, a group list of length 1 returns the
                        // localized error.
                        if (UsrMgmt.GetAllUsersForGroup(groups[i].ObjectGuid).Length == 1)
                        {
                            return Json("FAILED: " + LocalizableModel.Localize("UsersIndex_CannotDelLastAdmin"));
                        }
                        break;
                    }
                }
                UsrMgmt.DeleteUser(guid);
                return Json("OK");
            }
            catch (Exception exp)
            {
                LogError("DeleteUser()", exp);
                return Json("FAILED:" + exp.Message);
            }
        }

        [Authorize]
        [HttpPost]
        public ActionResult UnlockUser(string guid)
        {
            try
            {
                HttpCookie cookie;
                try
                {
                    cookie = Request.Cookies[AntiForgeryConfig.CookieName];
                    AntiForgery.Validate(cookie.Value, Request.Headers["__RequestVerificationToken"]);
                }
                catch (Exception)
                {
                    return Json("Failed: XSS action registered");
                }

                // Logged before the gateway call, so the attempt is recorded even if unlocking
                // fails.
                LogInfo(string.Format("Unlocking user[{0}]", guid));
                UsrMgmt.UnlockAccount(guid);
                return Json("OK");
            }
            catch (Exception ex)
            {
                LogError("UnlockUser()", ex);
                return Json("FAILED:" + ex.Message);
            }
        }

        #endregion 
    }
}
