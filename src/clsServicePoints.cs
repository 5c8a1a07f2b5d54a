/*
 * Wraps the synchronous HTTP calls a Windows Forms add-in makes to a REST server and to a license
 * server, and shares them through one lazily created instance. testConnectionFast and
 * testConnection probe the server's defaultconfig endpoint. testConnection then gets a token with
 * Basic credentials and logs it straight out again. refreshCache calls the admin service with a
 * stored authorization value. checkLicense reads an encrypted license-server URL from the ini file
 * and calls IssueLicenseCheckToServer, which also saves the expiration date. If there is no saved
 * URL or the call fails, checkLicense resolves a fresh URL with GetLicenseServerUrl, retries, and
 * saves that URL encrypted. All requests block the calling thread, and failures are reported
 * through the log and MessageBox dialogs.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WinHttp;
using log4net;
using System.Windows.Forms;
using System.Net;

namespace IoTLoad
{
    /// <summary>
    /// Sealed, with only a private constructor, so the single instance exposed by Instance is the
    /// only one that can exist.
    /// </summary>
    public sealed class clsServicePoints
    {
        /// <summary>
        /// Assigned once in the constructor and named after the runtime type, so every method logs
        /// under this class's logger.
        /// </summary>
        private ILog logger;

        // Singleton Pattern, thread-safe implementation
        private static readonly Lazy<clsServicePoints> _instance = new Lazy<clsServicePoints>(() => new clsServicePoints(), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        /// <summary>
        /// Only the Lazy factory above calls this, so the logger lookup runs once per process.
        /// </summary>
        private clsServicePoints() { logger = LogManager.GetLogger(this.GetType()); }
        /// <summary>
        /// ExecutionAndPublication makes the factory run exactly once even when several threads
        /// read Instance at the same moment, and later reads return the same object.
        /// </summary>
        public static clsServicePoints Instance { get { return _instance.Value; } }
        // End of Singleton pattern
    
        public bool testConnectionFast(string server, string port, string userName, string password, bool sslEnabled)
        {
            // Starts false, so both a thrown exception and any status other than 200 give false.
            bool testConnectionRet = false;
            string URL;
            WinHttpRequest objHTTP = null;

            try
            {
                objHTTP = new WinHttpRequest();

                // The flag only chooses the scheme; server and port are joined as given, with no
                // check or trimming.
                if (sslEnabled == true)
                {
                    URL = "https://" + server + ":" + port + "/jderest/defaultconfig";
                } else {
                    URL = "http://" + server + ":" + port + "/jderest/defaultconfig";
                }

                // The false argument makes the request synchronous, so Send below blocks until a
                // reply arrives or a timeout fires.
                objHTTP.Open("GET", URL, false);
                objHTTP.SetRequestHeader("Content-type", clsUtility.contentType);
                objHTTP.SetRequestHeader("Accept", clsUtility.contentType);
                // Sets the resolve, connect, send and receive timeouts to 2000 ms each, so an
                // unreachable host fails fast instead of waiting on WinHttp's longer defaults.
                objHTTP.SetTimeouts(2000, 2000, 2000, 2000);

                objHTTP.Send();
                logger.Info("testConnectionFast objHTTP.Status - " + objHTTP.Status);
                // Only an exact 200 counts as reachable; the body is not read.
                if (objHTTP.Status == 200)
                    testConnectionRet = true;
            }
            catch (Exception Ex)
            {
                // Failures such as name resolution errors or timeouts end up here and are only
                // logged, with no dialog, unlike testConnection.
                testConnectionRet = false;
                logger.Error("testConnectionFast - " + Ex.Message);
            }
            finally
            {
                objHTTP = null;
            }
            return testConnectionRet;
        }

        /// <summary>
        /// The three ref outputs are filled only when defaultconfig answers 200, and otherwise keep
        /// the caller's values. The credentials are checked by getting a token and then releasing
        /// it at once, so no session stays open.
        /// </summary>
        public bool testConnection(string server, string port, string userName, string password, bool sslEnabled, [Optional, DefaultParameterValue("")] ref string aisVersion, [Optional, DefaultParameterValue("")] ref string defaultEnvironment, [Optional, DefaultParameterValue("")] ref string defaultRole)
        {
            bool testConnectionRet = false;
            string URL;
            WinHttpRequest objHTTP = null;

            try
            {
                objHTTP = new WinHttpRequest();

                if (sslEnabled == true)
                {
                    URL = "https://" + server + ":" + port + "/jderest/defaultconfig";
                } else {
                    URL = "http://" + server + ":" + port + "/jderest/defaultconfig";
                }

                objHTTP.Open("GET", URL, false);
                objHTTP.SetRequestHeader("Content-type", clsUtility.contentType);
                objHTTP.SetRequestHeader("Accept", clsUtility.contentType);

                // No timeouts are set on this request, so WinHttp's defaults apply and this can
                // block far longer than testConnectionFast.
                objHTTP.Send();
                if (objHTTP.Status == 200)
                {
                    // If a key is missing, the indexer returns null and ToString throws; the outer
                    // catch then shows that exception's message.
                    JObject defaultConfig = JObject.Parse(objHTTP.ResponseText);
                    // When the value starts with the 13-character prefix checked below, Mid takes
                    // everything from position 14 and Trim removes the separating space. For a
                    // 21-character value, the last 8 characters are taken and then trimmed to 7.
                    aisVersion = defaultConfig["aisVersion"].ToString();

                    // AIS Version comes as "EnterpriseOne 9.2.X.X"
                    if (Strings.Left(aisVersion, 13) == "EnterpriseOne")
                        aisVersion = Strings.Trim(Strings.Mid(aisVersion, 14, Strings.Len(aisVersion) - 13));

                    defaultEnvironment = defaultConfig["defaultEnvironment"].ToString();
                    defaultRole = defaultConfig["defaultRole"].ToString();

                    string TokenURL;
                    if (sslEnabled)
                        TokenURL = "https://" + server + ":" + port + "/jderest/tokenrequest";
                    else
                        TokenURL = "http://" + server + ":" + port + "/jderest/tokenrequest";

                    string TokenCancelURL = TokenURL + "/logout";

                    // Basic auth value: the UTF-8 bytes of "user:password" in Base64; for example,
                    // "a:b" gives "YTpi".
                    byte[] bArray = System.Text.Encoding.UTF8.GetBytes(userName + ":" + password);
                    string encodedCredentials = Convert.ToBase64String(bArray);

                    // The same request object is opened again for the token POST, and its headers
                    // are set again for this request.
                    objHTTP.Open("POST", TokenURL, false);
                    objHTTP.SetRequestHeader("Content-type", "application/json");
                    objHTTP.SetRequestHeader("Accept", "application/json");
                    objHTTP.SetRequestHeader("Authorization", "Basic " + encodedCredentials);
                    // The body is empty; the credentials travel only in the Authorization header.
                    objHTTP.Send("");

                    if (objHTTP.Status == 200)
                    {
                        JObject tokenResponse = JObject.Parse(objHTTP.ResponseText);
                        // The token is read from userInfo.token; if either level is missing, the
                        // lookup throws and the method returns false through the catch.
                        string tokenKey = tokenResponse["userInfo"]["token"].ToString();
                        logger.Debug("testConnection - Token received.");

                        // Send the cancel token request
                        objHTTP.Open("POST", TokenCancelURL, false);
                        objHTTP.SetRequestHeader("Content-type", "application/json");
                        objHTTP.SetRequestHeader("Accept", "application/json");
                        // Sends a JSON body of the form {"token": "..."} to the logout URL. Its
                        // status is not checked, so success here means a token was issued, not
                        // that logout worked.
                        objHTTP.Send(JsonConvert.SerializeObject(new { token = tokenKey }));
                        logger.Debug("testConnection - Token released.");
                        testConnectionRet = true;
                    }
                    else {
                        // A failed token request logs the status and body, then shows the server's
                        // "message" field. A non-JSON body makes Parse throw, and the catch shows
                        // that error instead.
                        logger.Info("testConnection - Token Request - objHTTP.Status: " + objHTTP.Status);
                        logger.Info("testConnection - Token Request - objHTTP.ResponseText: " + objHTTP.ResponseText);
                        MessageBox.Show(JObject.Parse(objHTTP.ResponseText)["message"].ToString());
                    }
                }
                else
                    MessageBox.Show("Server is not reachable.");
            }
            catch (Exception Ex)
            {
                testConnectionRet = false;
                logger.Error("testConnection - " + Ex.Message);
                // Every failure on this path also shows the raw exception message to the user.
                MessageBox.Show(Ex.Message);
            }
            finally
            {
                // Only drops the local reference; the COM request object is not released
                // explicitly here.
                objHTTP = null;
            }
            return testConnectionRet;
        }

        /// <summary>
        /// Reads authorization, ssl, address and port from the profile and never assigns server
        /// itself. Returns true only when the admin service answers 200.
        /// </summary>
        public bool refreshCache(ref ServerProfile server)
        {
            string URL;
            WinHttpRequest objHTTP = null;
            bool refreshCacheRet = false;

            try
            {
                // VB string comparison treats null the same as "", so a null or empty
                // authorization skips the request, logs an error and returns false with no dialog.
                if (Operators.CompareString(server.authorization, "", false) != 0)
                {
                    objHTTP = new WinHttpRequest();

                    if (server.ssl == true)
                    {
                        URL = "https://" + server.address + ":" + server.port + "/jderest/adminservice";
                    }
                    else {
                        URL = "http://" + server.address + ":" + server.port + "/jderest/adminservice";                       
                    }

                    objHTTP.Open("GET", URL, false);
                    objHTTP.SetRequestHeader("Accept", clsUtility.contentType);
                    // The stored authorization is sent as an already encoded Basic credential
                    // value; unlike testConnection, nothing is encoded here.
                    objHTTP.SetRequestHeader("Authorization", "Basic " + server.authorization);
                    objHTTP.Send();

                    logger.Debug("refreshCache - Sent Request, HTTP Status: " + objHTTP.Status);
                    // The full response body is written to the debug log before the status is
                    // checked.
                    logger.Debug("refreshCache - Sent Request, HTTP Response: " + objHTTP.ResponseText);
                
                    // message is  {"message": "Server cache succecssfully refreshed."}
                    if (objHTTP.Status == 200)
                    {
                        JObject response = JObject.Parse(objHTTP.ResponseText);
                        refreshCacheRet = true;
                        // On success, the server's own "message" text is what the user sees.
                        MessageBox.Show(response["message"].ToString());
                    } else {
                        refreshCacheRet = false;
                        // Error bodies must also be JSON with a "message" field; otherwise Parse
                        // or the lookup throws, and the catch shows the generic dialog.
                        JObject response = JObject.Parse(objHTTP.ResponseText);
                        logger.Error("refreshCache - Recieved HTTP status: " + objHTTP.Status);
                        logger.Error("refreshCache - Recieved HTTP status: " + response["message"].ToString());
                        MessageBox.Show("Refresh cache service is not available. Server Response: " + response["message"].ToString(), clsUtility.dialogTitle);
                    }
                } else {
                    logger.Error("refreshCache - Authorization key was blank. Can't connect to server.");
                }
            }
            catch (Exception Ex)
            {
                logger.Error("refreshCache - " + Ex.Message);
                MessageBox.Show("Error encountered while refreshing cache, please check logs for more details.", clsUtility.dialogTitle);
            }
            finally
            {
                objHTTP = null;
            }
            return refreshCacheRet;
        }

        /// <summary>
        /// Returns true only when the license server reports Status "Valid". Any exception on any
        /// path reaches the outer catch and is rethrown as one generic exception, so callers must
        /// catch it. action, username and the row counts are passed through unchanged.
        /// </summary>
        public bool checkLicense(string action, string username, long newRows = 0, long retriedRows = 0)
        {
            bool checkLicenseReturn = false;
            string strLicenseUrl;
            try
            {
               
                // The ini value is stored encrypted, and the empty default means no URL has been
                // saved yet.
                strLicenseUrl = clsIniFile.GetIniValue("AddIn Settings", "License Server", "");
                // Check if cached URL exist
                if (Operators.CompareString(strLicenseUrl, "", false) != 0)
                {
                    Simple3Des tripDes = new IoTLoad.Simple3Des(clsUtility.LicenseServerUrlPwd);
                    // Decryption sits outside the inner try, so a value that fails to decrypt goes
                    // straight to the outer catch without the redirect fallback.
                    strLicenseUrl = tripDes.DecryptData(strLicenseUrl);
                    
                    try
                    {
                        // Any exception from the saved URL, including the non-200 exception
                        // IssueLicenseCheckToServer throws, triggers the fallback below.
                        checkLicenseReturn = IssueLicenseCheckToServer(strLicenseUrl, action, username, newRows, retriedRows);
                        return checkLicenseReturn;
                    }
                    catch (Exception exception1)
                    {
                        ProjectData.SetProjectError(exception1);
                        Exception Ex = exception1;
                        logger.Error("checkLicense - Error while checking license with saved URL. - " + Ex.Message);
                        // Connection error, try getting new URL from the license redirect address
                        logger.Info("checkLicense - Will try getting URL based on http://license.vendor.example/");
                        // Returns null if the redirect lookup failed; that case throws below.
                        strLicenseUrl = this.GetLicenseServerUrl();
                        if (strLicenseUrl != null)
                        {                            
                            // Try the check again and save URL to ini file
                            try
                            {
                                logger.Info("checkLicense - License Server URL is " + strLicenseUrl);
                                // The retry's result becomes the return value; a failure here is
                                // rethrown with a fixed message, and the new URL is not saved.
                                checkLicenseReturn = IssueLicenseCheckToServer(strLicenseUrl, action, username, newRows, retriedRows);
                            }
                            catch (Exception exception2)
                            {
                                ProjectData.SetProjectError(exception2);
                                Exception ex2 = exception2;
                                logger.Error("checkLicense - Unexpected error while checking license with redirected URL. - " + ex2.Message);
                                Exception exception3 = new Exception("Failed to get proper response from License Server with redirected URL.");
                                throw exception3;
                            }

                            try
                            {
                                // The new URL is saved whenever the retried check did not throw,
                                // even if it returned false because the status was not "Valid".
                                Simple3Des tripDes3 = new IoTLoad.Simple3Des(clsUtility.LicenseServerUrlPwd);
                                string strEncryptedLicenseUrl = tripDes3.EncryptData(strLicenseUrl);
                                clsIniFile.SetIniValue("AddIn Settings", "License Server", strEncryptedLicenseUrl);
                            }
                            catch (Exception exception3)
                            {
                                ProjectData.SetProjectError(exception3);
                                Exception ex3 = exception3;
                                logger.Error("checkLicense - Unexpected error while saving fresh URL to settings.ini file - " + ex3.Message);
                                Exception exception4 = new Exception("Failed to save License Server URL to setting.ini file.");
                                throw exception4;
                            }
                        }
                        else {
                            // A null from GetLicenseServerUrl means the redirect request itself
                            // failed and was already logged there.
                            Exception ex4 = new Exception("URL for license server is blank.");
                            throw ex4;
                        }
                        ProjectData.ClearProjectError();
                    }

                    // Reached only after a successful fallback; the saved-URL success path returns
                    // earlier.
                    return checkLicenseReturn;
                }
                else {
                    // Construct target URL from the license redirect address
                    logger.Info("checkLicense - No saved URL for License Server. Will try getting URL based on http://license.vendor.example/");
                    // With no saved URL, this follows the same steps as the fallback above:
                    // resolve, check, then save encrypted.
                    strLicenseUrl = GetLicenseServerUrl();

                    if (strLicenseUrl != null) {
                        // Try the check again and save URL to ini file
                        try
                        {
                            logger.Info("checkLicense - License Server URL is " + strLicenseUrl);
                            checkLicenseReturn = IssueLicenseCheckToServer(strLicenseUrl, action, username, newRows, retriedRows);
                        }
                        catch (Exception exception5)
                        {
                            ProjectData.SetProjectError(exception5);
                            Exception ex5 = exception5;
                            logger.Error("checkLicense - Unexpected error while checking license with redirected URL. - " + ex5.Message);
                            Exception exception6 = new Exception("Failed to get proper response from License Server with redirected URL.");
                            throw exception6;
                        }

                        try
                        {
                            Simple3Des tripDes2 = new IoTLoad.Simple3Des(clsUtility.LicenseServerUrlPwd);
                            string strEncryptedLicenseUrl2 = tripDes2.EncryptData(strLicenseUrl);
                            clsIniFile.SetIniValue("AddIn Settings", "License Server", strEncryptedLicenseUrl2);
                        }
                        catch (Exception exception7)
                        {
                            ProjectData.SetProjectError(exception7);
                            Exception ex6 = exception7;
                            logger.Error("checkLicense - Unexpected error while saving fresh URL to settings.ini file - " + ex6.Message);
                            Exception exception8 = new Exception("Failed to save License Server URL to setting.ini file.");
                            throw exception8;
                        }
                    } else {
                        // Raised when the redirect lookup returned null, so no license check was
                        // attempted.
                        Exception ex7 = new Exception("URL for license server is blank.");
                        throw ex7;
                    }
                }
                return checkLicenseReturn;
            } catch (Exception exception1) {
                ProjectData.SetProjectError(exception1);
                Exception Ex = exception1;
                logger.Error("checkLicense - Caught an unexpected error while sending request to license server. - " + Ex.Message);
                // Replaces every inner exception, including the specific ones thrown above, so the
                // detailed reason survives only in the log.
                throw new Exception("License check failed, please contact JDExcelerator Support.");
            }
        }

        /// <summary>
        /// Sends a HEAD request to a fixed redirect address and returns the final URI after
        /// HttpWebRequest's automatic redirects. Returns null on any failure, including error
        /// statuses, because GetResponse throws for those.
        /// </summary>
        private string GetLicenseServerUrl()
        {
            HttpWebResponse webResponse = null;
            string tempURI = null;
            // Get URL from the license redirect address
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create("http://license.vendor.example/");
                webRequest.Method = "HEAD";
                webResponse = (HttpWebResponse)webRequest.GetResponse();
                logger.Info("GetLicenseServerUrl - WebReponse.StatusCode - " + Conversions.ToString((int)webResponse.StatusCode));
                // IssueLicenseCheckToServer appends "license?" directly to this value, so the
                // resolved path must end with a slash to form the intended endpoint.
                tempURI = webResponse.ResponseUri.AbsoluteUri;
            }
            catch (Exception exception1)
            {
                ProjectData.SetProjectError(exception1);
                Exception Ex = exception1;
                logger.Error("GetLicenseServerUrl - Error while getting redirected URL - " + Ex.Message);
                // The error is logged and cleared, and the null return tells the caller that the
                // lookup failed.
                ProjectData.ClearProjectError();
            }
            finally {
                if (webResponse != null){
                    // Closing the response frees its connection whether or not reading ResponseUri
                    // succeeded.
                    webResponse.Close();
                    webResponse.Dispose();
                }
            }
            return tempURI;
        }
        /// <summary>
        /// Does not catch anything itself: transport errors and non-200 statuses both reach
        /// checkLicense as exceptions, which drives its fallback logic.
        /// </summary>
        private bool IssueLicenseCheckToServer(string url, string action, string username, long newRows, long retriedRows)
        {
            bool retValue = false;
            WinHttpRequest objHTTP = null;
            string URL = string.Empty;
            string queryParams;

            // The search and email values come from ini keys named in clsUtility; if they are
            // unset, they are sent as empty strings.
            string strSearch = clsIniFile.GetIniValue("AddIn Settings", clsUtility.keyValidLicense, "");         
            string strEmail = clsIniFile.GetIniValue("AddIn Settings", clsUtility.keyValidEMail, "");
            
            // Encrypted version of username to send to license server to prevent sensitive info to be passed via URL
            Simple3Des tripDes = new IoTLoad.Simple3Des(clsUtility.UserKey);
            // Uses clsUtility.UserKey, a different key from the one that protects the saved URL.
            string encryptedUsername = tripDes.EncryptData(username);

            // Construct query string
            queryParams = "search=" + strSearch + "&email=" + strEmail + "&type=" + action + "&user=" + encryptedUsername + "&newRows=" + newRows + "&retriedRows=" + retriedRows;
                                                
            // Construct target URL
            URL = url + "license?" + queryParams;

            // Only the base URL plus "license" is logged, so the query string with the encrypted
            // user never appears in the log. With newRows 5 and retriedRows 0, the query ends with
            // "&newRows=5&retriedRows=0".
            logger.Info("IssueLicenseCheckToServer - Sending request: " + url + "license");

            // Issue request to license server
            objHTTP = new WinHttpRequest();
            objHTTP.Open("GET", URL, false);
            objHTTP.SetRequestHeader("Content-type", clsUtility.contentType);
            objHTTP.SetRequestHeader("Accept", clsUtility.contentType);
            // No timeouts are set, so a slow license server blocks the caller for WinHttp's
            // default periods.
            objHTTP.Send();
            
            // The body is logged before the status is checked, so error replies are recorded too.
            logger.Debug("IssueLicenseCheckToServer - Response: " + objHTTP.ResponseText);

            // Check the reponse
            if (objHTTP.Status == 200) {
                // Field names contain spaces, so they are looked up with those exact keys; a
                // missing field makes ToString throw out of this method.
                JObject obj = JObject.Parse(objHTTP.ResponseText);      
                // sample response {"Expiration Date": "11/05/2016", "Status": "Valid", "License": "<license>"}
                
                // Parse out fields from server response
                logger.Debug("IssueLicenseCheckToServer - Parsed out Expiration Date: " + obj["Expiration Date"].ToString());
                logger.Debug("IssueLicenseCheckToServer - Parsed out Status: " + obj["Status"].ToString());
                logger.Debug("IssueLicenseCheckToServer - Parsed out License: " + obj["License"].ToString());
                
                // The expiration is stored both in the static clsUtility field and in the ini file
                // on every 200 reply, whatever the status turns out to be.
                clsUtility.expiration = obj["Expiration Date"].ToString();
                logger.Debug("IssueLicenseCheckToServer - Begin Setting Expiration Date in ini file.");
                clsIniFile.SetIniValue("AddIn Settings", clsUtility.keyExpiration, clsUtility.expiration);
                logger.Debug("IssueLicenseCheckToServer - End Setting Expiration Date in settings.ini file.");

                // Validate license with Status field
                if ((string)obj["Status"] == "Valid") {
                    // Only the exact, case-sensitive text "Valid" gives true; any other status
                    // leaves false.
                    retValue = true;
                }

            } else {
                // if license server didn't return 200 response, throw exception
                logger.Error("IssueLicenseCheckToServer - Failed to get successful response from license server. HTTP Status: " + Conversions.ToString(objHTTP.Status) + " " + objHTTP.StatusText);
                Exception exception1 = new Exception("IssueLicenseCheckToServer - Failed to get successful response from license server. HTTP Status: " + Conversions.ToString(objHTTP.Status) + " " + objHTTP.StatusText);
                // Throwing here, rather than returning false, is what makes checkLicense treat the
                // saved URL as unusable and try the redirect.
                throw exception1;
            }
            objHTTP = null;    
            return retValue;
        }
    }
}
