/*
 * Turns an invalid ModelState into a response before the action runs. GetErrors flattens a
 * ModelStateDictionary into ParameterError entries, one for each key that has at least one error
 * message, and returns null for a null or empty dictionary. When validation failed,
 * ModelValidFilterAttribute wraps that list with ApiResult.InvalidResult and replaces the message
 * with the context's error message if that is not blank. It then sets context.Result, which stops
 * the action from running; valid requests continue to the base filter. The check is timed with a
 * 10 ms reporting threshold.
 */
using System.Diagnostics;
using System.Linq;
using VelraTro.AspNetCore.Mvc;
using VelraTro.Model;
using VelraTro.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Logging;

namespace Microsoft.AspNetCore.Mvc.ModelBinding
{
    public static class ModelStateDictionaryExtentions
    {
        public static System.Collections.Generic.IList<ParameterError> GetErrors(this ModelStateDictionary modelStateDictionary)
        {
            if (modelStateDictionary is not null && modelStateDictionary.Count > 0)
            {
                // Every key first gets an entry, even one without errors: keys Name (one error)
                // and Age (none) give two entries, and the filter below then drops Age.
                var modelState = modelStateDictionary.Select(item =>
                {
                    var error = new ParameterError() { ParamName = item.Key };
                    error.ErrorMessages = new System.Collections.Generic.List<string>();
                    error.ErrorMessages.AddRange(item.Value.Errors.Select(error => error.ErrorMessage));
                    return error;
                }).ToList();

                if (modelState is not null)
                {
                    modelState = modelState.Where(m => m.ErrorMessages.Count > 0).ToList();
                }

                return modelState;
            }

            // A null or empty dictionary gives null rather than an empty list.
            return null;
        }
    }
}

namespace Microsoft.AspNetCore.Mvc.Filters
{
    public class ModelValidFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var stopWatch = Stopwatch.StartNew();
            // 如果模型状态不是有效的
            var modelState = context.ModelState;
            if (modelState.IsValid)
            {
                base.OnActionExecuting(context);
            }
            else
            {
                // The context's error message takes precedence over whatever message InvalidResult
                // sets, but only when it is not blank.
                var errorMessage = context.GetErrorMessage();
                var result = ApiResult.InvalidResult(modelState.GetErrors());
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    result.Message = errorMessage;
                }

                // Setting Result during OnActionExecuting makes MVC skip the action; the
                // ObjectResult then goes through normal output formatting.
                context.Result = new ObjectResult(result);
            }

            stopWatch.Stop();
            if (stopWatch.ElapsedMilliseconds > 10)
            {
                context.GetService<ILogger<ModelValidFilterAttribute>>().LogInformation("验证模型，耗时:{elapsed}毫秒", stopWatch.ElapsedMilliseconds);
            }
        }
    }
}
