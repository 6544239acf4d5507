/*
 * Renders a feature-highlights page as an MVC Razor view typed to FeatureHighlightsModel.
 * ExecuteAsync sets the page title, writes fixed HTML in document order, and adds the
 * work-item-notification block only when the model's ShowTfsWorkItemTip flag is true. The page
 * ends with a link to the site root and defines a Scripts section that renders the validation
 * scripts partial. The helper properties at the bottom are injected by the Razor runtime before
 * the page executes.
 */
#pragma warning disable 1591

namespace AspNetCore
{
    #line hidden
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#line 1 "D:\JalrivanProject\Web\Views\Home\FeatureHighlights.cshtml"
using Web.Models.Home;

#line default
#line hidden
    /// <summary>
    /// These record SHA1 checksums of the view and of the shared imports file it depends on, each
    /// keyed by its path.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"d697ac4de799b829a1caccdf061ead02de835392", @"/Views/Home/FeatureHighlights.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"866ddd3ed7c348c9318afb9f7c705b8a2837a78d", @"/Views/_ViewImports.cshtml")]
    public class Views_Home_FeatureHighlights : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<Web.Models.Home.FeatureHighlightsModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Output order matches call order, so moving any write changes where that markup lands on
        /// the page.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            // Stored in ViewData so code sharing this request's ViewData, such as a layout, can
            // read it under the Title key.
            ViewData["Title"] = "Feature Highlights";

  

            // Literals are written as-is without HTML encoding, so quotes and tags in them reach
            // the response unchanged.
            WriteLiteral(@"<style>
    .highlight-content { }

    .feature { margin-bottom: 15px; }

</style>

<div class=""center-block"" style=""width: 420px;"">
    <div class=""panel-body"">


        <div class=""row"">
            <h3>JalriVan Features</h3>
        </div>


        <div class=""row feature"">
            <h4>
                <i class=""fa fa-check"" aria-hidden=""true"" style=""color: #7DC24B; margin-left: -22px""></i>
                See separate history for Git branches
            </h4>

            <div class=""highlight-content "">
                <img src=""/images/screens/screen-branches.png"" width=""400""");
            // This continues the img tag from the previous write, since consecutive writes simply
            // concatenate.
            WriteLiteral(@"/>
            </div>


        </div>

        <div class=""row feature"">
            <h4>
                <i class=""fa fa-check"" aria-hidden=""true"" style=""color: #7DC24B; margin-left: -22px""></i>
                Acknowledge a build
            </h4>

            <div class=""highlight-content "">
                Build is going to be red for a while? <br/>
                Acknowledge it in dashboardContext menu, and focus on others.

            </div>


        </div>

");
#line 50 "D:\JalrivanProject\Web\Views\Home\FeatureHighlights.cshtml"
         // Model must be non-null here, or reading the flag throws a NullReferenceException.
         if (Model.ShowTfsWorkItemTip)
        { 

#line default
#line hidden
            // When shown, this block sits between the build-acknowledge feature and the dashboard
            // button.
            WriteLiteral(@"            <div class=""row feature"">
                <h4>
                    <i class=""fa fa-check"" aria-hidden=""true"" style=""color: #7DC24B; margin-left: -22px""></i>
                    Get notifications about tasks & bugs
                </h4>
                <div class=""highlight-content "">
                    JalriVan can run existing queries and show you the changes. <br/>
                    You can configure work item monitoring in server settings.
                </div>
            </div>
");
#line 62 "D:\JalrivanProject\Web\Views\Home\FeatureHighlights.cshtml"
        }

#line default
#line hidden
            WriteLiteral(@"
        <div class=""row"">

            <div class=""form-group"" style=""margin-top: 30px"">
                <div>
                    <a id=""goToDashboardButton"" href=""/"" class=""btn btn-primary"" style=""font-size: 18px"">
                        Go to Dashboard
                    </a>
                </div>
            </div>
        </div>
    </div>
</div>

");
            // The lambda runs later, only if a layout renders the Scripts section, not during this
            // method.
            DefineSection("Scripts", async() => {
                WriteLiteral("\r\n");
                // The partial is located by name through the normal view lookup.
                await Html.RenderPartialAsync("_ValidationScriptsPartial");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// Properties marked with this attribute are set by the page activator, which is why they
        /// have private setters.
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
        public IHtmlHelper<Web.Models.Home.FeatureHighlightsModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
