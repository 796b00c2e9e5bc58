#pragma warning disable CS1591

namespace GenieTake.App
{
    public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window
    {
        private partial class __MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a
        {
            public partial class __WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ5_LisVie_IteTemΞ0_DatTem
            {
                private global::Microsoft.UI.Xaml.NameScope __nameScope = new global::Microsoft.UI.Xaml.NameScope();
                private global::Microsoft.UI.Xaml.Markup.ComponentHolder _component_0_Holder = new global::Microsoft.UI.Xaml.Markup.ComponentHolder(canCreateInstance: true);
                private global::Microsoft.UI.Xaml.Controls.Image _component_0
                {
                    get
                    {
                        return (global::Microsoft.UI.Xaml.Controls.Image)_component_0_Holder.Instance;
                    }
                    set
                    {
                        _component_0_Holder.Instance = value;
                    }
                }
                private global::Microsoft.UI.Xaml.Markup.ComponentHolder _component_1_Holder = new global::Microsoft.UI.Xaml.Markup.ComponentHolder(canCreateInstance: true);
                private global::Microsoft.UI.Xaml.Controls.FontIcon _component_1
                {
                    get
                    {
                        return (global::Microsoft.UI.Xaml.Controls.FontIcon)_component_1_Holder.Instance;
                    }
                    set
                    {
                        _component_1_Holder.Instance = value;
                    }
                }
                private global::Microsoft.UI.Xaml.Markup.ComponentHolder _component_2_Holder = new global::Microsoft.UI.Xaml.Markup.ComponentHolder(canCreateInstance: true);
                private global::Microsoft.UI.Xaml.Controls.FontIcon _component_2
                {
                    get
                    {
                        return (global::Microsoft.UI.Xaml.Controls.FontIcon)_component_2_Holder.Instance;
                    }
                    set
                    {
                        _component_2_Holder.Instance = value;
                    }
                }
                private global::Microsoft.UI.Xaml.Markup.ComponentHolder _component_3_Holder = new global::Microsoft.UI.Xaml.Markup.ComponentHolder(canCreateInstance: true);
                private global::Microsoft.UI.Xaml.Controls.TextBlock _component_3
                {
                    get
                    {
                        return (global::Microsoft.UI.Xaml.Controls.TextBlock)_component_3_Holder.Instance;
                    }
                    set
                    {
                        _component_3_Holder.Instance = value;
                    }
                }
                private global::Microsoft.UI.Xaml.Markup.ComponentHolder _component_4_Holder = new global::Microsoft.UI.Xaml.Markup.ComponentHolder(canCreateInstance: true);
                private global::Microsoft.UI.Xaml.Controls.TextBlock _component_4
                {
                    get
                    {
                        return (global::Microsoft.UI.Xaml.Controls.TextBlock)_component_4_Holder.Instance;
                    }
                    set
                    {
                        _component_4_Holder.Instance = value;
                    }
                }
                private global::Microsoft.UI.Xaml.Markup.ComponentHolder _component_5_Holder = new global::Microsoft.UI.Xaml.Markup.ComponentHolder(canCreateInstance: true);
                private global::Microsoft.UI.Xaml.Controls.Button _component_5
                {
                    get
                    {
                        return (global::Microsoft.UI.Xaml.Controls.Button)_component_5_Holder.Instance;
                    }
                    set
                    {
                        _component_5_Holder.Instance = value;
                    }
                }
                private global::Microsoft.UI.Xaml.Markup.ComponentHolder _component_6_Holder = new global::Microsoft.UI.Xaml.Markup.ComponentHolder(canCreateInstance: true);
                private global::Microsoft.UI.Xaml.Controls.Button _component_6
                {
                    get
                    {
                        return (global::Microsoft.UI.Xaml.Controls.Button)_component_6_Holder.Instance;
                    }
                    set
                    {
                        _component_6_Holder.Instance = value;
                    }
                }
                private global::Microsoft.UI.Xaml.Markup.ComponentHolder _component_7_Holder = new global::Microsoft.UI.Xaml.Markup.ComponentHolder(canCreateInstance: true);
                private global::Microsoft.UI.Xaml.Controls.Grid _component_7
                {
                    get
                    {
                        return (global::Microsoft.UI.Xaml.Controls.Grid)_component_7_Holder.Instance;
                    }
                    set
                    {
                        _component_7_Holder.Instance = value;
                    }
                }

                private void __UpdateBindingsAndResources(global::Microsoft.UI.Xaml.FrameworkElement s, object e)
                {
                    global::Uno.UI.Xaml.BindingHelper.UpdateResourceBindings(_component_0);
                    global::Uno.UI.Xaml.BindingHelper.UpdateResourceBindings(_component_1);
                    global::Uno.UI.Xaml.BindingHelper.UpdateResourceBindings(_component_2);
                    global::Uno.UI.Xaml.BindingHelper.UpdateResourceBindings(_component_3);
                    global::Uno.UI.Xaml.BindingHelper.UpdateResourceBindings(_component_4);
                    global::Uno.UI.Xaml.BindingHelper.UpdateResourceBindings(_component_5);
                    global::Uno.UI.Xaml.BindingHelper.UpdateResourceBindings(_component_6);
                    global::Uno.UI.Xaml.BindingHelper.UpdateResourceBindings(_component_7);
                    global::Uno.UI.Xaml.BindingHelper.ApplyXBind(_component_0);
                    global::Uno.UI.Xaml.BindingHelper.ApplyXBind(_component_1);
                    global::Uno.UI.Xaml.BindingHelper.ApplyXBind(_component_2);
                    global::Uno.UI.Xaml.BindingHelper.ApplyXBind(_component_3);
                    global::Uno.UI.Xaml.BindingHelper.ApplyXBind(_component_4);
                    global::Uno.UI.Xaml.BindingHelper.ApplyXBind(_component_5);
                    global::Uno.UI.Xaml.BindingHelper.ApplyXBind(_component_6);
                    global::Uno.UI.Xaml.BindingHelper.ApplyXBind(_component_7);
                }

                private void __StopTracking(object s, global::Microsoft.UI.Xaml.RoutedEventArgs e)
                {
                    global::Uno.UI.Xaml.BindingHelper.SuspendXBind(_component_0);
                    global::Uno.UI.Xaml.BindingHelper.SuspendXBind(_component_1);
                    global::Uno.UI.Xaml.BindingHelper.SuspendXBind(_component_2);
                    global::Uno.UI.Xaml.BindingHelper.SuspendXBind(_component_3);
                    global::Uno.UI.Xaml.BindingHelper.SuspendXBind(_component_4);
                    global::Uno.UI.Xaml.BindingHelper.SuspendXBind(_component_5);
                    global::Uno.UI.Xaml.BindingHelper.SuspendXBind(_component_6);
                    global::Uno.UI.Xaml.BindingHelper.SuspendXBind(_component_7);
                }

                private static bool TryGetInstance_xBind_320(global::GenieTake.App.ViewModels.EditFootageItem ___tctx, out object o)
                {
                    o = default;
                    var newValue = ___tctx.Thumbnail;
                    o = global::GenieTake.App.MainWindow.Picture(newValue);
                    return true;
                }

                private static bool TryGetInstance_xBind_321(global::GenieTake.App.ViewModels.EditFootageItem ___tctx, out object o)
                {
                    o = default;
                    var newValue = ___tctx;
                    o = global::GenieTake.App.MainWindow.SoundIconFor(newValue);
                    return true;
                }

                private static bool TryGetInstance_xBind_322(global::GenieTake.App.ViewModels.EditFootageItem ___tctx, out object o)
                {
                    o = default;
                    o = ___tctx.IsMissing;
                    return true;
                }

                private static bool TryGetInstance_xBind_323(global::GenieTake.App.ViewModels.EditFootageItem ___tctx, out object o)
                {
                    o = default;
                    o = ___tctx.Name;
                    return true;
                }

                private static bool TryGetInstance_xBind_324(global::GenieTake.App.ViewModels.EditFootageItem ___tctx, out object o)
                {
                    o = default;
                    var newValue = ___tctx;
                    o = global::GenieTake.App.MainWindow.FootageDetail(newValue);
                    return true;
                }

                private static bool TryGetInstance_xBind_325(global::GenieTake.App.ViewModels.EditFootageItem ___tctx, out object o)
                {
                    o = default;
                    o = ___tctx;
                    return true;
                }

                private static bool TryGetInstance_xBind_326(global::GenieTake.App.ViewModels.EditFootageItem ___tctx, out object o)
                {
                    o = default;
                    o = ___tctx.IsMissing;
                    return true;
                }

                private static bool TryGetInstance_xBind_327(global::GenieTake.App.ViewModels.EditFootageItem ___tctx, out object o)
                {
                    o = default;
                    var newValue = ___tctx.Name;
                    o = global::GenieTake.App.MainWindow.LocateName(newValue);
                    return true;
                }

                private static bool TryGetInstance_xBind_328(global::GenieTake.App.ViewModels.EditFootageItem ___tctx, out object o)
                {
                    o = default;
                    o = ___tctx;
                    return true;
                }

                private static bool TryGetInstance_xBind_329(global::GenieTake.App.ViewModels.EditFootageItem ___tctx, out object o)
                {
                    o = default;
                    o = ___tctx.AccessibleName;
                    return true;
                }
            }

            public class __WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ5_LisVie_IteTemΞ0_DatTemΞ0_GriΞ2_But_Cli_Click_Handler
            {
                private Uno.UI.DataBinding.ManagedWeakReference _target;
                public __WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ5_LisVie_IteTemΞ0_DatTemΞ0_GriΞ2_But_Cli_Click_Handler(Uno.UI.DataBinding.ManagedWeakReference target)
                {
                    _target = target;
                }
                public void Invoke(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
                {
                    (_target.Target as MainWindow)?.OnLocateFootageClick(sender, e);
                }
            }
            public class __WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ5_LisVie_IteTemΞ0_DatTemΞ0_GriΞ3_But_Cli_Click_Handler
            {
                private Uno.UI.DataBinding.ManagedWeakReference _target;
                public __WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ5_LisVie_IteTemΞ0_DatTemΞ0_GriΞ3_But_Cli_Click_Handler(Uno.UI.DataBinding.ManagedWeakReference target)
                {
                    _target = target;
                }
                public void Invoke(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
                {
                    (_target.Target as MainWindow)?.OnRemoveFootageClick(sender, e);
                }
            }

            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("Trimming", "IL2026", Justification = "Generated code")]
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("Trimming", "IL2111", Justification = "Generated code")]
            [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
            [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
            public class __WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ6_GriΞ0_ScrVieΞ0_StaPanΞ3_BorΞ0_StaPanΞ0_ComBox_IteTemΞ0_DatTem
            {
                [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
                private const string __baseUri_prefix_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a = "ms-appx:///";

                [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
                private const string __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a = "ms-appx:///Shared/MainWindow.xaml";

                private object __ResourceOwner_1;
                private global::Microsoft.UI.Xaml.NameScope __nameScope = new global::Microsoft.UI.Xaml.NameScope();
                private global::Microsoft.UI.Xaml.UIElement __rootInstance;
                private global::Microsoft.UI.Xaml.Markup.ComponentHolder _component_0_Holder = new global::Microsoft.UI.Xaml.Markup.ComponentHolder(canCreateInstance: true);
                private global::Microsoft.UI.Xaml.Controls.TextBlock _component_0
                {
                    get
                    {
                        return (global::Microsoft.UI.Xaml.Controls.TextBlock)_component_0_Holder.Instance;
                    }
                    set
                    {
                        _component_0_Holder.Instance = value;
                    }
                }

                public global::Microsoft.UI.Xaml.UIElement Build(object __ResourceOwner_1, Uno.UI.TemplateMaterializationSettings __settings)
                {
                    var __that = this;
                    this.__ResourceOwner_1 = __ResourceOwner_1;
                    __rootInstance = GlobalStaticResources.__PreserveProperties(MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9aXamlApplyExtensions.MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a_XamlApply(new global::Microsoft.UI.Xaml.Controls.TextBlock() { IsParsing = true }, (global::Microsoft.UI.Xaml.Controls.TextBlock __p1) =>
                    {
                        global::Uno.UI.Helpers.MarkupHelper.OnTemplateMemberCreated(__p1, __settings);
                        __that._component_0 = __p1;
                        global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding() { Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneTime }, (global::Microsoft.UI.Xaml.Data.Binding ___b) =>
                        {
                            return global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b,
                                null,
                                (object ___ctx) =>
                                {
                                    var ___tctx = ___ctx as global::GenieTake.App.ViewModels.PenColorChoice;
                                    if (___tctx == null)
                                    {
                                        return (false, null);
                                    }
                                    if (!TryGetInstance_xBind_330(___tctx, out var newValue))
                                    {
                                        return (false, null);
                                    }
                                    return (true, newValue);
                                },
                                null
                                , null
                            );
                        }
                        ));
                        global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.OpacityProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding() { Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay }, (global::Microsoft.UI.Xaml.Data.Binding ___b) =>
                        {
                            return global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b,
                                null,
                                (object ___ctx) =>
                                {
                                    var ___tctx = ___ctx as global::GenieTake.App.ViewModels.PenColorChoice;
                                    if (___tctx == null)
                                    {
                                        return (false, null);
                                    }
                                    if (!TryGetInstance_xBind_331(___tctx, out var newValue))
                                    {
                                        return (false, null);
                                    }
                                    return (true, newValue);
                                },
                                null
                                , new[]{
                                    "InUse"
                                }
                            );
                        }
                        ));
                        global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Automation.AutomationProperties.NameProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding() { Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay }, (global::Microsoft.UI.Xaml.Data.Binding ___b) =>
                        {
                            return global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b,
                                null,
                                (object ___ctx) =>
                                {
                                    var ___tctx = ___ctx as global::GenieTake.App.ViewModels.PenColorChoice;
                                    if (___tctx == null)
                                    {
                                        return (false, null);
                                    }
                                    if (!TryGetInstance_xBind_332(___tctx, out var newValue))
                                    {
                                        return (false, null);
                                    }
                                    return (true, newValue);
                                },
                                null
                                , new[]{
                                    "Label"
                                }
                            );
                        }
                        ));
                        global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_prefix_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a + "Shared/MainWindow.xaml");
                        __p1.CreationComplete();
                    }));
                    var __rootAsFE = (object)__rootInstance as global::Microsoft.UI.Xaml.FrameworkElement;
                    if (__rootAsFE != null)
                    {
                        __rootAsFE.Loading += __UpdateBindingsAndResources;
                        __rootAsFE.Unloaded += __StopTracking;
                    }
                    var __rootAsDO = __rootInstance as global::Microsoft.UI.Xaml.DependencyObject;
                    if (__rootAsDO != null)
                    {
                        if (global::Microsoft.UI.Xaml.NameScope.GetNameScope(__rootAsDO) == null)
                        {
                            global::Microsoft.UI.Xaml.NameScope.SetNameScope(__rootAsDO, __nameScope);
                            __nameScope.Owner = __rootAsDO;
                        }
                        global::Uno.UI.FrameworkElementHelper.AddObjectReference(__rootAsDO, this);
                    }
                    return __rootInstance;
                }

                private void __UpdateBindingsAndResources(global::Microsoft.UI.Xaml.FrameworkElement s, object e)
                {
                    global::Uno.UI.Xaml.BindingHelper.UpdateResourceBindings(_component_0);
                    global::Uno.UI.Xaml.BindingHelper.ApplyXBind(_component_0);
                }

                private void __StopTracking(object s, global::Microsoft.UI.Xaml.RoutedEventArgs e)
                {
                    global::Uno.UI.Xaml.BindingHelper.SuspendXBind(_component_0);
                }

                private static bool TryGetInstance_xBind_330(global::GenieTake.App.ViewModels.PenColorChoice ___tctx, out object o)
                {
                    o = default;
                    o = ___tctx.Name;
                    return true;
                }

                private static bool TryGetInstance_xBind_331(global::GenieTake.App.ViewModels.PenColorChoice ___tctx, out object o)
                {
                    o = default;
                    var newValue = ___tctx.InUse;
                    o = global::GenieTake.App.MainWindow.Greyed(newValue);
                    return true;
                }

                private static bool TryGetInstance_xBind_332(global::GenieTake.App.ViewModels.PenColorChoice ___tctx, out object o)
                {
                    o = default;
                    o = ___tctx.Label;
                    return true;
                }
            }

            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("Trimming", "IL2026", Justification = "Generated code")]
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("Trimming", "IL2111", Justification = "Generated code")]
            [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
            [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
            public partial class __WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ6_GriΞ0_ScrVieΞ0_StaPanΞ6_BorΞ0_StaPanΞ3_IteCon_IteTemΞ0_DatTem
            {
                [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
                private const string __baseUri_prefix_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a = "ms-appx:///";

                [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
                private const string __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a = "ms-appx:///Shared/MainWindow.xaml";
                private object __ResourceOwner_1;
                private global::Microsoft.UI.Xaml.UIElement __rootInstance;
            }
        }
    }
}
