/*
 * Sends HTTP GET and POST requests, writes each response body to a file, and, when a request
 * fails, asks the user for server or proxy credentials through the Windows credential dialog and
 * tries again. Both Authenticate overloads repeat a request until a 200 response arrives. A 401
 * replaces the Basic entry for the scheme and authority in Credentials, a 407 sets the proxy's
 * credentials, and a secure-channel failure retries once with TLS 1.2. The constructor hooks a
 * process-wide certificate validation callback. While an authenticate loop runs, that callback
 * asks the user through SecurityAlert about chain and policy errors and caches the hashes of
 * accepted certificates. The static parent window handle and the _cryptUi flag are set at the
 * start of each loop and read by the prompts and the callback.
 */
using TeltaTro.MelsaNex.micm.Properties;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TeltaTro.MelsaNex.micm
{
    public class CredentialManager : ICredentialManager
    {
        /// <summary>
        /// Chunk size used when SendWebRequest copies the response stream into the output file.
        /// </summary>
        private const int _readBufferSize = 256;
        /// <summary>
        /// Number of characters PostData reads from the post file per step before UTF-8 encoding
        /// and writing them.
        /// </summary>
        private const int _writeBufferSize = 256;
        /// <summary>
        /// Capacity of the user name StringBuilder, also passed to CredUIPromptForCredentials as
        /// its maximum character count.
        /// </summary>
        private const int _maxUserName = 100;
        /// <summary>
        /// Capacity of the password StringBuilder, also passed to the prompt as its maximum
        /// character count.
        /// </summary>
        private const int _maxPassword = 100;
        private const int _maxDomain = 100;
        /// <summary>
        /// Owner window for the credential prompt. It is static because GetCredentials is static,
        /// and each Authenticate call sets it before its loop starts.
        /// </summary>
        private static IntPtr _parentWindow = IntPtr.Zero;
        /// <summary>
        /// Hashes of certificates the user has accepted, shared by every instance for the life of
        /// the process. A hash found here is accepted without any prompt.
        /// </summary>
        private static readonly ArrayList _certificateCache = new ArrayList();
        /// <summary>
        /// True only while an Authenticate loop runs, and reset in its finally. At any other time
        /// ValidateRemoteCertificate rejects every certificate whose hash is not already cached.
        /// </summary>
        private bool _cryptUi = false;

        [Flags]
        protected enum CREDUIWIN_FLAGS
        {
            GENERIC = 0x00000001,
            CHECKBOX = 0x00000002,
            AUTHPACKAGE_ONLY = 0x00000010,
            IN_CRED_ONLY = 0x00000020,
            ENUMERATE_ADMINS = 0x00000100,
            ENUMERATE_CURRENT_USER = 0x00000200,
            SECURE_PROMPT = 0x00001000,
            PACK_32_WOW = 0x10000000
        }

        /// <summary>
        /// Flags for CredUIPromptForCredentials. GetCredentials combines ALWAYS_SHOW_UI,
        /// EXPECT_CONFIRMATION and GENERIC_CREDENTIALS.
        /// </summary>
        [Flags]
        protected enum CREDUI_FLAGS
        {
            INCORRECT_PASSWORD = 0x00000001,
            DO_NOT_PERSIST = 0x00000002,
            REQUEST_ADMINISTRATOR = 0x00000004,
            EXCLUDE_CERTIFICATES = 0x00000008,
            REQUIRE_CERTIFICATE = 0x00000010,
            SHOW_SAVE_CHECK_BOX = 0x00000040,
            ALWAYS_SHOW_UI = 0x00000080,
            REQUIRE_SMARTCARD = 0x00000100,
            PASSWORD_ONLY_OK = 0x00000200,
            VALIDATE_USERNAME = 0x00000400,
            COMPLETE_USERNAME = 0x00000800,
            PERSIST = 0x00001000,
            SERVER_CREDENTIAL = 0x00004000,
            EXPECT_CONFIRMATION = 0x00020000,
            GENERIC_CREDENTIALS = 0x00040000,
            USERNAME_TARGET_CREDENTIALS = 0x00080000,
            KEEP_USERNAME = 0x00100000
        }

        /// <summary>
        /// Win32 result codes of the CredUI calls. Authenticate acts on NO_ERROR and
        /// ERROR_CANCELLED and rethrows the pending WebException for any other code.
        /// </summary>
        protected enum CredUIReturnCodes
        {
            NO_ERROR = 0,
            ERROR_CANCELLED = 1223,
            ERROR_NO_SUCH_LOGON_SESSION = 1312,
            ERROR_NOT_FOUND = 1168,
            ERROR_INVALID_ACCOUNT_NAME = 1315,
            ERROR_INSUFFICIENT_BUFFER = 122,
            ERROR_INVALID_PARAMETER = 87,
            ERROR_INVALID_FLAGS = 1004
        }

        /// <summary>
        /// Mirrors the native CREDUI_INFO layout. cbSize must hold the marshaled size before the
        /// call, which GetCredentials sets.
        /// </summary>
        protected struct CREDUI_INFO
        {
            public int cbSize;
            public IntPtr hwndParent;
            public string pszMessageText;
            public string pszCaptionText;
            public IntPtr hbmBanner;
        }

        /// <summary>
        /// GetCredentials calls this with confirm set to true after every prompt, whatever the
        /// prompt returned.
        /// </summary>
        [DllImport("credui.dll", CharSet = CharSet.Ansi)]
        protected static extern CredUIReturnCodes CredUIConfirmCredentials(string targetName, [MarshalAs(UnmanagedType.Bool)] bool confirm);

        [DllImport("credui.dll", EntryPoint = "CredUIPromptForWindowsCredentialsW", CharSet = CharSet.Unicode)]
        protected static extern CredUIReturnCodes CredUIPromptForWindowsCredentials(ref CREDUI_INFO credUI, UInt32 dwAuthError, ref UInt32 pulAuthPackage, IntPtr pvInAuthBuffer, UInt32 ulInAuthBufferSize, out IntPtr ppvOutAuthBuffer, [MarshalAs(UnmanagedType.U4)] out UInt32 pulOutAuthBufferSize, [MarshalAs(UnmanagedType.Bool)] ref bool pfSave, CREDUIWIN_FLAGS dwFlags);

        /// <summary>
        /// ANSI prompt call. It fills the two StringBuilders in place with the entered user name
        /// and password, up to the given maximum character counts.
        /// </summary>
        [DllImport("credui.dll", CharSet = CharSet.Ansi)]
        protected static extern CredUIReturnCodes CredUIPromptForCredentials(
            ref CREDUI_INFO credUI,
            string pszTargetName,
            IntPtr Reserved,
            uint dwAuthError,
            StringBuilder pszUserName,
            uint ulUserNameMaxChars,
            StringBuilder pszPassword,
            uint ulPasswordMaxChars,
            [MarshalAs(UnmanagedType.Bool)]
            ref bool pfSave,
            CREDUI_FLAGS dwFlags);


        /// <summary>
        /// Process-wide instance built by the static constructor. Only this class can replace it.
        /// </summary>
        public static ICredentialManager DefaultCredentialManager
        {
            get;
            private set;
        }

        public CredentialCache Credentials { get; set; }

        /// <summary>
        /// Reads and writes the global WebRequest.DefaultWebProxy, so every instance and every
        /// other WebRequest in the process sees the same proxy.
        /// </summary>
        public IWebProxy Proxy
        {
            get
            {
                return WebRequest.DefaultWebProxy;
            }
            set
            {
                WebRequest.DefaultWebProxy = value;
                // Setting a proxy resets its credentials to the current user's default network
                // credentials, which drops any credentials prompted for earlier.
                if (null != WebRequest.DefaultWebProxy)
                {
                    WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                }
            }
        }

        /// <summary>
        /// Runs before the class is first used. The instance it builds also registers the
        /// certificate validation callback if no callback is set yet.
        /// </summary>
        static CredentialManager()
        {
            DefaultCredentialManager = new CredentialManager();
        }

        public CredentialManager()
        {
            // Starts empty, so the first request to a protected server gets a 401 and triggers a
            // prompt.
            Credentials = new CredentialCache();
            InitializeCertificateValidationCallback();
        }

        /// <summary>
        /// Sends GET probes to uri until one returns 200, prompting for credentials on a 401 or 407
        /// and closing each successful response. It returns nothing: the collected credentials stay
        /// in Credentials and Proxy for later Get and Post calls. When bServerCredentialsNotNeeded
        /// is set, a 401 rethrows instead of prompting. Both timeouts are in seconds.
        /// </summary>
        public void Authenticate(IntPtr parentWindow, Uri uri, int requestTimeout, int readTimeout, bool bServerCredentialsNotNeeded = false)
        {
            _cryptUi = true;
            _parentWindow = parentWindow;
            // Saved so that the TLS 1.2 switch made after a secure-channel failure is undone in
            // finally, even when the loop throws.
            SecurityProtocolType oldSecurityProtocol = ServicePointManager.SecurityProtocol;
            try
            {
                HttpWebResponse webResponse = null;
                do
                {
                    HttpWebRequest webRequest = WebRequest.Create(uri) as HttpWebRequest;
                    if (null != webRequest)
                    {
                        // Converts seconds to milliseconds: a requestTimeout of 30 gives a Timeout
                        // of 30000.
                        webRequest.Timeout = requestTimeout * 1000;
                        webRequest.ReadWriteTimeout = readTimeout * 1000;
                        webRequest.Credentials = Credentials;
                        webRequest.Proxy = Proxy;

                        try
                        {
                            webResponse = webRequest.GetResponse() as HttpWebResponse;
                            if (null != webResponse)
                            {
                                // Closed at once, because the probe only needs the status code.
                                webResponse.Close();
                            }
                        }
                        catch (WebException webEx)
                        {
                            if (WebExceptionStatus.ProtocolError == webEx.Status)
                            {
                                webResponse = webEx.Response as HttpWebResponse;
                                if (null == webResponse)
                                {
                                    // A protocol error without an HTTP response is retried with a
                                    // new request. continue jumps to the loop test, which loops
                                    // again because webResponse is null.
                                    continue;
                                }

                                NetworkCredential credentials;
                                CredUIReturnCodes resultCode;
                                switch (webResponse.StatusCode)
                                {
                                    case HttpStatusCode.Unauthorized:
                                        if (bServerCredentialsNotNeeded)
                                            throw;
                                        credentials = null;
                                        Credentials.Remove(new Uri(uri.Scheme + "://" + uri.Authority), "Basic");
                                        // credentials is null here, so the prompt opens with empty
                                        // fields.
                                        resultCode = GetCredentials(uri, ref credentials);
                                        switch (resultCode)
                                        {
                                            case CredUIReturnCodes.NO_ERROR:
                                                Credentials.Add(new Uri(uri.Scheme + "://" + uri.Authority), "Basic", credentials);
                                                break;
                                            case CredUIReturnCodes.ERROR_CANCELLED:
                                                throw new OperationCanceledException();
                                            default:
                                                // throw; rethrows the original WebException, not the
                                                // CredUI code.
                                                throw;
                                        }
                                        break;
                                    case HttpStatusCode.ProxyAuthenticationRequired:
                                        // If the proxy's current credentials are a
                                        // NetworkCredential, their user name and password fill the
                                        // prompt in advance.
                                        credentials = Proxy.Credentials as NetworkCredential;
                                        resultCode = GetProxyCredentials(Proxy, uri, ref credentials);
                                        switch (resultCode)
                                        {
                                            case CredUIReturnCodes.NO_ERROR:
                                                // Set on the shared default proxy, so these
                                                // credentials apply to every later request that goes
                                                // through it.
                                                Proxy.Credentials = credentials;
                                                break;
                                            case CredUIReturnCodes.ERROR_CANCELLED:
                                                throw new OperationCanceledException();
                                            default:
                                                throw;
                                        }
                                        break;
                                    default:
                                        throw;
                                }
                            }
                            else if (WebExceptionStatus.SecureChannelFailure == webEx.Status)
                            {
                                // Allows one fallback: the first secure-channel failure forces TLS
                                // 1.2 and retries, and a failure while already on TLS 1.2 is
                                // rethrown.
                                if (SecurityProtocolType.Tls12 != ServicePointManager.SecurityProtocol)
                                {
                                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                                }
                                else
                                {
                                    throw;
                                }
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                } while ((null == webResponse) ||
                         (HttpStatusCode.OK != webResponse.StatusCode));
            }
            finally
            {
                // Cleared before the protocol is restored, so certificates met outside an
                // authenticate loop are no longer prompted for.
                _cryptUi = false;
                ServicePointManager.SecurityProtocol = oldSecurityProtocol;
            }
        }

        /// <summary>
        /// Downloads uri into responseFilename. The null postFilename makes the request a GET.
        /// </summary>
        public virtual void Get(IntPtr parentWindow, Uri uri, int requestTimeout, int readTimeout, string responseFilename)
        {
            SendWebRequest(parentWindow, uri, requestTimeout, readTimeout, null, responseFilename);
        }

        /// <summary>
        /// Sends the contents of postFilename as text/xml and writes the reply to responseFilename.
        /// </summary>
        public virtual void Post(IntPtr parentWindow, Uri uri, int requestTimeout, int readTimeout, string postFilename, string responseFilename)
        {
            if (null == postFilename)
            {
                throw new ArgumentNullException("postFilename");
            }
            SendWebRequest(parentWindow, uri, requestTimeout, readTimeout, postFilename, responseFilename);
        }

        /// <summary>
        /// Shared body of Get and Post. It checks the arguments, gets a 200 response from the
        /// protected Authenticate, and streams the response body into the file, which File.Create
        /// truncates if it already exists.
        /// </summary>
        protected void SendWebRequest(IntPtr parentWindow, Uri uri, int requestTimeout, int readTimeout, string postFilename, string responseFilename)
        {
            // A zero window handle is rejected before any request is made.
            if (0 == parentWindow.ToInt32())
            {
                throw new ArgumentException("parentWindow");
            }
            if (null == uri)
            {
                throw new ArgumentNullException("uri");
            }
            if (null == responseFilename)
            {
                throw new ArgumentNullException("responseFilename");
            }
            WebResponse webResponse = null;
            Stream responseStream = null;
            FileStream fileStream = null;
            try
            {
                webResponse = Authenticate(parentWindow, uri, requestTimeout, readTimeout, postFilename);
                responseStream = webResponse.GetResponseStream();
                if (null == responseStream)
                {
                    // A 200 response without a body stream is reported as a WebException with no
                    // message.
                    throw new WebException();
                }
                fileStream = File.Create(responseFilename);
                // Copies in 256-byte chunks. The file is created only after a 200 response, so a
                // failed request leaves no file behind.
                responseStream.CopyTo(fileStream, _readBufferSize);
            }
            finally
            {
                // Closed in the reverse order of opening. Each one is null if an earlier step
                // threw.
                if (null != fileStream)
                {
                    fileStream.Close();
                }
                if (null != responseStream)
                {
                    responseStream.Close();
                }
                if (null != webResponse)
                {
                    webResponse.Close();
                }
            }
        }

        /// <summary>
        /// Unlike the public overload, this sends the real GET or POST with PreAuthenticate set and
        /// returns the first 200 response still open, for the caller to read and close. Responses
        /// from earlier rounds are closed before each retry. On any exception the response held at
        /// that moment is closed before the rethrow. The loop repeats while no response is held or
        /// its status is not 200.
        /// </summary>
        protected HttpWebResponse Authenticate(IntPtr parentWindow, Uri uri, int requestTimeout, int readTimeout, string postFilename)
        {
            HttpWebResponse webResponse = null;
            _cryptUi = true;
            _parentWindow = parentWindow;
            SecurityProtocolType oldSecurityProtocol = ServicePointManager.SecurityProtocol;
            try
            {
                do
                {
                    // Closes the 401 or 407 response kept from the previous round before a new
                    // request is built.
                    if (null != webResponse)
                    {
                        webResponse.Close();
                        webResponse = null;
                    }
                    HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(uri);
                    try
                    {
                        webRequest.Timeout = requestTimeout * 1000;
                        webRequest.ReadWriteTimeout = readTimeout * 1000;
                        // PreAuthenticate lets later requests send cached Basic credentials
                        // without waiting for a 401 first.
                        webRequest.PreAuthenticate = true;
                        webRequest.Credentials = Credentials;
                        webRequest.Proxy = Proxy;

                        if (null == postFilename)
                        {
                            webRequest.Method = "GET";
                        }
                        else
                        {
                            // For a POST the body is written on every attempt, so the file is read
                            // again on each retry after a prompt.
                            PostData(webRequest, postFilename);
                        }

                        webResponse = webRequest.GetResponse() as HttpWebResponse;
                    }
                    catch (WebException webEx)
                    {
                        if (WebExceptionStatus.ProtocolError == webEx.Status)
                        {
                            webResponse = webEx.Response as HttpWebResponse;
                            if (null == webResponse)
                            {
                                // continue goes to the loop test, where the null webResponse makes
                                // the loop build a new request.
                                continue;
                            }

                            NetworkCredential credentials;
                            CredUIReturnCodes resultCode;
                            switch (webResponse.StatusCode)
                            {
                                case HttpStatusCode.Unauthorized:
                                    credentials = null;
                                    // Same replace-then-add of the Basic entry as in the public
                                    // overload, keyed on the request's scheme and authority.
                                    Credentials.Remove(new Uri(webRequest.RequestUri.Scheme + "://" + webRequest.RequestUri.Authority), "Basic");
                                    resultCode = GetCredentials(webRequest.RequestUri, ref credentials);
                                    switch (resultCode)
                                    {
                                        case CredUIReturnCodes.NO_ERROR:
                                            Credentials.Add(new Uri(webRequest.RequestUri.Scheme + "://" + webRequest.RequestUri.Authority), "Basic", credentials);
                                            break;
                                        case CredUIReturnCodes.ERROR_CANCELLED:
                                            throw new OperationCanceledException();
                                        default:
                                            throw;
                                    }
                                    break;
                                case HttpStatusCode.ProxyAuthenticationRequired:
                                    credentials = Proxy.Credentials as NetworkCredential;
                                    // The proxy prompt is aimed at the proxy host, not the server;
                                    // see GetProxyCredentials.
                                    resultCode = GetProxyCredentials(Proxy, webRequest.RequestUri, ref credentials);
                                    switch (resultCode)
                                    {
                                        case CredUIReturnCodes.NO_ERROR:
                                            Proxy.Credentials = credentials;
                                            break;
                                        case CredUIReturnCodes.ERROR_CANCELLED:
                                            throw new OperationCanceledException();
                                        default:
                                            throw;
                                    }
                                    break;
                                default:
                                    throw;
                            }
                        }
                        else if (WebExceptionStatus.SecureChannelFailure == webEx.Status)
                        {
                            // Same single TLS 1.2 fallback. The finally restores the old protocol
                            // on return as well as on a throw.
                            if (SecurityProtocolType.Tls12 != ServicePointManager.SecurityProtocol)
                            {
                                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                            }
                            else
                            {
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                } while ((null == webResponse) ||
                         (HttpStatusCode.OK != webResponse.StatusCode));
            }
            catch (Exception)
            {
                // Closes any response held when the failure happened, such as a 401 whose prompt
                // was cancelled, before rethrowing.
                if (null != webResponse)
                {
                    webResponse.Close();
                }
                throw;
            }
            finally
            {
                _cryptUi = false;
                ServicePointManager.SecurityProtocol = oldSecurityProtocol;
            }

            // Returned still open. SendWebRequest closes it after copying the body.
            return webResponse;
        }

        /// <summary>
        /// Sets the method to POST and the content type to text/xml, then copies postFilename to
        /// the request stream. It reads up to 256 characters at a time as UTF-8 and encodes each
        /// chunk back to bytes. Expect100Continue is turned off on the ServicePoint, which requests
        /// to the same host share, so the body goes out without waiting for a 100 Continue reply.
        /// </summary>
        private static void PostData(HttpWebRequest webRequest, string postFilename)
        {
            FileStream fileStream = null;
            StreamReader xmlReader = null;
            Stream outputStream = null;
            try
            {
                webRequest.Method = "POST";
                webRequest.ContentType = "text/xml";
                webRequest.ServicePoint.Expect100Continue = false;
                outputStream = webRequest.GetRequestStream();

                // A byte order mark at the start of the file is consumed by the StreamReader and
                // never written, since GetBytes does not emit one.
                UTF8Encoding encoding = new UTF8Encoding();
                // FileMode.Open requires the file to exist; a missing file throws after the
                // request stream is already open.
                fileStream = new FileStream(postFilename, FileMode.Open);
                xmlReader = new StreamReader(fileStream, encoding);
                char[] buffer = new Char[_writeBufferSize];
                int numberChars;
                while ((numberChars = xmlReader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] bytes = encoding.GetBytes(buffer, 0, numberChars);
                    outputStream.Write(bytes, 0, bytes.Length);
                }
            }
            finally
            {
                // The request stream is closed last, which finishes the body before the caller
                // calls GetResponse.
                if (null != xmlReader)
                {
                    xmlReader.Close();
                }
                if (null != fileStream)
                {
                    fileStream.Close();
                }
                if (null != outputStream)
                {
                    outputStream.Close();
                }
            }
        }

        /// <summary>
        /// Shows the modal CredUI dialog for uri.Host, owned by _parentWindow, and fills the fields
        /// in advance from credentials when it is not null. On NO_ERROR it replaces credentials
        /// with what the user typed. The save flag starts false and its returned value is ignored.
        /// Any other result leaves credentials unchanged and is returned for the caller to act on.
        /// </summary>
        protected static CredUIReturnCodes GetCredentials(Uri uri, ref NetworkCredential credentials)
        {
            var target = uri.Host;
            CREDUI_INFO info = new CREDUI_INFO
            {
                hwndParent = _parentWindow
            };

            // The native call checks cbSize against the marshaled size of the struct, so it must
            // be set before the prompt.
            info.cbSize = Marshal.SizeOf(info);
            bool save = false;
            // Both buffers hold 100 characters, and the same number is passed to the prompt as its
            // limit.
            StringBuilder userName = null != credentials ? new StringBuilder(credentials.UserName, _maxUserName) : new StringBuilder(_maxUserName);
            StringBuilder password = null != credentials ? new StringBuilder(credentials.Password, _maxPassword) : new StringBuilder(_maxPassword);
            var resultCode = CredUIPromptForCredentials(ref info, target, IntPtr.Zero, 0, userName, _maxUserName, password, _maxPassword, ref save, CREDUI_FLAGS.ALWAYS_SHOW_UI | CREDUI_FLAGS.EXPECT_CONFIRMATION | CREDUI_FLAGS.GENERIC_CREDENTIALS);
            // EXPECT_CONFIRMATION makes CredUI wait for this call. It is confirmed as true even
            // when the prompt was cancelled or failed, and its result is discarded.
            CredUIConfirmCredentials(target, true);
            if (CredUIReturnCodes.NO_ERROR == resultCode)
            {
                credentials = new NetworkCredential(userName.ToString(), password.ToString());
            }
            return resultCode;
        }

        /// <summary>
        /// GetProxy returns the proxy URI chosen for uri, so the prompt names the proxy host rather
        /// than the server. If uri bypasses the proxy, GetProxy returns uri itself.
        /// </summary>
        protected static CredUIReturnCodes GetProxyCredentials(IWebProxy proxy, Uri uri, ref NetworkCredential credentials)
        {
            return GetCredentials(proxy.GetProxy(uri), ref credentials);
        }

        /// <summary>
        /// Blocks on the modal SecurityAlert window and returns true only if the user chose Yes.
        /// </summary>
        private static bool SecurityAlertDialog(Uri uri, X509Certificate certificate, string message)
        {
            return SecurityAlert.ShowDialog(uri, certificate, message);
        }

        /// <summary>
        /// Shows one prompt per chain status entry, in order, because Where is evaluated lazily
        /// inside the foreach. The first entry the user declines throws a TrustFailure WebException
        /// carrying that entry's text. An empty ChainStatus shows nothing.
        /// </summary>
        private static void ValidateChain(Uri uri, X509Certificate certificate, X509Chain chain)
        {
            foreach (var chainStatus in chain.ChainStatus.Where(chainStatus => !SecurityAlertDialog(uri, certificate, chainStatus.StatusInformation)))
            {
                throw new WebException(chainStatus.StatusInformation, WebExceptionStatus.TrustFailure);
            }
        }

        /// <summary>
        /// A name mismatch is asked about before a missing certificate. Chain errors in
        /// policyErrors are not checked here, since ValidateChain handles them.
        /// </summary>
        private static void CheckSslPolicyErrors(Uri uri, X509Certificate certificate, SslPolicyErrors policyErrors)
        {
            if (0 != (SslPolicyErrors.RemoteCertificateNameMismatch & policyErrors) &&
                !SecurityAlertDialog(uri, certificate, Resources.SSL_Certificate_Name_Mismatch))
            {
                throw new WebException(Resources.SSL_Certificate_Name_Mismatch, WebExceptionStatus.TrustFailure);
            }
            if (0 != (SslPolicyErrors.RemoteCertificateNotAvailable & policyErrors) &&
                !SecurityAlertDialog(uri, certificate, Resources.SSL_Remote_Certificate_Not_Available))
            {
                throw new WebException(Resources.SSL_Remote_Certificate_Not_Available, WebExceptionStatus.TrustFailure);
            }
        }

        /// <summary>
        /// Callback for every TLS handshake in the process. A cached hash is accepted at once.
        /// Otherwise, only while _cryptUi is set and the sender is a WebRequest, it prompts for
        /// each chain status and policy error and caches the hash once every prompt is accepted. A
        /// declined prompt throws a WebException that is swallowed here, so the result stays false
        /// and the request fails. A certificate with no chain status and no policy errors shows no
        /// dialog and is cached and accepted.
        /// </summary>
        private bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors policyErrors)
        {
            bool result = false;

            string hashString = certificate.GetCertHashString();
            if (null != hashString)
            {
                result = _certificateCache.Contains(hashString);
                if (!result && _cryptUi)
                {
                    try
                    {
                        WebRequest webRequest = sender as WebRequest;
                        if (null != webRequest)
                        {
                            ValidateChain(webRequest.RequestUri, certificate, chain);
                            CheckSslPolicyErrors(webRequest.RequestUri, certificate, policyErrors);
                            // The hash is read again before caching. If it is null here, the
                            // result stays false.
                            hashString = certificate.GetCertHashString();
                            if (null != hashString)
                            {
                                _certificateCache.Add(hashString);
                                result = true;
                            }
                        }
                    }
                    catch (WebException)
                    {
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Registers only when no callback is set yet. The handler stays bound to the instance that
        /// registered it, normally the default instance from the static constructor, and that
        /// instance's _cryptUi is the flag consulted.
        /// </summary>
        protected void InitializeCertificateValidationCallback()
        {
            if (null == ServicePointManager.ServerCertificateValidationCallback)
            {
                ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
            }
        }
    }
}
