/*
 * Runs the identity stub and the web app as separate dotnet processes and drives them over HTTPS
 * as a browser would. Servers is an xUnit class fixture, so both processes start once for all
 * JobTests, are polled until they answer, and have their process trees killed after the last test.
 * Each test gets its own cookie jar through Browser, which keeps sign-ins apart, and SignIn walks
 * the code flow including the form_post hop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace HydraStarter.Tests
{
    /// <summary>Starts the stand-in and the program as the README does, and ends both.</summary>
    public sealed class Servers : IDisposable
    {
        /// <summary>
        /// AppContext.BaseDirectory is
        /// tests/HydraStarter.Tests/bin/&lt;configuration&gt;/&lt;framework&gt;/, so five levels up
        /// is the repository root that the project paths and src/wwwroot are relative to.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        /// <summary>
        /// Field initializers run before the constructor body, so both servers are already starting
        /// when polling begins.
        /// </summary>
        private readonly Process[] _processes = { Start("stubs/IdentityStub"), Start("src") };

        private static Process Start(string project) =>
            Process.Start(new ProcessStartInfo("dotnet", "run --project " + project) { WorkingDirectory = Root });

        public Servers()
        {
            using var client = new HttpClient();
            foreach (var url in new[] { "https://localhost:5101", "https://localhost:5001" })
            {
                // Any HTTP response, even an error status, counts as up, since only a failed
                // request faults the task; 240 tries with 500 ms pauses give each server about two
                // minutes, after which the constructor returns anyway.
                for (var tries = 0; !client.GetAsync(url).ContinueWith(get => get.IsCompletedSuccessfully).Result && tries < 240; tries++)
                {
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Whole trees are killed because dotnet run starts the built app as a child process, which
        /// would otherwise outlive it and hold its port.
        /// </summary>
        public void Dispose() => Array.ForEach(_processes, process => process.Kill(entireProcessTree: true));
    }

    public class JobTests : IClassFixture<Servers>
    {
        private const string Provider = "https://localhost:5101/7d3c1e52-0b8f-4c2a-9e61-5a4f2b8c9d10/oauth2/v2.0/";

        // One browser: two clients on one cookie jar, one following redirects, one showing them.
        private static (HttpClient Follows, HttpClient Stays) Browser()
        {
            var cookies = new CookieContainer();
            HttpClient Client(bool follow) => new HttpClient(new HttpClientHandler { CookieContainer = cookies, AllowAutoRedirect = follow })
            {
                BaseAddress = new Uri("https://localhost:5001")
            };
            return (Client(true), Client(false));
        }

        // Signs in at the provider's form, then posts its form_post page back as the browser's script does.
        private static async Task<(HttpClient Follows, HttpClient Stays, HttpResponseMessage Landing)> SignIn(string user)
        {
            var (follows, stays) = Browser();
            // After the challenge redirects are followed, the last request is the stub's authorize
            // URL, whose query (redirect_uri, state, nonce) the stub reads again when the user
            // name is posted to that same URI.
            var form = (await follows.GetAsync("/Account/SignIn")).RequestMessage.RequestUri;
            var page = await (await follows.PostAsync(form, new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = user }))).Content.ReadAsStringAsync();
            var fields = Regex.Matches(page, "name=(\\w+) value=\"([^\"]*)\"").ToDictionary(field => field.Groups[1].Value, field => field.Groups[2].Value);
            // The action is the app's redirect_uri; posting there lets the app redeem the code at
            // the stub's token endpoint and redirect, and Follows ends on the page returned as
            // Landing.
            return (follows, stays, await follows.PostAsync(Regex.Match(page, "action=\"([^\"]+)\"").Groups[1].Value, new FormUrlEncodedContent(fields)));
        }

        [Fact]
        public async Task SignIn_lands_the_user_signed_in_on_home()
        {
            var landing = (await SignIn("ada@hydra.test")).Landing;
            Assert.Equal("/", landing.RequestMessage.RequestUri.AbsolutePath);
            // The name shown is preferred_username, the user principal name, not displayName.
            Assert.Equal("Signed in as ada@hydra.test", await landing.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task SignOut_ends_at_the_provider_then_on_home_signed_out()
        {
            var (follows, stays, _) = await SignIn("uma@hydra.test");
            // Stays leaves the sign-out redirect unfollowed so that its Location can be checked.
            var endSession = (await stays.GetAsync("/Account/SignOut")).Headers.Location;
            Assert.StartsWith(Provider + "logout", endSession.ToString());
            var end = await follows.GetAsync(endSession);
            Assert.Equal("/", end.RequestMessage.RequestUri.AbsolutePath);
            Assert.Equal("Nobody is signed in", await end.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task SignedOut_sends_a_signed_in_user_home_still_signed_in()
        {
            Assert.Equal("Signed in as uma@hydra.test", await (await SignIn("uma@hydra.test")).Follows.GetStringAsync("/Account/SignedOut"));
        }

        [Theory]
        [InlineData("AccessDenied")]
        [InlineData("Error")]
        public async Task Error_pages_are_served_from_the_web_root(string page)
        {
            var response = await Browser().Follows.GetAsync("/Account/" + page);
            Assert.Equal("text/html", response.Content.Headers.ContentType.MediaType);
            Assert.Equal(File.ReadAllText(Path.Combine(Servers.Root, "src/wwwroot/ErrorPages", page + ".html")), await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task DebugAuth_shows_the_signed_in_users_graph_data_and_endpoints()
        {
            var text = await (await SignIn("uma@hydra.test")).Follows.GetStringAsync("/Debug/auth");
            // In the stub's directory uma is in group-users but not group-admins, so memberOf must
            // list only her groups.
            Assert.Contains("\"Id\": \"user-uma\"", text);
            Assert.Contains("Hydra Starter Test Organization", text);
            Assert.Contains("\"Id\": \"group-users\"", text);
            Assert.DoesNotContain("group-admins", text);
            Assert.Contains("instance: https://localhost:5101/:\nEndpoint Graph instance: https://localhost:5101/v1.0:\nEndpoint Graph scope: User.Read:", text);
        }

        [Fact]
        public async Task DebugAuth_without_sign_in_is_a_challenge()
        {
            Assert.StartsWith(Provider + "authorize", (await Browser().Stays.GetAsync("/Debug/auth")).Headers.Location.ToString());
        }
    }
}
