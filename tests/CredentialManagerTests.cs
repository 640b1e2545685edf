using System;
using Xunit;

namespace TeltaTro.MelsaNex.micm.Tests
{
    public class CredentialManagerTests
    {
        private static readonly IntPtr _owner = new IntPtr(1);

        [Fact]
        public void GetAndPostRefuseMissingArguments()
        {
            var manager = new CredentialManager();
            Assert.Throws<ArgumentException>(() => manager.Get(IntPtr.Zero, new Uri("http://127.0.0.1/"), 5, 5, "response.xml"));
            Assert.Throws<ArgumentNullException>(() => manager.Post(_owner, new Uri("http://127.0.0.1/"), 5, 5, null, "response.xml"));
        }
    }
}
