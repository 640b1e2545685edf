/*
 * Declares what CredentialManager provides: a shared credential cache and proxy, an authentication
 * probe, and file-based GET and POST calls that take an owner window and timeouts in seconds.
 */
using System;
using System.Net;

namespace TeltaTro.MelsaNex.micm
{
    public interface ICredentialManager
    {
        CredentialCache Credentials { get; set; }
        IWebProxy Proxy { get; set; }
        void Authenticate(IntPtr parentWindow, Uri uri, int requestTimeout, int readTimeout, bool bServerCredentialsNotNeeded = false);
        void Get(IntPtr parentWindow, Uri uri, int requestTimeout, int readTimeout, string responseFilename);
        void Post(IntPtr parentWindow, Uri uri, int requestTimeout, int readTimeout, string postFilename, string responseFilename);
    }
}
