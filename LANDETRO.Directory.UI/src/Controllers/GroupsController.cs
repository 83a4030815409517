/*
 * Serves the directory's group administration screens. It renders the group view, returns group
 * lists as JSON, and creates, updates, deletes, links and bulk-imports groups. Each operation is
 * handed to a lazily created groups manager, plus a users manager for membership lookups. Every
 * POST action first validates the anti-forgery cookie against the request verification token and
 * returns a failure string if that check throws. The data actions catch their own errors, log them
 * through LogError and return the message as text instead of throwing, so client script must
 * inspect the returned string to tell success from failure.
 */
using LANDETRO.Directory.UI;
using LANDETRO.Directory.UI.Models;
using LANDETRO.Directory.UI.Models.Resources;
using LANDETRO.Directory.UI.Localization;
using LANDETRO.Directory.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Helpers;
using System.Web.Mvc;

namespace LANDETRO.Directory.UI.Controllers
{
    /// <summary>
    /// Controller for group pages and group AJAX calls; each request gets its own instance, so the
    /// cached managers below live only for one request.
    /// </summary>
    public class GroupsController : BaseController
    {
        private const string CAT = "GroupsController";
        #region :: Private Members ::
        /// <summary>
        /// Manager to the groups, this manager will be used to maintain group operations.
        /// </summary>
        private Gateway.GroupsManagement _grpmgmt;
        /// <summary>
        /// Manager to the users, used to get items.
        /// </summary>
        private Gateway.UsersManagement _usrmgmt;

        /// <summary>
        /// Creates the users manager on first access and reuses it for later calls in the same
        /// controller instance. A constructor failure is logged under "UsrMgmt(GET)" and rethrown,
        /// so the calling action's own catch builds the failure response.
        /// </summary>
        private Gateway.UsersManagement UsrMgmt
        {
            get
            {
                try
                {
                    if(_usrmgmt == null)
                        _usrmgmt = new Gateway.UsersManagement();

                    return _usrmgmt;
                }
                catch(Exception ex)
                {
                    this.LogError("UsrMgmt(GET)", ex);
                    throw;
                }
            }
        }
        /// <summary>
        /// Manager to groups.
        /// </summary>
        private Gateway.GroupsManagement GrpMgmt
        {
            // Same lazy pattern as UsrMgmt: built once on first use, logged and rethrown if
            // construction fails.
            get
            {
                try
                {
                    if (_grpmgmt == null)
                        _grpmgmt = new Gateway.GroupsManagement();

                    return _grpmgmt;
                }
                catch (Exception ex)
                {
                    this.LogError("GrpMgmt(GET)", ex);
                    throw;
                }
            }
        }

        #endregion

        #region :: Actions ::

        /// <summary>
        /// Returns the groups view.
        /// </summary>
        /// <returns>The groups view.</returns>
        [Authorize]
        public ActionResult Index()
        {
            try
            {                
                // Rendered as a partial view, so no layout is applied; the model is an empty
                // GroupsIndex.
                return PartialView("Index", new GroupsIndex() {  });
            }
            catch (Exception ex)
            {
                this.LogError("Index()", ex);

                // The exception text reaches the Error view through ViewBag.ErrorDetails.
                ViewBag.ErrorDetails = ex.Message;
                return View("Error");
            }
        }

        /// <summary>
        /// Returns the groups view.
        /// </summary>
        /// <returns>The groups view.</returns>
        [Authorize]
        public ActionResult Groups()
        {
            try
            {
                // Renders exactly the same partial and model as Index; the two actions differ only
                // in the label used when logging an error.
                return PartialView("Index", new GroupsIndex() {  });
            }
            catch (Exception ex)
            {
                this.LogError("Groups()", ex);

                ViewBag.ErrorDetails = ex.Message;
                return View("Error");
            }
        }

