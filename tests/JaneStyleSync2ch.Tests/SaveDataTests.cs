/*
 * Checks that SaveData encryption gives the same text for the same key and different text for
 * another key, decrypts back, and maps null to an empty string both ways.
 */
using Xunit;

namespace JaneStyleSync2ch.Tests
{
    /// <summary>
    /// The settings file keeps the ID and both passwords only encrypted.
    /// </summary>
    public class SaveDataTests
    {
        [Fact]
        public void CredentialsEncryptAndDecryptBack()
        {
            var encrypted = SaveData.EncryptString("ユーザー:pass", "key");

            Assert.NotEqual("ユーザー:pass", encrypted);
            Assert.Equal(encrypted, SaveData.EncryptString("ユーザー:pass", "key"));
            Assert.NotEqual(encrypted, SaveData.EncryptString("ユーザー:pass", "other"));
            Assert.Equal("ユーザー:pass", SaveData.DecryptString(encrypted, "key"));
            Assert.Equal("", SaveData.EncryptString(null, "key"));
            Assert.Equal("", SaveData.DecryptString(null, "key"));
        }
    }
}
