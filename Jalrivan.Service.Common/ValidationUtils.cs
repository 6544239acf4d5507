/*
 * Turns an invalid model state into a ServiceException with code InvalidArguments. Its message
 * joins at most the first three validation errors with " | ".
 */
using System.Linq;
using Jalrivan.Entities.ServerApi;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Jalrivan.Service.Common
{
    public static class ValidationUtils
    {
        public static void EnsureValidModelState(ModelStateDictionary modelState)
        {
            if (!modelState.IsValid)
            {
                string validationError = string.Join(" | ", modelState.Values
                    .SelectMany(v => v.Errors)
                    .Take(3)
                    .Select(e =>
                    {
                        // An error raised by a binding exception may have an empty message. In
                        // that case the exception's message is used, or an empty string if there
                        // is no exception.
                        if (string.IsNullOrEmpty(e.ErrorMessage))
                        {
                            return e.Exception?.Message ?? "";
                        }

                        return e.ErrorMessage;
                    }));
                throw new ServiceException("InvalidArguments", validationError);
            }
        }
    }
}
