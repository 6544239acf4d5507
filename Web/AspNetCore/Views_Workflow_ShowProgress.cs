/*
 * Renders a waiting page for a running workflow, filled from a WorkflowStatusModel. The body
 * writes the workflow's status title and details and a Cancel link that goes back in browser
 * history, then registers a "scripts" section. That section, when the layout renders it, opens
 * Model.OpenExternalUrl in a new window if it is not empty. It then polls
 * /Workflow/WaitForCompletion with Model.WorkflowId once a second and reloads the page once a
 * response reports completed. Reloading requests this page again, so the server side decides what
 * the user sees next.
 */
#pragma warning disable 1591

namespace AspNetCore
{
    #line hidden
    using System.Net.Http;
    using System.Security.Claims;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Web;
    using Web.Models.Workflow;
    using Web.Models;
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"dd2463580c5f50020c6a9b5485bcb1cace997619", @"/Views/Workflow/ShowProgress.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"866ddd3ed7c348c9318afb9f7c705b8a2837a78d", @"/Views/_ViewImports.cshtml")]
    public class Views_Workflow_ShowProgress : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<WorkflowStatusModel>
    {
        #pragma warning disable 1998
        public override async Task ExecuteAsync()
        {
            ViewData["Title"] = "Operation in progress";

            WriteLiteral("\r\n<div class=\"row\">\r\n    <div class=\"center-block\" style=\"max-width: 400px;\">\r\n        <h3>\r\n            ");
            // Model.Workflow must be non-null here, and again on the next Write.
            Write(Model.Workflow.StatusTitle);
            WriteLiteral("\r\n        </h3>\r\n        ");
            // Html.Raw bypasses encoding, so StatusDetails is emitted as markup rather than text.
            Write(Html.Raw(Model.Workflow.StatusDetails));
            WriteLiteral("\r\n\r\n        <div class=\"action-panel\">\r\n            <a href=\"javascript:history.back()\" class=\"btn btn-default\">Cancel</a>\r\n        </div>\r\n    </div>\r\n</div>\r\n\r\n\r\n\r\n");
            // This only registers the callback; RenderScriptsSection runs when the layout renders
            // the "scripts" section, and ASP.NET Core raises an error if a defined section is
            // never rendered.
            DefineSection("scripts", RenderScriptsSection);
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<WorkflowStatusModel> Html { get; private set; }
        #pragma warning disable 1998
        /// <summary>
        /// Writes the inline script into the section's output at layout time, reading the same
        /// Model as the body.
        /// </summary>
        async Task RenderScriptsSection()
        {
            WriteLiteral("\r\n    <script>\r\n        var externalUrl = \"");
            // The raw value lands inside a JavaScript string literal; a null or empty value yields
            // "", which is falsy, so no window is opened.
            Write(Html.Raw(Model.OpenExternalUrl));
            WriteLiteral("\";\r\n\r\n        if (externalUrl) {\r\n            window.open(externalUrl, \"_blank\");\r\n        }\r\n\r\n        var statusChecker = function () {\r\n            $.get(\"/Workflow/WaitForCompletion?workflowId=");
            // WorkflowId goes into the query string through Write, so it is HTML-encoded.
            Write(Model.WorkflowId);
            // Each poll is scheduled only after the previous response succeeds, so requests never
            // overlap; with a 1000 ms delay and a 200 ms reply, checks start about every 1.2 s.
            // jQuery's $.get calls this callback only on success, so a failed request stops
            // polling.
            WriteLiteral("\",\r\n                null,\r\n                function (data) {\r\n                    if (data.completed) {\r\n                        location.reload();\r\n                    } else {\r\n                        setTimeout(statusChecker, 1000);\r\n                    }\r\n                });\r\n        };\r\n\r\n        setTimeout(statusChecker, 1000);\r\n    </script>\r\n\r\n");
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
