/*
 * Renders a fixed confirmation page saying that authorization in Travis CI succeeded and that the
 * window can be closed. The page takes a dynamic model and reads neither it nor any request data,
 * so every visit produces the same markup. Its only input to the surrounding layout is the Title
 * entry placed in ViewData.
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
    
    #line 1 "/Views/Travis/AuthorizationComplete.cshtml"
using LocalWeb

    #line default
    #line hidden
    ;
    
    #line 2 "/Views/Travis/AuthorizationComplete.cshtml"
using Web

    #line default
    #line hidden
    ;
    
    #line 3 "/Views/Travis/AuthorizationComplete.cshtml"
using Web.HtmlHelpers

    #line default
    #line hidden
    ;
    #line 3 "/Views/_ViewImports.cshtml"
using Web.Models

    #line default
    #line hidden
    ;
    /// <summary>
    /// Each attribute pairs a source view path with the SHA256 of its contents. The second entry
    /// covers the shared _ViewImports file, whose hash is the same in the other views here.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA256", @"6c579edbfd044edbc4d529cd097014747945a0c3f25c7378a5fcfe07bf45926c", @"/Views/Travis/AuthorizationComplete.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA256", @"d49ad12b555db5734a1ccc16dffac2bb495ff5f6e24650ebf62b900a7ac6618f", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Travis/AuthorizationComplete.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Travis_AuthorizationComplete : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole page in one pass and never awaits, even though it overrides the async
        /// ExecuteAsync, which is why warning 1998 (async without await) is switched off around it.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Set before any output so the entry is already in ViewData when the layout renders
            // after this body.
            ViewData["Title"] = "Authorized in Travis CI";
            WriteLiteral("\r\n<div class=\"text-center authorization-success\" style=\"margin-top: 100px\">\r\n    \r\n    <i class=\"fa fa-check big-green-check\" aria-hidden=\"true\"></i>\r\n  \r\n    <h2>JalriVan is authorized</h2>\r\n\r\n    <div>\r\n        You can close this window and return to JalriVan app.\r\n    </div>\r\n</div>\r\n\r\n\r\n\r\n\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The view activator fills these injected helpers before ExecuteAsync runs. The private
        /// setters keep other code from replacing them.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
