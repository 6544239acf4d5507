/*
 * Marks response schemas as nullable in the generated OpenAPI document when the controller action
 * behind a path declares a nullable reference result. Apply visits each path, and for a path whose
 * action qualifies it sets Nullable on every content schema of every response of every operation.
 * HasNullableReferenceReturnType finds the action through the first API description whose relative
 * path matches. It unwraps Task<T> and then ActionResult<T>, and reads the inner type's
 * nullability with the shared NullabilityInfoContext.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Jalrivan.Service.Common
{
    /// <summary>
    /// Nullability is not correctly exported to OpenAPI documentation.
    /// Swashbuckle currently doesn't infer nullability of reference types https://github.com/domaindrivendev/Swashbuckle.AspNetCore/issues/1120
    /// See also https://github.com/microsoft/aspnet-api-versioning/issues/608
    /// </summary>
    public class ReferenceNullabilityDocumentFilter : IDocumentFilter
    {
        private readonly NullabilityInfoContext nullabilityContext = new NullabilityInfoContext();

        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            foreach (var path in swaggerDoc.Paths)
            {
                if (HasNullableReferenceReturnType(context, path.Key))
                {
                    foreach (var operation in path.Value.Operations)
                    {
                        foreach (var response in operation.Value.Responses)
                        {
                            foreach (var content in response.Value.Content.Values)
                            {
                                content.Schema.Nullable = true;
                            }
                        }
                    }
                }
            }
        }

        private bool HasNullableReferenceReturnType(DocumentFilterContext context, string relativePath)
        {
            // Document paths begin with "/" but RelativePath does not, so "/api/items" becomes
            // "api/items" before comparison.
            string normalizedPath = relativePath.TrimStart('/');
            // First picks a single description, so when several operations share a path, that one
            // action decides for all of them.
            MethodInfo action = ((ControllerActionDescriptor)context.ApiDescriptions
                .First(d => d.RelativePath == normalizedPath)
                .ActionDescriptor)
                .MethodInfo;

            var returnType = this.nullabilityContext.Create(action.ReturnParameter);
            // The check is true only when the definition is Task<>, so Task<ActionResult<Foo?>>
            // unwraps to ActionResult<Foo?>.
            if (returnType.Type.IsGenericType &&
                returnType.Type.GetGenericTypeDefinition().IsAssignableFrom(typeof(Task<>)))
            {
                returnType = returnType.GenericTypeArguments[0];
            }

            if (returnType.Type.IsGenericType &&
                returnType.Type.GetGenericTypeDefinition().IsAssignableFrom(typeof(ActionResult<>)))
            {
                returnType = returnType.GenericTypeArguments[0];
            }
            else
            {
                // Actions without an ActionResult<T> wrapper, such as one returning Task<Foo?> or
                // IActionResult, never count as nullable.
                return false;
            }

            // Nullable is reported for a type annotated like Foo? in a nullable-enabled context.
            return returnType.WriteState == NullabilityState.Nullable;
        }
    }
}
