using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Example.Controllers
{
    /// <summary>
    /// An [ApiController]: the framework answers invalid input, and the library rewrites that answer.
    /// </summary>
    [ApiController]
    [AllowAnonymous]
    [Route("api/checked")]
    public class CheckedController : ControllerBase
    {
        [HttpPost]
        public SampleModel Post(SampleModel model) => model;
    }
}
