/*
 * Checks three things: Encrypt hides a PAN and IBS_Decrypt restores it, IBS_Decrypt hands back
 * text it cannot decode unchanged, and Encrypt throws on null instead of returning.
 */
using System;
using SafetokenEnrolmentAPI.SafeTokenProcess;
using Xunit;

namespace SafetokenEnrolmentAPI.Tests
{
    public class CryptoTests
    {
        [Fact]
        public void EncryptedPanDecryptsBackAndNonBase64IsHandedBackButFailedEncryptionThrows()
        {
            string encrypted = ProcessSafetoken.Encrypt("5061239999123456");

            Assert.NotEqual("5061239999123456", encrypted);
            Assert.Equal("5061239999123456", ProcessSafetoken.IBS_Decrypt(encrypted));
            Assert.Equal("not base64!", ProcessSafetoken.IBS_Decrypt("not base64!"));
            Assert.ThrowsAny<Exception>(() => ProcessSafetoken.Encrypt(null));
        }
    }
}
