/*
 * Renders the Travis CI connection form, which posts the chosen server type to the
 * UpdateConnectionSettings action of the Travis controller. The model supplies the instance id and
 * follow-up action placed in the form's URL, and it preselects one of the two server-type radio
 * buttons. Validation errors recorded in ModelState by an earlier post appear above the buttons.
 * Cancel leaves through a plain link to Home/Index, so nothing is posted. The form opens with
 * BeginForm and closes when its using block ends, so every field must be written inside that
 * block.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default 
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    
    #line 1 "/Views/Travis/EditConnectionSettings.cshtml"
using LocalWeb

    #line default
    #line hidden
    ;
    
    #line 2 "/Views/Travis/EditConnectionSettings.cshtml"
using Web

    #line default
    #line hidden
    ;
    
    #line 3 "/Views/Travis/EditConnectionSettings.cshtml"
using Web.HtmlHelpers

    #line default
    #line hidden
    ;
    #line 4 "/Views/_ViewImports.cshtml"
using Web.Models

    #line default
    #line hidden
    ;
    /// <summary>
    /// The first checksum covers this view's source. The _ViewImports checksum is the same one the
    /// other views carry.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA256", @"14f9b01fbd6725717921fad84023b464858cbe9d7fb8c5f6c2003b787f19f29a", @"/Views/Travis/EditConnectionSettings.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA256", @"d49ad12b555db5734a1ccc16dffac2bb495ff5f6e24650ebf62b900a7ac6618f", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Travis/EditConnectionSettings.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Travis_EditConnectionSettings : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<Web.Models.Travis.TravisConnectionSettingsModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Output is written strictly in order: literal HTML, then helper results, then literal
        /// HTML again. Moving a Write therefore moves its markup on the page.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            ViewData["Title"] = "Travis Connection settings";
            WriteLiteral("\r\n<div class=\"horizontally-centered-container\">\r\n\r\n\r\n    <div class=\"tfs-settings section big-form\">\r\n        <div class=\"section-header\">\r\n            <h2>\r\n                Connect to Travis CI\r\n                <span class=\"pe-7s-plug icon\"></span>\r\n            </h2>\r\n        </div>\r\n        <div>\r\n\r\n\r\n\r\n");
#nullable restore
#line 24 "/Views/Travis/EditConnectionSettings.cshtml"
            // Model?. lets the form render with no model, for example on a first visit. Null route
            // values are left out of the action URL, so the form then posts without instanceId or
            // afterUpdateAction. The true argument renders the antiforgery hidden field, which the
            // receiving action requires.
            using (Html.BeginForm("UpdateConnectionSettings", "Travis", new {instanceId = Model?.InstanceId, afterUpdateAction = Model?.AfterUpdateAction}, FormMethod.Post, true, new { enctype = "multipart/form-data", @class = "form-horizontal" }))
            {

#line default
#line hidden
#nullable disable
            // Written inside the using block, so this fieldset and everything up to the closing
            // brace lands between the form's open and close tags. Disposing the form at that brace
            // writes the closing tag.
            WriteLiteral("                <fieldset class=\"col-lg-12\">\r\n\r\n                    <div class=\"form-group\" id=\"AuthenticationGroup\">\r\n                        <div class=\"text-warning\">\r\n                            ");
#nullable restore
#line 43 "/Views/Travis/EditConnectionSettings.cshtml"
                       // Called with no arguments, the summary lists every ModelState error,
                       // property errors included, so errors the post action adds against
                       // ServerType show here as well.
                       Write(Html.ValidationSummary());

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                        </div>

                        <div>
                            <div>
                                <div class=""radio"">
                                    <label>
                                        ");
#nullable restore
#line 49 "/Views/Travis/EditConnectionSettings.cshtml"
                                   // Both radio buttons share the name ServerType, so the browser
                                   // sends at most one. The value sent is the enum member name,
                                   // for example OpenSource, and model binding turns it back into
                                   // a TravisServerType. A button is checked when the model's
                                   // ServerType equals its value.
                                   Write(Html.RadioButtonFor(m => m.ServerType, global::Jalrivan.Entities.Connector.V1.TravisServerType.OpenSource));

#nullable disable
            WriteLiteral("\r\n                                        Travis CI for open source\r\n                                    </label>\r\n                                </div>\r\n\r\n                                <div class=\"radio\">\r\n                                    <label>\r\n                                        ");
#nullable restore
#line 54 "/Views/Travis/EditConnectionSettings.cshtml"
                                   // Bound the same way as the button above; choosing this one
                                   // posts Pro.
                                   Write(Html.RadioButtonFor(m => m.ServerType, global::Jalrivan.Entities.Connector.V1.TravisServerType.Pro));

#nullable disable
            WriteLiteral("\r\n                                        Travis Pro\r\n                                    </label>\r\n                                </div>\r\n                            </div>\r\n                        </div>\r\n\r\n                        <div style=\"margin-top: 10px\">\r\n                            <p>\r\n                                Travis <a href=\"https://docs.travis-ci.com/user/github-oauth-scopes/\" target=\"_blank\">\r\n                                    uses Github for authentication</a>\r\n                            </p>\r\n                        </div>\r\n\r\n                        <div class=\"action-panel\">\r\n                            <input type=\"submit\" class=\"btn btn-accent\" value=\"Connect\" />\r\n                            ");
#nullable restore
#line 67 "/Views/Travis/EditConnectionSettings.cshtml"
                       // A GET link to Home/Index that sits outside the submit path, so cancelling
                       // drops the edits without reaching UpdateConnectionSettings.
                       Write(Html.ActionLink("Cancel", "Index", "Home", null, new { @class = "btn btn-default" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n                        </div>\r\n                    </div>\r\n\r\n                </fieldset>\r\n");
#nullable restore
#line 72 "/Views/Travis/EditConnectionSettings.cshtml"
            }

#line default
#line hidden
#nullable disable
            // Closes the containers opened before the form, after the using block has already
            // closed the form itself.
            WriteLiteral("        </div>\r\n    </div>\r\n</div>");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Filled by the view activator before ExecuteAsync. Html is typed to
        /// TravisConnectionSettingsModel, which lets RadioButtonFor take lambdas over the model.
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
        public IHtmlHelper<Web.Models.Travis.TravisConnectionSettingsModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
