/*
 * Shows a waiting page for a running workflow and polls the server until the workflow finishes.
 * The body prints the workflow's status title and status details. The scripts section first opens
 * the model's OpenExternalUrl in a new tab when it is non-empty. It then asks the
 * WaitForCompletion action of Workflow each second whether the workflow has completed. When the
 * answer's completed flag is true the page reloads, so the next response for this same URL decides
 * what the user sees after completion.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default 
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    
    #line 1 "/Views/Workflow/ShowProgress.cshtml"
using LocalWeb

    #line default
    #line hidden
    ;
    
    #line 2 "/Views/Workflow/ShowProgress.cshtml"
using Web

    #line default
    #line hidden
    ;
    
    #line 3 "/Views/Workflow/ShowProgress.cshtml"
using Web.HtmlHelpers

    #line default
    #line hidden
    ;
    #line 4 "/Views/_ViewImports.cshtml"
using Web.Models

    #line default
    #line hidden
    ;
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA256", @"9508c2ecce65300d11d65affa253b82bb777108e950bd60bee547c81f09c82d5", @"/Views/Workflow/ShowProgress.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA256", @"d49ad12b555db5734a1ccc16dffac2bb495ff5f6e24650ebf62b900a7ac6618f", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Workflow/ShowProgress.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Workflow_ShowProgress : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<Web.Models.Workflow.WorkflowStatusModel>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            ViewData["Title"] = "Operation in progress";
            WriteLiteral("\r\n<div class=\"row\">\r\n    <div class=\"center-block\" style=\"max-width: 400px;\">\r\n        <h3>\r\n            ");
            // Model.Workflow must be non-null; the title is HTML-encoded.
            Write(
#nullable restore
#line 13 "/Views/Workflow/ShowProgress.cshtml"
       Model.Workflow.StatusTitle

#line default
#line hidden
#nullable disable
            );
            WriteLiteral("\r\n        </h3>\r\n        ");
            // Html.Raw writes StatusDetails without encoding, so its tags render as markup and the
            // value must already be HTML.
            Write(
#nullable restore
#line 15 "/Views/Workflow/ShowProgress.cshtml"
   Html.Raw(Model.Workflow.StatusDetails)

#line default
#line hidden
#nullable disable
            );
            // Cancel only steps back in browser history. It calls nothing on the server about the
            // workflow.
            WriteLiteral(@"

        <div class=""action-panel"">
            <a href=""javascript:history.back()"" class=""btn btn-default"">Cancel</a>
        </div>
    </div>
</div>



");
            // The script calls $.get, so jQuery must already be loaded at the point where the
            // layout renders this section.
            DefineSection("scripts", async() => {
                WriteLiteral("\r\n    <script>\r\n        var externalUrl = \"");
#nullable restore
#line 27 "/Views/Workflow/ShowProgress.cshtml"
                      // The URL is written raw inside the double-quoted string, so an ampersand in
                      // it reaches window.open unchanged. When it writes nothing, externalUrl is
                      // an empty string, which is falsy, and no tab opens.
                      Write(Html.Raw(Model.OpenExternalUrl));

#line default
#line hidden
#nullable disable
                WriteLiteral("\";\r\n\r\n        if (externalUrl) {\r\n            window.open(externalUrl, \"_blank\");\r\n        }\r\n\r\n        var statusChecker = function () {\r\n            $.get(\"/Workflow/WaitForCompletion?workflowId=");
#nullable restore
#line 34 "/Views/Workflow/ShowProgress.cshtml"
                                             // WorkflowId is HTML-encoded into the query string,
                                             // and every poll sends the same id.
                                             Write(Model.WorkflowId);

#line default
#line hidden
#nullable disable
                // Each check schedules the next one a second after its answer arrives rather than
                // on a fixed interval, so checks never overlap. Only a success callback is given,
                // so a failed request schedules no further check and the page then waits until it
                // is reloaded by hand.
                WriteLiteral("\",\r\n                null,\r\n                function (data) {\r\n                    if (data.completed) {\r\n                        location.reload();\r\n                    } else {\r\n                        setTimeout(statusChecker, 1000);\r\n                    }\r\n                });\r\n        };\r\n\r\n        setTimeout(statusChecker, 1000);\r\n    </script>\r\n\r\n");
            }
            );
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
        /// <summary>
        /// Typed to WorkflowStatusModel and set by the view activator before ExecuteAsync; this
        /// view uses it for Html.Raw.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<Web.Models.Workflow.WorkflowStatusModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
