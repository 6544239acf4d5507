using Microsoft.AspNetCore.Razor.Hosting;

// MVC finds a precompiled view only through an assembly-level RazorCompiledItem naming its class
// and path. The views written as .cshtml under Views/ are registered by the Razor SDK itself.
// Old set (AspNetCore): the layout's _ViewStart and Home/FeatureHighlights.
[assembly: RazorCompiledItem(typeof(AspNetCore.Views__ViewStart), "mvc.1.0.view", "/Views/_ViewStart.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCore.Views_Home_FeatureHighlights), "mvc.1.0.view", "/Views/Home/FeatureHighlights.cshtml")]
// New set (AspNetCoreGeneratedDocument).
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Travis_AuthorizationComplete), "mvc.1.0.view", "/Views/Travis/AuthorizationComplete.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Travis_EditConnectionSettings), "mvc.1.0.view", "/Views/Travis/EditConnectionSettings.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Travis_RecieveAccessToken), "mvc.1.0.view", "/Views/Travis/RecieveAccessToken.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Vsts_AuthorizationComplete), "mvc.1.0.view", "/Views/Vsts/AuthorizationComplete.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Vsts_EditConnectionSettings), "mvc.1.0.view", "/Views/Vsts/EditConnectionSettings.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Vsts_RecieveAccessToken), "mvc.1.0.view", "/Views/Vsts/RecieveAccessToken.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Workflow_ShowProgress), "mvc.1.0.view", "/Views/Workflow/ShowProgress.cshtml")]

// The new set's views import these two namespaces and use nothing from them.
namespace LocalWeb
{
}

namespace Web.HtmlHelpers
{
}
