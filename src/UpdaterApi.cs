using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Updater
{
    static class UpdaterApi
    {
        public static async Task<(bool success, string message)> ValidateCredentials(string agencyId, string userinitials, string password)
        {
            var computer = await Dns.GetHostEntryAsync("");
            var computerName = !string.IsNullOrWhiteSpace(computer.HostName) ? computer.HostName : "<no host>";

            var user = WindowsIdentity.GetCurrent().Name;
            if (string.IsNullOrWhiteSpace(user))
                user = "<no user>";

            var asciiUser = Encoding.ASCII.GetString(Encoding.UTF8.GetBytes(user));

            var valid = false;
            var message = "";

            using (var request = new HttpRequestMessage(HttpMethod.Get, Config.Instance.AuthenticateUrl))
            {
                var authString = userinitials + "@" + agencyId + ":" + password;
                var authString64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(authString));
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authString64);
                request.Headers.Add("CID", "YOUR_CLIENT_ID");
                request.Headers.Add("cmsVersion", "0.0.0.0");

                request.Headers.Add("HostName", computerName);
                request.Headers.Add("username", asciiUser);
                request.Headers.Add("silent", "true");
                request.Headers.Add("source", "installer");

                using (var client = new HttpClient())
                {
                    using (var response = await client.SendAsync(request))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            if (response.Content != null && response.Content.Headers.ContentType.MediaType == "application/json")
                            {
                                var content = await response.Content.ReadAsStreamAsync();
                                using (var reader = new StreamReader(content))
                                {
                                    var responseBody = await reader.ReadToEndAsync();
                                    AuthResponse authResponse = new JavaScriptSerializer().Deserialize<AuthResponse>(responseBody);

                                    if (authResponse != null && authResponse.IsFatalStatus())        // Else either success or message required to proceed with installation
                                        return (false, authResponse.LoginResponseMessage());

                                    if (authResponse != null && authResponse.version?.url != null)
                                    {
                                        Config.Instance.UpdateUrl = authResponse.version.url;
                                        valid = true;
                                        
                                        if (!string.IsNullOrWhiteSpace(authResponse.token))
                                        {
                                            using (var requestLogout = new HttpRequestMessage(HttpMethod.Get, Config.Instance.LogoutUrl))
                                            {
                                                requestLogout.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authResponse.token);
                                                requestLogout.Headers.Add("CID", "YOUR_CLIENT_ID");
                                                requestLogout.Headers.Add("cmsVersion", "0.0.0.0");
                                                requestLogout.Headers.Add("HostName", computerName);
                                                requestLogout.Headers.Add("username", asciiUser);

                                                using (await client.SendAsync(requestLogout)) { }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                Trace.WriteLine("HTTP Response was invalid and cannot be deserialised.");
                            }
                        }
                        else
                        {
                            if (response.StatusCode == HttpStatusCode.Unauthorized)
                                message = "Invalid credentials!";
                            else
                                message = $"Unable to validate credentials\r\n{response.ReasonPhrase} ({(int) response.StatusCode})";
                        }
                    }
                }
            }

            return (valid, message);
        }
    }
}
