/*
 * Checks two service parts in isolation. Decryption must turn a value made with openssl back into
 * its IBAN under the right key and otherwise return its input. The installer must register the
 * service under the service's own name, running as LocalSystem.
 */
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;
using Xunit;

namespace torreRio.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void AesDecryptString_decrypts_openssl_values_and_passes_plain_text_through()
        {
            AESEncDecryption aes = new AESEncDecryption();
            Assert.Equal("CY17002001280000001200527600", aes.AesDecryptString(StandIns.EncryptedIban, "<ACCOUNT_AES_KEY>"));
            // Under the other key, the ciphertext comes back unchanged rather than failing.
            Assert.Equal(StandIns.EncryptedIban, aes.AesDecryptString(StandIns.EncryptedIban, "<PHONE_AES_KEY>"));
            Assert.Equal("CY17002001280000001200527600", aes.AesDecryptString("CY17002001280000001200527600", "<ACCOUNT_AES_KEY>"));
        }

        [Fact]
        public void ProjectInstaller_installs_the_service_under_its_own_name()
        {
            ServiceInstaller installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
            ServiceProcessInstaller process = new ProjectInstaller().Installers.OfType<ServiceProcessInstaller>().Single();
            Assert.Equal(new torreRio().ServiceName, installer.ServiceName);
            Assert.Equal(ServiceAccount.LocalSystem, process.Account);
        }
    }
}
