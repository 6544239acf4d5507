/*
 * Renders the Azure DevOps failure page. It shows the model's error message, the signed-in
 * identity when the model resolved one, and a checklist that names the account URL twice. After
 * that it suggests signing out of all accounts and retrying, or connecting with a personal access
 * token. Model must be non-null, and every model value goes through Write, so each one is
 * HTML-encoded.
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
    
    #line 1 "/Views/Vsts/RecieveAccessToken.cshtml"
using LocalWeb

    #line default
    #line hidden
    ;
    
    #line 2 "/Views/Vsts/RecieveAccessToken.cshtml"
using Web

    #line default
    #line hidden
    ;
    
    #line 3 "/Views/Vsts/RecieveAccessToken.cshtml"
using Web.HtmlHelpers

    #line default
    #line hidden
    ;
    #line 4 "/Views/_ViewImports.cshtml"
using Web.Models

    #line default
    #line hidden
    ;
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA256", @"78604b0a02714b2bf76e745be2fc344b7e3a9acf49a649ffc640ccd80e292cc2", @"/Views/Vsts/RecieveAccessToken.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA256", @"d49ad12b555db5734a1ccc16dffac2bb495ff5f6e24650ebf62b900a7ac6618f", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Vsts/RecieveAccessToken.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Vsts_RecieveAccessToken : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<Web.Models.Vsts.FailedVstsAuthenticationModel>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            ViewData["Title"] = "Authorization in Azure DevOps";
            // A null ErrorMessage writes nothing, so the sentence simply ends after the colon.
            WriteLiteral("\r\n<h2>Connection problem</h2>\r\n\r\n<div class=\"text-warning\">\r\n    <p>There was a problem accessing your account: ");
            Write(
#nullable restore
#line 13 "/Views/Vsts/RecieveAccessToken.cshtml"
                                              Model.ErrorMessage

#line default
#line hidden
#nullable disable
            );
            WriteLiteral(" </p>\r\n");
#nullable restore
#line 14 "/Views/Vsts/RecieveAccessToken.cshtml"
     // The identity line appears only when ResolvedUserName has text. Email and id are not
     // checked, so a missing email leaves an empty gap. For name N, email E and id 7, the line
     // reads: You are signed in as N (E, 7).
     if (!string.IsNullOrEmpty(Model.ResolvedUserName))
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <p>You are signed in as ");
#nullable restore
#line 16 "/Views/Vsts/RecieveAccessToken.cshtml"
                           Write(Model.ResolvedUserName);

#line default
#line hidden
#nullable disable
            // The opening parenthesis and the comma below are literal separators written between
            // the three values.
            WriteLiteral(" (");
#nullable restore
#line 16 "/Views/Vsts/RecieveAccessToken.cshtml"
                                                  Write(Model.ResolvedUserEmail);

#line default
#line hidden
#nullable disable
            WriteLiteral(", ");
#nullable restore
#line 16 "/Views/Vsts/RecieveAccessToken.cshtml"
                                                                           Write(Model.ResolvedUserId);

#line default
#line hidden
#nullable disable
            // Ends the sentence and the paragraph inside the branch, so the markup stays balanced
            // when the branch is skipped.
            WriteLiteral(").</p>\r\n");
#nullable restore
#line 17 "/Views/Vsts/RecieveAccessToken.cshtml"
    }

#line default
#line hidden
#nullable disable
            // The checklist always appears, whatever the branch above did.
            WriteLiteral(@"
    <p>
        Please make sure that:
    </p>
    <ul>
        <li>Account url is correct and accessible: ");
#nullable restore
#line 22 "/Views/Vsts/RecieveAccessToken.cshtml"
                                              // Url is written twice, once as the address to check
                                              // and once as the resource the browser's user must
                                              // reach. Both are encoded text, not links.
                                              Write(Model.Url);

#line default
#line hidden
#nullable disable
            WriteLiteral("</li>\r\n        <li>User that is logged in this browser has access to ");
#nullable restore
#line 23 "/Views/Vsts/RecieveAccessToken.cshtml"
                                                        Write(Model.Url);

#line default
#line hidden
#nullable disable
            // Closes the list and the warning div opened before the error message. None of the
            // remaining text depends on the model.
            WriteLiteral(@"</li>
    </ul>

    <div>
        You can also try to sign out/forget all your Microsoft accounts in Azure DevOps.
        Then sign in with your Microsoft account that has access to the project,
        and try to connect again.
    </div>
    <div>
        As a workaround, you can try connecting using personal access token (PAT).
        Please see <a href=""https://support.example/i418"" target=""_blank"">https://support.example/i418</a> for troubleshooting steps.
    </div>
</div>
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
        /// Typed helper for FailedVstsAuthenticationModel, set by the view activator; this view
        /// writes through Write and never calls it.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<Web.Models.Vsts.FailedVstsAuthenticationModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
