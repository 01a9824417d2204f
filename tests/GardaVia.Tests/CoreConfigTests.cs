using System;
using GardaVia.Email;
using GardaVia.PacsCmn.Configuration;
using Xunit;

namespace GardaVia.Tests
{
    public class CoreConfigTests
    {
        [Fact]
        public void EncryptedConfigValuesDecryptBack()
        {
            var config = new PacsApiJsonConfig { Username = "operator", Password = "s3cret!", ClientSecret = "client-secret" };

            ConfigurationEncrypter.Encrypt(config);

            Assert.Equal("operator", config.Username);
            Assert.NotEqual("s3cret!", config.Password);
            Assert.NotEqual("client-secret", config.ClientSecret);
            var encrypted = config.Password;

            // Encrypting again leaves an already encrypted value as it is.
            ConfigurationEncrypter.Encrypt(config);
            Assert.Equal(encrypted, config.Password);

            ConfigurationEncrypter.Decrypt(config);
            Assert.Equal("s3cret!", config.Password);
            Assert.Equal("client-secret", config.ClientSecret);
        }

        [Fact]
        public void PlainValueIsLeftAsItIs()
        {
            Assert.Equal("plain password", StringCipher.TryToDecrypt("plain password"));
            Assert.Equal("QUJD", StringCipher.TryToDecrypt("QUJD"));
        }

        [Fact]
        public void TokensAreReplacedWithDateFormat()
        {
            var replacer = new EmailTokenReplacer();

            var text = replacer.Replace("{{System}} went {{Status}} at {{When}} {{Missing}}", "yyyy-MM-dd HH:mm",
                new { System = "Panel 1", Status = "offline", When = new DateTime(2026, 3, 4, 5, 6, 0) });

            Assert.Equal("Panel 1 went offline at 2026-03-04 05:06 {{Missing}}", text);
        }
    }
}
