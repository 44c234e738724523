/*
 * Shows an admin dialog for one user: their name and email, a button to send them mail, a button
 * that grants or revokes the admin role, and two tables of the user's instruments and strategies.
 * BuildRenderTree draws from four pieces of state: CurrentUser, isAdmin, Instruments and
 * DBStrategies. On the first render these hold only their defaults. OnAfterRenderAsync then asks
 * IAdminEngine for the instruments, strategies and user details by CurrentUser.UserName, stores
 * whichever calls succeed, derives isAdmin from the role and re-renders. The button handlers call
 * the engine with the same user name, and the role handlers flip isAdmin on success, which swaps
 * the role button shown.
 */
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace SeldaTia.Component.Pages.Admin
{
    public class UserDetailsPage : ComponentBase
    {
        /// <summary>
        /// Engine behind every data load and action on this page; each call is keyed by
        /// CurrentUser.UserName.
        /// </summary>
        [Inject]
        private IAdminEngine _admin { get; set; }

        [Inject]
        private ISnackbar _snack { get; set; }

        /// <summary>
        /// Starts empty so the instrument table renders with no rows before the first fetch. It is
        /// replaced as a whole by the engine's array only when GetUserInstruments succeeds, and
        /// kept otherwise.
        /// </summary>
        private InstrumentConfig[] Instruments = Array.Empty<InstrumentConfig>();
        /// <summary>
        /// Same rule as Instruments, for the strategy table and GetUserStrategies.
        /// </summary>
        private StrategyInfo[] DBStrategies = Array.Empty<StrategyInfo>();

        /// <summary>
        /// Builds the dialog as a tree of MudBlazor components. The integer passed with each frame
        /// is its sequence number, which the renderer uses to match frames between renders. Each
        /// number has to stay fixed for its place in the code, because shifting or reusing them
        /// makes the diff mismatch or rebuild content.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<MudDialog>(0);
            __builder.AddComponentParameter(1, "Class", "border border-secondary rounded-xl p-1 grey darken-4");
            __builder.AddComponentParameter(2, "ContentClass", "d-flex");
            // Title fragment: an h6 line with an icon followed by the user's full name, read from
            // CurrentUser each time the dialog renders.
            __builder.AddAttribute(3, "TitleContent", new RenderFragment((__builder2) => {
                __builder2.OpenComponent<MudText>(4);
                __builder2.AddComponentParameter(5, "Typo", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.h6));
                __builder2.AddAttribute(6, "ChildContent", new RenderFragment((__builder3) => {
                    __builder3.OpenComponent<MudIcon>(7);
                    __builder3.AddComponentParameter(8, "Icon", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96z\"/>"));
                    __builder3.AddComponentParameter(9, "Class", "mr-3 mb-n1");
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(10, "\n            ");
                    __builder3.AddContent(11, CurrentUser.FullName);
                }));
                __builder2.CloseComponent();
            }));
            // Body grid on MudBlazor's 12-column layout. The email column (xs 10) and the role
            // column (xs 2) share the first row. Each card then takes a full row on extra-small
            // screens (xs 12) and half a row from medium up (md 6), which puts the two tables side
            // by side.
            __builder.AddAttribute(12, "DialogContent", new RenderFragment((__builder2) => {
                __builder2.OpenComponent<MudGrid>(13);
                __builder2.AddAttribute(14, "ChildContent", new RenderFragment((__builder3) => {
                    __builder3.OpenComponent<MudItem>(15);
                    __builder3.AddComponentParameter(16, "xs", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(10));
                    __builder3.AddAttribute(17, "ChildContent", new RenderFragment((__builder4) => {
                        __builder4.OpenComponent<MudText>(18);
                        __builder4.AddAttribute(19, "ChildContent", new RenderFragment((__builder5) => {
                            // The null-conditional read renders no email text when CurrentUser is
                            // null, instead of throwing.
                            __builder5.AddContent(20, CurrentUser?.EmailAddress);
                        }));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(21, "\n                ");
                        __builder4.OpenComponent<MudButton>(22);
                        __builder4.AddComponentParameter(23, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(MudBlazor.Variant.Text));
                        __builder4.AddComponentParameter(24, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(MudBlazor.Size.Small));
                        // The handler is wrapped in an EventCallback bound to this component, so
                        // the component is asked to re-render once the Action returns. Because
                        // SendMailAction is async void, it returns at its first await, before the
                        // engine call finishes.
                        __builder4.AddComponentParameter(25, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new Action(SendMailAction))));
                        __builder4.AddAttribute(26, "ChildContent", new RenderFragment((__builder5) => {
                            __builder5.AddContent(27, "Send Mail");
                        }));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(28, "\n            ");
                    __builder3.OpenComponent<MudItem>(29);
                    __builder3.AddComponentParameter(30, "xs", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(2));
                    __builder3.AddAttribute(31, "ChildContent", new RenderFragment((__builder4) => {
                        // Only one role button renders at a time. With isAdmin true, a red Remove
                        // Admin button calls RemoveAdmin; otherwise a primary Add Admin button
                        // calls MakeAdmin. Since isAdmin is false until the first fetch completes,
                        // Add Admin shows briefly even for a user who is already an admin.
                        if (isAdmin)
                        {
                            __builder4.OpenComponent<MudButton>(32);
                            __builder4.AddComponentParameter(33, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Error));
                            __builder4.AddComponentParameter(34, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new Action(RemoveAdmin))));
                            __builder4.AddAttribute(35, "ChildContent", new RenderFragment((__builder5) => {
                                __builder5.AddMarkupContent(36, "\n                        Remove Admin\n                    ");
                            }));
                            __builder4.CloseComponent();
                        }
                        else
                        {
                            __builder4.OpenComponent<MudButton>(37);
                            __builder4.AddComponentParameter(38, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Primary));
                            __builder4.AddComponentParameter(39, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new Action(MakeAdmin))));
                            __builder4.AddAttribute(40, "ChildContent", new RenderFragment((__builder5) => {
                                __builder5.AddMarkupContent(41, "\n                        Add Admin\n                    ");
                            }));
                            __builder4.CloseComponent();
                        }
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(42, "\n            ");
                    __builder3.OpenComponent<MudItem>(43);
                    __builder3.AddComponentParameter(44, "md", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(6));
                    __builder3.AddComponentParameter(45, "xs", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(12));
                    __builder3.AddAttribute(46, "ChildContent", new RenderFragment((__builder4) => {
                        __builder4.OpenComponent<MudCard>(47);
                        __builder4.AddAttribute(48, "ChildContent", new RenderFragment((__builder5) => {
                            __builder5.OpenComponent<MudCardHeader>(49);
                            __builder5.AddAttribute(50, "ChildContent", new RenderFragment((__builder6) => {
                                __builder6.OpenComponent<MudText>(51);
                                __builder6.AddComponentParameter(52, "Typo", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.h5));
                                __builder6.AddAttribute(53, "ChildContent", new RenderFragment((__builder7) => {
                                    __builder7.AddContent(54, "Instruments");
                                }));
                                __builder6.CloseComponent();
                            }));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(55, "\n                    ");
                            __builder5.OpenComponent<MudCardContent>(56);
                            __builder5.AddAttribute(57, "ChildContent", new RenderFragment((__builder6) => {
                                // Instrument table bound to the Instruments array. Each argument
                                // is preceded by its sequence number, and the values that follow
                                // are a height of 60vh, five true values, a header fragment with
                                // three 30% columns, and a row template.
                                __Blazor.SeldaTia.Component.Pages.Admin.UserDetailsPage.TypeInference.CreateMudTable_0(__builder6, 58, 59, Instruments, 60, "60vh", 61, true, 62, true, 63, true, 64, true, 65, true, 66, new RenderFragment((__builder7) => {
                                    __builder7.OpenComponent<MudTh>(67);
                                    __builder7.AddComponentParameter(68, "Style", "width:30%");
                                    __builder7.AddAttribute(69, "ChildContent", new RenderFragment((__builder8) => {
                                        __builder8.AddContent(70, "Id");
                                    }));
                                    __builder7.CloseComponent();
                                    __builder7.AddMarkupContent(71, "\n                                ");
                                    __builder7.OpenComponent<MudTh>(72);
                                    __builder7.AddComponentParameter(73, "Style", "width:30%");
                                    __builder7.AddAttribute(74, "ChildContent", new RenderFragment((__builder8) => {
                                        __builder8.AddContent(75, "Symbol");
                                    }));
                                    __builder7.CloseComponent();
                                    __builder7.AddMarkupContent(76, "\n                                ");
                                    __builder7.OpenComponent<MudTh>(77);
                                    __builder7.AddComponentParameter(78, "Style", "width:30%");
                                    __builder7.AddAttribute(79, "ChildContent", new RenderFragment((__builder8) => {
                                        __builder8.AddContent(80, "Source");
                                    }));
                                    __builder7.CloseComponent();
                                }), 81, new RenderFragment<InstrumentConfig>((context) => (__builder7) => {
                                    __builder7.OpenComponent<MudTd>(82);
                                    __builder7.AddAttribute(83, "ChildContent", new RenderFragment((__builder8) => {
                                        __builder8.AddContent(84, context.Identifier);
                                    }));
                                    __builder7.CloseComponent();
                                    __builder7.AddMarkupContent(85, "\n                                ");
                                    __builder7.OpenComponent<MudTd>(86);
                                    __builder7.AddAttribute(87, "ChildContent", new RenderFragment((__builder8) => {
                                        __builder8.AddContent(88, context.Symbol);
                                    }));
                                    __builder7.CloseComponent();
                                    __builder7.AddMarkupContent(89, "\n                                ");
                                    __builder7.OpenComponent<MudTd>(90);
                                    __builder7.AddAttribute(91, "ChildContent", new RenderFragment((__builder8) => {
                                        __builder8.AddContent(92, context.SourceName);
                                    }));
                                    __builder7.CloseComponent();
                                }));
                            }));
                            __builder5.CloseComponent();
                        }));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(93, "\n            ");
                    __builder3.OpenComponent<MudItem>(94);
                    __builder3.AddComponentParameter(95, "md", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(6));
                    __builder3.AddComponentParameter(96, "xs", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(12));
                    __builder3.AddAttribute(97, "ChildContent", new RenderFragment((__builder4) => {
                        __builder4.OpenComponent<MudCard>(98);
                        __builder4.AddAttribute(99, "ChildContent", new RenderFragment((__builder5) => {
                            __builder5.OpenComponent<MudCardHeader>(100);
                            __builder5.AddAttribute(101, "ChildContent", new RenderFragment((__builder6) => {
                                __builder6.OpenComponent<MudText>(102);
                                __builder6.AddComponentParameter(103, "Typo", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.h5));
                                __builder6.AddAttribute(104, "ChildContent", new RenderFragment((__builder7) => {
                                    __builder7.AddContent(105, "Strategies");
                                }));
                                __builder6.CloseComponent();
                            }));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(106, "\n                    ");
                            __builder5.OpenComponent<MudCardContent>(107);
                            __builder5.AddAttribute(108, "ChildContent", new RenderFragment((__builder6) => {
                                // Strategy table built the same way as the instrument table, bound
                                // to DBStrategies, with a header of two 50% columns.
                                __Blazor.SeldaTia.Component.Pages.Admin.UserDetailsPage.TypeInference.CreateMudTable_1(__builder6, 109, 110, DBStrategies, 111, "60vh", 112, true, 113, true, 114, true, 115, true, 116, true, 117, new RenderFragment((__builder7) => {
                                    __builder7.OpenComponent<MudTh>(118);
                                    __builder7.AddComponentParameter(119, "Style", "width:50%");
                                    __builder7.AddAttribute(120, "ChildContent", new RenderFragment((__builder8) => {
                                        __builder8.AddContent(121, "Name");
                                    }));
                                    __builder7.CloseComponent();
                                    __builder7.AddMarkupContent(122, "\n                                ");
                                    __builder7.OpenComponent<MudTh>(123);
                                    __builder7.AddComponentParameter(124, "Style", "width:50%");
                                    __builder7.AddAttribute(125, "ChildContent", new RenderFragment((__builder8) => {
                                        __builder8.AddContent(126, "Type");
                                    }));
                                    __builder7.CloseComponent();
                                }), 127, new RenderFragment<StrategyInfo>((context) => (__builder7) => {
                                    __builder7.OpenComponent<MudTd>(128);
                                    __builder7.AddAttribute(129, "ChildContent", new RenderFragment((__builder8) => {
                                        __builder8.AddContent(130, context.Name);
                                    }));
                                    __builder7.CloseComponent();
                                    __builder7.AddMarkupContent(131, "\n                                ");
                                    __builder7.OpenComponent<MudTd>(132);
                                    __builder7.AddAttribute(133, "ChildContent", new RenderFragment((__builder8) => {
                                        __builder8.AddContent(134, context.StrategyTypeName);
                                    }));
                                    __builder7.CloseComponent();
                                }));
                            }));
                            __builder5.CloseComponent();
                        }));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }


        /// <summary>
        /// Defaults to an empty CurrentUser so the title and email have an object to read before
        /// the parent supplies one. OnAfterRenderAsync overwrites it with the engine's copy, and a
        /// later parameter update from the parent sets it again.
        /// </summary>
        [Parameter]
        public CurrentUser CurrentUser { get; set; } = new CurrentUser();

        /// <summary>
        /// Decides which role button is shown. It is false until the first fetch, then derived from
        /// CurrentUser.Role, and after that changed only by a successful MakeAdmin or RemoveAdmin.
        /// </summary>
        private bool isAdmin;

        /// <summary>
        /// Loads the user's data once, after the first render, so the dialog appears at once with
        /// its defaults and fills in when the calls return.
        /// </summary>
        protected async override Task OnAfterRenderAsync(bool firstRender)
        {
            // Later renders skip the whole block, so the data is not reloaded on re-render or when
            // a new CurrentUser arrives. A null CurrentUser also skips loading.
            if (firstRender && CurrentUser != null)
            {

                // The three calls are awaited one after another with the same UserName. All of
                // them finish before any field is assigned, so the page updates in a single
                // re-render.
                var instrumentResp = await _admin.GetUserInstruments(CurrentUser.UserName);
                var strategyResp = await _admin.GetUserStrategies(CurrentUser.UserName);
                var resp = await _admin.GetUserInformations(CurrentUser.UserName);

                // Each result is applied only when Success is set. A failed call leaves the
                // earlier value in place, so, for example, the instrument table stays empty and no
                // message is shown.
                if (instrumentResp.Success)
                {
                    Instruments = instrumentResp.Data!;
                }
                if (strategyResp.Success)
                {
                    DBStrategies = strategyResp.Data!;
                }
                // On success the whole CurrentUser object is swapped for the engine's copy, which
                // then feeds the title, the email and the role check below.
                if (resp.Success)
                {
                    CurrentUser = resp.Data!;
                }

                // Exact, case-sensitive match: a Role of "Admin" gives true, while "admin" or null
                // gives false. If GetUserInformations failed, the Role of the parameter object
                // decides.
                isAdmin = CurrentUser.Role == "Admin";

                // After-render hooks do not schedule a render themselves, so StateHasChanged is
                // needed to show the fetched data. That render calls OnAfterRenderAsync again with
                // firstRender false, which skips the fetch.
                await InvokeAsync(StateHasChanged);
            }

            // Runs on every render, after the first-render load when there is one.
            await base.OnAfterRenderAsync(firstRender);
        }

        /// <summary>
        /// Asks the engine to give this user the admin role.
        /// </summary>
        private async void MakeAdmin()
        {
            // On success only isAdmin changes, not CurrentUser.Role, and the button swaps to
            // Remove Admin. On failure the state stays the same and the same button is rendered
            // again.
            var resp = await _admin.MakeAdmin(CurrentUser.UserName);
            if (resp.Success)
                isAdmin = true;
            // The render triggered by the event callback happens when this async void method
            // reaches its first await, before the response arrives. This explicit render is what
            // shows the new isAdmin.
            await InvokeAsync(StateHasChanged);
        }


        /// <summary>
        /// Mirror of MakeAdmin: asks the engine to take the admin role away from this user.
        /// </summary>
        private async void RemoveAdmin()
        {
            var resp = await _admin.RemoveAdmin(CurrentUser.UserName);
            // Only a successful response clears isAdmin, which swaps the button back to Add Admin.
            // CurrentUser.Role is left as loaded.
            if (resp.Success)
                isAdmin = false;
            // Needed for the same reason as in MakeAdmin: the callback's own render has already
            // run before the engine answered.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Asks the engine to send mail for this user by UserName.
        /// </summary>
        private async void SendMailAction()
        {
            // The response is not read, so nothing on the page changes and neither success nor
            // failure is shown to the admin.
            await _admin.SendMail(CurrentUser.UserName);
        }
    }
}
