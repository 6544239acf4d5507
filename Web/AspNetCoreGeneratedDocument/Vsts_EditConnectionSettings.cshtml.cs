/*
 * Renders the Azure DevOps connection form. The user types an account name after a fixed host
 * label, and the form posts it to UpdateConnectionSettings on the Vsts controller. Besides the
 * body, the page defines two sections: head, holding the styles for the borderless account
 * textbox, and scripts, holding a click handler. ModelState errors from a rejected post show above
 * the textbox, and Cancel returns to Home/Index through a plain link. A later paragraph tells the
 * user that the older account-style name can be entered as well.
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
    
    #line 1 "/Views/Vsts/EditConnectionSettings.cshtml"
using LocalWeb

    #line default
    #line hidden
    ;
    
    #line 2 "/Views/Vsts/EditConnectionSettings.cshtml"
using Web

    #line default
    #line hidden
    ;
    
    #line 3 "/Views/Vsts/EditConnectionSettings.cshtml"
using Web.HtmlHelpers

    #line default
    #line hidden
    ;
    #line 4 "/Views/_ViewImports.cshtml"
using Web.Models

    #line default
    #line hidden
    ;
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA256", @"802d0be28c2802dc357ff3f5bf6caa96aa2b2574746e02afc4dc08c6a5046618", @"/Views/Vsts/EditConnectionSettings.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA256", @"d49ad12b555db5734a1ccc16dffac2bb495ff5f6e24650ebf62b900a7ac6618f", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Vsts/EditConnectionSettings.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Vsts_EditConnectionSettings : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<Web.Models.Vsts.VstsConnectionSettingsModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Body output runs in markup order. DefineSection only stores each section body as a
        /// callback, which runs when the layout renders that section after this body has finished.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            ViewData["Title"] = "Azure DevOps Connection settings";
            WriteLiteral("\r\n");
            // Defining the same section name twice in one page throws. A section defined here that
            // the layout never renders makes rendering fail, so the name head must match what the
            // layout renders.
            DefineSection("head", async() => {
                // account-textbox strips the box border and keeps only a 2px white bottom line
                // with white text. Its 18px font matches the account-label-prefix cell next to it.
                WriteLiteral("\r\n    <style>\r\n        \r\n        .account-label-prefix {\r\n            font-size: 18px\r\n        }\r\n        \r\n        .account-textbox {\r\n            width: 113px;\r\n            font-size: 18px;\r\n            text-align: left;\r\n            padding-right: 4px;\r\n            padding-left: 4px;\r\n            background: none;\r\n            border: 0;\r\n            border-radius: 0;\r\n            border-bottom: 2px solid #fff;\r\n            color: #fff;\r\n\r\n        }\r\n    </style>\r\n\r\n");
            }
            );
            // Opens the containers that the closing literal after the form block closes.
            WriteLiteral("\r\n<div class=\"horizontally-centered-container\">\r\n    <div class=\"tfs-settings section big-form\">\r\n\r\n\r\n        <div>\r\n\r\n");
#nullable restore
#line 36 "/Views/Vsts/EditConnectionSettings.cshtml"
            // Same contract as the Travis form. A null model posts without instanceId or
            // afterUpdateAction, and the antiforgery hidden field goes with the post, which the
            // receiving action requires.
            using (Html.BeginForm("UpdateConnectionSettings", "Vsts", new {instanceId = Model?.InstanceId, afterUpdateAction = Model?.AfterUpdateAction}, FormMethod.Post, true, new { enctype = "multipart/form-data", @class = "form-horizontal" }))
            {

#line default
#line hidden
#nullable disable
            // The header, error summary and textbox all sit inside the form, so Connect submits
            // the AccountName field.
            WriteLiteral(@"                <fieldset>
                    <div class=""form-group"">

                        <div class=""section-header"">
                            <h2>
                                Connect to Azure DevOps
                                <span class=""pe-7s-plug icon""></span>
                            </h2>
                        </div>


                        <div class=""text-warning"">
                            ");
#nullable restore
#line 59 "/Views/Vsts/EditConnectionSettings.cshtml"
                       // Lists every ModelState error, including any added against AccountName,
                       // above the input.
                       Write(Html.ValidationSummary());

#line default
#line hidden
#nullable disable
            // The table puts the fixed host label and the textbox on one row, so the account name
            // is typed in its place in the address.
            WriteLiteral(@"
                        </div>


                        <div >
                            <table style=""background: none; margin-top: 20px;"">
                                <tbody>
                                <tr>
                                    <td class=""account-label-prefix"">
                                        dev.azure.com /
                                    </td>
                                    <td>

                                        ");
            // The id given here replaces the default id, but the input's name still comes from the
            // lambda, so the posted field binds to AccountName. The box shows the model's
            // AccountName, or the attempted value held in ModelState after a failed post, and the
            // placeholder shows only while the box is empty.
            Write(
#nullable restore
#line 73 "/Views/Vsts/EditConnectionSettings.cshtml"
                                    Html.TextBoxFor(m => m.AccountName, new {
                                    @class = "form-control input-sm account-textbox",
                                    id = "tfs-collection-urls",
                                    placeholder = "my-account"
                                })

#line default
#line hidden
#nullable disable
            );
            // Connect submits the enclosing form; it has no name, so it adds no field of its own
            // to the post.
            WriteLiteral(@"
                                    </td>
                                </tr>
                                </tbody>
                            </table>

                        </div>
                    </div>

                    <div class=""form-group"" style=""margin-top: 10px;"">
                        <div class=""action-panel"" style=""margin-top: 0px"">
                            <input type=""submit"" class=""btn btn-accent"" value=""Connect""/>
                            ");
#nullable restore
#line 86 "/Views/Vsts/EditConnectionSettings.cshtml"
                       // Cancel is a GET link to Home/Index, so leaving through it posts nothing.
                       Write(Html.ActionLink("Cancel", "Index", "Home", null, new { @class = "btn btn-default" }));

#line default
#line hidden
#nullable disable
            // Only explanatory text follows, and the fieldset closed here ends the content inside
            // the form.
            WriteLiteral(@"
                        </div>
                    </div>

                    <div class=""form-group"" style=""margin-top: 30px; max-width: 43rem"">
                        <div class=""text-muted"">
                            Alternatively, enter account name from
                            [account].visualstudio.com
                        </div>
                        <div style=""margin-top: 1rem"">
                            The JalriVan app will request permissions to monitor builds, releases, pull requests, and work items.
                            You can later select specific things to monitor in the app. Monitoring happens from your local computer.
                        </div>
                    </div>


                </fieldset>
");
#nullable restore
#line 105 "/Views/Vsts/EditConnectionSettings.cshtml"
            }

#line default
#line hidden
#nullable disable
            WriteLiteral("        </div>\r\n    </div>\r\n</div>\r\n\r\n");
            // Whenever an #AutoDetectSettings element is clicked, the handler hides
            // #AuthenticationGroup while the element is checked and shows it again otherwise. Like
            // head, this section runs only where the layout renders it.
            DefineSection("scripts", async() => {
                WriteLiteral("\r\n    <script>\r\n        $(\'#AutoDetectSettings\').click(function() {\r\n            if ($(this).is(\':checked\')) {\r\n                $(\"#AuthenticationGroup\").hide();\r\n            } else {\r\n                $(\"#AuthenticationGroup\").show();\r\n            }\r\n        });\r\n    </script>\r\n\r\n");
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
        /// Typed to VstsConnectionSettingsModel, which lets TextBoxFor take a lambda over the
        /// model; the view activator sets it.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<Web.Models.Vsts.VstsConnectionSettingsModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
