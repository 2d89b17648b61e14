/*
 * Drives the browser sign-in and sign-out flow against an OpenID Connect provider and serves
 * static error pages. The sign-in, sign-out and error actions clear the server-side session first,
 * so data cached under the previous identity does not outlive the switch. Sign-out ends both the
 * local cookie and the provider session. The provider then sends the browser back to SignedOut,
 * which forwards to the home page.
 */
using System;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Web;
using Microsoft.Graph;
using HydraStarter.Controllers;

namespace Portal.Controllers
{
    /// <summary>
    /// Action names fill the template, so sign-in is reached as GET /Account/SignIn.
    /// </summary>
    [Route("[controller]/[action]")]
    public class AccountController : Controller
    {
        private readonly ILogger<HomeController> _logger;
        private readonly IHttpContextAccessor _httpContext;
        private readonly GraphServiceClient _graphServiceClient;
        public AccountController(
            ILogger<HomeController> logger,
            IHttpContextAccessor httpContextAccessor,
            GraphServiceClient graphServiceClient)
        {
            _logger = logger;
            _httpContext = httpContextAccessor;
            _graphServiceClient= graphServiceClient;
        }
        [HttpGet]
        public IActionResult SignIn()
        {
            // Url.Action builds the relative path of Home/Index, where the OIDC handler sends the
            // browser once the provider has authenticated it.
            var redirectUrl = Url.Action("Index", "Home");
            _httpContext.HttpContext.Session.Clear();

            // Challenge hands the request to the OpenID Connect handler, which redirects the
            // browser to the provider's login page, so this action renders nothing itself.
            return Challenge(
                new AuthenticationProperties { RedirectUri = redirectUrl },
                OpenIdConnectDefaults.AuthenticationScheme);
        }

        [HttpGet]
        public IActionResult SignOut()
        {
            _httpContext.HttpContext.Session.Clear();
            
            // The protocol argument makes this an absolute URL, because the provider, not this
            // app, redirects back to it after its own sign-out.
            var callbackUrl = Url.Action(nameof(SignedOut), "Account", values: null, protocol: Request.Scheme);

            // Signing out of the cookie scheme drops the local authentication cookie, and signing
            // out of the OIDC scheme redirects to the provider's end-session endpoint with the
            // callback above.
            return SignOut(new AuthenticationProperties { RedirectUri = callbackUrl },
                CookieAuthenticationDefaults.AuthenticationScheme,
                OpenIdConnectDefaults.AuthenticationScheme);
        }

        [HttpGet]
        public IActionResult SignedOut()
        {

            if (User.Identity.IsAuthenticated)
            {
                return RedirectToAction("Index", "Home");
            }

            // A signed-out user lands there too: signing out again would loop through the provider.
            return RedirectToAction("Index", "Home");
        }

        [HttpGet]
        public IActionResult AccessDenied()
        {
            _httpContext.HttpContext.Session.Clear();
            // A virtual path is resolved against the web root, so this page has to exist under the
            // web root's ErrorPages folder.
            return File
                (
                    "/ErrorPages/AccessDenied.html",
                    "text/html"
                );
        }

        [HttpGet]
        public IActionResult Error()
        {
            _httpContext.HttpContext.Session.Clear();
            return File
                (
                    "/ErrorPages/Error.html",
                    "text/html"
                );
        }

    }
}
