using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace SeldaTia.Component.Pages.Shared
{
    #pragma warning disable 1591

    
    public partial class EditTabDialog
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<MudBlazor.MudDialog>(0);
            __builder.AddAttribute(1, "Class", "border border-secondary");
            __builder.AddAttribute(2, "TitleContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<MudBlazor.MudText>(3);
                __builder2.AddAttribute(4, "Typo", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudText_0(__builder2, global::MudBlazor.Typo.h4));
                __builder2.AddAttribute(5, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(6, "Panel Config");
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.AddAttribute(7, "DialogContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<MudBlazor.MudStack>(8);
                __builder2.AddAttribute(9, "Row", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudStack_1(__builder2, 
                     true
                ));
                __builder2.AddAttribute(10, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<MudBlazor.MudTextField<
                                    string
                    >>(11);
                    __builder3.AddAttribute(12, "Class", "mb-3");
                    __builder3.AddAttribute(13, "Style", "width:220px");
                    __builder3.AddAttribute(14, "Variant", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudTextField_2(__builder3, global::MudBlazor.Variant.Outlined));
                    __builder3.AddAttribute(15, "Margin", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudTextField_3(__builder3, global::MudBlazor.Margin.Dense));
                    __builder3.AddAttribute(16, "Label", "Title");
                    __builder3.AddAttribute(17, "Text", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudTextField_4(__builder3, 
                                                           WebContainer.componentState.title
                    ));
                    __builder3.AddAttribute(18, "TextChanged", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudTextField_5(__builder3, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<
                                                                                                                           string
                    >(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => WebContainer.componentState.title = __value, WebContainer.componentState.title))));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(19, "\n            ");
                    __builder3.OpenComponent<MudBlazor.MudSpacer>(20);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(21, "\n            ");
                    __builder3.OpenComponent<MudBlazor.MudSelect<
                                     GridTemplate
                    >>(22);
                    __builder3.AddAttribute(23, "Dense", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudSelect_0(__builder3, 
                                                                  true
                    ));
                    __builder3.AddAttribute(24, "ToStringFunc", (System.Func<
                                                    GridTemplate
                    , string>)((x) => x?.Name));
                    __builder3.AddAttribute(25, "Variant", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudSelect_1(__builder3, global::MudBlazor.Variant.Outlined));
                    __builder3.AddAttribute(26, "Margin", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudSelect_2(__builder3, global::MudBlazor.Margin.Dense));
                    __builder3.AddAttribute(27, "Label", "Saved Templates");
                    __builder3.AddAttribute(28, "Style", "width:130px");
                    __builder3.AddAttribute(29, "Adornment", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudSelect_3(__builder3, global::MudBlazor.Adornment.End));
                    __builder3.AddAttribute(30, "ValueChanged", EventCallback.Factory.Create<
                                                                                                     GridTemplate
                    >(this, OnValueChanged));
                    __builder3.AddAttribute(31, "Value", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudSelect_4(__builder3, 
                                                                                           CurTemplate
                    ));
                    __builder3.AddAttribute(32, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        
                       foreach(var item in layoutTemplates) {
                        __Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudSelectItem_0<
                              GridTemplate
                        >(__builder4, 33, 34, 
                                       item
                        , 35, (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.AddContent(36, 
                                              item.Name
                            );
                        }
                        ));
                        
                                                              }
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(37, "\n            ");
                    __builder3.OpenComponent<MudBlazor.MudMenu>(38);
                    __builder3.AddAttribute(39, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 8c1.1 0 2-.9 2-2s-.9-2-2-2-2 .9-2 2 .9 2 2 2zm0 2c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2zm0 6c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2z\"/>");
                    __builder3.AddAttribute(40, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<MudBlazor.MudMenuItem>(41);
                        __builder4.AddAttribute(42, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>");
                        __builder4.AddAttribute(43, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                      () => PopupOpen = true
                        ));
                        __builder4.AddAttribute(44, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.AddContent(45, "Add Template");
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(46, "\n                ");
                        __builder4.OpenComponent<MudBlazor.MudMenuItem>(47);
                        __builder4.AddAttribute(48, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>");
                        __builder4.AddAttribute(49, "Disabled", 
                                             CurTemplate == null
                        );
                        __builder4.AddAttribute(50, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                                                   SaveTemplateAction
                        ));
                        __builder4.AddAttribute(51, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.AddContent(52, "Save Template");
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(53, "\n                ");
                        __builder4.OpenComponent<MudBlazor.MudMenuItem>(54);
                        __builder4.AddAttribute(55, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>");
                        __builder4.AddAttribute(56, "Disabled", 
                                             CurTemplate == null
                        );
                        __builder4.AddAttribute(57, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                                                   DeleteTemplateAction
                        ));
                        __builder4.AddAttribute(58, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.AddContent(59, "Delete Template");
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(60, "\n            ");
                    __builder3.OpenComponent<MudBlazor.MudPopover>(61);
                    __builder3.AddAttribute(62, "Open", 
                              PopupOpen
                    );
                    __builder3.AddAttribute(63, "AnchorOrigin", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudPopover_0(__builder3, global::MudBlazor.Origin.BottomRight));
                    __builder3.AddAttribute(64, "TransformOrigin", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudPopover_1(__builder3, global::MudBlazor.Origin.TopCenter));
                    __builder3.AddAttribute(65, "Class", "px-4 pt-4");
                    __builder3.AddAttribute(66, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.OpenElement(67, "div");
                        __builder4.AddAttribute(68, "class", "d-flex flex-column");
                        __builder4.OpenComponent<MudBlazor.MudText>(69);
                        __builder4.AddAttribute(70, "Typo", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudText_1(__builder4, global::MudBlazor.Typo.h5));
                        __builder4.AddAttribute(71, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.AddContent(72, "Add Template");
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(73, "\n                    ");
                        __builder4.OpenComponent<MudBlazor.MudTextField<
                                    string
                        >>(74);
                        __builder4.AddAttribute(75, "Variant", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudTextField_6(__builder4, global::MudBlazor.Variant.Outlined));
                        __builder4.AddAttribute(76, "Margin", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudTextField_7(__builder4, global::MudBlazor.Margin.Dense));
                        __builder4.AddAttribute(77, "Label", "Template Name");
                        __builder4.AddAttribute(78, "Text", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudTextField_8(__builder4, 
                                                                              TemplateName
                        ));
                        __builder4.AddAttribute(79, "TextChanged", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudTextField_9(__builder4, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<
                                                                                                                      string
                        >(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => TemplateName = __value, TemplateName))));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(80, "\n                    ");
                        __builder4.OpenComponent<MudBlazor.MudStack>(81);
                        __builder4.AddAttribute(82, "Row", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudStack_3(__builder4, 
                                    true
                        ));
                        __builder4.AddAttribute(83, "Justify", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudStack_4(__builder4, 
                                         Justify.Center
                        ));
                        __builder4.AddAttribute(84, "AlignItems", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudStack_5(__builder4, 
                                           AlignItems.Center
                        ));
                        __builder4.AddAttribute(85, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.OpenComponent<MudBlazor.MudButton>(86);
                            __builder5.AddAttribute(87, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                     AddTemplateAction
                            ));
                            __builder5.AddAttribute(88, "Class", "m-1");
                            __builder5.AddAttribute(89, "Color", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudButton_0(__builder5, global::MudBlazor.Color.Success));
                            __builder5.AddAttribute(90, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.AddContent(91, "Save");
                            }
                            ));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(92, "\n                        ");
                            __builder5.OpenComponent<MudBlazor.MudButton>(93);
                            __builder5.AddAttribute(94, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                     () => PopupOpen = false
                            ));
                            __builder5.AddAttribute(95, "Class", "m-1");
                            __builder5.AddAttribute(96, "Color", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudButton_1(__builder5, global::MudBlazor.Color.Error));
                            __builder5.AddAttribute(97, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.AddContent(98, "Close");
                            }
                            ));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.CloseElement();
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(99, "\n        ");
                __builder2.OpenComponent<MudBlazor.MudTable<
                       UIGridConfig
                >>(100);
                __builder2.AddAttribute(101, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<
                                                                                                 UIGridConfig
                >>(
                           Items
                ));
                __builder2.AddAttribute(102, "Hover", 
                    true
                );
                __builder2.AddAttribute(103, "Bordered", 
                     true
                );
                __builder2.AddAttribute(104, "Striped", 
                     true
                );
                __builder2.AddAttribute(105, "Dense", 
                    true
                );
                __builder2.AddAttribute(106, "FixedHeader", 
                          true
                );
                __builder2.AddAttribute(107, "Height", "300px");
                __builder2.AddAttribute(108, "FixedFooter", 
                           true
                );
                __builder2.AddAttribute(109, "HeaderContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<MudBlazor.MudTh>(110);
                    __builder3.AddAttribute(111, "Style", "width:50px");
                    __builder3.AddAttribute(112, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(113, "Visible");
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(114, "\n                ");
                    __builder3.OpenComponent<MudBlazor.MudTh>(115);
                    __builder3.AddAttribute(116, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(117, "Field");
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.AddAttribute(118, "RowTemplate", (Microsoft.AspNetCore.Components.RenderFragment<
                    UIGridConfig
                >)((context) => (__builder3) => {
                    __builder3.OpenComponent<MudBlazor.MudTd>(119);
                    __builder3.AddAttribute(120, "DataLabel", "Visible");
                    __builder3.AddAttribute(121, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<MudBlazor.MudCheckBox<bool>>(122);
                        __builder4.AddAttribute(123, "Value", 
                                       context.Visible
                        );
                        __builder4.AddAttribute(124, "ValueChanged", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudCheckBox_0(__builder4, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<
                                                                                                                                                  bool
                        >(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => context.Visible = __value, context.Visible))));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(125, "\n                ");
                    __builder3.OpenComponent<MudBlazor.MudTd>(126);
                    __builder3.AddAttribute(127, "DataLabel", "Field");
                    __builder3.AddAttribute(128, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(129, 
                       context.Name
                        );
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.AddAttribute(130, "DialogActions", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<MudBlazor.MudButton>(131);
                __builder2.AddAttribute(132, "Variant", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudButton_2(__builder2, global::MudBlazor.Variant.Filled));
                __builder2.AddAttribute(133, "Color", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudButton_3(__builder2, global::MudBlazor.Color.Success));
                __builder2.AddAttribute(134, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                         SaveAction
                ));
                __builder2.AddAttribute(135, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(136, "Save");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(137, "\n        ");
                __builder2.OpenComponent<MudBlazor.MudButton>(138);
                __builder2.AddAttribute(139, "Variant", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudButton_4(__builder2, global::MudBlazor.Variant.Filled));
                __builder2.AddAttribute(140, "Color", global::__Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog.TypeInference.CreateMudButton_5(__builder2, global::MudBlazor.Color.Error));
                __builder2.AddAttribute(141, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                         CloseAction
                ));
                __builder2.AddAttribute(142, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(143, "Cancel");
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
        #pragma warning restore 1591
    }
}
namespace __Blazor.SeldaTia.Component.Pages.Shared.EditTabDialog
{
    internal static class TypeInference
    {
        public static global::MudBlazor.Typo CreateMudText_0(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::MudBlazor.Typo __arg0)
        {
            return __arg0;
        }
        public static bool CreateMudStack_1(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, bool __arg0)
        {
            return __arg0;
        }
        public static global::MudBlazor.Variant CreateMudTextField_2(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::MudBlazor.Variant __arg0)
        {
            return __arg0;
        }
        public static global::MudBlazor.Margin CreateMudTextField_3(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::MudBlazor.Margin __arg0)
        {
            return __arg0;
        }
        public static string CreateMudTextField_4(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, string __arg0)
        {
            return __arg0;
        }
        public static global::Microsoft.AspNetCore.Components.EventCallback<string> CreateMudTextField_5(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::Microsoft.AspNetCore.Components.EventCallback<string> __arg0)
        {
            return __arg0;
        }
        public static bool CreateMudSelect_0(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, bool __arg0)
        {
            return __arg0;
        }
        public static global::MudBlazor.Variant CreateMudSelect_1(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::MudBlazor.Variant __arg0)
        {
            return __arg0;
        }
        public static global::MudBlazor.Margin CreateMudSelect_2(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::MudBlazor.Margin __arg0)
        {
            return __arg0;
        }
        public static global::MudBlazor.Adornment CreateMudSelect_3(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::MudBlazor.Adornment __arg0)
        {
            return __arg0;
        }
        public static global::Lanrafen.Model.Configs.GridTemplate CreateMudSelect_4(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::Lanrafen.Model.Configs.GridTemplate __arg0)
        {
            return __arg0;
        }
        public static void CreateMudSelectItem_0<T0>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, T0 __arg0, int __seq1, global::Microsoft.AspNetCore.Components.RenderFragment __arg1)
        {
            __builder.OpenComponent<global::MudBlazor.MudSelectItem<T0>>(seq);
            __builder.AddAttribute(__seq0, "Value", __arg0);
            __builder.AddAttribute(__seq1, "ChildContent", __arg1);
            __builder.CloseComponent();
        }
        public static global::MudBlazor.Typo CreateMudText_1(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::MudBlazor.Typo __arg0)
        {
            return __arg0;
        }
        public static global::MudBlazor.Variant CreateMudTextField_6(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::MudBlazor.Variant __arg0)
        {
            return __arg0;
        }
        public static global::MudBlazor.Margin CreateMudTextField_7(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::MudBlazor.Margin __arg0)
        {
            return __arg0;
        }
        public static string CreateMudTextField_8(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, string __arg0)
        {
            return __arg0;
        }
        public static global::Microsoft.AspNetCore.Components.EventCallback<string> CreateMudTextField_9(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::Microsoft.AspNetCore.Components.EventCallback<string> __arg0)
        {
            return __arg0;
        }
        public static bool CreateMudStack_3(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, bool __arg0)
        {
            return __arg0;
        }
        public static global::MudBlazor.Justify? CreateMudStack_4(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::MudBlazor.Justify? __arg0)
        {
            return __arg0;
        }
        public static global::MudBlazor.AlignItems? CreateMudStack_5(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::MudBlazor.AlignItems? __arg0)
        {
            return __arg0;
        }
        public static global::MudBlazor.Color CreateMudButton_0(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::MudBlazor.Color __arg0)
        {
            return __arg0;
        }
        public static global::MudBlazor.Color CreateMudButton_1(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::MudBlazor.Color __arg0)
        {
            return __arg0;
        }
        public static global::Microsoft.AspNetCore.Components.EventCallback<bool> CreateMudCheckBox_0(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::Microsoft.AspNetCore.Components.EventCallback<bool> __arg0)
        {
            return __arg0;
        }
        public static global::MudBlazor.Variant CreateMudButton_2(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::MudBlazor.Variant __arg0)
        {
            return __arg0;
        }
        public static global::MudBlazor.Color CreateMudButton_3(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::MudBlazor.Color __arg0)
        {
            return __arg0;
        }
        public static global::MudBlazor.Variant CreateMudButton_4(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::MudBlazor.Variant __arg0)
        {
            return __arg0;
        }
        public static global::MudBlazor.Color CreateMudButton_5(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::MudBlazor.Color __arg0)
        {
            return __arg0;
        }
        public static global::MudBlazor.Origin CreateMudPopover_0(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::MudBlazor.Origin __arg0)
        {
            return __arg0;
        }
        public static global::MudBlazor.Origin CreateMudPopover_1(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, global::MudBlazor.Origin __arg0)
        {
            return __arg0;
        }
    }
}
#pragma warning restore 1591