        /// <summary>
        /// Gets all groups and return results in json array
        /// </summary>
        /// <returns>Json array of groups.</returns>
        [Authorize]
        [OutputCache(NoStore = true, Duration = 0)]
        public ActionResult GetJSONAllGroups()
        {
            try
            {
                Group[] groups = null;

                groups = GrpMgmt.GetAllGroups();

                // AllowGet is required because MVC's JsonResult rejects GET requests by default,
                // and this action is reachable by GET.
                JsonResult jsonRes = Json(groups, JsonRequestBehavior.AllowGet);
                // Lifts the serializer's default length limit so a large group list serializes
                // instead of throwing.
                jsonRes.MaxJsonLength = int.MaxValue;
                return jsonRes;
            }
            catch (Exception ex)
            {
                this.LogError("GetJSONAllGroups()", ex);
                // Failure is returned as a JSON string prefixed "Failed:", while the POST actions
                // below use "FAILED:", so a client matching the prefix must allow for both
                // spellings.
                return Json("Failed:" + ex.Message);
            }
        }

        /// <summary>
        /// Gets all groups and checks to see if they are part of the specified group
        /// </summary>
        /// <param name="groupGuid">The group to check association with for all groups.</param>
        /// <returns>Json array of groups.</returns>
        [Authorize]
        [OutputCache(NoStore = true, Duration = 0)]
        public ActionResult GetJSONAllGroupsWithAssociationInfo(string groupGuid)
        {
            try
            {
                Group[] groups = null;
                LANDETROEntry[] groupMembers = null;
                int groupCount = 0;
                int memberCounter;

                // Loads every group, then the entries that are members of groupGuid; these entries
                // can be users or groups, which is why EntryType is checked below.
                groups = GrpMgmt.GetAllGroups();
                groupMembers = UsrMgmt.GetAllItemsInGroup(groupGuid);
                

                // A group is flagged when it is a Group-type member of groupGuid, or when it is
                // groupGuid itself. Example: groupGuid A with members [user U, group B] flags A
                // and B but not C. The inner loop stops at the first match.
                for (groupCount = 0; groupCount < groups.Length; groupCount++)
                {
                    for(memberCounter = 0; memberCounter < groupMembers.Length; memberCounter++)
                    {
                        if((groupMembers[memberCounter].EntryType == LANDETROEntryType.Group && groups[groupCount].ObjectGuid == groupMembers[memberCounter].ObjectGuid) || groups[groupCount].ObjectGuid == groupGuid)
                        {
                            groups[groupCount].AssociatedToGroup = true;
                            break;
                        }
                    }
                    // The inner loop never runs when groupGuid has no members, so the group itself
                    // is flagged here as well. This keeps it marked even with an empty member
                    // list.
                    if (groups[groupCount].ObjectGuid == groupGuid)
                        groups[groupCount].AssociatedToGroup = true;
                }


                // The same array, now carrying AssociatedToGroup flags, is serialized with no
                // length limit.
                JsonResult jsonRes = Json(groups, JsonRequestBehavior.AllowGet);
                jsonRes.MaxJsonLength = int.MaxValue;
                return jsonRes;
            }
            catch (Exception ex)
            {
                this.LogError("GetJSONAllGroupsWithAssociationInfo()", ex);
                return Json("Failed:" + ex.Message);
            }
        }

