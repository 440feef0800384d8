/*
 * Writes a client secret and an unexpired saved token beside the test binaries. It then runs the
 * Google_Authentication_Key_Setup program's entry point and checks that the program prints the
 * token folder's path. The assembly attribute turns off parallel tests, which matters because both
 * test classes write the same files and this one redirects Console.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class CredentialGeneratorTests
    {
        /// <summary>Writes client_secret.json and a saved, unexpired token beside the built programs.</summary>
        internal static void WriteSecretAndToken()
        {
            var dir = AppContext.BaseDirectory;
            File.WriteAllText(Path.Combine(dir, "client_secret.json"), "{\"installed\":{\"client_id\":\"id\",\"client_secret\":\"secret\"}}");
            // The token store is a directory, even though its name ends in .json. Google.Apis'
            // file store names a token saved for user "user" by the response type's full name plus
            // "-user".
            var tokens = Directory.CreateDirectory(Path.Combine(dir, ".credentials/google-calendar.json")).FullName;
            // IssuedUtc is now and expires_in is 3600, so the token stays valid for an hour.
            File.WriteAllText(Path.Combine(tokens, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user"),
                $"{{\"access_token\":\"token\",\"token_type\":\"Bearer\",\"expires_in\":3600,\"refresh_token\":\"refresh\",\"IssuedUtc\":\"{DateTime.UtcNow:O}\"}}");
        }

        [Fact]
        public void SavedTokenIsUsedAndItsPathPrinted()
        {
            WriteSecretAndToken();
            var output = new StringWriter();
            var (stdout, stdin) = (Console.Out, Console.In);
            Console.SetOut(output);
            // With empty input, any read from the console gets end of input at once and does not
            // wait.
            Console.SetIn(new StringReader(""));
            try
            {
                Assembly.Load("Google_Authentication_Key_Setup").EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetIn(stdin);
            }
            Assert.Contains("Credential file saved to: " + Path.Combine(AppContext.BaseDirectory, ".credentials/google-calendar.json"), output.ToString());
        }
    }
}
