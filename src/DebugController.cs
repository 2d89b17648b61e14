/*
 * Exposes one authenticated endpoint that returns a plain-text dump of the signed-in user's
 * identity data for troubleshooting. It first reads the group claims from the current principal.
 * It then calls Microsoft Graph on the user's behalf for the profile, the organization list and
 * the user's memberships. Last, it appends the configured identity and Graph endpoints. Graph
 * tokens are acquired through the user's sign-in, with the scopes taken from the
 * DownstreamApi:Scopes configuration section.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Identity.Web;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Kiota.Abstractions;
using Newtonsoft.Json;
using HydraStarter.Controllers;

namespace Portal.Controllers
{
    /// <summary>
    /// When a Graph call needs consent or a fresh sign-in, this attribute turns the resulting
    /// exception into a challenge for the scopes under DownstreamApi:Scopes instead of an error
    /// response.
    /// </summary>
    [AuthorizeForScopes(ScopeKeySection = "DownstreamApi:Scopes")]
    [Authorize]
    [Route("[controller]")]
    [ApiController]
    public class DebugController : ControllerBase
    {
        private ILogger<HomeController> _logger;
        private readonly IConfiguration _configuration;
        private IHttpContextAccessor _httpContext;
        private readonly IWebHostEnvironment _env;
        private readonly GraphServiceClient _graphServiceClient;
        public DebugController(
            ILogger<HomeController> logger,
            IConfiguration configuration,
            IHttpContextAccessor httpContextAccessor,
            IWebHostEnvironment hostingEnvironment,
            GraphServiceClient graphServiceClient)
        {
            _logger = logger;
            _configuration = configuration;
            _httpContext = httpContextAccessor;
            _env = hostingEnvironment;
            _graphServiceClient = graphServiceClient;
        }
        /// <summary>
        /// Combined with the controller route this gives GET /Debug/auth.
        /// </summary>
        [HttpGet("auth")]
        public async Task<string> GetAuthTask()
        {
            var claimsList = new List<string>();
            var claims = "";
            // Each group claim value is added both to a list and to a space-separated string, so
            // groups g1 and g2 give "g1 g2 ".
            foreach (var claim in _httpContext.HttpContext.User.FindAll("groups") ?? new List<Claim>())
            {
                claimsList.Add(claim.Value);
                claims += claim.Value + " ";
            }
            // The three Graph calls run one after another, each awaited before the next starts,
            // and any Graph error thrown here propagates out of the action.
            User currentUser = await _graphServiceClient.Me
                .GetAsync();
            OrganizationCollectionResponse currentOrganization = await _graphServiceClient.Organization
                .GetAsync();
            var memberships = await _graphServiceClient.Me.MemberOf
                .GetAsync();
            var organization = "";
            // The iterator walks the first response and follows any next-page links, serializing
            // each organization into one concatenated string; returning true from the callback
            // keeps iteration going.
            var pageIterator = PageIterator<Organization, OrganizationCollectionResponse>
                .CreatePageIterator(
                    _graphServiceClient,
                    currentOrganization,
                    (organizationItem) =>
                    {
                        organization += JsonConvert.SerializeObject(organizationItem);
                        return true;
                    }
                );
            await pageIterator.IterateAsync();
            // The organization section serializes the first response object; configuration values
            // are read per request, and a missing key renders as empty text.
            var output = "Showing user details for debugging:\n" +
            "-------------------------------------------------------------------------------------\n" +
            $"Graph user ME object:\n{JsonConvert.SerializeObject(currentUser, Formatting.Indented)}\n" +
            "-------------------------------------------------------------------------------------\n" +
            $"Graph organization object:\n{JsonConvert.SerializeObject(currentOrganization, Formatting.Indented)}\n" +
            "-------------------------------------------------------------------------------------\n" +
            $"WebAuthenticationHelper User object:\n{JsonConvert.SerializeObject(memberships, Formatting.Indented)}\n" +
            "-------------------------------------------------------------------------------------\n" +
            $"Endpoint AAD instance: {_configuration["AzureAd:Instance"]}:\n" +
            $"Endpoint Graph instance: {_configuration["DownstreamApi:BaseUrl"]}:\n" +
            $"Endpoint Graph scope: {_configuration["DownstreamApi:Scopes"]}:\n";

            // A string returned from this action is written as a text/plain response body.
            return output;
        }
    }
}
