/*
 * Covers the configuration rules that need no server: encrypting and decrypting the secret
 * properties, leaving plain text alone, hiding passwords in ToString, and turning settings objects
 * into URL-encoded forms. It also checks EmailTokenReplacer, which fills {{Name}} tokens through
 * Handlebars and applies an optional date format.
 */
using System;
using GardaVia.Configuration;
using GardaVia.Email;
using GardaVia.PacsCmn.Configuration;
using HandlebarsDotNet;
using Newtonsoft.Json;
using Xunit;

namespace GardaVia.Tests
{
    public class CoreConfigTests
    {
        [Fact]
        public void EncryptedConfigValuesDecryptBack()
        {
            var config = new PacsApiJsonConfig { Username = "operator", Password = "s3cret!", ClientSecret = "client-secret" };

            // Only secret properties are encrypted: Password and ClientSecret change, while
            // Username keeps its value.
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
            // A value that was not produced by StringCipher comes back unchanged, even when it
            // parses as Base64.
            Assert.Equal("plain password", StringCipher.TryToDecrypt("plain password"));
            Assert.Equal("QUJD", StringCipher.TryToDecrypt("QUJD"));
        }

        [Fact]
        public void TokensAreReplacedWithDateFormat()
        {
            var replacer = new EmailTokenReplacer();
            // Handlebars configuration is global, so the count is compared afterwards to show that
            // Replace adds no formatter provider that would build up over repeated calls.
            var providers = Handlebars.Configuration.FormatterProviders.Count;

            // The format applies to the DateTime token, and a token with no matching property
            // stays in the text as written.
            var text = replacer.Replace("{{System}} went {{Status}} at {{When}} {{Missing}}", "yyyy-MM-dd HH:mm",
                new { System = "Panel 1", Status = "offline", When = new DateTime(2026, 3, 4, 5, 6, 0) });

            Assert.Equal("Panel 1 went offline at 2026-03-04 05:06 {{Missing}}", text);
            Assert.Equal("{{Missing}}", replacer.Replace("{{Missing}}", new { }));
            Assert.Equal(providers, Handlebars.Configuration.FormatterProviders.Count);
        }

        /// <summary>
        /// Only Password carries [Encrypt]. Summary has a getter only and Site is a required JSON
        /// property, so these cover each kind of property the encrypter and the serializers must
        /// handle.
        /// </summary>
        private class MailSettings
        {
            [Encrypt]
            public string Password { get; set; } = "s3cret!";
            public string Summary => "mail settings";
            [JsonProperty(Required = Required.Always)]
            public string Site { get; set; } = "North gate";
        }

        [Fact]
        public void PasswordsStayHiddenAndEveryPropertyIsHandled()
        {
            Assert.DoesNotContain("s3cret!", new EmailJsonConfig { ServerName = "mail.example.com", Password = "s3cret!" }.ToString());

            var settings = ConfigurationEncrypter.Encrypt(new MailSettings());
            Assert.Equal("s3cret!", ConfigurationEncrypter.Decrypt(settings).Password);

            // The output lists the properties in declaration order, get-only Summary included. '!'
            // is percent-encoded and spaces become '+'. Password is plain again because Decrypt
            // above changed settings itself, and both serializer types must give the same string.
            Assert.Equal("Password=s3cret%21&Summary=mail+settings&Site=North+gate", new GardaVia.FlurlCommon.JsonPropertyUrlEncoderSerializer().Serialize(settings));
            Assert.Equal("Password=s3cret%21&Summary=mail+settings&Site=North+gate", new GardaVia.FlurlExtensions.JsonPropertyUrlEncoderSerializer().Serialize(settings));
        }
    }
}
