/*
 * Renders the failure page shown when getting Travis CI access did not succeed. It shows the
 * model's ErrorMessage and asks the user to check that the GitHub account signed in to this
 * browser can use Travis CI. The model must be non-null, because ErrorMessage is read without a
 * null check. A null ErrorMessage writes nothing, so the sentence simply ends after the colon.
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
    
    #line 1 "/Views/Travis/RecieveAccessToken.cshtml"
using LocalWeb

    #line default
    #line hidden
    ;
    
    #line 2 "/Views/Travis/RecieveAccessToken.cshtml"
using Web

    #line default
    #line hidden
    ;
    
    #line 3 "/Views/Travis/RecieveAccessToken.cshtml"
using Web.HtmlHelpers

    #line default
    #line hidden
    ;
    #line 4 "/Views/_ViewImports.cshtml"
using Web.Models

    #line default
    #line hidden
    ;
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA256", @"0739f5576d401c0763ba3586ea67b6aae89c7ab5163555f0c691261fd4967256", @"/Views/Travis/RecieveAccessToken.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA256", @"d49ad12b555db5734a1ccc16dffac2bb495ff5f6e24650ebf62b900a7ac6618f", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Travis/RecieveAccessToken.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Travis_RecieveAccessToken : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<Web.Models.Travis.FailedTravisAuthenticationModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Emits all markup in one pass with no awaits, which is why warning 1998 is silenced here.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            ViewData["Title"] = "Authorization in Travis CI";
            // The message goes through Write, which HTML-encodes it, so text such as <b> inside an
            // error appears literally rather than as markup.
            WriteLiteral("\r\n\r\n\r\n<h2>Connection problem</h2>\r\n\r\n<div class=\"text-warning\">\r\n    <p>There was a problem accessing your account: ");
            Write(
#nullable restore
#line 13 "/Views/Travis/RecieveAccessToken.cshtml"
                                              Model.ErrorMessage

#line default
#line hidden
#nullable disable
            );
            // Closes the paragraph opened before the message. The guidance that follows is the
            // same for every error.
            WriteLiteral(@" </p>

    <p>
        Please make sure that user that is logged into Github in this browser have access to Travis CI
    </p>
</div>

<div>You can close this window and return to JalriVan app.</div>


");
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
        /// Typed helper for FailedTravisAuthenticationModel, set by the view activator along with
        /// the other injected properties; this view's body calls none of them.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<Web.Models.Travis.FailedTravisAuthenticationModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
