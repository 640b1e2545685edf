/*
 * Modal WPF window that asks the user whether to continue with a server certificate that failed a
 * check. ShowDialog builds the window from localized texts, the host and the problem message. It
 * returns true only when the user clicked Yes; closing the window any other way counts as no. The
 * View Certificate button opens the system certificate viewer through CryptUIDlgViewCertificate,
 * with this window as its parent.
 */
using TeltaTro.MelsaNex.micm.Properties;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows;

namespace TeltaTro.MelsaNex.micm
{
    /// <summary>
    /// Interaction logic for SecurityAlert.xaml
    /// </summary>
    public partial class SecurityAlert : Window
    {
        private readonly X509Certificate _certificate;

        /// <summary>
        /// Private, so callers must go through the static ShowDialog. The certificate is kept only
        /// for the View Certificate button.
        /// </summary>
        private SecurityAlert(Uri uri, X509Certificate certificate, string message)
        {
            InitializeComponent();
            Title = Properties.Resources.SSL_Dialog_Title;
            txtHost.Text = string.Format(Properties.Resources.SSL_Host, uri.Host);
            txtMessage.Text = message;
            lblPrompt.Content = Properties.Resources.SSL_Continue;
            btnYes.Content = Properties.Resources.SSL_Button_Yes;
            btnNo.Content = Properties.Resources.SSL_Button_No;
            btnViewCertificate.Content = Properties.Resources.SSL_Button_View_Certificate;
            _certificate = certificate;
        }

        public static bool ShowDialog(Uri uri, X509Certificate certificate, string message)
        {
            bool? result = new SecurityAlert(uri, certificate, message).ShowDialog();
            // The window's ShowDialog gives null or false when the user did not click Yes, and
            // both become false.
            return (result.HasValue && result.Value);
        }

        /// <summary>
        /// Fills the viewer struct with this window's handle, if it has one, and with the native
        /// certificate context from certificate.Handle. dwSize is taken from the struct before the
        /// call. Returns the API's success flag, which the click handler ignores.
        /// </summary>
        private bool ViewCertificate(X509Certificate certificate)
        {
            CRYPTUI_VIEWCERTIFICATE_STRUCT certStruct = new CRYPTUI_VIEWCERTIFICATE_STRUCT();

            // FromVisual returns null when the window has no presentation source, and the viewer
            // then opens without an owner.
            System.Windows.Interop.HwndSource hwndSource = System.Windows.PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            if (null != hwndSource)
            {
                certStruct.hwndParent = hwndSource.Handle;
            }
            certStruct.pCertContext = certificate.Handle;
            certStruct.dwSize = Marshal.SizeOf(certStruct);
            certStruct.nStartPage = 0;

            bool propChanged = false;
            // propChanged receives whether the user edited the certificate's properties, and it is
            // not used.
            return CryptUIDlgViewCertificate(ref certStruct, ref propChanged);
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult ends the modal ShowDialog with this value.
            DialogResult = true;
            Close();
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void btnViewCertificate_Click(object sender, RoutedEventArgs e)
        {
            ViewCertificate(_certificate);
        }

        [Flags]
        private enum CRYPTUI_FLAGS
        {
            CRYPTUI_HIDE_HIERARCHYPAGE = 0x00000001,
            CRYPTUI_HIDE_DETAILPAGE = 0x00000002,
            CRYPTUI_DISABLE_EDITPROPERTIES = 0x00000004,
            CRYPTUI_ENABLE_EDITPROPERTIES = 0x00000008,
            CRYPTUI_DISABLE_ADDTOSTORE = 0x00000010,
            CRYPTUI_ENABLE_ADDTOSTORE = 0x00000020,
            CRYPTUI_ACCEPT_DECLINE_STYLE = 0x00000040,
            CRYPTUI_IGNORE_UNTRUSTED_ROOT = 0x00000080,
            CRYPTUI_DONT_OPEN_STORES = 0x00000100,
            CRYPTUI_ONLY_OPEN_ROOT_STORE = 0x00000200,
            CRYPTUI_WARN_UNTRUSTED_ROOT = 0x00000400,
            CRYPTUI_ENABLE_REVOCATION_CHECKING = 0x00000800,
            CRYPTUI_WARN_REMOTE_TRUST = 0x00001000,
            CRYPTUI_DISABLE_EXPORT = 0x00002000,
            CRYPTUI_ENABLE_REVOCATION_CHECK_END_CERT = 0x00004000,
            CRYPTUI_ENABLE_REVOCATION_CHECK_CHAIN = 0x00008000,
            CRYPTUI_ENABLE_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x00000800
        }

        /// <summary>
        /// Mirrors the native viewer struct field by field, marshaled in declaration order, so the
        /// field order must not change.
        /// </summary>
        private struct CRYPTUI_VIEWCERTIFICATE_STRUCT
        {
            public int dwSize;
            public IntPtr hwndParent;
            public int dwFlags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string szTitle;
            public IntPtr pCertContext;
            public IntPtr rgszPurposes;
            public int cPurposes;
            public IntPtr pCryptProviderData;
            public bool fpCryptProviderDataTrustedUsage;
            public int idxSigner;
            public int idxCert;
            public bool fCounterSigner;
            public int idxCounterSigner;
            public int cStores;
            public IntPtr rghStores;
            public int cPropSheetPages;
            public IntPtr rgPropSheetPages;
            public int nStartPage;
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why the viewer call failed.
        /// </summary>
        [DllImport("CryptUI.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool CryptUIDlgViewCertificate(
            ref CRYPTUI_VIEWCERTIFICATE_STRUCT pCertViewInfo,
            ref bool pfPropertiesChanged);
    }
}
