/*
 * Brings the namespaces shared by the components into scope, including MudBlazor, the app's
 * services and the HL7 parser. The class declares no members and only holds these using
 * directives.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using HL7Insight.App;
using HL7Insight.App.Components;
using HL7Insight.App.Components.Layout;
using HL7Insight.App.Services;
using HL7Insight.Core.Parsing;

namespace HL7Insight.App.Components
{
    public partial class _Imports
    {
    }
}
