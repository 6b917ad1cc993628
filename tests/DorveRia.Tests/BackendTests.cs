using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DorveRia.Config;
using DorveRia.Services;
using Xunit;

namespace DorveRia.Tests
{
    /// <summary>AuthService and BackendRenderService against the stand-in backend.</summary>
    [Collection("host")]
    public class BackendTests
    {
        /// <summary>
        /// A plain shared HttpClient plays the browser, visiting the pages the plug-in would open:
        /// the Google sign-in page and the checkout page.
        /// </summary>
        private static readonly HttpClient Browser = new HttpClient();
        private readonly HostFixture _host;

        public BackendTests(HostFixture host)
        {
            _host = host;
        }

        [Fact]
        public async Task SignIn_Register_RefusedUntilVerified_ThenToken()
        {
            // A new registration gives needsCode true and no token, and Login throws
            // RequiresVerificationException until the code has been verified.
            var (needsCode, token, _) = await AuthService.Register("new@example.com", "pw");
            Assert.True(needsCode);
            Assert.Null(token);
            await Assert.ThrowsAsync<RequiresVerificationException>(() => AuthService.Login("new@example.com", "pw"));

            var verified = await AuthService.Verify("new@example.com", _host.LastCode("new@example.com"));
            Assert.False(string.IsNullOrEmpty(verified.jwt));
            // A freshly registered account holds 0 credits.
            Assert.Equal(0, (await AuthService.Login("new@example.com", "pw")).credits);
        }

        [Fact]
        public async Task SignIn_Errors_CarryTheServerMessage_AndResendGivesANewCode()
        {
            var (email, _) = _host.SignUp(0);
            // ThrowsAsync<Exception> passes only for the exact Exception type, so the server's
            // error text must come back as a plain Exception carrying the server message.
            var wrong = await Assert.ThrowsAsync<Exception>(() => AuthService.Login(email, "not-it"));
            Assert.Equal("Invalid email or password.", wrong.Message);

            await AuthService.Register("resend@example.com", "pw");
            var first = _host.LastCode("resend@example.com");
            // Resending replaces the stored code, so the first code is rejected afterwards and
            // only the second one verifies.
            await AuthService.ResendVerification("resend@example.com");
            var second = _host.LastCode("resend@example.com");
            var stale = await Assert.ThrowsAsync<Exception>(() => AuthService.Verify("resend@example.com", first));
            Assert.Equal("Invalid verification code.", stale.Message);
            Assert.False(string.IsNullOrEmpty((await AuthService.Verify("resend@example.com", second)).jwt));
        }

        [Fact]
        public async Task SignIn_Google_PendingUntilTheSignInPage_ThenSignedIn()
        {
            var session = Guid.NewGuid().ToString();
            // Polling before the sign-in page has been visited reports pending, because the server
            // links a session to an email only on GET /auth/google.
            Assert.True((await AuthService.PollGoogleAuth(session)).pending);

            (await Browser.GetAsync($"{ConfigManager.BackendUrl}/auth/google?session={session}&email=g@example.com")).EnsureSuccessStatusCode();

            // This poll consumes the session on the server, so polling the same session again
            // would report pending.
            var result = await AuthService.PollGoogleAuth(session);
            Assert.False(result.pending);
            Assert.Equal("g@example.com", result.email);
            Assert.Equal(0, await BackendRenderService.GetCredits(result.token));
        }

        [Fact]
        public async Task Render_ReturnsTheImage_AndCachesTheNewCredits()
        {
            var (_, token) = _host.SignUp(3);
            var png = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();

            var image = await BackendRenderService.RenderImage(token, png, "photoreal", "Viewport: Top (Wireframe)");

            Assert.Equal(png, image);
            // 3 credits minus 1 for a single render leaves 2, which is the value cached from the
            // response.
            Assert.Equal(2, ConfigManager.GetCachedCredits());
        }

        [Fact]
        public async Task DualRender_ReturnsBothImages_ForTwoCredits()
        {
            var (_, token) = _host.SignUp(2);
            // A token that is already cancelled must throw an OperationCanceledException or a
            // subclass of it. The later dual render still ends at 0 from 2, which shows that the
            // cancelled call spent no credit.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => BackendRenderService.RenderDual(
                token, new byte[] { 1 }, new byte[] { 2 }, "p", cancellationToken: new System.Threading.CancellationToken(true)));
            var (a, b) = await BackendRenderService.RenderDual(token, new byte[] { 1, 2 }, new byte[] { 3 }, "photoreal", "A", "B");

            Assert.Equal(new byte[] { 1, 2 }, a);
            Assert.Equal(new byte[] { 3 }, b);
            Assert.Equal(0, ConfigManager.GetCachedCredits());
        }

        [Fact]
        public async Task Render_Refused_WithTooFewCredits_OrAnUnknownToken()
        {
            var (_, token) = _host.SignUp(1);
            // A dual render costs 2 and the account holds 1, so the server refuses it and reports
            // 1 credit without taking any. The single render that follows then takes the balance
            // from 1 to 0.
            var dual = await Assert.ThrowsAsync<InsufficientCreditsException>(
                () => BackendRenderService.RenderDual(token, new byte[] { 1 }, new byte[] { 2 }, "p"));
            Assert.Equal(1, dual.CurrentCredits);

            await BackendRenderService.RenderImage(token, new byte[] { 1 }, "p");
            var single = await Assert.ThrowsAsync<InsufficientCreditsException>(
                () => BackendRenderService.RenderImage(token, new byte[] { 1 }, "p"));
            Assert.Equal(0, single.CurrentCredits);

            // An unknown token makes the server answer 401, which both calls surface as
            // UnauthorizedAccessException.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => BackendRenderService.RenderImage("unknown", new byte[] { 1 }, "p"));
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => BackendRenderService.GetCredits("unknown"));
        }

        [Fact]
        public async Task Checkout_GivesAUrl_AndAddsNoCredits()
        {
            var (_, token) = _host.SignUp(4);

            // The checkout URL points at the backend's own /checkout page, and visiting it must
            // leave the balance at 4.
            var url = await BackendRenderService.GetCheckoutUrl(token, "10");
            (await Browser.GetAsync(url)).EnsureSuccessStatusCode();

            Assert.StartsWith(ConfigManager.BackendUrl, url);
            Assert.Equal(4, await BackendRenderService.GetCredits(token));
        }
    }
}
