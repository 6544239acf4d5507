/*
 * Renders the Azure DevOps success page: a check mark, a note that the window can be closed and,
 * when known, the account that was authorized. The only branch depends on Model.UserName. After
 * it, a fixed hint tells the user to sign in to the other account in this browser first if a
 * different account is wanted. Model must be non-null, since UserName is read from it directly.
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
    
    #line 1 "/Views/Vsts/AuthorizationComplete.cshtml"
using System.Threading.Tasks

    #line default
    #line hidden
    ;
    
    #line 2 "/Views/Vsts/AuthorizationComplete.cshtml"
using LocalWeb

    #line default
    #line hidden
    ;
    
    #line 3 "/Views/Vsts/AuthorizationComplete.cshtml"
using Web

    #line default
    #line hidden
    ;
    
    #line 4 "/Views/Vsts/AuthorizationComplete.cshtml"
using Web.HtmlHelpers

    #line default
    #line hidden
    ;
    #line 5 "/Views/_ViewImports.cshtml"
using Web.Models

    #line default
    #line hidden
    ;
    /// <summary>
    /// Checksums of this view's source and of the shared _ViewImports source, each keyed by its
    /// path.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA256", @"30d99ccb0d882c5d62486581979c9b3f420aacb7d0c21291919e2ca4dbd5b43d", @"/Views/Vsts/AuthorizationComplete.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA256", @"d49ad12b555db5734a1ccc16dffac2bb495ff5f6e24650ebf62b900a7ac6618f", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Vsts/AuthorizationComplete.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Vsts_AuthorizationComplete : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<Web.Models.Vsts.CompletedVstsAuthenticationModel>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Set first so the Title entry is in ViewData before the layout renders around this
            // body.
            ViewData["Title"] = "Authorized in Azure DevOps";
            WriteLiteral("\r\n<div class=\"text-center authorization-success\" style=\"margin-top: 100px\">\r\n\r\n    <div class=\"big-green-check\">\r\n        <i class=\"fa fa-check\" aria-hidden=\"true\"></i>    \r\n    </div>\r\n\r\n    <h2>JalriVan is authorized</h2>\r\n\r\n    <div style=\"margin-bottom: 20px\">\r\n        You can close this window and return to JalriVan app.\r\n    </div>\r\n");
#nullable restore
#line 22 "/Views/Vsts/AuthorizationComplete.cshtml"
     // Only null hides the account line. An empty string still renders "Account:" followed by an
     // empty bold element. For UserName = "someone", the line reads Account: someone, with the
     // name in bold.
     if (Model.UserName != null)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div>\r\n            Account: <b>");
#nullable restore
#line 24 "/Views/Vsts/AuthorizationComplete.cshtml"
                  // HTML-encoded, so a name containing < or & is shown as text.
                  Write(Model.UserName);

#line default
#line hidden
#nullable disable
            // Closes the bold name and the account div. Both tags are opened and closed inside the
            // if, so the markup stays balanced whichever way the branch goes.
            WriteLiteral("</b>\r\n        </div>  \r\n");
#nullable restore
#line 26 "/Views/Vsts/AuthorizationComplete.cshtml"
    }

#line default
#line hidden
#nullable disable
            // Written on both paths after the branch; it also closes the outer centered div opened
            // at the top.
            WriteLiteral("    <div>\r\n        If you need to use another Microsoft account, <br/>\r\n        sign in to it in this browser before connecting.\r\n    </div>\r\n</div>\r\n\r\n\r\n");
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
        /// Typed to CompletedVstsAuthenticationModel like the page itself. The view activator fills
        /// it, and this view's body does not call it.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<Web.Models.Vsts.CompletedVstsAuthenticationModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
