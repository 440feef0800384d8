/*
 * Obtains a read-only Google Calendar OAuth token once: loads the client secret beside the
 * executable, has the broker prompt in a browser, and keeps the token under that folder for later
 * reuse.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Util.Store;

namespace Credential_Generator
{
    class Program
    {
        private static readonly string[] _scopes = { CalendarService.Scope.CalendarReadonly };

        private static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a file URI, so its path is unescaped (for example %20 back to a
                // space) before the directory is taken.
                var uriBuild = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uriBuild.Path));
            }
        }

        static void Main(string[] args)
        {
            Console.WriteLine("You will see a browser window open to ask for you Google authentication credentials.");
            using (var stream = new FileStream(Path.Combine(AssemblyDirectory, "client_secret.json"), FileMode.Open, FileAccess.Read))
            {
                var credentialFileName = Path.Combine(AssemblyDirectory, ".credentials/google-calendar.json");

                // Result blocks until browser consent finishes; true makes the store path absolute
                // rather than under the user profile.
                var credentials = GoogleWebAuthorizationBroker.AuthorizeAsync(
                    GoogleClientSecrets.Load(stream).Secrets,
                    _scopes, "user", CancellationToken.None,
                    new FileDataStore(credentialFileName, true)).Result;

                Console.WriteLine("Credential file saved to: " + credentialFileName);
                Console.WriteLine("You may now close this window");
            }
            // Keeps the console open until Enter is pressed.
            Console.ReadLine();

        }
    }

}
