/*
 * Answers GET Index with plain text naming the signed-in user, or saying nobody is signed in.
 */
using Microsoft.AspNetCore.Mvc;

namespace HydraStarter.Controllers
{
    public class HomeController : Controller
    {
        [HttpGet]
        public IActionResult Index()
        {
            return Content(User.Identity.IsAuthenticated
                ? $"Signed in as {User.Identity.Name}"
                : "Nobody is signed in");
        }
    }
}
