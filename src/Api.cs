/*
 * Builds versioned API URLs and sends three kinds of request with a bearer token and device
 * headers. One is an export download whose result goes to the caller's completed handler. The
 * other two are asynchronous uploads of a local file, either for import or as a diagnostic report.
 * Exceptions that WebClient raises while starting a request go to the callback, and later outcomes
 * arrive through the completion events.
 */
using System.Collections.Generic;
using System.Net;

namespace Desktop
{
    class Api
    {
        private static string UrlForApiCall(string apiCall, string secretPath = null, 
            Dictionary<string, string> extraArgs = null)
        {
            // The secret becomes an s query parameter before the extra arguments are added. For
            // example, docx/abc with secret k gives docx/abc?s=k, which AddQueryString then
            // extends with extraArgs.
            var apiCallSecret = secretPath == null ? apiCall : string.Format("{0}?s={1}", apiCall, secretPath);
            return Host.ApiBaseUrl + "/2/" + Strings.AddQueryString(apiCallSecret, extraArgs);
        }

        private static void AddAuthorizationAndDeviceHeaders(WebClient client, string authToken)
        {
            client.Headers.Add("Authorization", string.Format("Bearer {0}", authToken));
            client.Headers.Add("User-Agent", Build.GetMiscUserAgent());
            client.Headers.Add("X-Quip-Device-Version", DeviceVersion.Instance().GetDeviceVersion());
        }

        public static void ConvertToFileType(string authToken, string filetype, string documentId, 
            string secretPath, Dictionary<string, string> extraArgs, 
            DownloadDataCompletedEventHandler completedCallback, System.Action<bool, string> callback)
        {
            try
            {
                using (var webClient = new WebClient())
                {
                    // The tex file type maps to the latex endpoint; any other type is used
                    // unchanged as the path segment.
                    var type = filetype == "tex" ? "latex" : filetype;
                    var url = UrlForApiCall(type + "/" + documentId, secretPath, extraArgs);
                    AddAuthorizationAndDeviceHeaders(webClient, authToken);
                    // Success and asynchronous errors reach completedCallback. The callback only
                    // hears, with false and a message, about WebException or NotSupportedException
                    // thrown while starting the request.
                    webClient.DownloadDataCompleted += completedCallback;
                    webClient.DownloadDataAsync(new System.Uri(url));
                }
            }
            catch (WebException e)
            {
                callback(false, "File export downloading " + documentId + " failed: " + e.Message);
            }
            catch (System.NotSupportedException e)
            {
                callback(false, "File export downloading " + documentId + " failed: " + e.Message);
            }
        }

        public static void ImportFile(string authToken, string filePath, string folderId, System.Action<byte[], string> callback)
        {
            // Each rejected input reports through the callback with null data and returns without
            // sending a request.
            if (string.IsNullOrEmpty(filePath))
            {
                callback(null, "Empty file path.");
                return;
            }
            System.Uri uri;
            try
            {
                uri = new System.Uri(filePath);
            }
            catch (System.UriFormatException)
            {
                callback(null, "Invalid file name: " + filePath);
                return;
            }
            // Only the file scheme passes, so an http or https URL is rejected before any upload.
            if (!uri.Scheme.Equals(System.Uri.UriSchemeFile))
            {
                callback(null, "Cannot import non-local file: " + filePath);
                return;
            }
            try
            {
                using (var webClient = new WebClient())
                {
                    // folder_id and source are always sent, as empty strings when no folder is
                    // given.
                    var args = new Dictionary<string, string>
                    {
                        { "folder_id", string.IsNullOrEmpty(folderId) ? "" : folderId },
                        { "source", "" },
                        { "api", "2" }
                    };
                    var url = UrlForApiCall("upload-new-document", null, args);
                    AddAuthorizationAndDeviceHeaders(webClient, authToken);

                    webClient.UploadFileCompleted += (sender, e) =>
                    {
                        // Cancellation and errors both produce one fixed message. Otherwise the
                        // server's response bytes go to the callback with a null error.
                        if (e.Cancelled || (e.Error != null))
                        {
                            callback(null, "Failure uploading to Quip");
                            return;
                        }
                        callback(e.Result, null);
                    };
                    webClient.UploadFileAsync(new System.Uri(url), "POST", filePath);
                }
            }
            catch (WebException e)
            {
                callback(null, e.Message);
            }
            catch (System.NotSupportedException e)
            {
                callback(null, e.Message);
            }
        }
        
        public static void UploadDiagnostic(string authToken, string filePath, System.Action<string> callback)
        {
            // An empty path throws here instead of reporting through the callback as ImportFile
            // does.
            Check.True(!string.IsNullOrEmpty(filePath));
            try
            {
                using (var webClient = new WebClient())
                {
                    var args = new Dictionary<string, string>
                    {
                        { "api", "2" }
                    };
                    var url = UrlForApiCall("win-diagnostic", null, args);
                    AddAuthorizationAndDeviceHeaders(webClient, authToken);

                    // The callback gets null on success and a message on failure or cancellation.
                    webClient.UploadFileCompleted += (sender, e) =>
                    {
                        if (e.Cancelled || (e.Error != null))
                        {
                            callback("Failure uploading to Quip");
                            return;
                        }
                        callback(null);
                    };
                    webClient.UploadFileAsync(new System.Uri(url), "POST", filePath);
                }
            }
            catch (WebException e)
            {
                callback(e.Message);
            }
            catch (System.NotSupportedException e)
            {
                callback(e.Message);
            }
        }
    }
}
