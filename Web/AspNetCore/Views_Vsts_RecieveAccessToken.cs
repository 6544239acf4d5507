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
    using Web.Models.Vsts;
    using Jalrivan.Common;
    using Web.Models;
    /// <summary>
    /// Each attribute pairs a SHA1 checksum with a view path; the second one covers the shared
    /// imports view whose usings this class also carries.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"2d10fac3d2bea7bc5664c3cc11f7a7a53f0f9cb9", @"/Views/Vsts/RecieveAccessToken.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"866ddd3ed7c348c9318afb9f7c705b8a2837a78d", @"/Views/_ViewImports.cshtml")]
    public class Views_Vsts_RecieveAccessToken : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<FailedVstsAuthenticationModel>
    {
        #pragma warning disable 1998
        public override async Task ExecuteAsync()
        {
            // The layout page is rendered after this body, so a title set here is still visible to
            // it.
            ViewData["Title"] = "Authorization in Azure DevOps";

            WriteLiteral("\r\n<h2>Connection problem</h2>\r\n\r\n<div class=\"text-warning\">\r\n    <p>There was a problem accessing your account: ");
            // Write skips a null ErrorMessage, leaving the sentence without a reason.
            Write(Model.ErrorMessage);
            WriteLiteral(" </p>\r\n\r\n    <p>\r\n        Please make sure that:\r\n    </p>\r\n    <ul>\r\n        <li>Account url is correct and accessible: ");
            // This is the model's Url, not the injected IUrlHelper property of the same name
            // declared below.
            Write(Model.Url);
            WriteLiteral("</li>\r\n        <li>User that is logged in this browser has access to ");
            Write(Model.Url);
            // The personal access token instructions are static text and do not depend on the
            // model.
            WriteLiteral("</li>\r\n    </ul>\r\n\r\n    <div>You can also sign out/sign in with your Microsoft account, and try to connect again.</div>\r\n    <div>As a workaround, you can try connecting using personal access token (PAT). \r\n        To set up these credentials, in Azure DevOps, click on your user \r\n        picture in top right -> Security -> Personal access tokens -> New Token.\r\n        In Jalrivan app, create a TFS connection (not Azure DevOps) and use the following address:\r\n        https://dev.azure.com/your-account-name . Uncheck \"automatic configuration\". \r\n        Username: your email. Password: PAT token. \r\n    </div>\r\n</div>");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The page activator assigns these injected helpers, which is why their setters are
        /// private.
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
        public IHtmlHelper<FailedVstsAuthenticationModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
