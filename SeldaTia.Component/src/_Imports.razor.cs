/*
 * Brings in the framework, forms, routing, JavaScript interop, MudBlazor, local storage,
 * cryptography and project model namespaces for this file, then declares an _Imports class whose
 * one member does nothing.
 */
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using MudBlazor;
using Blazored.LocalStorage;
using Lanrafen.Model;
using Shared.Models.Hub;
using SeldaTia.Component.Model;
using SeldaTia.Component.Alert;
using Lanrafen.Analytics;
using System.Security.Cryptography;
using System.ComponentModel;
using Lanrafen.Model.Signature;

namespace SeldaTia.Component
{
    public class _Imports
    {
        /// <summary>
        /// The body is empty, so calling Execute has no effect.
        /// </summary>
        protected void Execute()
        {
        }
    }
}
