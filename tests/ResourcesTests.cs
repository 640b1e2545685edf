/*
 * Checks that the security-alert texts are embedded in Resources with their expected wording, and
 * that SSL_Host takes the host name as format argument 0 and ends with that host's sentence.
 */
using TeltaTro.MelsaNex.micm.Properties;
using Xunit;

namespace TeltaTro.MelsaNex.micm.Tests
{
    public class ResourcesTests
    {
        [Fact]
        public void SecurityAlertStringsAreEmbedded()
        {
            Assert.Equal("Security Alert", Resources.SSL_Dialog_Title);
            Assert.Equal("View Certificate", Resources.SSL_Button_View_Certificate);
            Assert.EndsWith("\n\nThe site 'example.com' requires a secure HTTPS connection.", string.Format(Resources.SSL_Host, "example.com"));
            Assert.Contains("your session.\n\nThe name on the security certificate", Resources.SSL_Certificate_Name_Mismatch);
        }
    }
}
