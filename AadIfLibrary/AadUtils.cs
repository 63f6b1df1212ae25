/*
 * Gets an app-only Microsoft Graph token using a client secret, then sends a GET to a Graph
 * address and passes the JSON reply to GroupResults. The constructor resets the two static group
 * lists and starts this work without awaiting it, so it may return before the reply arrives.
 * Failures to build the client or get a token are recorded in _LastError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static System.Net.Mime.MediaTypeNames;

namespace AadIfLibrary
{
    public class AadUtils
    {
        /// <summary>
        /// Holds a short label or exception text after a token or client-building failure.
        /// </summary>
        public string _LastError;
        /// <summary>
        /// Static fields, shared by every instance: the constructor sets both to null and
        /// GroupResults replaces them with empty lists, so null means no reply has been handled
        /// since the last construction.
        /// </summary>
        public static List<AadSecurityGroup> l_aadSecurityGroups_assigned;
        public static List<AadSecurityGroup> l_aadSecurityGroups_notAssigned;
        /// <summary>
        /// The ".default" scope requests the application permissions already granted to the app, as
        /// the client-credentials flow requires.
        /// </summary>
        static string[] scopes4 = new[] { "https://graph.microsoft.com/.default" };


        public AadUtils(string tenant, string serviceUri, string clientID, string clientsecret, int DebugLevel)
        {
            l_aadSecurityGroups_assigned = null;
            l_aadSecurityGroups_notAssigned = null;
            DaemonGetTokenAndMakeGroupsRequest(tenant, clientID, clientsecret, scopes4, "https://graph.microsoft.com/v1.0/Group.Read.All", GroupResults);

        }


        /// <summary>
        /// Being async void, callers cannot await this method or observe its completion; results
        /// arrive only through the callback.
        /// </summary>
        private async void DaemonGetTokenAndMakeGroupsRequest(string tenant, string clientID, string clientsecret, string[] scopes, string RequestURI, Action<JObject> GetsResults)
        {

            AuthenticationResult result = null;

            try
            {
                IConfidentialClientApplication cca = ConfidentialClientApplicationBuilder.Create(clientID).WithClientSecret(clientsecret).WithAuthority(new Uri("https://login.microsoftonline.com/" + tenant)).Build();

                try
                {
                    result = await cca.AcquireTokenForClient(scopes).ExecuteAsync();
                }
                catch (MsalUiRequiredException ex)
                {
                    _LastError = "Permissions";
                    Console.WriteLine(_LastError + " " + ex.Message);
                }
                catch (MsalServiceException ex) when (ex.Message.Contains("AADSTS70011"))
                {
                    _LastError = "Invalid Scope";
                }


            }
            catch (System.Exception ex)
            {
                _LastError = ex.Message;
            }




            // result stays null when any catch ran, so no request is sent.
            if (result != null && result.AccessToken != null)
            {
                var protectedApiCallHelper = new ProtectedApiCallHelper(new HttpClient());
                await protectedApiCallHelper.CallWebApiAndProcessResultASync(RequestURI, result.AccessToken, GetsResults);
            }
        }
        private static void GroupResults(JObject jResult)
        {
            l_aadSecurityGroups_assigned = new List<AadSecurityGroup>();
            l_aadSecurityGroups_notAssigned = new List<AadSecurityGroup>();

            // Skips metadata properties whose names start with "@", such as "@odata.context".
            foreach (JProperty jProperty in jResult.Properties().Where(p => !p.Name.StartsWith("@")))
            {
                Console.WriteLine(string.Format("{0} = {1}", jProperty.Name, jProperty.Value));
            }
        }
    }
}
