/*
 * Loads Azure AD groups from Microsoft Graph with an app-only token and keeps those whose
 * description is exactly "AppSecurityGroup", along with their members' user principal names. The
 * constructor calls the static RefreshSecurityGroups, which blocks on RefreshTaskAsync. That gets
 * a token through MSAL, calls Graph through ProtectedApiCallHelper, and passes GroupResults as the
 * callback that appends to the static staging list t_aadSecurityGroups. The staging list is then
 * assigned to _aadSecurityGroups. All fields are static, so every instance shares the same data.
 * Failures go to the console and _LastError instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Threading.Tasks;

using Microsoft.Identity.Client;

using Newtonsoft.Json.Linq;

namespace AadIfLibrary
{
    public class AadSecurityGroups
    {
        /// <summary>
        /// Static, so every AadSecurityGroups instance returns this same list through
        /// aadSecurityGroups.
        /// </summary>
        private static List<AadSecurityGroup> _aadSecurityGroups = new List<AadSecurityGroup>();
        static string[] scopes = new[] { "https://graph.microsoft.com/.default" };
        /// <summary>
        /// $expand=members makes Graph put each group's members inside the group object, which is
        /// where GroupResults reads userPrincipalName.
        /// </summary>
        static string requestURI = "https://graph.microsoft.com/beta/groups/?$expand=members";
        /// <summary>
        /// Holds the last failure: "Permissions", "Invalid Scope", or an exception message.
        /// </summary>
        static string _LastError = "";
        /// <summary>
        /// Filled one group at a time by GroupResults while a refresh runs.
        /// </summary>
        static List<AadSecurityGroup> t_aadSecurityGroups = new List<AadSecurityGroup>();
        static AuthenticationResult result = null;


        public List<AadSecurityGroup> aadSecurityGroups { get { return _aadSecurityGroups; } }


        /// <summary>
        /// Loads groups synchronously, so construction waits for the token request and the Graph
        /// call.
        /// </summary>
        public AadSecurityGroups(string tenant, string clientID, string clientsecret, int EventLogLevel)
        {
            RefreshSecurityGroups(tenant, clientID, clientsecret, EventLogLevel);
        }

        public static void RefreshSecurityGroups(string tenant, string clientID, string clientsecret, int EventLogLevel)
        {
            t_aadSecurityGroups.Clear();
            // Blocks the calling thread until the async chain finishes.
            RefreshTaskAsync(tenant, clientID, clientsecret, EventLogLevel).GetAwaiter().GetResult();
            _aadSecurityGroups = t_aadSecurityGroups;
        }

        static async Task RefreshTaskAsync(string tenant, string clientID, string clientsecret, int EventLogLevel)
        {
            t_aadSecurityGroups.Clear();

            try
            {
                // The empty catch below swallows anything that escapes, so a refresh does not
                // throw from here.
                await DaemonGetTokenAndMakeGroupsRequest(tenant, clientID, clientsecret, scopes, requestURI, GroupResults);
            }
            catch
            {
            }
        }

        static async Task DaemonGetTokenAndMakeGroupsRequest(string tenant, string clientID, string clientsecret, string[] scopes, string RequestURI, Action<JObject> GetsResults)
        {
            // Cleared first so that if acquisition fails, the null check further down skips the
            // Graph call instead of reusing an earlier token.
            result = null;

            try
            {
                IConfidentialClientApplication cca = ConfidentialClientApplicationBuilder.Create(clientID).WithClientSecret(clientsecret).WithAuthority(new Uri("https://login.microsoftonline.com/" + tenant)).Build();

                try
                {
                    // Client-credentials flow; the ".default" scope asks for the application
                    // permissions already granted to this client.
                    result = await cca.AcquireTokenForClient(scopes).ExecuteAsync();
                }
                catch (MsalUiRequiredException ex)
                {
                    _LastError = "Permissions";
                    Console.WriteLine(_LastError);
                    Console.WriteLine(ex.Message);
                }
                catch (MsalServiceException ex) when (ex.Message.Contains("AADSTS70011"))
                {
                    // Only service errors whose message contains AADSTS70011 are caught here.
                    // Other MSAL service errors go to the outer catch.
                    _LastError = "Invalid Scope";
                    Console.WriteLine(_LastError);
                    Console.WriteLine(ex.Message);
                }


            }
            catch (System.Exception ex)
            {
                // Catches builder failures and any token error not matched by the inner catches.
                _LastError = ex.Message;
                Console.WriteLine(_LastError);
            }




            // With no token, no request is made and the staging list stays empty.
            if (result != null && result.AccessToken != null)
            {
                ProtectedApiCallHelper protectedApiCallHelper = new ProtectedApiCallHelper(new HttpClient());

                try
                {
                    Console.WriteLine("Request Groups as " + RequestURI + " ...");
                    // GetsResults, which is GroupResults here, is handed to the helper along with
                    // the bearer token.
                    await protectedApiCallHelper.CallWebApiAndProcessResultASync(RequestURI, result.AccessToken, GetsResults);
                    Console.WriteLine("...back");
                }
                catch (System.Exception ex)
                {
                    _LastError = ex.Message;
                    Console.WriteLine(_LastError);
                }

            }
        }
        private static void GroupResults(JObject jResult)
        {
            Console.WriteLine("Got Results");

            foreach (JProperty jProperty in jResult.Properties().Where(p => !p.Name.StartsWith("@")))
            {
                if (jProperty.Name.Equals("value"))
                {
                    string AadGroupName = null;
                    string AadGroupId = null;
                    // Nothing in this method changes these, so every group is built with both
                    // flags false.
                    bool MatchesUser = false;
                    bool MatchesMachine = false;
                    bool isAadGroup = false;

                    List<string> Aad_UPNs = new List<string>();
                    foreach (JToken jToken in jProperty.Value.Children())
                    {
                        // Tokens with no child values are skipped.
                        if (jToken.HasValues)
                        {
                            Aad_UPNs = new List<string>();
                            isAadGroup = false;
                            string s = jToken["description"].ToString();

                            if (s != null)
                            {
                                // Exact, case-sensitive match, so "appsecuritygroup" is not kept.
                                if (s.Equals("AppSecurityGroup"))
                                {
                                    isAadGroup = true;
                                    AadGroupName = jToken["displayName"].ToString();
                                    AadGroupId = jToken["id"].ToString();
                                    try
                                    {
                                        // Each member's properties are checked, and only
                                        // userPrincipalName is collected. Members without it add
                                        // nothing. An exception inside this loop is swallowed, so
                                        // the group keeps the UPNs gathered before the error.
                                        foreach (JToken jChild in jToken["members"].Children())
                                        {
                                            foreach (JToken jt in jChild.Children())
                                            {
                                                JProperty rchild = (JProperty)jt;
                                                if (rchild.Name.Equals("userPrincipalName"))
                                                {
                                                    string s1 = rchild.Value.ToString();
                                                    Aad_UPNs.Add(s1);
                                                }
                                            }
                                        }
                                    }
                                    catch { }
                                }
                            }
                            // For example, a matching group with two user members is stored with
                            // two UPNs, while a group with any other description is dropped.
                            if (isAadGroup)
                            {
                                Console.WriteLine("\tFound Group: " + AadGroupName + " (" + AadGroupId + ")");
                                foreach (string upn in Aad_UPNs) { Console.WriteLine("\t\twith Member: " + upn); }
                                AadSecurityGroup sngroup = new AadSecurityGroup(AadGroupName, AadGroupId, Aad_UPNs, MatchesUser, MatchesMachine);
                                t_aadSecurityGroups.Add(sngroup);
                            }
                        }
                    }
                }
            }
        }
    }
}