        /// <summary>
        /// Imports groups from a csv file.
        /// </summary>
        /// <param name="grpsImportFile">CSV file.</param>
        /// <returns>Failed exception message, or success.</returns>
        [HttpPost]
        [Authorize]
        public string ImportGroups(HttpPostedFileBase grpsImportFile)
        {
            try
            {
                try
                {
                    // The token is read from the request header or, failing that, from the form
                    // field, because the file arrives as a multipart form post.
                    HttpCookie AntiForgeryCookie = Request.Cookies[AntiForgeryConfig.CookieName];
                    AntiForgery.Validate(AntiForgeryCookie.Value, Request.Headers["__RequestVerificationToken"] ?? Request.Form["__RequestVerificationToken"]);
                }
                catch (Exception ex)
                {
                    // A missing cookie throws when its Value is read and lands here, treated the
                    // same as a token mismatch; the import stops before the file is read.
                    this.LogError("ImportGroups()", "XSS cookie not matched", ex);
                    return "FAILED: XSS action registered";
                }

                // Localized message strings for every problem and error text below; BeginInit runs
                // before any GetString call.
                StringsProvider strMgr = new StringsProvider();
                strMgr.BeginInit();
                // Only the file name's extension is checked, ignoring case, so "groups.CSV" is
                // accepted.
                if (grpsImportFile.FileName.EndsWith(".csv", StringComparison.InvariantCultureIgnoreCase))
                {
                    StreamReader strmReader = new StreamReader(grpsImportFile.InputStream);
                    List<string> grpsPropertiesLine = null;
                    String[] groupNames = null;
                    String[] proxyAddresses = null;
                    List<String> groupsToAdd = null;
                    // Starts with the existing groups and grows as rows are imported. A later row
                    // can then name a group created by an earlier row as a member.
                    List<Group> knownGroups = GrpMgmt.GetAllGroups().ToList();
                    String groupMembersToAdd = "";
                    String proxies = "";
                    List<String> problems = new List<string>();
                    Group tmpGroup = null;

                    List<List<string>> csvResult = new List<List<string>>();
                    // The parser turns the whole stream into rows of fields and is disposed once
                    // parsing ends.
                    using (CSVParser parser = new CSVParser(strmReader))
                    {
                        csvResult = parser.Parse();
                    }

                    // Row 0 is the header and is skipped. lineCount is the row index shown in
                    // problem messages, so the first data row is reported as 1.
                    for (int lineCount = 1; lineCount < csvResult.Count; lineCount++)
                    {
                        grpsPropertiesLine = csvResult[lineCount];
                        // Cleared for each row so a row without members does not inherit the
                        // previous row's member list.
                        groupsToAdd = null;
                        // Expected columns: 0 display name, 1 name, 2 email, 3 semicolon-separated
                        // proxy addresses, 4 description, 5 semicolon-separated member group
                        // display names. A row with fewer than six fields ends the whole import
                        // with the invalid-format message. Problems gathered so far are not
                        // returned, and groups already added stay created.
                        if (grpsPropertiesLine != null && grpsPropertiesLine.Count >= 6)
                        {

                            tmpGroup = new Group()
                            {
                                DisplayName = grpsPropertiesLine[0].Trim(),
                                Name = grpsPropertiesLine[1].Trim(),
                                EmailAddress = grpsPropertiesLine[2].Trim(),
                                ProxyAddresses = new List<string>(),
                                Description = grpsPropertiesLine[4].Trim()
                            };

                            groupMembersToAdd = grpsPropertiesLine[5].Trim();
                            proxies = grpsPropertiesLine[3].Trim();

                            // A row whose display name, name, email and description are all blank
                            // is skipped silently; proxies or members alone do not count as
                            // content.
                            if (!string.IsNullOrWhiteSpace(tmpGroup.DisplayName) || !string.IsNullOrWhiteSpace(tmpGroup.Name) || !string.IsNullOrWhiteSpace(tmpGroup.EmailAddress) || !string.IsNullOrWhiteSpace(tmpGroup.Description))
                            {
                                // A first data row whose display name ends with "*" is skipped
                                // without recording a problem.
                                if (!(tmpGroup.DisplayName.EndsWith("*") && lineCount == 1))
                                {

                                    #region :: Getting members and checking that they exist ::
                                    try
                                    {
                                        if (!String.IsNullOrWhiteSpace(groupMembersToAdd))
                                        {
                                            // Each name is trimmed and compared, ignoring case,
                                            // with the trimmed display names of known groups, and
                                            // the first match's guid is taken. Example: "Sales;
                                            // hr" yields the guids of Sales and HR. A name with no
                                            // match is dropped without a problem entry.
                                            groupNames = groupMembersToAdd.Split(';');

                                            groupsToAdd = new List<string>();

                                            for (int subCount = 0; subCount < groupNames.Length; subCount++)
                                            {
                                                for (int checkCount = 0; checkCount < knownGroups.Count; checkCount++)
                                                {
                                                    if (knownGroups[checkCount].DisplayName.Trim().Equals(groupNames[subCount].Trim(), StringComparison.InvariantCultureIgnoreCase))
                                                    {
                                                        groupsToAdd.Add(knownGroups[checkCount].ObjectGuid);
                                                        break;
                                                    }
                                                }
                                            }
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure while resolving members is only logged; the
                                        // row continues with whatever guids were collected.
                                        this.LogError("Could not identify groups for user", ex);
                                    }
                                    #endregion

                                    #region :: Adding proxy addresses ::
                                    try
                                    {
                                        // Reset per row so addresses from a previous row never
                                        // carry over.
                                        proxyAddresses = null;
                                        if (!string.IsNullOrWhiteSpace(proxies))
                                        {
                                            proxyAddresses = proxies.Split(';');
                                            for (int proxyCounter = 0; proxyCounter < proxyAddresses.Length; proxyCounter++)
                                            {
                                                if (!string.IsNullOrWhiteSpace(proxyAddresses[proxyCounter]))
                                                {
                                                    if (!ValidationHelpers.EmailValid(proxyAddresses[proxyCounter]))
                                                    {
                                                        problems.Add(String.Format("{0} [{1}] - {2}",strMgr.GetString("Import_FailedAtRow") , lineCount.ToString(), strMgr.GetString("Import_EmailInvalid")));
                                                        continue;
                                                    }
                                                    tmpGroup.ProxyAddresses.Add(proxyAddresses[proxyCounter]);
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        this.LogError("Could not set proxy address", ex);
                                    }
                                    #endregion

                                    try
                                    {
                                        // Required-field checks run in order: display name
                                        // present, name present, name valid, then email valid only
                                        // when an email is given. The first failure records one
                                        // problem, and continue moves to the next row without
                                        // creating the group.
                                        if (String.IsNullOrWhiteSpace(tmpGroup.DisplayName))
                                        {
                                            problems.Add((String.Format("{0} [{1}] - {2}",strMgr.GetString("Import_FailedAtRow") , lineCount.ToString(), strMgr.GetString("Import_DisplayNameMissing"))));
                                            continue;
                                        }

                                        if (String.IsNullOrWhiteSpace(tmpGroup.Name))
                                        {
                                            problems.Add(String.Format("{0} [{1}] - {2}",strMgr.GetString("Import_FailedAtRow") , lineCount.ToString(), strMgr.GetString("Import_NameMissing")));
                                            continue;
                                        }
                                        if (!ValidationHelpers.NameValid(tmpGroup.Name))
                                        {
                                            problems.Add(String.Format("{0} [{1}] - {2}",strMgr.GetString("Import_FailedAtRow") , lineCount.ToString(), strMgr.GetString("Import_NameInvalid")));
                                            continue;
                                        }

                                        if (!string.IsNullOrWhiteSpace(tmpGroup.EmailAddress) && !ValidationHelpers.EmailValid(tmpGroup.EmailAddress))
                                        {
                                            problems.Add(String.Format("{0} [{1}] - {2}", strMgr.GetString("Import_FailedAtRow") , lineCount.ToString(), strMgr.GetString("Import_EmailInvalid")));
                                            continue;
                                        }

                                        // Member guids go along as an array, or as null when the
                                        // members column was blank.
                                        string newGuid = GrpMgmt.AddGroup(tmpGroup, groupsToAdd != null ? groupsToAdd.ToArray() : null);
                                        // The group is appended to knownGroups whether or not a
                                        // guid comes back, so later rows can match it by display
                                        // name. ObjectGuid is set only when the manager returns
                                        // one.
                                        if (!string.IsNullOrWhiteSpace(newGuid))
                                        {
                                            tmpGroup.ObjectGuid = newGuid;
                                            knownGroups.Add(tmpGroup);
                                        }
                                        else
                                        {
                                            knownGroups.Add(tmpGroup);
                                        }
                                    }
                                    catch (Gateway.Communication.SecurityException ex)
                                    {
                                        // Security failures report their ErrorType in the problem
                                        // list; other exceptions below report their message.
                                        this.LogError(string.Format("Import user failed at LINE:{0}", lineCount.ToString()), ex);
                                        problems.Add(String.Format("{0} [{1}] - {2}", strMgr.GetString("Import_FailedAtRow"), lineCount.ToString(), ex.ErrorType.ToString()));
                                    }
                                    catch (Exception ex)
                                    {
                                        this.LogError(string.Format("Import group failed AT LINE:{0}", lineCount.ToString()), ex);
                                        problems.Add(String.Format("{0} [{1}] - {2}", strMgr.GetString("Import_FailedAtRow"), lineCount.ToString(), ex.Message));
                                    }

                                }
                            }
                        }
                        else
                        {
                            this.LogError("ImportGroups()", "Import group failed as the template has less than 6 expected columns.");
                            return strMgr.GetString("Import_InvalidFormat");
                        }
                    }

                    // Each problem is HTML-encoded before being joined with "<br/>", so the result
                    // can be inserted as markup. Example: two problems give "p1<br/>p2". Rows that
                    // succeeded remain imported even when problems are returned.
                    if (problems.Count > 0)
                    {
                        return string.Join("<br/>", problems.Select(p => HttpUtility.HtmlEncode(p)));
                    }
                
                    // "success" is returned only when no row produced a problem.
                    return "success";
                }
                else
                {
                    this.LogError("ImportGroups()", "File passed is not a valid CSV file");
                    return strMgr.GetString("Import_InvalidCSV");
                }
            }
            catch (Exception ex)
            {
                this.LogError("ImportGroups()", ex);
                // Any other failure, including a parse error, returns the raw exception message as
                // plain text.
                return ex.Message;
            }
        }

        /// <summary>
        /// Adds a group.
        /// </summary>
        /// <param name="desc">The description.</param>
        /// <param name="dname">Display name.</param>
        /// <param name="emails">List of emails.</param>
        /// <param name="name">The name.</param>
        /// <param name="groupGuids">The group guids.</param>
        /// <returns>OK or exception.</returns>
        [Authorize]
        [HttpPost]
        public ActionResult AddGroup(string desc, string dname, string emails, string name, string groupGuids)
        {
            try
            {
                HttpCookie AntiForgeryCookie;
                try
                {
                    AntiForgeryCookie = Request.Cookies[AntiForgeryConfig.CookieName];
                    // Unlike ImportGroups, the token is read only from the request header.
                    AntiForgery.Validate(AntiForgeryCookie.Value, Request.Headers["__RequestVerificationToken"]);
                }
                catch(Exception)
                {
                    // The validation failure is returned without being logged.
                    return Json("FAILED: XSS action registered");
                }

                string[] createdEmails = null;
                Group group = new Group()
                {
                    Description = desc,
                    DisplayName = dname,
                    Name = name
                };

                if (!string.IsNullOrWhiteSpace(emails))
                {
                    // The list is split on ';' and blank entries are ignored. The first remaining
                    // address becomes the primary email and the rest become proxy addresses.
                    // Example: "a@x; ;b@x;c@x" gives primary a@x and proxies [b@x, c@x].
                    createdEmails = emails.Split(';');
                    group.EmailAddress = createdEmails.Where(e => !string.IsNullOrWhiteSpace(e)).First();
                    group.ProxyAddresses = createdEmails.Where(e => !string.IsNullOrWhiteSpace(e)).Skip(1).ToList();
                }

                // groupGuids is a semicolon-separated list of group guids passed to the manager
                // along with the new group.
                GrpMgmt.AddGroup(group, groupGuids.Split(';'));

                return Json("OK");
            }
            catch (Exception ex)
            {
                this.LogError("AddGroup()", ex);
                return Json("FAILED:" + ex.Message);
            }
        }

        /// <summary>
        /// Updates the group members and group associations.
        /// </summary>
        /// <param name="groupGuid"></param>
        /// <param name="groupMemberGuids"></param>
        /// <param name="userMemberGuids"></param>
        /// <returns>OK or Exception</returns>
        [Authorize]
        [HttpPost]
        public ActionResult UpdateGroupAssignments(string groupGuid, string groupMemberGuids, string userMemberGuids)
        {
            try
            {
                try
                {
                    HttpCookie AntiForgeryCookie = Request.Cookies[AntiForgeryConfig.CookieName];
                    AntiForgery.Validate(AntiForgeryCookie.Value, Request.Headers["__RequestVerificationToken"]);
                }
                catch (Exception ex)
                {
                    this.LogError("UpdateGroupAssignments()", "XSS cookie not matched", ex);
                    return Json("FAILED: XSS action registered");
                }                

                // Group members and user members arrive as separate semicolon-separated guid
                // lists. Each non-blank list is passed to AddItemsToGroup in its own call, group
                // list first.
                if (!string.IsNullOrWhiteSpace(groupMemberGuids))
                {
                    GrpMgmt.AddItemsToGroup(groupGuid, groupMemberGuids.Split(';'));
                }

                if (!string.IsNullOrWhiteSpace(userMemberGuids))
                {
                    GrpMgmt.AddItemsToGroup(groupGuid, userMemberGuids.Split(';'));
                }
            }
            catch (Exception ex)
            {
                this.LogError("UpdateGroupAssignments()", ex);
                return Json("FAILED:" + ex.Message);
            }
            // Reached only when validation and both additions finish without an exception.
            return Json("OK");
        }

        /// <summary>
        /// Updates the group properties and group associations.
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="desc"></param>
        /// <param name="dname"></param>
        /// <param name="emails"></param>
        /// <param name="name"></param>
        /// <param name="groupGuids"></param>
        /// <returns>OK or failed</returns>
        [Authorize]
        [HttpPost]
        public ActionResult UpdateGroup(string guid, string desc, string dname, string emails, string name, string groupGuids)
        {
            try
            {
                HttpCookie AntiForgeryCookie;
                try
                {
                    AntiForgeryCookie = Request.Cookies[AntiForgeryConfig.CookieName];
                    AntiForgery.Validate(AntiForgeryCookie.Value, Request.Headers["__RequestVerificationToken"]);
                }
                catch (Exception ex)
                {
                    this.LogError("UpdateGroup()", "XSS cookie not matched", ex);
                    return Json("FAILED: XSS action registered");
                }

                // The stored group is loaded first so properties not set here keep their current
                // values.
                Group group = GrpMgmt.GetGroup(guid);

                string[] createdEmails = null;
                group.Description = desc;
                group.DisplayName = dname;
                group.Name = name;

                // A blank emails value leaves the existing email and proxy addresses unchanged.
                // Otherwise the first non-blank address becomes the primary email and the rest
                // replace the proxies.
                if (!string.IsNullOrWhiteSpace(emails))
                {
                    createdEmails = emails.Split(';');
                    group.EmailAddress = createdEmails.Where(e => !string.IsNullOrWhiteSpace(e)).First();
                    group.ProxyAddresses = createdEmails.Where(e => !string.IsNullOrWhiteSpace(e)).Skip(1).ToList();
                }

                // Properties are saved before the group associations are sent. If the association
                // call throws, the property change has already been stored while the response says
                // FAILED.
                GrpMgmt.UpdateGroup(group);
                GrpMgmt.AssociateGroupToGroups(guid, groupGuids.Split(';'));

                return Json("OK");
            }
            catch (Exception ex)
            {
                this.LogError("UpdateGroup()", ex);
                return Json("FAILED:" + ex.Message);
            }
        }

        /// <summary>
        /// Deletes a group.
        /// </summary>
        /// <param name="guid"></param>
        /// <returns>OK or Failed</returns>
        [Authorize]
        [HttpPost]
        public ActionResult DeleteGroup(string guid)
        {
            try
            {
                try
                {
                    HttpCookie AntiForgeryCookie = Request.Cookies[AntiForgeryConfig.CookieName];
                    AntiForgery.Validate(AntiForgeryCookie.Value, Request.Headers["__RequestVerificationToken"]);
                }
                catch (Exception ex)
                {
                    this.LogError("DeleteGroup()", "XSS cookie not matched", ex);
                    return Json("FAILED: XSS action registered");
                }

                // The guid is passed to the manager as received.
                GrpMgmt.DeleteGroup(guid);

                return Json("OK");
            }
            catch (Exception ex)
            {
                this.LogError("DeleteGroup()", ex);
                return Json("FAILED:" + ex.Message);
            }
        }

        /// <summary>
        /// Removes a member from a group.
        /// </summary>
        /// <param name="groupGuid">The group guid.</param>
        /// <param name="memberGuid">The member guid.</param>
        /// <returns>OK if properly disconnected</returns>
        [Authorize]
        [HttpPost]
        public ActionResult RemoveMemberFromGroup(string groupGuid, string memberGuid)
        {
            try
            {
                try
                {
                    HttpCookie AntiForgeryCookie = Request.Cookies[AntiForgeryConfig.CookieName];
                    AntiForgery.Validate(AntiForgeryCookie.Value, Request.Headers["__RequestVerificationToken"]);
                }
                catch (Exception ex)
                {
                    this.LogError("RemoveMemberFromGroup()", "XSS cookie not matched", ex);
                    return Json("FAILED: XSS action registered");
                }

                // The manager takes the member guid first and the group guid second, the reverse
                // of this action's parameter order.
                GrpMgmt.RemoveItemFromGroup(memberGuid, groupGuid);

                return Json("OK");
            }
            catch (Exception ex)
            {
                this.LogError("RemoveMemberFromGroup()", ex);
                return Json("FAILED:" + ex.Message);
            }
        }

        #endregion
    }
}
